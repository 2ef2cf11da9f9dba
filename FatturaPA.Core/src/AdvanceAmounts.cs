/*
 * Holds the per-rate parts of an advance: taxable amounts, pension contributions and withholdings,
 * each serialized with System.Text.Json. Only the stored properties reach JSON. The JsonIgnore
 * members are computed aliases over them, and AdvancePension's SourceIndex, Number and Net read
 * and write Index and Amount.
 */
using System.Text.Json.Serialization;

namespace FatturaPA.Core;

/// <summary>
/// Taxable amount of an invoiced advance for one rate, nature, reference and withholding flag.
/// </summary>
public sealed class AdvanceTaxAmount
{
    public decimal Net { get; set; }
    public decimal Rate { get; set; }
    public string Nature { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public bool Withholding { get; set; }
    /// <summary>
    /// Tax is derived, not stored: 1000 net at rate 22 gives 220 before FatturaData.RoundAmount.
    /// </summary>
    [JsonIgnore] public decimal Tax => FatturaData.RoundAmount(Net * Rate / 100m);
    [JsonIgnore] public decimal Amount => Net;
    [JsonIgnore] public decimal Taxable => Net;
}

public sealed class AdvancePension
{
    public decimal Amount { get; set; }
    public bool Applicable { get; set; }
    /// <summary>
    /// Position of the source invoice's contribution this share comes from.
    /// </summary>
    public int Index { get; set; }
    public bool ExceedsLimit { get; set; }
    public string Type { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public string Nature { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public bool Withholding { get; set; }
    [JsonIgnore] public int SourceIndex { get => Index; set => Index = value; }
    [JsonIgnore] public int Number => Index;
    [JsonIgnore] public decimal Net { get => Amount; set => Amount = value; }
    [JsonIgnore] public decimal VatRate => Rate;
    /// <summary>
    /// A zero or negative rate counts as not subject to VAT.
    /// </summary>
    [JsonIgnore] public bool SubjectToVat => Rate > 0m;
    [JsonIgnore] public decimal Tax => FatturaData.RoundAmount(Amount * Rate / 100m);
    /// <summary>
    /// MemberwiseClone gives an independent copy, because every field is a value type or an
    /// immutable string.
    /// </summary>
    public AdvancePension Copy() => (AdvancePension)MemberwiseClone();
}

public sealed class AdvanceWithholding
{
    public string Type { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    public bool? IncludePensions { get; set; }
    [JsonIgnore] public decimal Tax => Amount;
    [JsonIgnore] public decimal TaxBase => Amount;
    public AdvanceWithholding Copy() => (AdvanceWithholding)MemberwiseClone();
    /// <summary>
    /// Two withholdings match on type, reason and rate alone; Amount and IncludePensions are not
    /// compared.
    /// </summary>
    public bool Same(AdvanceWithholding other) => Type == other.Type && Reason == other.Reason && Rate == other.Rate;
}
