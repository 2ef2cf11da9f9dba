namespace FatturaPA.Core;

/// <summary>
/// Totale dare/avere cumulativo per codice prestazione.
/// </summary>
public sealed record CumulativeCreditTotal(
    decimal Net,
    decimal Tax,
    decimal Contributions,
    decimal Withholding,
    decimal Total,
    decimal Payable);
