using System.Globalization;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Discounts and surcharges in the XML: ScontoMaggiorazione for a line's own adjustments, and the
/// document adjustments recorded as AltriDatiGestionali so the editor can read them back.
/// </summary>
public static class AdjustmentXml
{
    public const string DocumentTag = "SCONTODOC";

    public static IEnumerable<XElement> For(Linea line) => line.Adjustments.Select(a => new XElement("ScontoMaggiorazione",
        new XElement("Tipo", a.Type),
        a.IsPercent ? new XElement("Percentuale", a.Value.ToString("0.00", CultureInfo.InvariantCulture)) : new XElement("Importo", a.Value.ToString("0.00######", CultureInfo.InvariantCulture))));

    public static List<PriceAdjustment> Read(XElement line) => line.Elements("ScontoMaggiorazione")
        .Select(e => new PriceAdjustment((string?)e.Element("Tipo") ?? string.Empty, e.Element("Percentuale") is not null, decimal.Parse((string?)e.Element("Percentuale") ?? (string?)e.Element("Importo") ?? "0", CultureInfo.InvariantCulture)))
        .ToList();

    public static IEnumerable<XElement> For(FatturaData f) => f.DocumentAdjustments.Select(a => new XElement("AltriDatiGestionali",
        new XElement("TipoDato", DocumentTag),
        new XElement("RiferimentoTesto", a.Type + (a.IsPercent ? "%" : string.Empty)),
        new XElement("RiferimentoNumero", a.Value.ToString("0.00", CultureInfo.InvariantCulture))));

    public static List<PriceAdjustment> ReadAdjustments(XElement goods) => goods.Descendants("AltriDatiGestionali")
        .Where(e => (string?)e.Element("TipoDato") == DocumentTag)
        .Select(e => new PriceAdjustment(((string?)e.Element("RiferimentoTesto") ?? string.Empty).TrimEnd('%'), ((string?)e.Element("RiferimentoTesto") ?? string.Empty).EndsWith("%", StringComparison.Ordinal), decimal.Parse((string?)e.Element("RiferimentoNumero") ?? "0", CultureInfo.InvariantCulture)))
        .ToList();

    /// <summary>
    /// The lines generated from document adjustments carry the article code type RIGA.
    /// </summary>
    public static bool IsAdjustmentLine(XElement line) => line.Elements("CodiceArticolo").Any(c => (string?)c.Element("CodiceTipo") == "RIGA");
}
