// WorkProgressStore — il registro dei SAL. Ogni record (contratto o SAL) è un file JSON
// riscritto in sede sotto Root. Prima di essere sovrascritto, un record esistente viene
// COPIATO sotto copie/<id>/. La verifica dell'hash atteso e la scrittura avvengono sotto
// l'allocation lock dell'archivio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public sealed partial class WorkProgressStore
{
    /// <summary>
    /// Every path the store builds hangs off this archive's root, and the save methods take this
    /// archive's allocation lock.
    /// </summary>
    private readonly InvoiceArchive archive;
    public WorkProgressStore(InvoiceArchive archive) => this.archive = archive;
    public string Root => Path.Combine(archive.Root, "work");

    /// <summary>
    /// The id must be a hyphenated GUID, the form the contracts and SALs are created with. Because
    /// it cannot hold separators or "..", every path built from it stays under Root.
    /// </summary>
    private static string ValidateId(string id)
    {
        // The anchored pattern accepts only the 8-4-4-4-12 groups of hex digits, in either case.
        if (!Regex.IsMatch(id, "^[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}$"))
            throw new UserActionException("Id avanzamento non valido.");
        return id;
    }
    public string JobPath(string id) => Path.Combine(Root, "contratti", ValidateId(id) + ".json");
    public string SalPath(string id) => Path.Combine(Root, "sal", ValidateId(id) + ".json");
    /// <summary>
    /// A file whose JSON deserializes to null becomes a user error; a missing file or malformed
    /// JSON surfaces as the exceptions that File.ReadAllText and JsonSerializer raise.
    /// </summary>
    public WorkContract Job(string id) => JsonSerializer.Deserialize<WorkContract>(File.ReadAllText(JobPath(id))) ?? throw new UserActionException("Contratto non leggibile.");
    public WorkSal Sal(string id) => JsonSerializer.Deserialize<WorkSal>(File.ReadAllText(SalPath(id))) ?? throw new UserActionException("SAL non leggibile.");
    /// <summary>
    /// These hashes of the bytes on disk are the concurrency tokens the save methods compare with
    /// the value the caller loaded.
    /// </summary>
    public string JobHash(string id) => InvoiceArchive.FileHash(JobPath(id));
    public string SalHash(string id) => InvoiceArchive.FileHash(SalPath(id));

    /// <summary>
    /// Reads every contract file and keeps those whose seller VAT number matches the owner's,
    /// newest date first with id as tie-break; a missing directory gives an empty list.
    /// </summary>
    public List<WorkContract> Jobs(Company owner) => Directory.Exists(Path.Combine(Root, "contratti")) ? Directory.EnumerateFiles(Path.Combine(Root, "contratti"), "*.json").Select(JsonHelpers.Read<WorkContract>).Where(j => j.Seller.PartitaIva == owner.PartitaIva).OrderByDescending(j => j.Date).ThenBy(j => j.Id).ToList() : [];
    /// <summary>
    /// Scans every SAL file, keeps those of the given contract and orders them by phase, cancelled
    /// ones included; a missing directory gives an empty list.
    /// </summary>
    public List<WorkSal> Sals(string jobId) => Directory.Exists(Path.Combine(Root, "sal")) ? Directory.EnumerateFiles(Path.Combine(Root, "sal"), "*.json").Select(JsonHelpers.Read<WorkSal>).Where(s => s.JobId == jobId).OrderBy(s => s.Phase).ToList() : [];

    private static void WriteJson(string path, object record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing goes to a uniquely named sibling that is then moved over the target with
        // overwrite, so the target is not written in place; the finally removes the temporary file
        // if the write or the move failed.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".json";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void SaveJob(WorkContract j, string? expectedHash = null)
    {
        using var _ = new InvoiceAllocationLock(archive);
        j.Validate();
        string path = JobPath(j.Id);
        // Contract numbers are unique per seller, and the same id is excluded so that a record can
        // be saved over itself.
        if (Jobs(j.Seller).Any(other => other.Number == j.Number && other.Id != j.Id))
            throw new UserActionException("Esiste già un contratto con questo numero.");
        // An update requires the hash the caller loaded, while a create must not pass one; a hash
        // with no file means the contract was deleted meanwhile.
        if (File.Exists(path))
        {
            if (expectedHash == null || JobHash(j.Id) != expectedHash) throw new UserActionException("Il contratto è stato modificato da un'altra sessione: ricarica.");
            WorkProgressLedger.RequireSources(archive, Job(j.Id));
            // Modificabile solo finché cedente, numero e data restano gli stessi e nessun SAL
            // o variazione vi fa riferimento.
            WorkContract prev = Job(j.Id);
            // A change of seller, number or date, or any existing SAL or variation, blocks the
            // whole update, even when only the rows differ.
            if (prev.Seller.PartitaIva != j.Seller.PartitaIva || prev.Number != j.Number || prev.Date.Date != j.Date.Date || Sals(j.Id).Count > 0 || Variants(prev).Count > 0)
                throw new UserActionException("Il contratto ha già variazioni o SAL collegati: righe, importi e cliente non sono più modificabili (le variazioni, da VP-01, correggeranno il rimanente).");
            // The current file is copied under copie/<id> with a random name before WriteJson
            // replaces it.
            string copy = Path.Combine(Root, "copie", j.Id, Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(path, copy);
        }
        else if (expectedHash != null) throw new UserActionException("Il contratto indicato non esiste più.");
        WriteJson(path, j);
    }

    // Per-riga RIMANENTE: contratto effettivo − Σ SAL collegati al contratto.
    // `excludeSal` permette di ricalcolare escludendo il SAL in revisione.
    public Dictionary<string, decimal> JobRemaining(WorkContract j, string? excludeSal = null)
    {
        // Starts from the rows after all variations and subtracts each SAL except cancelled ones
        // and excludeSal. Example: a row of net 1000 with SALs of 200 and 300 leaves 500.
        WorkProgressLedger.RequireSources(archive, j);
        var left = EffectiveJob(j, null).Rows.ToDictionary(r => r.Id, r => r.Net);
        foreach (WorkSal s in Sals(j.Id).Where(x => x.Id != excludeSal && !x.Cancelled))
        {
            // Each counted SAL must be bound to the current contract hash, be reviewed, and have
            // at least one row, distinct row ids and positive amounts.
            if (s.JobHash != JobHash(j.Id) || !s.Reviewed || s.Rows.Count == 0
                || s.Rows.Select(r => r.RowId).Distinct().Count() != s.Rows.Count || s.Rows.Any(r => r.Net <= 0))
                throw new UserActionException("Un SAL collegato non è integro.");
            // Rows are checked against the revision the SAL recorded and then against the
            // effective rows, so a row missing from either one throws.
            WorkContract revision = JobForSal(s);
            if (s.Rows.Any(r => revision.Rows.All(cr => cr.Id != r.RowId)))
                throw new UserActionException("Un SAL collegato fa riferimento a righe inesistenti.");
            foreach (WorkSalRow sr in s.Rows)
            {
                if (!left.ContainsKey(sr.RowId)) throw new UserActionException("SAL collegato a una riga non appartenente al contratto.");
                left[sr.RowId] -= sr.Net;
            }
        }
        // A negative remaining means the recorded SALs exceed the effective contract; this throws
        // instead of returning.
        if (left.Any(kv => kv.Value < 0)) throw new UserActionException("Una riga sarebbe avanzata oltre il contratto.");
        return left;
    }

    public WorkSal NewSal(WorkContract j)
    {
        var s = Sals(j.Id);
        // Phase is one past the highest existing phase, cancelled SALs included, so gaps are not
        // refilled.
        int p = s.Count == 0 ? 1 : s.Max(x => x.Phase) + 1;
        // The revision is stored as null when the journal head is empty. The number falls back to
        // the current year when "SAL p/number" would exceed 20 characters, the limit SaveSal
        // enforces.
        return new WorkSal { JobId = j.Id, JobHash = JobHash(j.Id), ContractRevisionHash = (VariantHead(j.Id) is { Length: > 0 } v ? v : null), Phase = p, Number = $"SAL {p}/{j.Number}".Length > 20 ? $"SAL {p}/{DateTime.Today.Year}" : $"SAL {p}/{j.Number}", Date = DateTime.Today };
    }

    // Il PDF viene generato in un file temporaneo, poi si scrive il JSON e infine il PDF
    // prende il suo posto. `expectedHash` è l'hash del file sullo schermo quando il record
    // esiste già; tutto avviene dentro l'allocation lock, come per le fatture.
    public void SaveSal(WorkSal s, string? expectedHash = null)
    {
        using var _ = new InvoiceAllocationLock(archive);
        WorkContract job = Job(s.JobId);
        job.Validate();
        WorkContract revision = JobForSal(s);
        string path = SalPath(s.Id);
        // A new SAL must carry the current variation head, with null counting as empty, so it
        // cannot be created against outdated rows.
        if (!File.Exists(path) && (s.ContractRevisionHash ?? string.Empty) != VariantHead(job.Id))
            throw new UserActionException("Le variazioni contrattuali sono cambiate: riapri il SAL da VP-01 prima di salvarlo.");
        // A SAL dated before its revision's variation date, or naming rows that revision lacks, is
        // rejected.
        if ((revision.VariantDate is { } vd && s.Date.Date < vd.Date) || s.Rows.Any(r => revision.Rows.All(x => x.Id != r.RowId)))
            throw new UserActionException("Contratto o variazioni modificati da un'altra sessione: ricarica prima di salvare il SAL.");
        List<WorkSal> others = Sals(job.Id);
        // Checks the id format, the binding to the current contract hash, a number of 1 to 20
        // characters without control characters, a phase from 1 to 999, a date between the
        // contract date and today, the review flag and notes of at most 500 characters.
        bool bad = !Regex.IsMatch(s.Id, "^[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}$") || s.JobHash != JobHash(job.Id) || (s.Number.Length is < 1 or > 20) || s.Number.Any(char.IsControl) || s.Phase is < 1 or > 999 || s.Date.Date < job.Date.Date || s.Date.Date > DateTime.Today || !s.Reviewed || s.Notes.Length > 500;
        if (bad) throw new UserActionException("Dati SAL non validi.");
        // Numbers are unique within one contract among SALs with the same Revision value.
        if (others.Any(x => x.Id != s.Id && x.Number == s.Number && x.Revision == s.Revision)) throw new UserActionException("Esiste già un SAL con questo numero.");
        if (s.Rows.Count == 0 || s.Rows.Select(r => r.RowId).Distinct().Count() != s.Rows.Count || s.Rows.Any(r => r.Net <= 0)) throw new UserActionException("Righe SAL non valide.");
        // Un SAL non fa avanzare una riga oltre il contratto, tenuto conto degli altri SAL
        // (il SAL in correzione esclude sé stesso).
        var remaining = JobRemaining(job, s.Id);
        // With 500 left on a row, an amount of 500 passes and 500.01 throws; a row id absent from
        // the remaining map also throws.
        foreach (WorkSalRow r in s.Rows)
            if (!remaining.TryGetValue(r.RowId, out decimal left) || r.Net > left) throw new UserActionException("Import refs:o superano il rimanente del contratto.");
        if (File.Exists(path))
        {
            if (expectedHash == null || SalHash(s.Id) != expectedHash) throw new UserActionException("Il SAL è stato modificato da un'altra sessione: ricarica.");
            WorkSal prev = Sal(s.Id);
            // An existing SAL keeps its recorded revision, contract, number, date and phase; while
            // its revision is not the head it can only be saved as cancelled, cancellation cannot
            // be undone, and a SAL the ledger reports as referenced cannot be saved at all.
            if (prev.ContractRevisionHash != s.ContractRevisionHash || ((prev.ContractRevisionHash ?? string.Empty) != VariantHead(job.Id) && !s.Cancelled) || prev.JobId != s.JobId || prev.Number != s.Number || prev.Date.Date != s.Date.Date || prev.Phase != s.Phase || (prev.Cancelled && !s.Cancelled) || WorkProgressLedger.IsReferenced(archive, job, prev)) throw new UserActionException("Il SAL ha già un'emissione collegata: numero, data e fase non sono modificabili.");
        }
        else if (expectedHash != null) throw new UserActionException("Il SAL indicato non esiste più." );
        // The PDF is rendered to a staging file first, so a rendering failure leaves the stored
        // JSON and PDF untouched.
        string staging = path + "." + Guid.NewGuid().ToString("N") + ".pdf";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // The remaining total passed to the PDF excludes this SAL.
            WorkProgressPdf.Generate(EffectiveJob(job, null), s, JobRemaining(job, s.Id).Values.Sum(), staging);
            // The old JSON bytes are kept in memory so they can be restored if the write or the
            // PDF move fails.
            byte[]? oldJson = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // Before anything is overwritten, the current JSON and, if present, the PDF are copied
            // into a new directory under copie/<id>.
            if (oldJson != null) { string backupDir = Path.Combine(Root, "copie", s.Id, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backupDir); File.Copy(path, Path.Combine(backupDir, "pdf.bin")); if (File.Exists(Path.ChangeExtension(path, ".pdf"))) File.Copy(Path.ChangeExtension(path, ".pdf"), Path.Combine(backupDir, "xml.bin")); }
            try { WriteJson(path, s); File.Move(staging, Path.ChangeExtension(path, ".pdf"), true); }
            catch { if (oldJson != null) File.WriteAllBytes(path, oldJson); else if (File.Exists(path)) File.Delete(path); throw; }
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    // Storno di un SAL: ri-archiviamo il record marcato e rigeneriamo il PDF.
    public void CancelSal(string id, string hash)
    {
        // The stored record is reloaded and only the flag changes; SaveSal then runs every check
        // with the caller's hash, so a SAL that fails them cannot be cancelled either.
        WorkSal sal = Sal(id);
        sal.Cancelled = true;
        SaveSal(sal, hash);
    }
}
