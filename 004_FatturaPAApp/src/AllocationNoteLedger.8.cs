using FatturaPA.Core;
using System.Collections.Generic;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger
{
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
    }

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
}
