using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Kinds of the notes grouped by a cumulative note. They are the single credit notes themselves, so
/// they share the credit note's kind.
/// </summary>
public static class AllocationNoteKind
{
    public const string CumulativeOriginal = AllocationNote.CreditNote;
    public const string PartialCumulativeBranch = AllocationNote.CreditNote;
    public const string Partial = AllocationNote.CreditNote;
}

/// <summary>Kind of the cumulative note that varies an issued settlement.</summary>
public static class AllocationNoteKinds
{
    public const string Cumulative = "cumulativeVariation";
}

/// <summary>Kinds of the note components that move the rounding of an advance.</summary>
public static class AllocationNoteComponentKind
{
    public const string Variation = "Variation";
    public const string MaterialAppropriation = "MaterialAppropriation";
}
