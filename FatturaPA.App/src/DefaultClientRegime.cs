namespace FatturaPA.App;

/// <summary>
/// Values of Company.ClientRegime: the VAT treatment new document rows start from.
/// </summary>
public static class DefaultClientRegime
{
    public const string ExemptionN3_4_or_N3_5 = "N3.4/N3.5";
}
