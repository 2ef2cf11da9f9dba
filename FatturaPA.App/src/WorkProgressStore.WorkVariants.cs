// Variazioni di importo su un contratto: un giornale per contratto, in cui ogni
// variazione sostituisce interamente le righe della precedente.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public sealed partial class WorkProgressStore
{
    /// <summary>
    /// Each contract's variations live in their own journal directory under Root/variazioni, named
    /// by the validated id, so a malformed id throws before any path is built.
    /// </summary>
    public WorkJournal<WorkVariant> VariantJournal(string id) => new(Path.Combine(Root, "variazioni", ValidateId(id)));
    /// <summary>
    /// Copies by round-tripping through JSON, so rows can be changed on the copy without touching
    /// the source object; the null-forgiving operator treats the deserialized result as non-null.
    /// </summary>
    private static T DeepCopy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// Reads the whole journal and replays it as a chain, starting from the contract itself; each
    /// variation is checked against the rows and date of the one before it, and the first broken
    /// link throws instead of returning a partial list.
    /// </summary>
    public List<WorkVariant> Variants(WorkContract j)
    {
        var all = VariantJournal(j.Id).Read();
        List<WorkContractRow> prev = j.Rows;
        DateTime prevDate = j.Date;
        foreach (WorkVariant v in all)
        {
            // A link must belong to this contract and its current file hash, be reviewed, and
            // carry a reason of 1 to 500 characters after trimming; its date, compared by day
            // only, may not precede the previous link or pass today.
            if (v.JobId != j.Id || v.JobHash != JobHash(j.Id) || !v.Reviewed
                || v.Reason.Trim().Length is < 1 or > 500 || v.Date.Date < prevDate.Date || v.Date.Date > DateTime.Today)
                throw new UserActionException("Catena di variazioni non coerente.");
            // Because prev advances to v.Rows, each variation is checked against its direct
            // predecessor, not against the original contract.
            RequireVariantRows(j, prev, v.Rows);
            prev = v.Rows;
            prevDate = v.Date;
        }
        return all;
    }

    /// <summary>
    /// The contract with its variations applied in order: all of them for a null revision, none
    /// for an empty one, otherwise up to the variation whose journal file has that hash.
    /// </summary>
    public WorkContract EffectiveJob(WorkContract j, string? revision = null)
    {
        // Working on a deep copy keeps the caller's contract untouched while rows, variant number
        // and variant date are overwritten below.
        WorkContract result = DeepCopy(j);
        // An empty revision means the state before any variation, so the journal is not read at
        // all.
        if (revision == string.Empty) return result;
        var journal = VariantJournal(j.Id);
        // Each pass replaces the rows wholesale, so after the loop the result holds the last
        // variation. Example: with three variations and a revision equal to the hash of the second
        // file, the loop returns the rows of the second.
        foreach (WorkVariant v in Variants(j))
        {
            result.Rows = DeepCopy(v.Rows); result.VariantNumber = v.Sequence; result.VariantDate = v.Date;
            if (revision != null && InvoiceArchive.FileHash(journal.PathFor(v.Sequence)) == revision) return result;
        }
        // A non-null revision that matched no variation file throws rather than falling back to
        // the latest rows.
        if (revision != null) throw new UserActionException("Revisione del contratto non trovata tra le variazioni.");
        return result;
    }

    /// <summary>
    /// A variation keeps every row before it, each once, and its rows pass the contract checks.
    /// </summary>
    private static void RequireVariantRows(WorkContract j, List<WorkContractRow> previous, List<WorkContractRow> rows)
    {
        // Validation runs on a copy carrying the proposed rows, so the contract's own rows stay as
        // they are.
        WorkContract copy = DeepCopy(j);
        copy.Rows = rows;
        copy.Validate();
        // Each earlier row id must appear exactly once among the new rows, while new ids beyond
        // those are allowed. Example: previous A,B with new A,B,C passes; A,A,B or A alone throws.
        if (previous.Any(p => rows.Count(r => r.Id == p.Id) != 1)) throw new UserActionException("La variazione deve riportare ogni riga del contratto.");
    }

    // Il SAL vale sul contratto effettivo alla revisione delle variazioni che ha registrato.
    public WorkContract JobForSal(WorkSal s) => EffectiveJob(Job(s.JobId), s.ContractRevisionHash ?? string.Empty);

    /// <summary>
    /// SaveVariant compares this value with the caller's expected head, and NewSal stores it on a
    /// new SAL, treating an empty result as no variations.
    /// </summary>
    public string VariantHead(string jobId) => VariantJournal(jobId).Hash();

    public string VariantPdfPath(string jobId, int sequence) => Path.Combine(Root, "varianti", ValidateId(jobId) + ".v" + sequence + ".pdf");

    public void GenerateVariantPdf(WorkContract original, int sequence)
    {
        // Going through Variants validates the whole chain before anything is printed; Single
        // throws if the sequence is missing or repeated.
        List<WorkVariant> all = Variants(original);
        WorkVariant v = all.Single(x => x.Sequence == sequence);
        // Sequence 1 is compared with the original contract rows, any later one with the variation
        // numbered just before it.
        List<WorkContractRow> prev = sequence == 1 ? original.Rows : all.Single(x => x.Sequence == sequence - 1).Rows;
        var lines = new List<string> { "VARIAZIONE CONTRATTUALE" };
        lines.Add($"Contratto {original.Number} del {original.Date:dd/MM/yyyy} - variazione n. {v.Sequence} del {v.Date:dd/MM/yyyy}");
        lines.Add("Cedente: " + original.Seller.Denominazione + " - P.IVA " + original.Seller.PartitaIva);
        lines.Add("Committente: " + original.Customer.DisplayName);
        lines.Add("Motivo: " + v.Reason);
        lines.Add("");
        foreach (WorkContractRow r in v.Rows)
        {
            // A row that the previous state lacks starts from zero, so an added row shows its full
            // amount as the difference.
            decimal before = prev.SingleOrDefault(x => x.Id == r.Id)?.Net ?? 0m;
            lines.Add($"{r.Description}: da {before:N2} a {r.Net:N2} (differenza {r.Net - before:N2}), IVA {r.Rate:0.##}% {r.Nature} - rif. {r.Reference}");
        }
        lines.Add($"Totale imponibile precedente {prev.Sum(x => x.Net):N2}, nuovo totale {v.Rows.Sum(x => x.Net):N2} euro");
        lines.Add("Documento generato dal registro SAL.");
        WorkReportPdf.Generate(lines, VariantPdfPath(original.Id, sequence));
    }

    // Ogni riga non può scendere sotto quanto già avanzato dai SAL collegati.
    public void SaveVariant(WorkContract original, WorkVariant v, string expectedHead)
    {
        // The lock, the same one SaveJob and SaveSal take, is held from the first read until the
        // append.
        using var _ = new InvoiceAllocationLock(archive);
        // The contract is reloaded from disk instead of relying on the object passed in.
        WorkContract j = Job(original.Id);
        j.Validate();
        // A null revision gives the rows after every existing variation, the baseline the new one
        // must keep.
        WorkContract old = EffectiveJob(j, null);
        WorkVariant? prior = Variants(j).LastOrDefault();
        // expectedHead detects a variation appended since the caller loaded, and the JobHash check
        // detects an edited contract file.
        if (VariantHead(j.Id) != expectedHead || v.JobHash != JobHash(j.Id) || v.JobId != j.Id)
            throw new UserActionException("Contratto o variazioni modificati da un'altra sessione: ricarica.");
        // The date may not precede the last variation, or the contract date when there is none,
        // nor pass today, and no SAL may be dated after it.
        if (!v.Reviewed || v.Reason.Trim().Length is < 1 or > 500
            || v.Date.Date < (prior?.Date ?? j.Date).Date || v.Date.Date > DateTime.Today
            || Sals(j.Id).Any(s => s.Date.Date > v.Date.Date))
            throw new UserActionException("Variazione non valida: controlli le firme (sul giorno della variazione) dei SAL.");
        RequireVariantRows(j, old.Rows, v.Rows);
        // Comparing serialized JSON treats a variation with identical rows in identical order as
        // no change.
        if (JsonSerializer.Serialize(old.Rows) == JsonSerializer.Serialize(v.Rows))
            throw new UserActionException("Questa variazione non modifica gli importi disponibili.");
        Dictionary<string, decimal> left = JobRemaining(j, null);
        foreach (WorkContractRow row in old.Rows)
        {
            // Advanced is the current net minus what remains, that is, what the SALs already
            // consumed. Example: net 1000 with 300 remaining gives 700, so the new net for that
            // row must be at least 700.
            decimal advanced = row.Net - left[row.Id];
            if (v.Rows.Single(x => x.Id == row.Id).Net < advanced)
                throw new UserActionException("Variazione non copribile: riduce sotto l'importo già avanzato.");
        }
        VariantJournal(j.Id).Append(v, expectedHead);
    }
}
