/*
 * Checks and builds invoices that bill a work contract's SAL rows against the invoice archive.
 * Prepare turns (SAL, row, amount) selections into a FatturaData with one line and one
 * WorkAllocation per selection, then calls SyncReferences and Validate. Validate runs
 * ValidateShape, then compares each allocation with the current job and SAL in WorkProgressStore
 * and with Remaining. Remaining reads archived invoice XML, coverage entries and allocation notes
 * to work out what is left to bill for each row. The class holds no state of its own; all state is
 * in the archive and the progress store, and each call reloads it.
 */
using System.Security.Cryptography;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

public static class WorkProgressLedger
{
    private static string FirstDescendantText(XContainer container, string name) => container.Descendants(name).FirstOrDefault()?.Value ?? string.Empty;
    /// <summary>
    /// Joins country, VAT number and effective tax code with the same separator and upper-cases the
    /// result, so customer identity is compared without regard to case; MatchesContract builds the
    /// same key from invoice XML.
    /// </summary>
    private static string CustomerKey(Client c) => (c.Nazione + StringTable.aph(624565760) + c.PartitaIva + StringTable.aph(624565760) + c.EffectiveCodiceFiscale).ToUpperInvariant();
    private static bool MatchesContract(XDocument document, WorkContract job)
    {
        // Assumes the root and these header children are present; this reads the seller and
        // customer blocks of the invoice header.
        var header = document.Root!.Element(StringTable.aph(624588687))!; var customer = header.Element(StringTable.aph(624588629))!;
        // The customer key is rebuilt from XML in the same field order as CustomerKey, so both
        // sides must keep that order.
        return FirstDescendantText(header.Element(StringTable.aph(624588654))!, StringTable.aph(624588614)) == job.Seller.PartitaIva && (FirstDescendantText(customer.Element(StringTable.aph(624565813))!, StringTable.aph(624601095)) + StringTable.aph(624565760) + FirstDescendantText(customer, StringTable.aph(624588614)) + StringTable.aph(624565760) + FirstDescendantText(customer, StringTable.aph(624588594))).ToUpperInvariant() == CustomerKey(job.Customer);
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true either when a link element names the
    /// SAL's job id, or when the contract number is referenced and some phase element equals the
    /// SAL phase. A phase text that is not an integer makes Convert.ToInt32 throw.
    /// </summary>
    private static bool ReferencesSal(XDocument document, WorkContract job, WorkSal sal) => document.Descendants(StringTable.aph(624593330)).Any(e => FirstDescendantText(e, StringTable.aph(624595849)) == sal.JobId) || document.Descendants(StringTable.aph(624594122)).Any(e => FirstDescendantText(e, StringTable.aph(624590705)) == job.Number) && document.Descendants(StringTable.aph(624685334)).Any(e => Convert.ToInt32(FirstDescendantText(e, StringTable.aph(624693895)), CultureInfo.InvariantCulture) == sal.Phase);
    private static List<ArchivedInvoice> LoadInvoicesStrict(InvoiceArchive archive)
    {
        var all = archive.Load(false);
        // Any warning recorded while loading aborts the operation, so budget checks never run on a
        // partly read archive.
        if (archive.Warnings.Count > 0) throw new UserActionException(StringTable.aph(624507361));
        return all;
    }
    /// <summary>
    /// For each archived invoice in either of two statuses that matches this contract and cites its
    /// number, every SAL id it links must still resolve to a live SAL of this job with an unchanged
    /// job hash. If a JSON snapshot sits next to the XML, it must also agree with the XML and the
    /// SAL phase.
    /// </summary>
    public static void RequireSources(InvoiceArchive archive, WorkContract job)
    {
        var progress = new WorkProgressStore(archive);
        WorkCoverageLedger.Active(archive);
        foreach (var reference in LoadInvoicesStrict(archive).Where(i => i.Status == StringTable.aph(624594029) || i.Status == StringTable.aph(624597841)))
        {
            // A listed invoice whose XML file is gone stops the check instead of being skipped.
            if (!File.Exists(reference.XmlPath)) throw new UserActionException(StringTable.aph(624507313));
            var document = InvoiceXmlValidator.Read(reference.XmlPath);
            if (!MatchesContract(document, job)) continue;
            if (!document.Descendants(StringTable.aph(624594122)).Any(e => FirstDescendantText(e, StringTable.aph(624590705)) == job.Number)) continue;
            // Distinct keeps an invoice that links the same SAL on several lines from being
            // checked repeatedly.
            foreach (var id in document.Descendants(StringTable.aph(624593330)).Where(e => FirstDescendantText(e, StringTable.aph(624595849)) == job.Id).Select(e => FirstDescendantText(e, StringTable.aph(624595925))).Distinct())
            {
                if (!File.Exists(progress.SalPath(id))) throw new UserActionException(StringTable.aph(624507259));
                var sal = progress.Sal(id);
                // A job hash that differs from the one stored on the SAL means the job changed
                // after the SAL was made.
                if (sal.JobId != job.Id || sal.Cancelled || sal.JobHash != progress.JobHash(job.Id)) throw new UserActionException(StringTable.aph(624507142));
                if (File.Exists(reference.XmlPath + StringTable.aph(624564268)))
                {
                    var snapshot = JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(reference.XmlPath + StringTable.aph(624564268)));
                    // The snapshot is rejected if it is unreadable, its hash no longer matches the
                    // XML file, it has no allocation list, or any allocation for this job carries
                    // a phase other than the SAL's.
                    if (snapshot == null || snapshot.Hash != InvoiceArchive.FileHash(reference.XmlPath) || snapshot.Data.WorkAllocations == null || snapshot.Data.WorkAllocations.Where(a => a.JobId == job.Id).Any(a => a.Phase != sal.Phase)) throw new UserActionException(StringTable.aph(624507562));
                }
            }
        }
    }
    public static bool IsReferenced(InvoiceArchive archive, WorkContract job, WorkSal sal)
    {
        // Coverage entries are checked first because they need no file reads; the first hit on
        // either path returns true.
        if (WorkCoverageLedger.Active(archive).Any(c => c.Data.WorkAllocations.Any(a => a.SalId == sal.Id))) return true;
        foreach (var reference in LoadInvoicesStrict(archive).Where(i => i.Status == StringTable.aph(624594029) || i.Status == StringTable.aph(624597841)))
        {
            if (!File.Exists(reference.XmlPath)) throw new UserActionException(StringTable.aph(624507470));
            var document = InvoiceXmlValidator.Read(reference.XmlPath);
            if (MatchesContract(document, job) && ReferencesSal(document, job, sal)) return true;
        }
        return false;
    }
    /// <summary>
    /// Starts from each SAL row's net and subtracts what archived invoices, active coverage entries
    /// and allocation notes have already used. For example, a row of 1000 billed 300 on one invoice
    /// and covered for 200 leaves 500.
    /// </summary>
    public static Dictionary<string, decimal> Remaining(InvoiceArchive archive, WorkContract job, WorkSal sal, string? exclude = null)
    {
        var progress = new WorkProgressStore(archive);
        // A SAL made against an older job state cannot be measured, so a job-hash mismatch throws.
        if (progress.JobHash(job.Id) != sal.JobHash) throw new UserActionException(StringTable.aph(624507405));
        // ToDictionary throws if the SAL repeats a contract row id.
        var remaining = sal.Rows.ToDictionary(r => r.WorkContractRowId, r => r.Net); var all = LoadInvoicesStrict(archive);
        // The loop that follows walks CorrectionOfId links from the excluded file. If C corrects B
        // and B corrects A, seen becomes {C, B, A}, so the invoice being edited and the ones it
        // replaces are not counted. seen.Add returning false stops on a cycle.
        var seen = new HashSet<string>(); var currentId = exclude == null ? string.Empty : InvoiceArchive.Identity(exclude);
        while (currentId.Length > 0 && seen.Add(currentId)) currentId = all.FirstOrDefault(a => a.Id == currentId)?.CorrectionOfId ?? string.Empty;
        foreach (var reference in all.Where(a => !seen.Contains(a.Id) && (a.Status == StringTable.aph(624594029) || a.Status == StringTable.aph(624597841))))
        {
            if (!File.Exists(reference.XmlPath)) throw new UserActionException(StringTable.aph(624507858));
            var document = InvoiceXmlValidator.Read(reference.XmlPath); if (!MatchesContract(document, job) || !ReferencesSal(document, job, sal)) continue;
            if (reference.Status == StringTable.aph(624595912))
            {
                var lastEvent = archive.Events().LastOrDefault(e => e.InvoiceId == reference.Id);
                if (lastEvent != null && lastEvent.SdiErrors.Any(e => e.Code == StringTable.aph(624507799))) throw new UserActionException(StringTable.aph(624507799));
                continue;
            }
            // Invoices of these two document types use up no budget.
            var documentType = FirstDescendantText(document.Root!, StringTable.aph(624590101)); if (documentType == StringTable.aph(624597883) || documentType == StringTable.aph(624595934)) continue;
            var composed = document.Descendants(StringTable.aph(624590440)).Where(e => e.Parent?.Name.LocalName == StringTable.aph(624590079)).ToList();
            // A matching invoice with no elements of this kind cannot be attributed to rows, so it
            // throws rather than counting as zero.
            if (composed.Count == 0) throw new UserActionException(StringTable.aph(624507648));
            if (File.Exists(reference.XmlPath + StringTable.aph(624564268)))
            {
                var snapshot = JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(reference.XmlPath + StringTable.aph(624564268)));
                // An allocation for this job that points at a different SAL makes the snapshot
                // inconsistent with this calculation.
                if (snapshot?.Hash != InvoiceArchive.FileHash(reference.XmlPath) || snapshot.Data.WorkAllocations == null || snapshot.Data.WorkAllocations.Where(a => a.JobId == job.Id).Any(a => a.SalId != sal.Id)) throw new UserActionException(StringTable.aph(624506046));
            }
            foreach (var e in composed)
            {
                var rows = e.Elements(StringTable.aph(624593330)).Where(x => x.Name.LocalName == StringTable.aph(624571011)).ToList();
                // Each element must link exactly one known SAL row and carry a positive amount
                // that parses in invariant culture; anything else throws, so no amount is silently
                // dropped.
                if (rows.Count != 1 || !remaining.ContainsKey(FirstDescendantText(rows[0], StringTable.aph(624595849))) || !decimal.TryParse(FirstDescendantText(e, StringTable.aph(624683432)), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0) throw new UserActionException(StringTable.aph(624505940));
                remaining[FirstDescendantText(rows[0], StringTable.aph(624595849))] -= amount;
            }
        }
        foreach (var coverage in WorkCoverageLedger.Active(archive))
            foreach (var coveredAllocation in coverage.Data.WorkAllocations.Where(a => a.JobId == job.Id && a.SalId == sal.Id))
            {
                // A coverage allocation for a row the SAL does not have throws instead of being
                // ignored.
                if (!remaining.ContainsKey(coveredAllocation.RowId)) throw new UserActionException(StringTable.aph(624505876));
                remaining[coveredAllocation.RowId] -= coveredAllocation.Net;
            }
        // Allocation notes get the same excluded file, so the invoice being edited is not counted
        // there either.
        AllocationNoteLedger.ApplyWork(archive, sal.Id, remaining, exclude);
        // The result must lie between zero and each row's original SAL net; overbilling or notes
        // that push a row above its net both throw.
        if (remaining.Values.Any(v => v < 0) || remaining.Any(p => p.Value > sal.Rows.Single(r => r.WorkContractRowId == p.Key).Net)) throw new UserActionException(StringTable.aph(624506304));
        return remaining;
    }
    /// <summary>
    /// Checks the structure of an invoice that carries work allocations; invoices without
    /// allocations pass untouched.
    /// </summary>
    public static void ValidateShape(FatturaData f)
    {
        if (f.WorkAllocations is not { Count: > 0 }) return;
        var allocations = f.WorkAllocations!;
        var documentType = f.Documento.TipoDocumento;
        // Only the two allowed document types in one currency are accepted, and delivery
        // allocations, foreign integration and internal reverse charge cannot be mixed in.
        if (!(documentType == StringTable.aph(624569307) || documentType == StringTable.aph(624569254)) || f.Documento.Divisa != StringTable.aph(624594112) || f.DeliveryAllocations?.Count > 0 || f.ForeignIntegration != null || f.InternalReverseCharge != null) throw new UserActionException(StringTable.aph(624506261));
        // Requires one job for all allocations, exactly one allocation per invoice line, no
        // repeated invoice line and no repeated (SAL, row) pair.
        if (allocations.Select(a => a.JobId ?? string.Empty).Distinct().Count() != 1 || allocations.Count != f.Linee.Count || allocations.Select(a => a.InvoiceLine).Distinct().Count() != allocations.Count || allocations.Select(a => (a.SalId ?? string.Empty, a.RowId)).Distinct().Count() != allocations.Count) throw new UserActionException(StringTable.aph(624506117));
        foreach (var a in allocations)
        {
            var l = f.Linee.SingleOrDefault(x => x.Numero == a.InvoiceLine);
            // Each allocated line must be one unit whose net equals the allocation net, positive,
            // and the SAL date must not fall after the invoice date.
            if (l == null || l.Quantita != 1 || l.NetAmount != a.Net || a.Net <= 0 || a.SalDate.Date > f.Documento.Data.Date) throw new UserActionException(StringTable.aph(624506533));
        }
        // The listed phases must equal the distinct allocation phases as sets, so a repeated phase
        // in WorkProgressPhases also fails.
        if (!f.WorkProgressPhases.OrderBy(v => v).SequenceEqual(allocations.Select(a => a.Phase).Distinct().OrderBy(v => v))) throw new UserActionException(StringTable.aph(624506487));
        var job = allocations[0];
        if (!f.DocumentReferences.Any(r => r.Kind == StringTable.aph(624594122) && r.Id == job.JobNumber)) throw new UserActionException(StringTable.aph(624506417));
        // By precedence, this rejects a contract reference to any other number, and any reference
        // of the second kind at all.
        if (f.DocumentReferences.Any(r => r.Kind == StringTable.aph(624594122) && r.Id != job.JobNumber || r.Kind == StringTable.aph(624600146))) throw new UserActionException(StringTable.aph(624506874));
    }
    public static void Validate(InvoiceArchive archive, FatturaData f, string? exclude = null, bool checkAvailability = true)
    {
        var progress = new WorkProgressStore(archive);
        if (f.WorkAllocations is not { Count: > 0 })
        {
            // When the edited file already holds the metadata elements written by Metadata, its
            // allocations cannot simply be dropped.
            if (exclude != null && InvoiceXmlValidator.Read(exclude).Descendants(StringTable.aph(624595898)).Any()) throw new UserActionException(StringTable.aph(624506763));
            if (f.WorkProgressPhases.Count == 0 || (f.Documento.TipoDocumento == StringTable.aph(624597883) || f.Documento.TipoDocumento == StringTable.aph(624595934))) return;
            // An invoice without allocations that still names phases and cites an open job, with
            // matching number and date, while that job has an open uncancelled SAL is rejected, so
            // billing has to go through allocations.
            foreach (var j in progress.Jobs(f.Cedente).Where(j => j.EndDate == null))
                if (f.DocumentReferences.Any(r => r.Kind == StringTable.aph(624594122) && r.Id == j.Number && r.Date?.Date == j.Date.Date) && progress.Sals(j.Id).Any(s => !s.Cancelled && s.EndDate == null)) throw new UserActionException(StringTable.aph(624506698));
            return;
        }
        ValidateShape(f);
        foreach (var group in f.WorkAllocations!.GroupBy(a => a.SalId ?? string.Empty))
        {
            // progress.Job(...).Validate() runs first so that a job that fails its own checks
            // stops validation before it is compared with the invoice.
            var sal = progress.Sal(group.Key); progress.Job(sal.JobId).Validate();
            var job = progress.JobForSal(sal);
            if (sal.Cancelled || !sal.Reviewed||job.Seller.PartitaIva != f.Cedente.PartitaIva||CustomerKey(job.Customer) != CustomerKey(f.Cessionario)) throw new UserActionException(StringTable.aph(624505082));
            // Single throws if the invoice has none, or more than one, contract reference with
            // this number and date.
            var reference = f.DocumentReferences.Single(r => r.Kind == StringTable.aph(624594122) && r.Id == job.Number && r.Date?.Date == job.Date.Date);
            if (job.Cig.Length > 0 && reference.Cig != job.Cig || job.Cup.Length > 0 && reference.Cup != job.Cup) throw new UserActionException(StringTable.aph(624504963));
            // With checkAvailability off, each row's full SAL net is the limit. Remaining is not
            // reduced inside the loop; ValidateShape already ensures each (SAL, row) pair appears
            // once.
            var remaining = checkAvailability
                ? Remaining(archive, job, sal, exclude)
                : sal.Rows.ToDictionary(r => r.WorkContractRowId, r => r.Net);
            foreach (var a in group)
            {
                var row = sal.Rows.SingleOrDefault(r => r.WorkContractRowId == a.RowId); var source = job.Rows.SingleOrDefault(r => r.Id == a.RowId);
                // Every identity and hash copied into the allocation by Prepare must still match,
                // so editing the job or SAL afterwards invalidates the draft.
                if (row == null || source == null || a.JobId != job.Id || a.JobHash != progress.JobHash(job.Id) || a.SalHash != progress.SalHash(sal.Id) || a.JobNumber != job.Number || a.JobDate.Date != job.Date.Date || a.SalNumber != sal.Number || a.SalDate.Date != sal.Date.Date || a.Phase != sal.Phase || a.VariantNumber != job.VariantNumber || (a.VariantDate?.Date) != (job.VariantDate?.Date)) throw new UserActionException(StringTable.aph(624504907));
                var l = f.Linee.Single(x => x.Numero == a.InvoiceLine);
                // The line text, VAT rate and nature must equal what Prepare would write now, and
                // the net may not exceed what is left on the row.
                if (l.Descrizione != Description(job, sal,source)||l.AliquotaIva != source.Rate || (l.Natura ?? string.Empty) != source.Nature || a.Net > remaining[a.RowId]) throw new UserActionException($"{StringTable.aph(624583959)}{sal.Number}{StringTable.aph(624505312)}{remaining[a.RowId].ToString(StringTable.aph(624598546))}{StringTable.aph(624505249)}");
            }
        }
    }
    /// <summary>
    /// Validate compares line descriptions to this text exactly, so changing the format makes
    /// earlier prepared lines fail validation.
    /// </summary>
    public static string Description(WorkContract job, WorkSal sal, WorkContractRow row) => $"{StringTable.aph(624593630)}{job.Number}{StringTable.aph(624509685)}{sal.Number}{StringTable.aph(624593595)}{sal.Phase}{StringTable.aph(624621484)}{row.Description}";
    public static FatturaData Prepare(InvoiceArchive archive, Company owner, IEnumerable<(string salId, string rowId, decimal amount)> selections, string number)
    {
        // An empty selection throws at once.
        var list = selections.ToList(); if (list.Count == 0) throw new UserActionException(StringTable.aph(624505272));
        var progress = new WorkProgressStore(archive); var sals = list.Select(s => progress.Sal(s.salId)).ToList();
        if (sals.Select(s => s.JobId).Distinct().Count() != 1) throw new UserActionException(StringTable.aph(624505193));
        var job = progress.Job(sals[0].JobId); if (job.Seller.PartitaIva != owner.PartitaIva) throw new UserActionException(StringTable.aph(624505179));
        // Seller and customer are copied through a JSON round trip, so later edits to the invoice
        // do not touch the owner or job objects.
        var f = new FatturaData{Documento=new DatiDocumento{Numero=number,Data=DateTime.Today,TipoDocumento=StringTable.aph(624569307),Divisa=StringTable.aph(624594112)},Cedente=JsonSerializer.Deserialize<Company>(JsonSerializer.Serialize(owner))!,Cessionario=JsonSerializer.Deserialize<Client>(JsonSerializer.Serialize(job.Customer))!,WorkAllocations=new()};
        for (var i = 0; i < list.Count; i++)
        {
            // Selection i becomes invoice line i + 1, and that same number links the allocation to
            // its line.
            var (_, rowId, amount) = list[i]; var sal = sals[i];
            // The row is looked up on the job returned for this SAL, and its variant data goes
            // into the allocation.
            var source = progress.JobForSal(sal);
            var row = source.Rows.Single(r => r.Id == rowId);
            f.Linee.Add(new Linea { Numero = i + 1, Descrizione = Description(job, sal, row), Quantita = 1, UnitaMisura = StringTable.aph(624594112), PrezzoUnitario = amount, AliquotaIva = row.Rate, Natura = row.Nature, Riferimento = row.Reference });
            f.WorkAllocations!.Add(new WorkAllocation { VariantNumber = source.VariantNumber, VariantDate = source.VariantDate, JobId = job.Id, JobHash = progress.JobHash(job.Id), SalId = sal.Id, SalHash = progress.SalHash(sal.Id), RowId = row.Id, JobNumber = job.Number, JobDate = job.Date, SalNumber = sal.Number, SalDate = sal.Date, Phase = sal.Phase, InvoiceLine = i + 1, Net = amount });
        }
        // On a new invoice SyncReferences has added the only contract reference, so Single finds
        // it; CIG and CUP are copied there for the check in Validate.
        SyncReferences(f); var reference = f.DocumentReferences.Single(r => r.Kind == StringTable.aph(624594122)); reference.Cig = job.Cig; reference.Cup = job.Cup;
        // Validation runs with the availability check on, so an amount above the remaining budget
        // fails while the invoice is being prepared.
        Validate(archive, f);
        return f;
    }
    /// <summary>
    /// Needs at least one allocation; the job number and date are taken from the first allocation,
    /// which ValidateShape requires to be shared by all of them.
    /// </summary>
    public static void SyncReferences(FatturaData f)
    {
        var job = f.WorkAllocations![0];
        f.WorkProgressPhases = f.WorkAllocations.Select(a => a.Phase).Distinct().ToList();
        var reference = f.DocumentReferences.SingleOrDefault(r => r.Kind == StringTable.aph(624594122) && r.Id == job.JobNumber);
        if (reference == null) { reference = new InvoiceDocumentReference { Kind = StringTable.aph(624594122), Id = job.JobNumber, Date = job.JobDate, Project = job.JobNumber }; f.DocumentReferences.Add(reference); }
        // Replaces rather than appends, so the reference always lists exactly the current
        // allocated lines.
        reference.LineNumbers = f.WorkAllocations.Select(a => a.InvoiceLine).ToList();
    }
    /// <summary>
    /// Writes one element per allocation on the line, holding the job id, SAL id, row id and net.
    /// The net is formatted with invariant culture and up to eight decimals, so 12.50 is written as
    /// 12.5.
    /// </summary>
    public static IEnumerable<XElement> Metadata(FatturaData f, int line) => (f.WorkAllocations ?? new List<WorkAllocation>()).Where(a => a.InvoiceLine == line).Select(a => new XElement(StringTable.aph(624595898),
        new XElement(StringTable.aph(624694603), StringTable.aph(624694550), StringTable.aph(624593121), a.JobId),
        new XElement(StringTable.aph(624694603), StringTable.aph(624694550), StringTable.aph(624571262), a.SalId),
        new XElement(StringTable.aph(624694603), StringTable.aph(624694550), StringTable.aph(624571292), a.RowId),
        new XElement(StringTable.aph(624694603), StringTable.aph(624694550), StringTable.aph(624571706), a.Net.ToString("0.########", CultureInfo.InvariantCulture))));
    /// <summary>
    /// Yields one key per distinct job id, with a null id grouped as empty.
    /// </summary>
    public static IEnumerable<string> Notes(FatturaData f) => f.WorkAllocations?.GroupBy(a => a.JobId ?? string.Empty).Select(a => a.Key) ?? Enumerable.Empty<string>();
    /// <summary>
    /// Runs the allocation-note check first, then revalidates only files that carry work metadata,
    /// passing the file as the excluded file so its own amounts are not counted against it.
    /// </summary>
    public static void RequireSendable(InvoiceArchive archive, string path)
    {
        AllocationNoteLedger.RequireSendable(archive, path);
        if (!InvoiceXmlValidator.Read(path).Descendants(StringTable.aph(624595898)).Any()) return;
        var reference = LoadInvoicesStrict(archive).SingleOrDefault(r => r.XmlPath == path);
        // A particular archive status, combined with a specific SDI error code on the invoice's
        // latest event, blocks sending.
        if (reference?.Status == StringTable.aph(624595912))
        {
            var lastEvent = archive.Events().LastOrDefault(e => e.InvoiceId == reference.Id);
            if (lastEvent != null && lastEvent.SdiErrors.Any(e => e.Code == StringTable.aph(624507799))) throw new UserActionException(StringTable.aph(624505149));
        }
        Validate(archive, EditableInvoice.ReadForVariation(path), path); 
    }

    /// <summary>
    /// Builds two link elements for the allocation on the given invoice line (numbered from 1 by
    /// Prepare): one holds the SAL id and the other the row id.
    /// </summary>
    private static IEnumerable<XElement> LinkChildren(FatturaData data, int rowIndex, bool reversal)
    {
        // SingleOrDefault throws when two work allocations share this line; a missing list or no
        // match yields no link elements.
        var allocation = data.WorkAllocations?.SingleOrDefault(allocation => allocation.InvoiceLine == rowIndex);
        if (allocation is not null)
        {
            yield return new XElement(Cfg.__N(624593330),
                new XElement(Cfg.__N(624595898), Cfg.__S(624629446)),
                new XElement(Cfg.__N(624595849), allocation.SalId));
            yield return new XElement(Cfg.__N(624593330),
                new XElement(Cfg.__N(624595898), Cfg.__S(624485447)),
                new XElement(Cfg.__N(624595849), allocation.RowId));
        }
    }
}
