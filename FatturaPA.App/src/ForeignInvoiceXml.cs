using System.Globalization;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Currency conversion of a foreign integration document: the conversion notes as Causale and,
/// per line, the original amount in the source currency.
/// </summary>
public static class ForeignCurrencyXml
{
    public static IEnumerable<XElement>? Data(FatturaData f) =>
        f.ForeignIntegration?.CurrencyConversion?.Notes(f).Select(note => new XElement("Causale", note));

    /// <summary>
    /// Conversion lines pair with the document lines by position; line is 1-based.
    /// </summary>
    public static XElement? Data(FatturaData f, int line) =>
        f.ForeignIntegration?.CurrencyConversion is { } fx && line >= 1 && line <= fx.Lines.Count
            ? new XElement("AltriDatiGestionali", new XElement("TipoDato", "VALUTA"), new XElement("RiferimentoTesto", f.ForeignIntegration.SourceCurrency), new XElement("RiferimentoNumero", fx.Lines[line - 1].OriginalNet.ToString("0.00######", CultureInfo.InvariantCulture)), new XElement("RiferimentoData", fx.RateDate.ToString("yyyy-MM-dd")))
            : null;
}

/// <summary>
/// Links of a foreign integration document to the documents it integrates, varies or corrects.
/// </summary>
public static class ForeignIntegrationXml
{
    public static IEnumerable<XElement>? Data(FatturaData f) =>
        (f.ForeignIntegration?.Correction?.Notes() ?? f.ForeignIntegration?.Variation?.Notes(f.ForeignIntegration.SourceCurrency))?.Select(note => new XElement("Causale", note));

    /// <summary>
    /// The received document's SdI id goes on the first line.
    /// </summary>
    public static XElement? Data(FatturaData f, int line) =>
        f.ForeignIntegration is { } fi && line == 1 && fi.OriginalSdiId.Length > 0
            ? new XElement("AltriDatiGestionali", new XElement("TipoDato", "SDI"), new XElement("RiferimentoTesto", fi.OriginalSdiId), new XElement("RiferimentoData", fi.ReceivedAt.ToString("yyyy-MM-dd")))
            : null;

    /// <summary>
    /// A blank number falls back to the SdI id.
    /// </summary>
    public static XElement Data(string number, DateTime date, string sdiId) =>
        new XElement("DatiFattureCollegate", new XElement("IdDocumento", string.IsNullOrWhiteSpace(number) ? sdiId : number), new XElement("Data", date.ToString("yyyy-MM-dd")));

    public static IEnumerable<XElement> ReferenceData(FatturaData f)
    {
        if (f.ForeignIntegration?.Variation is { } variation && variation.InvoiceNumber.Length > 0)
            yield return Data(variation.InvoiceNumber, variation.InvoiceDate, variation.IntegrationSdiId);
        if (f.ForeignIntegration?.Correction is { } correction && correction.ReversalNumber.Length > 0)
            yield return Data(correction.ReversalNumber, correction.ReversalDate, correction.ReversalSdiId);
    }
}
