using FatturaPA.Core;
using Self = FatturaPA.App.SelfInvoicingDocuments;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
namespace FatturaPA.App;

public static partial class InternalReverseChargeDocuments
{
    private static IEnumerable<(ArchivedInvoice Source, FatturaData Data)> Documents(InvoiceArchive archive)
    {
        foreach (var source in LoadArchiveChecked(archive).Where(document => document.InvoiceType is Cfg.SS_s622128113))
        {
            // A listed document whose XML file is missing aborts the whole enumeration rather than
            // being skipped.
            if (!File.Exists(source.XmlPath)) throw new UserActionException(Cfg.__S(624637211));
            // The companion file beside the XML decides inclusion. Without it, a document holding
            // the checked element is an error; any other document is skipped.
            if (File.Exists(source.XmlPath + Cfg.__S(624564268))) yield return (source, Read(source.XmlPath));
            else if (InvoiceXmlValidator.Read(source.XmlPath)
                     .Descendants(Cfg.__N(624595898)).Any(element => element.Name.LocalName == Cfg.__S(624442033)))
                throw new UserActionException(Cfg.__S(624637621));
        }
    }
}
