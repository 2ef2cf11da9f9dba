/*
 * Builds, checks and stores self-invoices of type TD27 that are derived from received purchase
 * documents, together with adjustments that link back to an earlier self-invoice. FromPurchase and
 * FromNote build proposals through BuildFromSource. Save validates under an allocation lock,
 * copies the source into an origins folder, and writes the XML, the PDF and a ".data" snapshot
 * into a temporary folder that is moved into place before registration. Read is the entry point
 * for every stored self-invoice: it returns data only when the snapshot hash matches the XML and
 * the XML regenerates identically. Link, Validate and RequireCoherentCorrection can call each
 * other, so a thread-static depth counter limits how deeply they nest.
 */
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using FatturaPA.Core;
using FatturaPA.Storage;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace FatturaPA.App
{
    public static partial class InternalReverseChargeDocuments
    {
        /// <summary>
        /// Per-thread nesting count for Link. Link can reach itself again through Validate,
        /// RequireCoherentCorrection and VerifyLinkedDocument when the linked document is itself a
        /// standard adjustment. Each call increments the count on entry and decrements it in
        /// finally, and the ninth nested level throws. Because the field is thread-static,
        /// concurrent threads keep separate counts.
        /// </summary>
        [ThreadStatic]
        private static int LinkDepth;

        /// <summary>
        /// Compares the two paths by their InvoiceArchive.Identity values, not by the raw strings.
        /// </summary>
        private static bool SameInvoiceIdentity(string a, string b) => InvoiceArchive.Identity(a) == InvoiceArchive.Identity(b);
        /// <summary>
        /// Any load warning aborts the call, so callers never work on a record list that was only
        /// partly read.
        /// </summary>
        private static List<ArchivedInvoice> LoadArchiveChecked(InvoiceArchive archive)
        {
            var records = archive.Load();
            if (archive.Warnings.Count > 0) throw new UserActionException("Archivio non leggibile");
            return records;
        }
        /// <summary>
        /// Lazy: the archive is loaded only when enumeration starts. The sequence yields TD27
        /// records whose path ends in ".xml" but not ".errore.xml" and that have a ".data" snapshot
        /// beside them. Read runs per record as the sequence is consumed, so an Any caller stops at
        /// the first match, and a snapshot that fails Read's checks throws partway through.
        /// </summary>
        private static IEnumerable<(ArchivedInvoice Record, FatturaData Data)> ArchiveEntries(InvoiceArchive archive)
        {
            foreach (var record in LoadArchiveChecked(archive))
                if (record.DocumentType == "TD27" && record.XmlPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    && !record.XmlPath.EndsWith(".errore.xml", StringComparison.OrdinalIgnoreCase) && File.Exists(record.XmlPath + ".data"))
                    yield return (record, Read(record.XmlPath));
        }
        /// <summary>
        /// Blocks the call only when a standard, non-note adjustment points at this document by
        /// identity; notes and adjustments of other kinds do not block here.
        /// </summary>
        public static void RequireNoDependents(InvoiceArchive archive, string path)
        {
            if (ArchiveEntries(archive).Any(v => v.Data.InternalReverseCharge.Adjustment is { Kind: "standard", IsNote: false } a && SameInvoiceIdentity(a.Original.Path, path)))
                throw new UserActionException("Correggi prima la nota credito collegata");
        }
        /// <summary>
        /// Stricter than RequireNoDependents: an adjustment of any kind, note or not, that points
        /// at path blocks it.
        /// </summary>
        public static void RequireNotReversed(InvoiceArchive archive, string path)
        {
            if (ArchiveEntries(archive).Any(v => v.Data.InternalReverseCharge.Adjustment is { } a && SameInvoiceIdentity(a.Original.Path, path)))
                throw new UserActionException("Correggi prima la nota collegata a questo documento");
        }
        /// <summary>
        /// Builds the link an adjustment stores for its original: the path, file hash, number, date
        /// and accepted SDI id, plus the source document's number, date and SDI id. The target must
        /// be exactly one archive record by identity; SingleOrDefault throws if two records match.
        /// Its stored data must still match its source, and its taxable total must be positive.
        /// </summary>
        public static InternalRcLink Link(InvoiceArchive archive, string path)
        {
            try
            {
                // The increment comes before the check, so the decrement in finally stays balanced
                // even when this line throws.
                if (++LinkDepth > 8) throw new UserActionException("Catena di autofatture troppo lunga");
                var records = LoadArchiveChecked(archive);
                var record = records.SingleOrDefault(v => SameInvoiceIdentity(v.XmlPath, path)) ?? throw new UserActionException("Documento non trovato");
                var data = Read(record.XmlPath);
                VerifyStoredMatches(data);
                // Accepts a document with no adjustment or with a standard one. Any other kind,
                // including a null Kind, and a zero or negative total are rejected.
                if (data.InternalReverseCharge.Adjustment is { Kind: not "standard" } || data.TotaleImponibile <= 0) throw new UserActionException("Documento SDI non valido");
                // A standard adjustment is fully revalidated against the archive, excluding
                // itself, and this can re-enter Link.
                if (data.InternalReverseCharge.Adjustment?.Kind == "standard") Validate(archive, data, path);
                return new InternalRcLink { Path = record.XmlPath, Hash = InvoiceArchive.FileHash(record.XmlPath), Number = data.Documento.Numero, Date = data.Documento.Data,
                    SdiId = ForeignCorrectionLedger.Accepted(archive, record.XmlPath), SourceNumber = data.InternalReverseCharge.OriginalNumber,
                    SourceDate = data.InternalReverseCharge.OriginalDate, SourceSdiId = data.InternalReverseCharge.OriginalSdiId };
            }
            finally
            {
                LinkDepth--;
            }
        }
        /// <summary>
        /// Derives the link again from the current archive and compares its JSON with the stored
        /// link. Any difference in hash, number, date or SDI id means the original changed after
        /// the adjustment was made, and the call throws. The original is read only after this check
        /// passes.
        /// </summary>
        private static FatturaData VerifyLinkedDocument(InvoiceArchive archive, InternalRcLink link)
        {
            if (JsonSerializer.Serialize(Link(archive, link.Path)) != JsonSerializer.Serialize(link)) throw new UserActionException(StringTable.aph(624635956));
            return Read(link.Path);
        }
        /// <summary>
        /// Sets Numerazione on a JSON copy and deserializes it into a new instance, so the data
        /// passed in is left unchanged.
        /// </summary>
        private static FatturaData WithNumber(FatturaData data, string value)
        {
            var n = (JsonObject)JsonNode.Parse(JsonSerializer.Serialize(data), null, default)!;
            n["InternalReverseCharge"]!["Numerazione"] = value;
            return JsonSerializer.Deserialize<FatturaData>(n)!;
        }
        /// <summary>
        /// Gives every line's Imponibile the sign passed in: with sign -1, both 100 and -100 become
        /// -100. It works on a JSON copy and returns a new instance.
        /// </summary>
        private static FatturaData ScaleLineAmounts(FatturaData data, int sign)
        {
            var n = (JsonObject)JsonNode.Parse(JsonSerializer.Serialize(data), null, default)!;
            foreach (var r in n["Righe"]!.AsArray()) r!["Imponibile"] = sign * Math.Abs(r["Imponibile"]!.GetValue<decimal>());
            return JsonSerializer.Deserialize<FatturaData>(n)!;
        }
        /// <summary>
        /// Adds the original document type to ReversalKeyParts, so documents of different types
        /// never share a key.
        /// </summary>
        private static string ReversalKey(FatturaData d) => ReversalKeyParts(d) + "|" + d.InternalReverseCharge.OriginalType;
        /// <summary>
        /// Decides whether a stored self-invoice duplicates the candidate. Correction and standard
        /// candidates match a stored adjustment of the same kind linked to the same original. Note
        /// candidates match a stored note with an equal reversal key or source key. All other
        /// candidates match a stored plain document or standard adjustment with an equal reversal
        /// key or source key.
        /// </summary>
        private static bool IsMatchingCorrection(FatturaData stored, FatturaData candidate)
        {
            var storedAdjustment = stored.InternalReverseCharge.Adjustment; var candidateAdjustment = candidate.InternalReverseCharge.Adjustment;
            if (candidateAdjustment?.Kind is "correction" or "standard") return storedAdjustment?.Kind == candidateAdjustment.Kind && SameInvoiceIdentity(storedAdjustment.Original.Path, candidateAdjustment.Original.Path);
            if (candidateAdjustment?.IsNote == true) return storedAdjustment?.IsNote == true && (ReversalKey(stored) == ReversalKey(candidate) || stored.InternalReverseCharge.SourceKey == candidate.InternalReverseCharge.SourceKey);
            return (storedAdjustment == null || storedAdjustment.Kind == "standard") && (ReversalKey(stored) == ReversalKey(candidate) || stored.InternalReverseCharge.SourceKey == candidate.InternalReverseCharge.SourceKey);
        }
        /// <summary>
        /// The selected purchase must be found again in the owner's purchases by identity and must
        /// be one of two accepted types; the adjustment kind depends on which one. Link validates
        /// the target. Unlike FromPurchase, a failure while resolving the SDI id is not caught.
        /// </summary>
        public static FatturaData FromNote(PurchasesArchive purchases, PurchaseInvoice selected, Company owner, InvoiceArchive archive, string target, string reason)
        {
            var p = purchases.Load(owner).SingleOrDefault(v => InvoiceArchive.Identity(v.XmlPath) == InvoiceArchive.Identity(selected.XmlPath)) ?? throw new UserActionException(StringTable.aph(624636367));
            if (p.Type != StringTable.aph(624597883) && p.Type != StringTable.aph(624595934)) throw new UserActionException(StringTable.aph(624636301));
            var data = BuildFromSource(p.XmlPath, owner, p.Number, p.Date, p.Type, true);
            data.InternalReverseCharge.OriginalSdiId = PurchaseSdiMetadata.Resolve(purchases, p, owner).Id;
            data.InternalReverseCharge.Adjustment = new InternalRcAdjustment { Kind = p.Type == StringTable.aph(624597883) ? StringTable.aph(624595495) : StringTable.aph(624659612), Original = Link(archive, target), Reason = reason };
            // Note rows are built as absolute values, so the adjustment's Sign sets the direction
            // of every line here.
            data = ScaleLineAmounts(data, data.InternalReverseCharge.Adjustment.Sign);
            // BuildFromSource sets the document date to today, so the numbering year is the
            // current year.
            return WithNumber(data, NextNumber(archive, data.Documento.Data.Year));
        }
        /// <summary>
        /// Formats the original's remaining balance as "key rate taxable vat" entries in invariant
        /// culture, ordered by key and then by rate. For example, a 1000 line at rate 22 (Iva 220)
        /// with a linked note of -400 (Iva -88) leaves 600 and 132.
        /// </summary>
        public static string Residuals(InvoiceArchive archive, string original)
        {
            var data = Read(original);
            var residuals = AccumulateResiduals(archive, data, original, null);
            return string.Join(StringTable.aph(624621018), residuals.OrderBy(v => v.Key.Key).ThenBy(v => v.Key.Aliquota)
                .Select(v => v.Key.Key + " " + v.Key.Aliquota.ToString(CultureInfo.InvariantCulture) + " " + v.Value.Imponibile.ToString(CultureInfo.InvariantCulture) + " " + v.Value.Iva.ToString(CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Lines are grouped by normalized nature key and rate, so "n6.2" and "N6.2 " at the same
        /// rate fall into one group. VAT is rounded for each line before the sum.
        /// </summary>
        private static Dictionary<(string Key, decimal Aliquota), (decimal Imponibile, decimal Iva)> GroupTotals(FatturaData data) => data.Linee.GroupBy(v => (NormalizeKey(v.Natura), v.AliquotaIva)).ToDictionary(v => v.Key, v => (v.Sum(r => r.NetAmount), v.Sum(r => FatturaData.RoundAmount(r.NetAmount * r.AliquotaIva / 100))));
        /// <summary>
        /// Starts from the original's own totals and adds the totals of each archived record with
        /// status migration, accepted-supplier or accepted-standard whose adjustment points at
        /// originalPath. A linked record must carry the original's current hash and must be a note,
        /// otherwise the call throws.
        /// </summary>
        private static Dictionary<(string Key, decimal Aliquota), (decimal Imponibile, decimal Iva)> AccumulateResiduals(InvoiceArchive archive, FatturaData original, string originalPath, string? sdiId)
        {
            var result = GroupTotals(original); var records = LoadArchiveChecked(archive); var ids = CorrectionChainIds(records, sdiId);
            foreach (var record in records.Where(v => v.Status is "migration" or "accepted-supplier" or "accepted-standard"))
            {
                // A record without a snapshot cannot go through Read. If its raw XML has the same
                // seller and buyer VAT ids as the original and any N6.7 nature, the residual would
                // be incomplete, so the call throws; otherwise the record is skipped.
                if (!File.Exists(record.XmlPath + ".data"))
                {
                    var d = InvoiceXmlValidator.Read(record.XmlPath);
                    var e = d.Root!.Element("FatturaElettronicaHeader")!;
                    if (ElementText(e.Element("CedentePrestatore")!, "IdCodice") == original.Cedente.PartitaIva &&
                        ElementText(e.Element("CessionarioCommittente")!, "IdCodice") == original.Cessionario.PartitaIva &&
                        d.Descendants("Natura").Any(v => v.Value == "N6.7")) throw new UserActionException("Archivio incompleto: manca il nodo autofattura corrispondente");
                    continue;
                }
                var data = Read(record.XmlPath);
                if (data.InternalReverseCharge.Adjustment is { } adj && SameInvoiceIdentity(adj.Original.Path, originalPath))
                {
                    if (adj.Original.Hash != InvoiceArchive.FileHash(originalPath)) throw new UserActionException("La fattura originale non corrisponde all'autofattura");
                    if (!adj.IsNote) throw new UserActionException("Il documento collegato non è una nota credito");
                    // When a key is missing, TryGetValue leaves old as (0, 0), so a group that
                    // appears only in the note starts from zero.
                    foreach (var r in GroupTotals(data)) { result.TryGetValue(r.Key, out var old); result[r.Key] = (old.Imponibile + r.Value.Imponibile, old.Iva + r.Value.Iva); }
                }
            }
            return result;
        }
        /// <summary>
        /// Walks from sdiId to the first record whose ledger outcome id equals the current id, then
        /// on to that record's CorrectionOfId. The walk stops at an empty id or at an id that
        /// repeats, so a cycle ends. A null sdiId gives an empty set.
        /// </summary>
        private static HashSet<string> CorrectionChainIds(List<ArchivedInvoice> records, string? sdiId)
        {
            var ids = new HashSet<string>(); var current = sdiId == null ? string.Empty : InvoiceArchive.Identity(sdiId);
            while (current.Length > 0 && ids.Add(current)) current = records.FirstOrDefault(v => ForeignCorrectionLedger.Outcome(v.XmlPath)?.Id == current)?.CorrectionOfId ?? string.Empty;
            return ids;
        }
        /// <summary>
        /// Clears the numbering, sets a flag under "Fattura" to false and drops a nested
        /// InternalReverseCharge. Two documents that differ only in those values then serialize to
        /// equal strings.
        /// </summary>
        private static string CanonicalJsonWithoutIdentity(FatturaData data)
        {
            var n = (JsonObject)JsonNode.Parse(JsonSerializer.Serialize(data), null, default)!;
            n["InternalReverseCharge"]!["Numerazione"] = string.Empty;
            n["Fattura"]![StringTable.aph(624675606)] = false;
            ((JsonObject)n["Fattura"]!).Remove("InternalReverseCharge");
            return n.ToJsonString();
        }
        /// <summary>
        /// Returns the text of the first descendant element with this name, at any depth and in
        /// document order, or an empty string when there is none.
        /// </summary>
        private static string ElementText(XContainer e, string n) => e.Descendants(n).FirstOrDefault()?.Value ?? string.Empty;
        /// <summary>
        /// Uses invariant culture; a missing or empty element gives an empty string, and parsing it
        /// throws FormatException.
        /// </summary>
        private static decimal ElementDecimal(XContainer e, string n) => decimal.Parse(ElementText(e, n), CultureInfo.InvariantCulture);
        /// <summary>
        /// Copies through a JSON round trip, so the clone shares no object references with value
        /// and keeps only its serialized members.
        /// </summary>
        private static T DeepClone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
        /// <summary>
        /// Joins the issuer VAT, seller VAT, original year and the trimmed, upper-cased original
        /// number with '|'.
        /// </summary>
        private static string ReversalKeyParts(FatturaData d) => string.Join("|", d.InternalReverseCharge.Issuer.PartitaIva, d.Cedente.PartitaIva, d.InternalReverseCharge.OriginalDate.Year, d.InternalReverseCharge.OriginalNumber.Trim().ToUpperInvariant());
        /// <summary>
        /// Counts only TD27 numbers that end in "AF-digits-year" for the requested year. For
        /// example, AF-3 and AF-7 give AF-8, and no match gives AF-1 because DefaultIfEmpty
        /// supplies 0. The regex is anchored only at the end, so a number with a prefix before
        /// "AF-" also counts.
        /// </summary>
        public static string NextNumber(InvoiceArchive archive, int year)
        {
            var records = archive.Load(); if (archive.Warnings.Count > 0) throw new UserActionException("Archivio non leggibile");
            var max = records.Where(v => v.DocumentType == "TD27").Select(v => Regex.Match(v.Number, @"AF-(\d+)-(\d{4})$")).Where(v => v.Success && v.Groups[2].Value == year.ToString()).Select(v => int.Parse(v.Groups[1].Value)).DefaultIfEmpty().Max();
            return "AF-" + checked(max + 1).ToString() + '-' + year.ToString();
        }
        /// <summary>
        /// Builds a plain, non-note proposal. Failures of the listed kinds while resolving the SDI
        /// id are swallowed, leaving OriginalSdiId as BuildFromSource set it.
        /// </summary>
        public static FatturaData FromPurchase(PurchasesArchive purchases, PurchaseInvoice selected, Company owner)
        {
            var p = purchases.Load(owner).SingleOrDefault(v => InvoiceArchive.Identity(v.XmlPath) == InvoiceArchive.Identity(selected.XmlPath)) ?? throw new UserActionException("Acquisto non trovato");
            var data = BuildFromSource(p.XmlPath, owner, p.Number, p.Date, p.Type, false); try { data.InternalReverseCharge.OriginalSdiId = PurchaseSdiMetadata.Resolve(purchases, p, owner).Id; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or XmlException or InvalidOperationException) { }
            return data;
        }
        /// <summary>
        /// Order matters: model rules first, then, when editing, the edited document must keep the
        /// same source hash, source key and issuer VAT. Next, the stored data must still match its
        /// source and any adjustment must stay coherent. Only then is the archive scanned for
        /// clashes in number or content.
        /// </summary>
        public static void Validate(InvoiceArchive archive, FatturaData f, string? exclude = null)
        {
            InternalReverseCharge.Validate(f); var a = f.InternalReverseCharge;
            if (exclude != null)
            {
                var existing = Read(exclude).InternalReverseCharge;
                if (existing.SourceHash != a.SourceHash || existing.SourceKey != a.SourceKey || existing.Issuer.PartitaIva != a.Issuer.PartitaIva) throw new UserActionException("Collegamento autofattura incongruente");
            }
            VerifyStoredMatches(f); RequireCoherentCorrection(archive, f, exclude);
            var records = archive.Load(); if (archive.Warnings.Count > 0) throw new UserActionException("Archivio non leggibile");
            // Collects the edited document and the chain of records it corrects, following
            // CorrectionOfId until it is empty or repeats, so these records are not counted as
            // clashes with the candidate.
            var ids = new HashSet<string>(); var current = exclude == null ? string.Empty : InvoiceArchive.Identity(exclude);
            while (current.Length > 0 && ids.Add(current)) current = records.FirstOrDefault(v => SameInvoiceIdentity(v.XmlPath, current))?.CorrectionOfId ?? string.Empty;
            foreach (var record in records.Where(v => !ids.Contains(v.Id)))
            {
                // Number uniqueness is checked for each year across every document type, not only
                // TD27.
                if (record.Number == f.Documento.Numero && record.Date.Year == f.Documento.Data.Year) throw new UserActionException("Numerazione già usata");
                if (record.DocumentType != "TD27") continue;
                var d = InvoiceXmlValidator.Read(record.XmlPath);
                var header = d.Root!.Element("FatturaElettronicaHeader")!;
                // Only TD27 records with the same issuer as buyer and the same seller can
                // duplicate the candidate.
                if (ElementText(header.Element("CessionarioCommittente")!, "IdCodice") != a.Issuer.PartitaIva || ElementText(header.Element("CedentePrestatore")!, "IdCodice") != f.Cedente.PartitaIva) continue;
                if (File.Exists(record.XmlPath + ".data"))
                { if (IsMatchingCorrection(Read(record.XmlPath), f)) throw new UserActionException("Autofattura già emessa"); }
                else if (a.Adjustment is not { IsNote: false } && d.Descendants("Natura").Any(v => v.Value == "N6.7")) throw new UserActionException("Autofattura già presente nell'archivio");
            }
        }
        /// <summary>
        /// The source file must still exist with its recorded hash. Rebuilding from it, with the
        /// issuer as owner, must reproduce the source key, the excluded-rows flag, the rows, the
        /// seller and the buyer, all compared as JSON.
        /// </summary>
        private static void VerifyStoredMatches(FatturaData data)
        {
            InternalReverseCharge.Validate(data); var a = data.InternalReverseCharge;
            if (!File.Exists(a.SourcePath) || InvoiceArchive.FileHash(a.SourcePath) != a.SourceHash) throw new UserActionException("Origine non trovata o modificata");
            var source = BuildFromSource(a.SourcePath, a.Issuer, a.OriginalNumber, a.OriginalDate, a.OriginalType, a.Adjustment?.IsNote ?? false);
            var s = source.InternalReverseCharge;
            if (s.SourceKey != a.SourceKey || s.HasExcludedRows != a.HasExcludedRows || JsonSerializer.Serialize(s.Rows) != JsonSerializer.Serialize(a.Rows) ||
                JsonSerializer.Serialize(source.Cedente) != JsonSerializer.Serialize(data.Cedente) ||
                JsonSerializer.Serialize(source.Cessionario) != JsonSerializer.Serialize(data.Cessionario)) throw new UserActionException("Origine non compatibile");
        }
        public static FatturaData Read(string path)
        {
            // Rebuilds elements without namespace declarations and with attributes sorted, so
            // prefixes and attribute order don't affect the comparison; element order and text
            // still do.
            static XElement Norm(XElement e) => new(e.Name, e.Attributes().Where(static a => !a.IsNamespaceDeclaration).OrderBy(static a => a.Name.NamespaceName + "\n" + a.Name.LocalName + "\n" + a.Value), e.HasElements ? e.Elements().Select(Norm) : (object)e.Value);
            var metadata = System.Text.Json.JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(path + ".data"));
            // The snapshot must carry the hash of the current XML file and reverse-charge data;
            // otherwise the document is refused.
            if (metadata?.Hash != InvoiceArchive.FileHash(path) || metadata.Data?.InternalReverseCharge is null) throw new UserActionException("Metadati incompleti");
            var doc = InvoiceXmlValidator.Read(path);
            // Regenerates the XML from the snapshot with the file's own ProgressivoInvio; Single
            // throws unless the file has exactly one.
            var canonical = XmlGenerator.CreateFatturaPA12(metadata.Data, doc.Descendants("ProgressivoInvio").Single().Value, true, true, true, true);
            if (!XNode.DeepEquals(Norm(doc.Root!), Norm(canonical.Root!))) throw new UserActionException("XML modificato o non più canonico");
            return metadata.Data;
        }
        /// <summary>
        /// The allocation lock is held for the whole call. An edit that is not a rejection is saved
        /// in place. A new or rejected document first gets a verified copy of its source in
        /// "Origini", named by hash, beside the archive root, and a new progressive number with its
        /// own output folder.
        /// </summary>
        public static string Save(InvoiceArchive archive, FatturaData f, string output, EditableInvoice? edit = null, bool rejected = false)
        { using var lockOwner = new InvoiceAllocationLock(archive); if (edit != null) RequireNoDependents(archive, edit.Path); Validate(archive, f, edit?.Path); var a = f.InternalReverseCharge;
            if (edit != null && !rejected)
            {
                edit.Save(archive, f); return edit.Path;
            }
            var sourceTarget = Path.Combine(Path.GetDirectoryName(archive.Root), "Origini", a.SourceHash + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(sourceTarget));
            // An existing copy is reused, but its hash is still checked below.
            if (!File.Exists(sourceTarget))
                File.Copy(a.SourcePath, sourceTarget);
            if (InvoiceArchive.FileHash(sourceTarget) != a.SourceHash)
                throw new IOException("Copia dell'origine modificata");
            // Changes the caller's data after Validate, so the snapshot and XML record the
            // archived copy, not the path that was validated.
            a.SourcePath = sourceTarget;
            var prog = FatturaPA.Storage.TransmissionFileSequence.Next(); var dir = Path.Combine(output, f.Documento.Data.Year.ToString(), "Emesse", prog);
            Directory.CreateDirectory(dir); var path = Path.Combine(dir, "IT" + a.Issuer.PartitaIva + "_" + prog + ".xml");
            if (edit != null && rejected) { RejectedInvoiceCorrection.Save(archive, edit, f, path, prog); return path; }
            var tmp = Path.Combine(Path.GetDirectoryName(archive.Root), "Temp", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tmp);
            var temporaryPath = Path.Combine(tmp, Path.GetFileName(path));
            var doc = XmlGenerator.CreateFatturaPA12(f, prog, true, true, true, true);
            ValidatedInvoiceWriter.Save(doc, temporaryPath);
            PdfGenerator.Generate(f, Path.ChangeExtension(temporaryPath, ".pdf"));
            EditableInvoice.WriteSnapshot(temporaryPath, f);
            // The target folder was just created empty. Deleting it lets the move place the
            // complete temporary folder, with XML, PDF and snapshot, under that name in one step.
            // A non-recursive delete throws if anything was put there in the meantime.
            Directory.Delete(dir);
            Directory.Move(tmp, dir);
            archive.Register(path, Path.ChangeExtension(path, ".pdf"));
            return path;
        }
        /// <summary>
        /// Documents that are not TD27 pass unchecked. A TD27 must not be pointed at by any
        /// adjustment and must not already be registered. A correction is refused while any
        /// ordinary or correction adjustment exists anywhere in the archive. Finally it is fully
        /// validated, excluding itself.
        /// </summary>
        public static void RequireSendable(InvoiceArchive archive, string path)
        {
            var d = InvoiceXmlValidator.Read(path);
            if (d.Descendants("TipoDocumento").Single().Value != "TD27") return;
            RequireNotReversed(archive, path); if (Read(path).InternalReverseCharge?.Adjustment?.Kind == "correction" && ArchiveEntries(archive).Any(v => v.Data.InternalReverseCharge.Adjustment?.Kind is "ordinary" or "correction")) throw new UserActionException("Sostituisci e poi correggi la nota collegata");
            if (archive.Load().Any(v => InvoiceArchive.Identity(v.XmlPath) == InvoiceArchive.Identity(path))) throw new UserActionException("Questa SdI è già presente nell'archivio");
            Validate(archive, Read(path), path);
        }

        /// <summary>
        /// Removes all whitespace and upper-cases the value, so " n6.2 " gives "N6.2" and null
        /// gives an empty string.
        /// </summary>
        private static string NormalizeKey(string? value) => Regex.Replace(value ?? string.Empty, @"\s+", string.Empty).ToUpperInvariant();
        /// <summary>
        /// An adjustment must still point at the unchanged linked document, and a note may not take
        /// more than what remains of it per key and rate.
        /// </summary>
        private static void RequireCoherentCorrection(InvoiceArchive archive, FatturaData f, string? exclude)
        {
            // Documents that are not adjustments have no link to check.
            if (f.InternalReverseCharge.Adjustment is not { } adjustment) return;
            var original = VerifyLinkedDocument(archive, adjustment.Original);
            // Edits and adjustments that are not notes skip the residual check after the link
            // check.
            if (!adjustment.IsNote || exclude != null) return;
            var residuals = AccumulateResiduals(archive, original, adjustment.Original.Path, null);
            foreach (var t in GroupTotals(f))
            {
                residuals.TryGetValue(t.Key, out var r);
                // Example: a residual taxable amount of 600 with a note of -700 gives -100 and
                // throws, while -600 leaves zero and is allowed. A key that the original doesn't
                // have starts at zero, so any negative amount under it throws.
                if (r.Imponibile + t.Value.Imponibile < 0 || r.Iva + t.Value.Iva < 0) throw new UserActionException("La nota supera il residuo del documento originale");
            }
        }
        /// <summary>
        /// Builds the self-invoice proposal from the received document at path: its seller, the
        /// owner as buyer, and one line per reverse-charge (N6) summary of the body numbered
        /// number. Summaries of other natures are left out and flagged in HasExcludedRows.
        /// </summary>
        private static FatturaData BuildFromSource(string path, Company owner, string number, DateTime date, string type, bool note)
        {
            var doc = InvoiceXmlValidator.Read(path);
            var seller = doc.Root!.Element("FatturaElettronicaHeader")!.Element("CedentePrestatore")!;
            // Single throws when no body, or more than one body, carries this number.
            var body = doc.Root.Elements("FatturaElettronicaBody").Single(b => ElementText(b.Element("DatiGenerali")!, "Numero") == number);
            var summaries = body.Descendants("DatiRiepilogo").ToList();
            // Rows keep absolute values whatever the source sign; the sign is applied later
            // through ScaleLineAmounts.
            var rows = summaries.Where(r => ElementText(r, "Natura").StartsWith("N6", StringComparison.Ordinal))
                .Select(r => new InternalReverseChargeRow { Nature = ElementText(r, "Natura"), Net = Math.Abs(ElementDecimal(r, "ImponibileImporto")), Reference = ElementText(r, "RiferimentoNormativo") }).ToList();
            var name = ElementText(seller, "Denominazione");
            // Falls back to first name and surname when there is no company name.
            var supplier = new Company { Denominazione = name.Length > 0 ? name : (ElementText(seller, "Nome") + " " + ElementText(seller, "Cognome")).Trim(),
                PartitaIva = ElementText(seller.Element("DatiAnagrafici")!.Element("IdFiscaleIVA")!, "IdCodice"), CodiceFiscale = ElementText(seller, "CodiceFiscale"),
                RegimeFiscale = ElementText(seller, "RegimeFiscale"), Indirizzo = ElementText(seller.Element("Sede")!, "Indirizzo"), CAP = ElementText(seller.Element("Sede")!, "CAP"),
                Comune = ElementText(seller.Element("Sede")!, "Comune"), Provincia = ElementText(seller.Element("Sede")!, "Provincia"), Nazione = ElementText(seller.Element("Sede")!, "Nazione"), CodiceDestinatario = string.Empty };
            // The number starts empty and the date is today; the number is set later, for example
            // through WithNumber in FromNote.
            var data = new FatturaData { Cedente = supplier, Cessionario = new Client { Denominazione = owner.Denominazione, PartitaIva = owner.PartitaIva, CodiceFiscale = owner.CodiceFiscale ?? string.Empty,
                    Indirizzo = owner.Indirizzo, CAP = owner.CAP, Comune = owner.Comune, Provincia = owner.Provincia, Nazione = owner.Nazione, Pec = owner.Pec, CodiceDestinatario = owner.CodiceDestinatario },
                Documento = new DatiDocumento { TipoDocumento = "TD27", Numero = string.Empty, Data = DateTime.Today, Divisa = "EUR" },
                Linee = rows.Select((r, i) => new Linea { Numero = i + 1, Descrizione = "Reverse charge / intra convertito da " + r.Nature, Quantita = 1, PrezzoUnitario = r.Net, Natura = r.Nature }).ToList() };
            // SourceKey example: seller 123, date year Y, number " a/5 ", type T, not a note gives
            // "123|Y|A/5|T|document". HasExcludedRows is true when at least one summary is not N6.
            data.InternalReverseCharge = new InternalReverseCharge { Issuer = DeepClone(owner), SourcePath = path, SourceHash = InvoiceArchive.FileHash(path),
                SourceKey = string.Join("|", supplier.PartitaIva, date.Year, number.Trim().ToUpperInvariant(), type, note ? "note" : "document"), OriginalNumber = number, OriginalType = type,
                OriginalDate = date, ReceivedAt = date, HasExcludedRows = rows.Count < summaries.Count, Rows = rows };
            return data;
        }

        /// <summary>
        /// Matches "\\?\" or "\\.\", optionally followed by "UNC\", then a character that is not a
        /// backslash. For example, "\\?\C:\x" matches, but "\\server\share" does not.
        /// </summary>
        internal static bool HasDevicePathPrefix(string location)
        {
            return Regex.IsMatch(location, @"^\\\\(\?|\.)\\(UNC\\)?[^\\]");
        }
    

    /// <summary>
    /// Lazy: yields records of the configured type that have a snapshot, read through Read. A
    /// missing XML file throws. A record with no snapshot throws when its XML contains a matching
    /// configured element, and is otherwise skipped.
    /// </summary>
    private static IEnumerable<(ArchivedInvoice Source, FatturaData Data)> Documents(InvoiceArchive archive)
    {
        foreach (var source in LoadArchiveChecked(archive).Where(document => document.DocumentType is Cfg.SS_s622128113))
        {
            if (!File.Exists(source.XmlPath)) throw new UserActionException(Cfg.__S(624637211));
            if (File.Exists(source.XmlPath + Cfg.__S(624564268))) yield return (source, Read(source.XmlPath));
            else if (InvoiceXmlValidator.Read(source.XmlPath)
                     .Descendants(Cfg.__N(624595898)).Any(element => element.Name.LocalName == Cfg.__S(624442033)))
                throw new UserActionException(Cfg.__S(624637621));
        }
    }
}
}
