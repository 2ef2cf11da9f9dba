/*
 * Checks that a credit or debit note on a source invoice fits the source's remaining budget, its
 * SAL rows, its advances and its totals and VAT. It also replays the notes already in the archive
 * onto the amounts still available for SAL rows and invoiced advances, and stores a note inside
 * the invoice XML as base64 JSON chunks that can be read back. Validation draws on the same
 * archive entries that ApplyWork and ApplyAdvance replay. The exclude argument is forwarded to
 * each ledger query.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger
{
    #region invariants

    /// <summary>
    /// The shape check runs first and throws through Require on any failed rule, so later steps can
    /// assume the note, its source and its base resolve. When complete is false, a debit note whose
    /// source has cumulative progress is rejected.
    /// </summary>
    private static void ValidateAllocationNote(InvoiceArchive a, FatturaPA.Core.FatturaData d,
        string exclude, bool complete)
    {
        CheckShape(a, d, true);
        AllocationNote n = d.AllocationNote;
        ArchivedInvoice source = FindByHash(a, n.SourceHash);
        // A debit note on a cumulative source passes only in a complete validation.
        Require(complete
            || n.Kind != AllocationNote.DebitNote
            || !IsCumulative(EditableInvoice.ReadForVariation(source.XmlPath)),
            "L'SAL del Supporto con avanzamenti cumulativi deve riportare ogni SAL precedente.");
        // The note must fit the available budget before it is subtracted (scale -1). The remainder
        // must then still be a valid budget, and the base budget must still cover it.
        Budget op = Available(a, source.XmlPath, d.Documento.TipoDocumento,
            exclude, n.BaseHash);
        ValidateAgainst(op, NoteBudget(n));
        CheckAvailableRows(a, source.XmlPath, d, exclude);
        ApplyScaled(op, NoteBudget(n), -1);
        ValidateBudget(op);
        ValidateAgainst(CreateBudget(Base(a, n.BaseHash), n.BaseHash), op);
        // Only notes of the same kind on the same source feed the cumulative totals and VAT check
        // below.
        List<Entry> existing = Entries(a, exclude)
            .Where(e => e.Data.AllocationNote.SourceHash == n.SourceHash
                     && e.Data.AllocationNote.Kind == n.Kind).ToList();
        // For credit notes, unissued earlier notes count as voided; other kinds check
        // only issued notes against the restore base.
        if (n.Kind == AllocationNote.CreditNote)
            RequireTotalsAndVat(Base(a, n.BaseHash),
                existing.Where(e => e.Issued).Select(e => e.Data).Append(d),
                existing.Where(e => !e.Issued).Select(e => e.Data));
        else
            RequireTotalsAndVat(
                ResolveRestoreBase(a, n.SourceHash, n.BaseHash),
                existing.Where(e => e.Issued).Select(e => e.Data).Append(d),
                Enumerable.Empty<FatturaPA.Core.FatturaData>());
        if (n.Kind == AllocationNote.DebitNote)
        {
            foreach (WorkAllocation item in n.Work)
            {
                WorkProgressStore store = new(a);
                WorkSal sal = store.Sal(item.SalId);
                // Each work allocation's net may not exceed what is still open on its SAL row.
                Require(item.Net <= WorkProgressLedger.Remaining(
                    a, store.Job(item.JobId), sal, exclude)[item.RowId],
                    "Progressivo maggiore della quota del SAL disponibile.");
            }
            // Advances are checked for debit notes only when the note uses a work
            // source, and for other kinds only when it does not.
            if (UsesWorkSource(n))
                foreach (InvoicedAdvance advance in n.Advances)
                    PartialAdvanceLedger.RequireAvailable(
                        a, ResolveInvoicedAdvance(a, advance), advance, exclude);
        }
        else if (!UsesWorkSource(n))
            foreach (InvoicedAdvance advance in n.Advances)
                PartialAdvanceLedger.RequireAvailable(
                    a, ResolveInvoicedAdvance(a, advance), advance, exclude);
    }


    /// <summary>
    /// Issued amounts minus voided amounts must stay within d, both for the invoice totals and for
    /// each (Rate, Nature) VAT group. For example, issued totals of 300 and voided totals of 100
    /// against a Totale of 150 give 200 and fail.
    /// </summary>
    private static void RequireTotalsAndVat(FatturaPA.Core.FatturaData d,
        IEnumerable<FatturaPA.Core.FatturaData> issued,
        IEnumerable<FatturaPA.Core.FatturaData> voided)
    {
        var active = issued.ToList();
        var removed = voided.ToList();
        CheckWithholdingTotals(d, active, removed);
        Require(
            active.Sum(x => x.Totale)
            - removed.Sum(x => x.Totale) <= d.Totale
            && active.Sum(x => x.NetPayable)
               - removed.Sum(x => x.NetPayable) <= d.NetPayable,
            "Le note d'accredito non possono eccedere la fattura.");
        // Sums net and tax per VAT key over the issued documents. Groups that appear only among
        // voided documents are never checked.
        var remainingVat = active.SelectMany(x => x.VatSummaries())
            .GroupBy(s => (s.Rate, s.Nature)).ToDictionary(
                g => g.Key, g => (g.Sum(s => s.Net), g.Sum(s => s.Tax)));
        var removedVat = removed.SelectMany(x => x.VatSummaries())
            .GroupBy(s => (s.Rate, s.Nature)).ToDictionary(
                g => g.Key, g => (g.Sum(s => s.Net), g.Sum(s => s.Tax)));
        CheckAllocationBalance(d, active, removed);
        // ToDictionary throws if d yields two summaries with the same rate and nature.
        var vat = d.VatSummaries(true).ToDictionary(s => (s.Rate, s.Nature));
        foreach (var item in remainingVat)
        {
            // A key with no voided group gives (0, 0), so the issued sums are compared as they
            // are.
            var v = removedVat.GetValueOrDefault(item.Key);
            // A VAT key found in the issued notes but missing from d fails the check outright.
            Require(vat.TryGetValue(item.Key, out FatturaPA.Core.VatSummary s)
                && item.Value.Item1 - v.Item1 <= s.Net
                && item.Value.Item2 - v.Item2 <= s.Tax,
                "Le note d'accredito non possono annullare l'IVA originale.");
        }
    }

    #endregion

    #region application

    /// <summary>
    /// Adjusts the available amount per row id of one SAL by replaying every archived note that has
    /// work allocations. For example, a row with 1000 available, a debit note of 300 and an issued
    /// credit note of 100 ends at 800. A row id missing from available throws.
    /// </summary>
    public static void ApplyWork(InvoiceArchive a, string salId,
        Dictionary<string, decimal> available, string exclude)
    {
        foreach (Entry e in Entries(a, exclude))
        {
            AllocationNote n = e.Data.AllocationNote;
            if (n.Work.Count == 0
                || n.Kind == AllocationNote.CreditNote && !e.Issued)
                continue;
            foreach (WorkAllocation w in n.Work.Where(x => x.SalId == salId))
            {
                Require(available.ContainsKey(w.RowId), "Riga del SAL non trovata.");
                // Credit notes give the row back only once issued; other kinds draw it
                // down even before issue.
                available[w.RowId] += (n.Kind == AllocationNote.CreditNote ?
                    1m : -1m) * w.Net;
            }
        }
    }

    /// <summary>
    /// Replays each archived note's use of the advance whose key matches source onto available,
    /// covering tax amounts, withholdings, pensions and rounding.
    /// </summary>
    public static void ApplyAdvance(InvoiceArchive a, InvoicedAdvance source,
        InvoicedAdvance available, string exclude)
    {
        foreach (Entry e in Entries(a, exclude))
        {
            AllocationNote n = e.Data.AllocationNote;
            // Which kind gives back depends on the source: credit notes on work-sourced
            // notes, debit notes otherwise. Give-backs count only once issued.
            bool increase = UsesWorkSource(n)
                ? n.Kind == AllocationNote.CreditNote
                : n.Kind == AllocationNote.DebitNote;
            if (increase && !e.Issued)
                continue;
            // The factor is +1 for give-backs and -1 otherwise.
            decimal factor = increase ? 1m : -1m;
            foreach (InvoicedAdvance use in n.Advances.Where(x => x.Key == source.Key))
                foreach (AdvanceTaxAmount amount in use.Amounts)
                    available.Amounts.Single(x => AdvanceTaxAmountKey(x)
                        == AdvanceTaxAmountKey(amount)).Net
                        += factor * amount.Net;
            foreach (InvoicedAdvance use in n.Advances.Where(x => x.Key == source.Key))
                foreach (AdvanceWithholding w in use.Withholdings)
                    available.Withholdings.Single(x => x.Type == w.Type
                        && x.Reason == w.Reason
                        && x.IncludePensions == w.IncludePensions).Amount += factor * w.Amount;
            foreach (InvoicedAdvance b in n.Advances.Where(x => x.Key == source.Key))
                AdvancePensionLedger.Shift(available,
                    AdvancePensionLedger.Normalize(source, b), factor);
            // Rounding moves by the taxable of the Variation and MaterialAppropriation components,
            // signed by the source rounding. A zero source rounding or null components leaves it
            // unchanged.
            available.Rounding += (increase ? 1m : -1m)
                * Math.Sign(source.Rounding)
                * (n.Components?.Where(x =>
                    x.Kind is AllocationNoteComponentKind.Variation
                    or AllocationNoteComponentKind.MaterialAppropriation)
                    .Sum(x => x.Taxable) ?? 0m);
        }
    }

    #endregion

    #region XML

    public static IEnumerable<XElement> Metadata(FatturaPA.Core.FatturaData d, int line)
    {
        if (d.AllocationNote is null || line != 1) yield break;
        const int max = 200000;
        string json = DocumentAccounting.JsonValue(d);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        int parts = Math.Max(1, (int)Math.Ceiling(bytes.Length / (double)max));
        for (int i = 0; i < parts; i++)
        {
            // Chunks are cut on bytes, not characters, so a multibyte character may span two
            // parts. ReadMetadata joins the bytes before parsing JSON.
            int start = i * max;
            yield return new XElement(Invoice + "DescrizioneAttachments",
                new XElement(Invoice + "itcilla_doc_id", line),
                new XElement(Invoice + "itcilla_doc_doc_id", line),
                new XElement(Invoice + "itcilla_doc_description",
                    parts == 1
                        ? DocumentAccounting.Marker + "partecipazioni"
                        : DocumentAccounting.Marker + "partecipazioni." + (i + 1)),
                new XElement(Invoice + "itcilla_doc_source_document_invoice",
                    DocumentAccounting.Marker),
                new XElement(Invoice + "itcilla_doc_content_document_invoice",
                    Convert.ToBase64String(
                        bytes, start, Math.Min(max, bytes.Length - start))));
        }
    }

    /// <summary>
    /// Collects the content of every attachment whose source is the marker, in document order, and
    /// returns null when there is none. A missing content element becomes an empty string, which
    /// adds no bytes.
    /// </summary>
    public static AllocationNote? ReadMetadata(XElement body)
    {
        List<string> value = body.Descendants(Invoice + "itcilla_doc_source_document_invoice")
            .Where(x => x.Value == DocumentAccounting.Marker)
            .Select(x => x.Parent?.Element(Invoice + "itcilla_doc_content_document_invoice")?.Value
                         ?? string.Empty).ToList();
        if (value.Count == 0) return null;
        try
        {
            // Each part encodes up to 200000 bytes on its own, so the parts are decoded one by one.
            var parts = value.Select(Convert.FromBase64String).ToList();
            Require(parts.All(x => x.Length <= 200000),
                "Partecipazioni contabili non consistenti nel file.");
            // A null result is turned into a JsonException, so it is reported like invalid base64
            // or JSON.
            return JsonSerializer.Deserialize<AllocationNote>(
                       parts.SelectMany(x => x).ToArray())
                   ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new UserActionException("Partecipazioni contabili non consistenti nel file.");
        }
    }

    /// <summary>
    /// Yields a single hash of the note's canonical form, or nothing when there is no note.
    /// </summary>
    public static IEnumerable<string> Notes(FatturaPA.Core.FatturaData d)
    {
        if (d.AllocationNote is not null)
             yield return Hash(MetadataNote.Canonical(d));
    }

    /// <summary>
    /// Only XML with a description starting with the marker is fully validated.
    /// </summary>
    public static void RequireSendable(InvoiceArchive a, string path)
    {
        if (InvoiceXmlValidator.Read(path).Descendants(
            Invoice + "itcilla_doc_description").Any(x => x.Value
            .StartsWith(DocumentAccounting.Marker, StringComparison.Ordinal)))
            Validate(a, EditableInvoice.ReadForVariation(path), path);
    }

    #endregion
    /// <summary>
    /// Rounds each proportional share to cents and then hands the leftover cents, one each, to the
    /// largest weights, with ties going to the lower index. For example, 10 over weights 1, 1, 1
    /// gives 3.33 each (9.99), so one cent goes to index 0: 3.34, 3.33, 3.33.
    /// </summary>
    private static decimal[] SplitProportionally(decimal value, IReadOnlyList<decimal> weights)
    {
        Require(value >= 0m && weights.Count > 0 && weights.Sum() > 0m,
            "Impossibile distribuire una quota senza righe disponibili.");
        decimal[] result = weights.Select(x => Math.Round(
            value * x / weights.Sum(), 2, MidpointRounding.AwayFromZero)).ToArray();
        // The difference is whole cents when value has at most two decimals. ToInt32 truncates any
        // finer part.
        int cents = decimal.ToInt32((value - result.Sum()) * 100m);
        foreach (int i in Enumerable.Range(0, result.Length)
            .OrderByDescending(x => weights[x]).ThenBy(x => x)
            .Take(Math.Abs(cents)))
            result[i] += Math.Sign(cents) * .01m;
        return result;
    }
}
