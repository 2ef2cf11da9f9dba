namespace FatturaPA.App;

/// <summary>FatturaPA TipoDocumento codes.</summary>
public static class DocumentTypes
{
    public const string TD01 = "TD01";
    public const string TD02 = "TD02";
    public const string TD03 = "TD03";
    public const string TD04 = "TD04";
    public const string TD05 = "TD05";
    public const string TD06 = "TD06";
    public const string TD19 = "TD19";
}

/// <summary>TipoDocumento codes read by the PDF layout.</summary>
public static class Tipi
{
    public const string TD04 = DocumentTypes.TD04;
    public const string TD08 = "TD08";
    public const string TD24 = "TD24";
}

/// <summary>Document type choice: the code comes first in the text, so the code is the text's first word.</summary>
public sealed record DocType(string Code, string Description)
{
    public override string ToString() => $"{Code} - {Description}";
}
