/*
 * Builds draft credit and debit notes against a base invoice kept in an archive, and merges credit
 * notes into one cumulative invoice. Archived files are identified by the SHA-256 hash of their
 * content. A credit note's base is its source file, while a debit note takes the base named in its
 * source's note. What is still open on a base starts from the base's budget or rows, then applies
 * each other archived note on that base, credit notes with sign -1 and other kinds with +1.
 * PrepareRows builds and checks a draft from chosen rows, and WithNoteStamp can then replace its
 * stamp and check it again.
 */
using FatturaPA.Core;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger
{
    /// <summary>
    /// One selectable row of the base invoice, with its full and still open net and quantity;
    /// AvailableRows sets AlreadyAllocated once any other note on the base targets its Id.
    /// </summary>
    public sealed class RowOption
    {
        public string Effect { get; set; } = string.Empty;
        public int FiscalSign { get; set; } = 1;
        public string Id { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal Rate { get; set; }
        public string Nature { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public decimal FullNet { get; set; }
        public decimal FullQuantity { get; set; }
        public decimal Net { get; set; }
        public decimal Quantity { get; set; }
        public WorkAllocation? Work { get; set; }
        public InvoicedAdvance? Advance { get; set; }
        public AdvanceTaxAmount? Tax { get; set; }
        public int Line { get; set; }
        public bool Withholding { get; set; }
        /// <summary>
        /// Defaults to -1, which no List index can equal, so a newly created row refers to no list
        /// position.
        /// </summary>
        public int ContributionIndex { get; set; } = -1;
        public bool RootContribution { get; set; }
        public bool AlreadyAllocated { get; set; }
    }

    /// <summary>
    /// The work, advance and component amounts a note may still take from a base; ApplyScaled
    /// adjusts it as other notes are counted.
    /// </summary>
    public sealed class Budget
    {
        /// <summary>
        /// These lists start empty rather than null, though the setters still accept null.
        /// </summary>
        public List<FatturaPA.Core.AllocationNoteComponent> Components { get; set; } = [];
        public List<WorkAllocation> Work { get; set; } = [];
        public List<InvoicedAdvance> Advances { get; set; } = [];
    }

    /// <summary>
    /// Being a record, two entries compare equal when their item, data and issued flag are equal.
    /// </summary>
    public sealed record Entry(ArchivedInvoice Item, FatturaPA.Core.FatturaData Data, bool Issued);

    /// <summary>A settlement groups single credit notes, so it shares their kind.</summary>
    const string NoteCreditSettlement = AllocationNote.CreditNote;
    const string NoteCreditVariation = AllocationNoteKinds.Cumulative;
    /// <summary>
    /// The empty namespace, so elements named as Invoice + "..." carry no namespace.
    /// </summary>
    static readonly XNamespace Invoice = XNamespace.None;

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters; bytes 0x0A then 0xFF
    /// would start the result with "0aff".
    /// </summary>
    static string Hash(string text)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Invariant culture keeps the dot as separator and adds no grouping, so 1234.5 becomes
    /// "1234.50".
    /// </summary>
    static string FormatMoney(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the id unchanged; the note argument plays no part.
    /// </summary>
    static string VariationNoteRowId(string id, AllocationNote note) => id;

    /// <summary>
    /// An advance withholding matches the actual one only when type, reason and rate are all equal.
    /// </summary>
    static bool IncludeAdvanceWithholding(Withholding actual, AdvanceWithholding item) =>
        item.Type == actual.Type && item.Reason == actual.Reason && item.Rate == actual.Rate;

    /// <summary>
    /// FindByHash picks the archived file whose content hash matches, and that file's XML is read
    /// for editing.
    /// </summary>
    static FatturaData Load(InvoiceArchive archive, string hash) => EditableInvoice.ReadForVariation(FindByHash(archive, hash).XmlPath);

    /// <summary>
    /// Only document type and currency are compared; number and date may differ.
    /// </summary>
    static bool SameShape(DatiDocumento actual, DatiDocumento other) => actual.TipoDocumento == other.TipoDocumento && actual.Divisa == other.Divisa;

    /// <summary>
    /// Matches on number and calendar day, ignoring time of day; SingleOrDefault gives null when
    /// nothing matches and throws when more than one file does.
    /// </summary>
    static string? ArchivedHash(InvoiceArchive archive, string number, DateTime date) =>
        LoadWarningFree(archive).Where(i => i.Number == number && i.Date.Date == date.Date).Select(i => InvoiceArchive.FileHash(i.XmlPath)).SingleOrDefault();

    /// <summary>Archived documents with this number and date, with their causali joined.</summary>
    static List<(string Causale, string XmlPath)> Documents(InvoiceArchive archive, DatiDocumento document) =>
        [.. LoadWarningFree(archive).Where(i => i.Number == document.Numero && i.Date.Date == document.Data.Date)
            .Select(i => (string.Concat(InvoiceXmlValidator.Read(i.XmlPath).Descendants("Causale").Select(x => x.Value)), i.XmlPath))];

    /// <summary>What the note takes of a component; signed, a component of the opposite direction counts negative.</summary>
    static decimal NoteCapacitySigned(this FatturaData note, AllocationNoteComponent component, bool signed) =>
        note.AllocationNote?.Components?.Where(x => x.Id == component.Id).Sum(x => signed ? x.Direction * component.Direction * x.Amount : x.Amount) ?? 0m;

    /// <summary>Archived notes, leaving out the excluded file and the chain of documents it corrects.</summary>
    public static List<Entry> Entries(InvoiceArchive archive, string? exclude)
    {
        var chain = CollectCorrectionChain(archive, exclude);
        // Entries whose XML file is gone are dropped before reading, and files read without an
        // AllocationNote are dropped after.
        return [.. LoadWarningFree(archive).Where(i => !chain.Contains(i.Id) && File.Exists(i.XmlPath))
            .Select(i => new Entry(i, EditableInvoice.ReadForVariation(i.XmlPath), Issued(archive, i)))
            .Where(e => e.Data.AllocationNote is not null)];
    }

    /// <summary>
    /// New lists are built, so ApplyScaled adding to or removing from the budget's lists leaves the
    /// note's lists as they were; null Components become an empty list.
    /// </summary>
    static Budget NoteBudget(AllocationNote note) => new() { Components = [.. note.Components ?? []], Work = [.. note.Work], Advances = [.. note.Advances] };

    /// <summary>A credit note is based on its source; a debit note on the base of the note it restores.</summary>
    static string NoteBase(FatturaData original, string path, string type) =>
        type == "TD04" ? InvoiceArchive.FileHash(path) : original.AllocationNote?.BaseHash ?? string.Empty;

    /// <summary>The base budget less what the other notes on the same base took (credits) or gave back (debits).</summary>
    static Budget Available(InvoiceArchive archive, string sourcePath, string type, string? exclude, string? cumulativeBaseHash)
    {
        // The source is resolved and checked first, since a debit note's base hash comes from the
        // note inside it.
        var baseHash = NoteBase(ResolveCheckedInvoice(archive, sourcePath, type, cumulativeBaseHash), sourcePath, type);
        var budget = CreateBudget(Base(archive, baseHash), baseHash);
        // Notes carrying Credits, the cumulative ones, are not applied here. Example: a base work
        // row of 1000, one credit note taking 300 and one debit note giving 100 back leave 800
        // open.
        foreach (var entry in Entries(archive, exclude).Where(e => e.Data.AllocationNote!.BaseHash == baseHash && e.Data.AllocationNote.Credits is null))
            ApplyScaled(budget, NoteBudget(entry.Data.AllocationNote!), entry.Data.AllocationNote!.Kind == AllocationNote.CreditNote ? -1 : 1);
        return budget;
    }

    /// <summary>The rows of the base with what the other notes on it took or gave back.</summary>
    public static List<RowOption> AvailableRows(InvoiceArchive archive, string path, string type, string? exclude, string? cumulativeBaseHash)
    {
        var baseHash = NoteBase(ResolveCheckedInvoice(archive, path, type, cumulativeBaseHash), path, type);
        var options = BuildAllocationRows(archive, Base(archive, baseHash), baseHash);
        // Only notes that list Rows are applied; notes without rows leave the options as built.
        foreach (var entry in Entries(archive, exclude).Where(e => e.Data.AllocationNote!.BaseHash == baseHash && e.Data.AllocationNote.Rows is not null))
        {
            // Rows whose Target matches no option Id are dropped before any amounts are
            // accumulated.
            var rows = MatchNoteRows(entry.Data.AllocationNote!, options);
            AccumulateRowAmounts(options, rows, entry.Data.AllocationNote!.Kind == AllocationNote.CreditNote ? -1 : 1);
            // The flag is set even when credits and debits together bring a row back to its full
            // amounts.
            foreach (var option in options.Where(o => rows.Any(r => r.Target == o.Id))) option.AlreadyAllocated = true;
        }
        return options;
    }

    static IReadOnlyList<AllocationNoteRow> MatchNoteRows(AllocationNote note, List<RowOption> options) =>
        (note.Rows ?? []).Where(r => options.Any(o => o.Id == r.Target)).ToList();

    /// <summary>The note invoice on base o: its lines, withholdings and contributions come from the note.</summary>
    static FatturaData Draft(FatturaData o, AllocationNote note, string number, DateTime date)
    {
        // The note's own stamp takes precedence over the base's, and ChargeCustomer is cleared on
        // the copy.
        var stamp = (note.NoteStamp ?? o.Stamp).Copy();
        stamp.ChargeCustomer = false;
        // TD04 for credit notes and TD05 for any other kind; parties, references and work phases
        // are the base's own objects, while VatPayment is copied.
        var result = new FatturaData
        {
            Documento = new DatiDocumento { TipoDocumento = note.Kind == AllocationNote.CreditNote ? "TD04" : "TD05", Divisa = o.Documento.Divisa, Data = date, Numero = number },
            Cedente = o.Cedente, Cessionario = o.Cessionario, Linee = BuildNoteLines(o, note),
            RelatedInvoice = new InvoiceReference(note.SourceNumber, note.SourceDate), VatPayment = o.VatPayment.Copy(), Stamp = stamp,
            DocumentReferences = o.DocumentReferences, WorkProgressPhases = o.WorkProgressPhases,
            DocumentRounding = SumComponentAmounts(o, note), AllocationNote = note
        };
        // Called only after the result exists, because it receives the finished invoice alongside
        // base and note.
        BuildAllocationNote(o, note, result);
        return result;
    }

    /// <summary>Prepares a note that takes the chosen rows of its base.</summary>
    public static FatturaData PrepareRows(InvoiceArchive archive, string path, string type, List<AllocationNoteRow> rows,
        string reason, string number, DateTime date, string? cumulativeBaseHash)
    {
        // Order matters: the source is resolved, its base hash found, the base read and its rows
        // built before the chosen rows become a budget.
        var original = ResolveCheckedInvoice(archive, path, type, cumulativeBaseHash);
        var baseHash = NoteBase(original, path, type);
        var o = Base(archive, baseHash);
        var options = BuildAllocationRows(archive, o, baseHash);
        var budget = BuildBudget(archive, o, baseHash, options, rows);
        // Kind follows the type: TD04 gives a credit note, any other type a debit note. Components
        // stays null when the budget has none, the reason is trimmed and the reviewed date drops
        // its time.
        var note = new AllocationNote
        {
            BaseHash = baseHash, SourceHash = InvoiceArchive.FileHash(path), SourceNumber = original.Documento.Numero,
            SourceDate = original.Documento.Data, Kind = type == "TD04" ? AllocationNote.CreditNote : AllocationNote.DebitNote,
            Reason = reason.Trim(), Rows = rows, RowDescriptions = BuildRowDescriptions(options, rows), Work = budget.Work,
            Advances = budget.Advances, Components = budget.Components.Count > 0 ? budget.Components : null, ReviewedDate = date.Date
        };
        var final = Draft(o, note, number, date.Date);
        CheckShape(archive, final, false);
        return final;
    }

    /// <summary>Gives the draft note the chosen stamp of its own.</summary>
    public static FatturaData WithNoteStamp(InvoiceArchive archive, FatturaData f, StampDuty stamp)
    {
        // AllocationNote must be set. Note and invoice each get a separate Copy of the stamp, and
        // f itself is changed and returned.
        f.AllocationNote!.NoteStamp = stamp.Copy();
        f.Stamp = stamp.Copy();
        CheckShape(archive, f, false);
        return f;
    }

    /// <summary>
    /// Only forwards to BuildCumulativeInvoice with the same arguments.
    /// </summary>
    static FatturaData Prepare(IReadOnlyList<FatturaData> credits, AllocationNote note, string number, DateTime date) =>
        BuildCumulativeInvoice(credits, note, number, date);

    /// <summary>
    /// The cumulative invoice: every credit's lines in order, its contributions and withholdings on
    /// their fixed bases, and per credit its line count, references and totals.
    /// </summary>
    static FatturaData BuildCumulativeInvoice(IReadOnlyList<FatturaData> credits, AllocationNote note, string number, DateTime date)
    {
        // The per-credit lists are reset on the copy n and rebuilt in credit order below.
        var n = DeepCopy(note);
        n.CreditLineCounts = []; n.CreditLineReferences = []; n.CreditContributionReferences = []; n.CreditTotals = [];
        // An empty credits list throws here; the first credit supplies parties, VAT payment,
        // references and phases for the whole invoice.
        var first = credits[0];
        var result = new FatturaData
        {
            Documento = new DatiDocumento { TipoDocumento = n.Kind == NoteCreditVariation ? "TD04" : "TD08", Divisa = "EUR", Data = date, Numero = number },
            Cedente = first.Cedente, Cessionario = first.Cessionario, VatPayment = first.VatPayment.Copy(), Stamp = n.NoteStamp!.Copy(),
            DocumentReferences = first.DocumentReferences, WorkProgressPhases = first.WorkProgressPhases, AllocationNote = n
        };
        foreach (var credit in credits)
        {
            foreach (var line in credit.Linee)
            {
                result.Linee.Add(CloneLineWithReference(line, result.Linee.Count + 1, line.Descrizione, line.Riferimento ?? string.Empty));
                n.CreditLineReferences.Add(line.Riferimento ?? string.Empty);
            }
            n.CreditLineCounts.Add(credit.Linee.Count);
            foreach (var contribution in credit.Contributions)
            {
                // ManualBase fixes the base computed on the credit alone, so merging the lines of
                // all credits cannot change it.
                var copy = contribution.Copy(); copy.ManualBase = contribution.Base(credit);
                result.Contributions.Add(copy); n.CreditContributionReferences.Add(contribution.Reference);
            }
            foreach (var withholding in credit.Withholdings)
            {
                var copy = withholding.Copy(); copy.ManualBase = withholding.Base(credit);
                result.Withholdings.Add(copy);
            }
            // One total per credit, in the same order as CreditLineCounts, taken from the credit's
            // computed totals.
            n.CreditTotals.Add(new CumulativeCreditTotal(credit.TotaleImponibile, credit.TotaleIva, credit.TotalContributions, credit.TotalWithholding, credit.Totale, credit.NetPayable));
        }
        return result;
    }

    /// <summary>DatiFattureCollegate of a cumulative note: the originals of its credits.</summary>
    public static IEnumerable<XElement> CumulativeReferences(FatturaData f)
    {
        var note = f.AllocationNote;
        // Notes without Credits give no references.
        if (note?.Credits is null) yield break;
        // A cumulative kind lists CumulativeOriginals, empty when null; other kinds list each
        // credit's reference, with dates written as yyyy-MM-dd.
        foreach (var reference in note.Kind == AllocationNoteKinds.Cumulative ? note.CumulativeOriginals ?? [] : note.Credits.Select(c => c.Reference).ToList())
            yield return new XElement("DatiFattureCollegate", new XElement("IdDocumento", reference.Number), new XElement("Data", reference.Date.ToString("yyyy-MM-dd")));
    }
}
