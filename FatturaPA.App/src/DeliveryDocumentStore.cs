/*
 * Keeps each delivery note as an indented JSON file plus a PDF, both named by the note's GUID, in
 * a Bolle folder under the archive root. Load reads every JSON file and keeps the notes whose
 * seller VAT number matches the owner; NextNumber and Save both build on it. Save holds an
 * InvoiceAllocationLock for its whole run. It checks numbering and an expected file hash, copies
 * the old files into _Revisioni, and replaces the JSON and PDF through temporary files. Cancel is
 * Save with the Cancelled flag set, because Save refuses any other change to number, date or
 * cancellation.
 */
namespace FatturaPA.App;

using FatturaPA.Core;
using System.Text.Json;

public sealed class DeliveryDocumentStore(InvoiceArchive archive)
{
    private readonly InvoiceArchive _archive = archive;
    public string Root => Path.Combine(_archive.Root, "Bolle");
    /// <summary>
    /// Trims both sides and ignores case, so " ab " equals "AB"; two nulls count as equal.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Ids become file names, so they must be hyphenated GUIDs, as DeliveryDocument creates them,
    /// before any path is built. "../x" throws.
    /// </summary>
    private static string SafeId(string id) => System.Text.RegularExpressions.Regex.IsMatch(id, @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$") ? id : throw new UserActionException("Identificativo bolla non valido.");
    public string JsonPath(string id) => Path.Combine(Root, SafeId(id) + ".json");
    public string PdfPath(string id) => Path.Combine(Root, SafeId(id) + ".pdf");
    public DeliveryDocument Read(string id) => JsonSerializer.Deserialize<DeliveryDocument>(File.ReadAllText(JsonPath(id))) ?? throw new UserActionException("Bolla non leggibile.");
    public List<DeliveryDocument> Load(Company owner)
    {
        if (!Directory.Exists(Root)) return [];
        var result = new List<DeliveryDocument>();
        foreach (var file in Directory.EnumerateFiles(Root, "*.json"))
        {
            // The file name goes back through SafeId, so a .json file whose name is not a GUID
            // makes Read, and with it Load, throw.
            var document = Read(Path.GetFileNameWithoutExtension(file));
            if (Same(document.Seller.PartitaIva, owner.PartitaIva)) result.Add(document);
        }
        // Newest date first; notes on the same date sort by number, ordinal and case-insensitive.
        return result.OrderByDescending(document => document.Date).ThenBy(document => document.Number, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public string NextNumber(Company owner, int year)
    {
        // Takes numbers from all of the owner's notes in that year, whatever the customer,
        // cancelled ones included.
        var used = Load(owner).Where(document => document.Date.Year == year).Select(document => document.Number).ToHashSet();
        for (var progressive = 1; progressive < int.MaxValue; progressive++)
        {
            // Returns the first gap: with DDT-1 and DDT-3 used in the year, the result is DDT-2.
            var number = $"DDT-{progressive}/{year}";
            if (!used.Contains(number)) return number;
        }
        throw new UserActionException("Numerazione bolle non disponibile.");
    }
    public string Hash(string id) => InvoiceArchive.FileHash(JsonPath(id));
    public void Save(DeliveryDocument document, string? expectedHash = null)
    {
        using var allocation = new InvoiceAllocationLock(_archive);
        document.Validate();
        Directory.CreateDirectory(Root);
        var existing = Load(document.Seller);
        // The duplicate-number rule applies only when the other note's customer has the same tax
        // identity.
        if (existing.Any(other => other.Id != document.Id && other.Customer.MatchesTaxIdentity(document.Customer) && other.Number == document.Number)) throw new UserActionException("Identificativo e numero bolla devono coincidere per la stessa cessionaria.");
        var target = JsonPath(document.Id);
        var current = existing.SingleOrDefault(other => other.Id == document.Id);
        // A JSON file already on disk means an update: the caller must pass the hash it read, and
        // any change to the file since then throws.
        if (File.Exists(target))
        {
            if (expectedHash == null || Hash(document.Id) != expectedHash) throw new UserActionException("La bolla è stata modificata da un altro utente. Ricaricare prima di salvare.");
            // current is null when the file exists but Load filtered it out because its seller
            // does not match.
            if (current is null) throw new UserActionException("La bolla esistente non è disponibile.");
            // Number and calendar day are fixed once saved, and cancellation can only go from
            // false to true, as Cancel does.
            if (current.Number != document.Number || current.Date.Date != document.Date.Date || (current.Cancelled && !document.Cancelled)) throw new UserActionException("Utilizza Annulla per gestire annullo o ripristino della bolla.");
            if (DeliveryBillingLedger.IsReferenced(_archive, current)) throw new UserActionException("La bolla è già fatturata e non può essere modificata.");
        }
        else if (expectedHash != null) throw new UserActionException("La bolla non esiste più. Ricaricare l'elenco prima di salvare.");
        // Both new files are written beside the target first, so a failed PDF or JSON write leaves
        // the saved note untouched.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        var tempPdf = temp + ".pdf";
        try
        {
            DeliveryDocumentPdf.Generate(document, tempPdf);
            File.WriteAllText(temp, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
            if (current is not null)
            {
                // Each update copies the previous JSON and PDF into a new GUID folder under
                // _Revisioni/<id> before overwriting them.
                var revisions = Path.Combine(Root, "_Revisioni", document.Id, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(revisions);
                File.Copy(target, Path.Combine(revisions, "bolla.json"));
                if (File.Exists(PdfPath(document.Id))) File.Copy(PdfPath(document.Id), Path.Combine(revisions, "documento.pdf"));
            }
            var previous = File.Exists(target) ? File.ReadAllBytes(target) : null;
            try { File.Move(temp, target, overwrite: true); File.Move(tempPdf, PdfPath(document.Id), overwrite: true); }
            catch { if (previous != null) File.WriteAllBytes(target, previous); else if (File.Exists(target)) File.Delete(target); throw; }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); if (File.Exists(tempPdf)) File.Delete(tempPdf); }
    }
    public void Cancel(string id, string hash)
    {
        var document = Read(id);
        document.Cancelled = true;
        Save(document, hash);
    }
}
