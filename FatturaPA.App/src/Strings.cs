namespace FatturaPA.App;

/// <summary>Common button captions.</summary>
public static class Strings
{
    public const string Cancel = "Annulla";
}
