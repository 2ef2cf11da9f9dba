/*
 * Checks and assembles credit notes tied to work progress rows, partial advances or groups of
 * originals. A note counts as cumulative when its Credits list is set. ExpandCumulativeCredits
 * loads each referenced invoice from the archive, and ResolveRestoreBase and ResolveCheckedInvoice
 * use it to pick one of them by base hash. PrepareCumulative and PrepareCumulativeRestore build a
 * new AllocationNote, pass it to Prepare and then ValidateAllocationNote before returning the
 * result. ValidateAllocationLedger adds up a batch of notes so that their combined credit stays
 * within what is still remaining.
 */
namespace FatturaPA.App;

/// <summary>Credit notes allocated to progress rows, together or one original at a time.</summary>
public static partial class AllocationNoteLedger
{
    /// <summary>
    /// Sums the quantities of every note in the list per work allocation key, so that one row
    /// cannot be over-credited by several notes added together. The invoice at exclude is
    /// left out of the remaining totals.
    /// </summary>
    static void ValidateAllocationLedger(InvoiceArchive archive, IReadOnlyList<FatturaPA.Core.FatturaData> invoices, string exclude)
    {
        // Invoices without a note or without allocations are skipped, and allocations from
        // different invoices that share a WorkAllocationKey fall into one group, so their amounts
        // are checked together.
        foreach (var group in invoices.Where(i => i.AllocationNote?.Allocations is not null)
            .SelectMany(i => i.AllocationNote!.Allocations!)
            .GroupBy(WorkAllocationKey))
        {
            var first = group.First();
            var store = new WorkProgressStore(archive);
            var sal = store.Sal(first.SalId);
            // The remaining amounts leave out the invoice whose hash is exclude, so that an
            // invoice being edited is not counted against itself.
            var limits = WorkProgressLedger.Remaining(archive, store.Job(first.JobId), sal, exclude);
            // The Net values of the whole group are summed against the row limit. For example,
            // credits of 30 and 50 on a row with 70 remaining each pass alone but fail together,
            // since 80 > 70.
            Require(group.Sum(a => a.Net) <= limits[first.RowId], StringTable.aph(624592035));
        }
        foreach (var group in invoices.Select(i => i.AllocationNote!)
            .Where(a => a is not null && a.Kind == AllocationNoteKind.Partial).SelectMany(a => a.Advances!)
            .GroupBy(a => a.SourceHash))
        {
            // Every advance in the group shares a SourceHash, so the first one is enough to
            // resolve the invoiced advance and its remaining amounts.
            var baseAdvance = ResolveInvoicedAdvance(archive, group.First());
            var remaining = PartialAdvanceLedger.Remaining(archive, baseAdvance, exclude);
            var advances = group.Select(a => a.Copy()).ToList();
            // Tax amounts are grouped by a four-part key of rate, nature, reference and
            // withholding. Single requires exactly one remaining entry with that key, and the
            // group's summed Net must not exceed it.
            foreach (var byTax in advances.SelectMany(a => a.Amounts).GroupBy(AdvanceTaxAmountKey))
                Require(byTax.Sum(t => t.Net) <= remaining.Amounts
                    .Single(r => FatturaPA.Core.AllocationNote.Same(r.Rate, byTax.Key.Item1) && FatturaPA.Core.AllocationNote.Same(r.Nature, byTax.Key.Item2) &&
                        FatturaPA.Core.AllocationNote.Same(r.Reference, byTax.Key.Item3) && r.Withholding == byTax.Key.Item4).Net, StringTable.aph(624591998));
            foreach (var byWithholding in advances.SelectMany(a => a.Withholdings).GroupBy(ToWithholdingTuple))
                Require(byWithholding.Sum(w => w.Amount) <= remaining.Withholdings
                    .Single(r => FatturaPA.Core.AllocationNote.Same(r.Type, byWithholding.Key.Item1) && FatturaPA.Core.AllocationNote.Same(r.Reason, byWithholding.Key.Item2)
                        && FatturaPA.Core.AllocationNote.Same(r.Rate, byWithholding.Key.Item3)).Amount, StringTable.aph(624591898));
            // When the remaining data has no pension of a given type, the limit falls back to 0,
            // so any positive amount of that type fails.
            foreach (var byType in advances.SelectMany(a => a.Pensions ?? []).GroupBy(p => p.Type))
                Require(byType.Sum(p => p.Amount) <=
                    (remaining.Pensions?.SingleOrDefault(p => p.Type == byType.Key)?.Amount ?? 0m), StringTable.aph(624592351));
            // Rounding is compared by absolute value. For example, roundings of 0.01 and -0.03 sum
            // to -0.02, which passes against a remaining 0.05 because 0.02 ≤ 0.05.
            Require(Math.Abs(advances.Sum(a => a.Rounding)) <= Math.Abs(remaining.Rounding), StringTable.aph(624592229));
        }
    }

    public static void ValidateRestoreReviewPart(InvoiceArchive archive, FatturaPA.Core.FatturaData part)
    {
        var note = part.AllocationNote;
        // A review part must carry a note of one specific kind whose Credits is null, so that
        // IsCumulative is false for it.
        Require(note is not null && note.Kind == StringTable.aph(624595545) && note.Credits is null, StringTable.aph(624592177));
        ValidateAllocationNote(archive, part, null, true);
    }

    static FatturaPA.Core.FatturaData ResolveRestoreBase(InvoiceArchive archive, string hash, string? baseHash)
    {
        var invoice = EditableInvoice.ReadForVariation(FindByHash(archive, hash).XmlPath);
        Require(invoice.Documento.TipoDocumento == StringTable.aph(624597883) && invoice.AllocationNote?.Kind == StringTable.aph(624595495), StringTable.aph(624592157));
        // A single note must itself match baseHash. A cumulative one is expanded, and exactly one
        // of its loaded credits must carry that BaseHash.
        if (!IsCumulative(invoice))
        {
            Require(invoice.AllocationNote!.BaseHash == baseHash, StringTable.aph(624592492));
            return invoice;
        }
        var restores = ExpandCumulativeCredits(archive, invoice).Where(m => m.AllocationNote?.BaseHash == baseHash).ToList();
        Require(restores.Count == 1, StringTable.aph(624592544));
        return restores[0];
    }

    static FatturaPA.Core.FatturaData ResolveCheckedInvoice(InvoiceArchive archive, string xmlPath, string? type, string cumulativeBaseHash)
    {
        var invoice = EditableInvoice.ReadForVariation(xmlPath);
        if (!IsCumulative(invoice))
            return invoice;
        // Cumulative invoices need a specific type value and a non-blank cumulativeBaseHash, which
        // is then used as the base hash for resolving.
        Require(type == StringTable.aph(624595934) && invoice.AllocationNote!.Kind == StringTable.aph(624595495) && !string.IsNullOrWhiteSpace(cumulativeBaseHash), StringTable.aph(624592428));
        // The hash of the file at xmlPath locates the archived invoice, and cumulativeBaseHash
        // picks one of its credits.
        return ResolveRestoreBase(archive, InvoiceArchive.FileHash(xmlPath), cumulativeBaseHash);
    }

    public static FatturaPA.Core.FatturaData PrepareCumulativeRestore(
        InvoiceArchive archive, string creditPath, IReadOnlyList<FatturaPA.Core.FatturaData> restores,
        string number, DateTime date, string reason, FatturaPA.Core.StampDuty? stamp = null)
    {
        var creditHash = InvoiceArchive.FileHash(creditPath);
        var issuedCredit = FindByHash(archive, creditHash);
        var credit = EditableInvoice.ReadForVariation(creditPath);
        // The credit must be cumulative, have the given kind and document type, and be issued in
        // the archive.
        Require(IsCumulative(credit) && credit.AllocationNote!.Kind == StringTable.aph(624595495)
            && credit.Documento.TipoDocumento == StringTable.aph(624597883) && Issued(archive, issuedCredit), StringTable.aph(624592852));
        CheckShape(archive, credit, true);
        var count = restores.Count;
        // From 1 to 50 restores are accepted. Each one must match the credit's document shape and
        // total, and must not yet carry a note of its own.
        Require(count is >= 1 and <= 50 && restores.All(
            r => SameShape(credit.Documento, r.Documento) && credit.Totale == r.Totale && r.AllocationNote is null), StringTable.aph(624592799));
        foreach (var restore in restores) CheckShape(archive, restore, true);
        var note = new FatturaPA.Core.AllocationNote
            {
                Kind = StringTable.aph(624595545), SourceHash = creditHash,
                SourceNumber = credit.Documento.Numero, SourceDate = credit.Documento.Data,
                Credits = [.. restores.Select(r => new FatturaPA.Core.AllocationNote
                {
                    Kind = AllocationNoteKind.CumulativeOriginal, SourceNumber = r.Documento.Numero, SourceDate = r.Documento.Data,
                    SourceHash = ArchivedHash(archive, r.Documento.Numero, r.Documento.Data)!
                })], Reason = reason.Trim(), ReviewedDate = date.Date,
                NoteStamp = (stamp ?? new() { Mode = FatturaPA.Core.StampMode.Automatic }).Copy(),
                CumulativeOriginals = [.. restores.Select(r => new FatturaPA.Core.InvoiceReference(
                    r.Documento.Numero, r.Documento.Data, ArchivedHash(archive, r.Documento.Numero, r.Documento.Data)!))]
            };
        var result = Prepare(restores, note, number, date.Date);
        // The prepared result is validated before it is returned, so the caller never receives an
        // unchecked note.
        ValidateAllocationNote(archive, result, false);
        return result;
    }

    /// <summary>
    /// Copy() copies each adjustment, so the clone's list holds new instances.
    /// </summary>
    static FatturaPA.Core.Linea CloneLineWithReference(FatturaPA.Core.Linea x, int n, string description, string reference) => new()
    {
        Numero = n, Descrizione = description, Quantita = x.Quantita, UnitaMisura = x.UnitaMisura,
        PrezzoUnitario = x.PrezzoUnitario, AliquotaIva = x.AliquotaIva, Natura = x.Natura,
        Riferimento = reference, Withholding = x.Withholding, IsStampCharge = x.IsStampCharge,
        Adjustments = [.. x.Adjustments.Select(a => a.Copy())]
    };

    /// <summary>
    /// Null UnitaMisura, Natura and Riferimento become "", so lines that differ only in null versus
    /// empty give equal keys. Adjustments count only by number, so two lines with the same count
    /// but different adjustment contents also match.
    /// </summary>
    static object BuildLineKey(FatturaPA.Core.Linea x) => new
    {
        x.Numero, x.Descrizione, x.Quantita, UnitaMisura = x.UnitaMisura ?? "", x.PrezzoUnitario,
        x.AliquotaIva, Natura = x.Natura ?? "", Riferimento = x.Riferimento ?? "", x.Withholding,
        x.IsStampCharge, Adjustments = x.Adjustments.Count
    };

    /// <summary>
    /// Any non-null Credits, even an empty list, makes an invoice cumulative.
    /// </summary>
    public static bool IsCumulative(FatturaPA.Core.FatturaData invoice) => invoice.AllocationNote?.Credits is not null;

    static List<FatturaPA.Core.FatturaData> ExpandCumulativeCredits(InvoiceArchive archive, FatturaPA.Core.FatturaData note)
    {
        var set = note.AllocationNote!;
        var extendable = set.Kind == StringTable.aph(624595545);
        // The extendable kind allows 1 to 50 credits, and any other kind needs 2 to 50.
        Require(set.Credits is not null && set.Credits.Count >= (extendable ? 1 : 2)
            && set.Credits.Count <= 50, StringTable.aph(624592689));
        // Extendable notes may hold only CumulativeOriginal entries, while others need
        // PartialCumulativeBranch entries with a non-empty CumulativeOriginals. In both cases no
        // SourceHash may repeat.
        Require(set.Credits.All(r => extendable ? r.Kind == AllocationNoteKind.CumulativeOriginal
            : r.Kind == AllocationNoteKind.PartialCumulativeBranch && r.CumulativeOriginals is not null and not [])
            && set.Credits.Select(r => r.SourceHash).Distinct().Count() == set.Credits.Count
            && (extendable || set.Credits.Select(r => (r.SourceHash, r.ReviewedDate)).Distinct().Count() == set.Credits.Count), StringTable.aph(624591088));
        // The credits are loaded from the archive by SourceHash, in the same order as Credits.
        return [.. set.Credits.Select(reference => Load(archive, reference.SourceHash!))];
    }

    /// <summary>Validates the credit memo and all originals without writing a file or archive row.</summary>
    public static FatturaPA.Core.FatturaData PrepareCumulative(
        InvoiceArchive archive, IReadOnlyList<FatturaPA.Core.FatturaData> credits, string number,
        DateTime date, string reason, FatturaPA.Core.StampDuty? stamp = null)
    {
        Require(credits.Count is >= 2 and <= 50
            && credits.All(c => c.AllocationNote?.Kind == AllocationNoteKind.CumulativeOriginal), StringTable.aph(624591035));
        // Each credit's first document must carry a Causale equal to the trimmed reason.
        Require(credits.All(c => Documents(archive, c.Documento)[0].Causale == reason.Trim()), StringTable.aph(624590932));
        foreach (var credit in credits) CheckShape(archive, credit, true);
        var note = new FatturaPA.Core.AllocationNote
            {
                Credits = [.. credits.Select(c => c.AllocationNote)],
                Kind = StringTable.aph(624595495), Reason = reason.Trim(),
                ReviewedDate = date.Date,
                NoteStamp = (stamp ?? new() { Mode = FatturaPA.Core.StampMode.Automatic }).Copy()
            };
        var memoStamp = note.NoteStamp;
        // The memo stamp, whether given or the Automatic default, must not charge the customer, be
        // subject to withholding or count toward the contribution base.
        Require(!memoStamp.ChargeCustomer && !memoStamp.SubjectToWithholding
            && !memoStamp.IncludeInContributionBase, StringTable.aph(624591352));
        memoStamp.ChargeCustomer = memoStamp.SubjectToWithholding
            = memoStamp.IncludeInContributionBase = false;
        var result = Prepare(credits, note, number, date.Date);
        ValidateAllocationNote(archive, result, false);
        return result;
    }
}
