using System.Security.Cryptography;
using System.Xml.Linq;
using FatturaPA.Core;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
namespace FatturaPA.App;

public static partial class ForeignCorrectionLedger
{
    /// <summary>
    /// Evaluated lazily. Documents of the filtered type that fail the element-name check are
    /// skipped without error.
    /// </summary>
    private static IEnumerable<(ArchivedInvoice Source, FatturaData Data)> Documents(InvoiceArchive archive)
    {
        foreach (var source in LoadOrThrow(archive).Where(document => document.InvoiceType is Cfg.SS_s647037158))
        {
            // The XML is parsed here only to decide inclusion; ForeignIntegrationDocuments.Read
            // then parses the same file again for the data.
            var document = InvoiceXmlValidator.Read(source.XmlPath);
            if (document.Descendants(Cfg.__N(624595898)).Any(element =>
                    element.Name.LocalName == Cfg.__S(624440028) || element.Name.LocalName == Cfg.__S(624439998) ||
                    element.Name.LocalName == Cfg.__S(624440040)))
            {
                yield return (source, ForeignIntegrationDocuments.Read(source.XmlPath));
            }
        }
    }
}
