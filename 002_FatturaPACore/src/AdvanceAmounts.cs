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
    [JsonIgnore] public decimal Tax => FatturaData.RoundAmount(Net * Rate / 100m);
}

public sealed class AdvancePension
{
    public decimal Amount { get; set; }
    public bool Applicable { get; set; }
}

public sealed class AdvanceWithholding
{
    public string Type { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}
