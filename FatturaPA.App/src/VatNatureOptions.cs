/*
 * Supplies the Natura choices for a line's VAT nature and maps a chosen cell back to its code.
 * VatNatureOption.ToString gives the text a cell shows, and CodeOf reverses it by matching that
 * text against All, so the two must stay in step.
 */
namespace FatturaPA.App;

/// <summary>A Natura code of a line, with its description; the empty code is a taxable line.</summary>
public sealed record VatNatureOption(string Code, string Description)
{
    /// <summary>
    /// The empty code shows only its description; other options read like "N4 - Esenti".
    /// </summary>
    public override string ToString() => Code.Length == 0 ? Description : $"{Code} - {Description}";
}

/// <summary>The Natura codes of FatturaPA 1.2.x, led by the empty code of taxable lines.</summary>
public static class VatNatureOptions
{
    /// <summary>
    /// Exposed on its own so callers can name this option directly; All holds this same instance.
    /// </summary>
    public static readonly VatNatureOption N22 = new("N2.2", "Non soggette - altri casi");

    /// <summary>
    /// The order here is the display order, with the taxable option first.
    /// </summary>
    public static readonly VatNatureOption[] All =
    [
        new("", "Nessuna (operazione imponibile)"),
        new("N1", "Escluse ex art. 15 del D.P.R. 633/72"),
        new("N2.1", "Non soggette ad IVA ai sensi degli artt. da 7 a 7-septies del D.P.R. 633/72"),
        N22,
        new("N3.1", "Non imponibili - esportazioni"),
        new("N3.2", "Non imponibili - cessioni intracomunitarie"),
        new("N3.3", "Non imponibili - cessioni verso San Marino"),
        new("N3.4", "Non imponibili - operazioni assimilate alle cessioni all'esportazione"),
        new("N3.5", "Non imponibili - a seguito di dichiarazioni d'intento"),
        new("N3.6", "Non imponibili - altre operazioni che non concorrono alla formazione del plafond"),
        new("N4", "Esenti"),
        new("N5", "Regime del margine / IVA non esposta in fattura"),
        new("N6.1", "Inversione contabile - cessione di rottami e altri materiali di recupero"),
        new("N6.2", "Inversione contabile - cessione di oro e argento ai sensi della legge 7/2000 nonché di oreficeria usata ad OPO"),
        new("N6.3", "Inversione contabile - subappalto nel settore edile"),
        new("N6.4", "Inversione contabile - cessione di fabbricati"),
        new("N6.5", "Inversione contabile - cessione di telefoni cellulari"),
        new("N6.6", "Inversione contabile - cessione di prodotti elettronici"),
        new("N6.7", "Inversione contabile - prestazioni comparto edile e settori connessi"),
        new("N6.8", "Inversione contabile - operazioni settore energetico"),
        new("N6.9", "Inversione contabile - altri casi"),
        new("N7", "IVA assolta in altro stato UE (vendite a distanza ex art. 40 c. 3 e 4 e art. 41 c. 1 lett. b D.L. 331/93; prestazione di servizi di telecomunicazioni, tele-radiodiffusione ed elettronici ex art. 7-octies lett. a, b, art. 74-sexies D.P.R. 633/72)")
    ];

    /// <summary>The code of the option a nature cell holds (the option's text or its code); null for a taxable line.</summary>
    public static string? CodeOf(object? cell)
    {
        // A null cell becomes an empty string here, so it ends up as null below.
        var text = Convert.ToString(cell);
        // Text that matches no option's display text is taken as a code itself. For example, both
        // "N4 - Esenti" and "N4" yield "N4", and unknown text passes through unchanged.
        var code = All.FirstOrDefault(option => option.ToString() == text)?.Code ?? text;
        // The taxable option resolves to the empty code and returns null, as does blank or
        // whitespace text.
        return string.IsNullOrWhiteSpace(code) ? null : code;
    }
}
