using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// The bases the allocation notes share out: contribution and withholding bases of an invoice and
/// the taxable base of a note row.
/// </summary>
public static class SalLedger
{
    public static decimal PensionContributionBase(FatturaData f, PensionContribution contribution) => contribution.Base(f);
    public static decimal WithholdingBase(FatturaData f, Withholding withholding) => withholding.Base(f);
    public static decimal TaxBase(AllocationNote note, AllocationNoteRow row) => row.Net;
    /// <summary>
    /// Ids of the note rows written as VAT lines of the work-source note.
    /// </summary>
    public static IEnumerable<string> WrittenVatRows(AllocationNote note) => throw new NotImplementedException();
}
