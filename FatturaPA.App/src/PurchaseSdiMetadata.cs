/*
 * Finds the SDI identifier of a purchase invoice from source-backed proof files. It first checks
 * the proof files already stored under Metadata/Id. If none settle the answer, it feeds receipt
 * files and cached mail bodies through a Batch, commits, and looks again. The Batch pairs each SDI
 * metadata document (Esito, Attestazione, FileMetadati) with exactly one invoice XML it observed
 * or found archived. It then writes the metadata as a content-addressed envelope, plus one small
 * JSON proof per invoice, through a temp-then-move writer.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;
using MimeKit;

namespace FatturaPA.App;

/// Source-backed SDI identity only. Unreadable hints are ignored so scans never disappear.
public static class PurchaseSdiMetadata
{
    public sealed record Resolution(string Id, string Message);
    /// <summary>
    /// A fresh scan runs only when Lookup yields no identifier. The result always comes from a
    /// second Lookup, so newly written proofs must pass the same checks as old ones.
    /// </summary>
    public static Resolution Resolve(PurchasesArchive archive, PurchaseInvoice invoice, Company company)
    {
        var found = Lookup(archive, invoice);
        if (found.Id.Length > 0 || found.Message.Contains("errore")) return found;
        var batch = new Batch(archive, company);
        long bytes = 0; int files = 0;
        var inbox = Path.Combine(archive.Root, "Ricevute");
        if (Directory.Exists(inbox)) foreach (var f in Directory.EnumerateFiles(inbox).Where(PurchaseFiles.Supported))
        {
            // The 100-file and 300,000,000-byte budget is shared with the evidence loop below.
            // Exceeding it gives up with an empty identifier rather than committing a partial
            // batch.
            if (++files > 100 || (bytes += new FileInfo(f).Length) > 300_000_000) return new(string.Empty, "index troppo grande");
            // Only receipts whose file name equals the hash of their content are read; renamed or
            // altered copies are skipped.
            if (InvoiceArchive.FileHash(f) != Path.GetFileNameWithoutExtension(f)) continue;
            foreach (var p in PurchaseFiles.Extract(Path.GetFileName(f), PurchaseFiles.Read(f))) batch.Observe(p);
        }
        var cache = Path.Combine(archive.Root, "evidence", invoice.Key);
        if (Directory.Exists(cache)) foreach (var marker in Directory.EnumerateFiles(cache, "*.txt"))
        {
            var mail = Path.GetFileNameWithoutExtension(marker);
            // The marker name must be an uppercase 64-hex hash. The body lives in the shared evidence
            // folder as <hash>.eml.
            if (!Regex.IsMatch(mail, "^[0-9A-F]{64}$")) continue;
            var body = Path.Combine(archive.Root, "evidence", mail + ".eml");
            if (!File.Exists(body)) continue;
            if (++files > 100 || (bytes += new FileInfo(body).Length) > 300_000_000) return new(string.Empty, "index troppo grande");
            // The size check runs after the body has already been counted against the shared
            // budget. Oversized or hash-mismatched bodies therefore still use up budget but are
            // never parsed.
            if (new FileInfo(body).Length > 20_000_000 || InvoiceArchive.FileHash(body) != mail) continue;
            using var message = MimeMessage.Load(body);
            foreach (var part in PurchaseMailboxReader.InvoiceParts(message))
                foreach (var p in PurchaseFiles.Extract(part.FileName ?? "messaggio", PurchaseMailboxReader.Decode(part))) batch.Observe(p);
        }
        batch.Commit(); return Lookup(archive, invoice);
    }

    /// <summary>Hands every payload of one downloaded file to the batch.</summary>
    public static void Read(Batch batch, string name, byte[] bytes)
    {
        foreach (var payload in PurchaseFiles.Extract(name, bytes)) batch.Observe(payload);
    }

    /// <summary>
    /// Example: "dir/IT01_X.xml.p7m" checks "IT01_X.xml.p7m.FatturaPEC.metadata.json" and
    /// "IT01_X.xml.FatturaPEC.metadata.json". It also checks up to 20 matches of
    /// "IT01_X.FatturaPEC.metadata.json". Duplicates are dropped case-insensitively, and only
    /// existing files are read.
    /// </summary>
    public static void ObserveSiblings(Batch batch, string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var name = Path.GetFileName(path);
        var baseName = name.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        foreach (var file in new[] { path + ".FatturaPEC.metadata.json", Path.Combine(directory, baseName + ".FatturaPEC.metadata.json") }
            .Concat(Directory.EnumerateFiles(directory, Path.GetFileNameWithoutExtension(baseName) + ".FatturaPEC.metadata.json").Take(20)).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists))
            foreach (var p in PurchaseFiles.Extract(Path.GetFileName(file), PurchaseFiles.Read(file))) batch.Observe(p);
    }

    /// <summary>
    /// Hex input of 64 characters is uppercased. Base64 is accepted only if it decodes to 32 bytes,
    /// then rendered as uppercase hex. Anything else returns empty, which the caller treats as an
    /// invalid hash.
    /// </summary>
    private static string NormalizedHash(string v)
    {
        if (Regex.IsMatch(v, @"^[0-9A-Fa-f]{64}$")) return v.ToUpperInvariant();
        try
        {
            var bytes = Convert.FromBase64String(v);
            return bytes.Length == 32 ? Convert.ToHexString(bytes) : string.Empty;
        }
        catch (FormatException) { return string.Empty; }
    }
    /// <summary>
    /// Each proof must be at most 100,000 bytes and named by the hash of its bytes. It must belong
    /// to this invoice key and match the current hash of the invoice XML. Its envelope must exist,
    /// be content-addressed, and re-parse to the same identifier, file name and wire hash.
    /// </summary>
    private static Resolution Lookup(PurchasesArchive archive, PurchaseInvoice invoice)
    {
        var dir = Path.Combine(Root(archive), "Id", invoice.Key); var ids = new HashSet<string>(); bool bad = false;
        if (Directory.Exists(dir)) foreach (var marker in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var bytes = File.ReadAllBytes(marker); if (bytes.Length > 100_000 || InvoiceArchive.Hash(bytes) != Path.GetFileNameWithoutExtension(marker)) { bad = true; continue; }
                var mark = JsonSerializer.Deserialize<MetadataSidecar>(bytes);
                if (mark is null || mark.Key != invoice.Key || mark.XmlHash != InvoiceArchive.FileHash(invoice.XmlPath)) { bad = true; continue; }
                var file = Path.Combine(Root(archive), "Envelopes", mark.MetadataHash + ".xml");
                if (!Regex.IsMatch(mark.MetadataHash, "^[0-9A-F]{64}$") || !File.Exists(file) || InvoiceArchive.FileHash(file) != mark.MetadataHash) { bad = true; continue; }
                // An envelope without a Hash element carries no wire hash, so the wire comparison
                // is skipped.
                if (Metadata(PurchaseFiles.Read(file), mark.File) is not { } m || m.Id != mark.Id || m.File != mark.File || (m.Hash.Length > 0 && m.Hash != mark.WireHash)) { bad = true; continue; }
                ids.Add(mark.Id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or XmlException or InvalidDataException) { bad = true; }
        }
        // Proofs repeating the same identifier collapse in the set. Only two different
        // identifiers, or any rejected proof, make the result ambiguous.
        if (bad || ids.Count > 1) return new(string.Empty, "identificativo SDI ambiguo");
        if (ids.Count != 1) return new(string.Empty, "identificativo SDI mancante");
        return new(ids.Single(), "identificativo SDI trovato");
    }

    // A second exact idSDI is retained as a source-backed competing copy rather than throwing
    // and suppressing the metadata for the whole message or file.
    public sealed class Batch
    {
        private readonly PurchasesArchive archive; private readonly Company owner;
        /// <summary>
        /// Metadata and invoices can arrive in any order across files, so they are only collected
        /// here and joined in Commit.
        /// </summary>
        private readonly List<MetadataRecord> metas = []; private readonly List<InvoiceGroup> sets = [];
        public Batch(PurchasesArchive a, Company owner) { archive = a; this.owner = owner; }
        public void Observe(PurchasePayload payload)
        {
            if (payload.Xml is null || payload.Error is not null) return;
            try
            {
                // Metadata is tried first; Metadata returns null for other roots, letting invoice
                // XML fall through.
                if (Metadata(payload.Xml, payload.Name) is { } m) { metas.Add(m); return; }
                using var input = new MemoryStream(payload.Xml);
                using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 });
                // Only the root element is read before deciding, so non-invoice XML is dropped
                // without a full parse.
                reader.MoveToContent(); if (reader.LocalName != "FatturaElettronica") return;
                var invoices = PurchasesArchive.Parse(payload.Xml, owner, false); var hash = InvoiceArchive.Hash(payload.Xml);
                // Without recorded source files, the payload itself is the only wire, named as
                // received and hashed from its XML.
                var wires = payload.SourceFiles.Count > 0 ? payload.SourceFiles : [new(payload.Name, hash)];
                sets.Add(new(hash, invoices, wires));
            }
            catch (Exception ex) when (ex is XmlException or InvalidDataException or InvalidOperationException or FormatException) { }
        }
        public void Commit()
        {
            foreach (var m in metas)
            {
                // A wire matches when its bare file name equals NomeFile and, if the metadata has
                // a hash, the wire hash agrees. Grouping by XML hash keeps one match per distinct
                // invoice document.
                var matched = sets.SelectMany(s => s.Wires.Where(w => Name(w.Name) == m.File && (m.Hash.Length == 0 || w.Hash == m.Hash)).Select(w => (Set: s, Wire: w))).GroupBy(v => v.Set.Hash)
                    .Select(g => g.First()).ToList();
                // No observed wire matched: fall back to the archived copy named by the metadata hash.
                if (matched.Count == 0 && m.Hash.Length > 0)
                {
                    // The archive stores invoice XML as <hash>.xml, so a metadata hash can name
                    // its original directly.
                    var original = Path.Combine(archive.Root, m.Hash + ".xml");
                    if (File.Exists(original) && InvoiceArchive.FileHash(original) == m.Hash)
                        matched.Add((new(m.Hash, PurchasesArchive.Parse(PurchaseFiles.Read(original), owner, false), []), new(m.File, m.Hash)));
                }
                // Zero matches, or two different invoice documents claiming the same file name,
                // write nothing.
                if (matched.Count != 1) continue;
                var (set, wire) = matched.Single();
                var wireFile = Path.Combine(archive.Root, set.Hash + ".xml");
                // Proofs are written only for XML already archived under its hash, which Lookup
                // later compares with the invoice's current XML.
                if (!File.Exists(wireFile) || InvoiceArchive.FileHash(wireFile) != set.Hash) continue;
                var metadataHash = InvoiceArchive.Hash(m.Bytes);
                // Native metadata is semantically complete by itself. Publish it globally but
                // still keep one small visible/searchable proof per invoice view.
                Atomic(Path.Combine(Root(archive), "Envelopes", metadataHash + ".xml"), m.Bytes);
                foreach (var invoice in set.Invoices)
                {
                    var mark = new MetadataSidecar(set.Hash, invoice.Key, m.Id, metadataHash, wire.Hash, m.File);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(mark);
                    // Naming the proof by the hash of its JSON lets Lookup detect edits. A
                    // different identifier for the same invoice yields a second file, which Lookup
                    // reports as ambiguous.
                    Atomic(Path.Combine(Root(archive), "Id", invoice.Key, InvoiceArchive.Hash(bytes) + ".json"), bytes);
                }
            }
        }
    }
    private sealed record InvoiceGroup(string Hash, List<PurchaseInvoice> Invoices, List<PurchaseWireFile> Wires);
    /// <summary>
    /// Scope holds the folder part of the name passed to Metadata.
    /// </summary>
    private sealed record MetadataRecord(byte[] Bytes, string Id, string File, string Hash, string Scope);
    private sealed record MetadataSidecar(string XmlHash, string Key, string Id, string MetadataHash, string WireHash, string File);
    private static string Root(PurchasesArchive a) => Path.Combine(a.Root, "Metadata");
    /// <summary>
    /// Example: "in\\a.zip!IT01_1.xml" becomes "IT01_1.xml"; path segments and archive-entry
    /// prefixes after '!' are removed.
    /// </summary>
    private static string Name(string value) => value.Replace('\\', '/').Split('/').Last().Split('!').Last();
    /// <summary>
    /// Example: "a/b/c.xml" gives "a/b", and "c.xml" gives an empty string.
    /// </summary>
    private static string Parent(string value) { var v = value.Replace('\\', '/'); var i = v.LastIndexOf('/'); return i < 0 ? string.Empty : v[..i]; }
    /// <summary>
    /// Namespaces are ignored. Repeated elements, or one with nested children, give an empty
    /// string, which callers reject.
    /// </summary>
    private static string SingleChildValue(XDocument x, string name)
    {
        var v = x.Root!.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value.Trim()).ToArray();
        return v.Length == 1 && !x.Root.Elements().Single(e => e.Name.LocalName == name).HasElements ? v[0] : string.Empty;
    }
    /// <summary>
    /// Root names and child names are compared by local name only.
    /// </summary>
    private static MetadataRecord? Metadata(byte[] bytes, string id)
    {
        if (bytes.Length > 1_000_000) return null;
        using var input = new MemoryStream(bytes);
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 });
        var document = XDocument.Load(reader); var kind = document.Root?.Name.LocalName;
        if (kind is not ("Esito" or "Attestazione" or "FileMetadati")) return null;
        var sdi = document.Root!.Elements().Where(e => e.Name.LocalName is "IdSDI" or "ProgressivoInvio").ToArray();
        // A single plain, non-blank IdSDI or ProgressivoInvio is tolerated. More than one, or a
        // nested or blank one, rejects the document.
        if (sdi.Length > 1 || (sdi.Length == 1 && (sdi[0].HasElements || string.IsNullOrWhiteSpace(sdi[0].Value)))) return null;
        var sdiId = SingleChildValue(document, "IdentificativoSdI"); var file = SingleChildValue(document, "NomeFile"); var rawHash = SingleChildValue(document, "Hash");
        var hash = rawHash.Length == 0 ? string.Empty : NormalizedHash(rawHash);
        // Example: IdentificativoSdI "123456" with NomeFile "IT01234567890_00001.xml" passes. A
        // NomeFile containing '/' or '!' fails because Name would change it.
        if (!Regex.IsMatch(sdiId, @"^[0-9]+$") || file.Length is 0 or > 100 || Name(file) != file || (rawHash.Length > 0 && hash.Length == 0)) return null;
        return new(bytes, sdiId, file, hash, Parent(id));
    }
    /// <summary>
    /// An existing file with identical bytes counts as success. Different bytes throw
    /// InvalidDataException, which Commit does not catch, so it leaves Resolve.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path)) { if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new InvalidDataException("metadati esistenti divergenti"); return; }
        // The random suffix keeps concurrent writers of the same path from sharing a temp file.
        var temp = path + ".new-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            try { File.Move(temp, path); }
            // Another process won this content-addressed race. Equality is the valid state.
            catch (IOException) when (File.Exists(path)) { if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw; }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
