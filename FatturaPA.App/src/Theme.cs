namespace FatturaPA.App;

/// <summary>Fonts of the forms.</summary>
public static class Theme
{
    public const string Ui = "Segoe UI";
}
