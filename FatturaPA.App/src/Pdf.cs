namespace FatturaPA.App;

/// <summary>Fixed texts of the invoice PDF.</summary>
public static class Pdf
{
    public const string Generatore = "FatturaPA PEC";
    public const string Localizzazione = "it-IT";
    public const string Separatore = " ";
    public const string CR = "\r";
}
