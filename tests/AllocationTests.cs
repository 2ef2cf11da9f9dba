using FatturaPA.App;
using FatturaPA.Core;
using Xunit;

namespace FatturaPA.Tests;

public class AllocationTests
{
    public AllocationTests() => _ = TestRoots.Root;

    static readonly Company Seller = new() { Denominazione = "Ditta Prova", PartitaIva = "01234567890", CodiceFiscale = "01234567890", Indirizzo = "Via Roma 1", CAP = "00100", Comune = "Roma", Provincia = "RM", RegimeFiscale = "RF01" };

    static Client Buyer(string vat) => new() { Denominazione = "Cliente " + vat, PartitaIva = vat, CodiceFiscale = vat, Indirizzo = "Via Po 2", CAP = "10100", Comune = "Torino", Provincia = "TO", Nazione = "IT", CodiceDestinatario = "ABC1234" };

    static FatturaData Invoice(string type, string number, Client buyer, decimal price) => new()
    {
        Cedente = Seller, Cessionario = buyer,
        Documento = new DatiDocumento { TipoDocumento = type, Numero = number, Data = DateTime.Today, Divisa = "EUR" },
        Linee = { new Linea { Numero = 1, Descrizione = "Servizio", Quantita = 1, PrezzoUnitario = price, AliquotaIva = 22 } }
    };

    static ArchivedInvoice Save(InvoiceArchive archive, FatturaData data, bool issued)
    {
        Directory.CreateDirectory(archive.Root);
        var path = Path.Combine(archive.Root, "IT01234567890_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant() + ".xml");
        var saved = DeliveryInvoiceWriter.Save(archive, data, path);
        if (issued) archive.AddEvent(new PecEvent { InvoiceId = saved.Id, Kind = "Consegnata" });
        return archive.Load(false).Single(x => x.Id == saved.Id);
    }

    static string Vat() => "0" + Random.Shared.NextInt64(1000000000L, 9999999999L).ToString();

    [Fact]
    public void Explore27()
    {
        var archive = InvoiceArchive.Default();
        var buyer = Buyer(Vat());
        var advanceInvoice = Save(archive, Invoice("TD24", "A" + Random.Shared.Next(10000, 99999), buyer, 1000m), true);
        var data = EditableInvoice.ReadForVariation(advanceInvoice.XmlPath);
        var advance = InvoicedAdvanceRules.FromInvoice(data, InvoiceArchive.FileHash(advanceInvoice.XmlPath));
        var remaining = PartialAdvanceLedger.Remaining(archive, advance, null);
        Assert.Equal(1000m, remaining.Net);
        var portion = PartialAdvanceLedger.Select(advance, remaining, 400m);
        var final = Invoice("TD24", "F" + Random.Shared.Next(10000, 99999), buyer, 2000m);
        final.InvoicedAdvances = new() { portion };
        var saved = Save(archive, final, true);
        var back = EditableInvoice.ReadForVariation(saved.XmlPath);
        Assert.Single(back.InvoicedAdvances);
        Assert.Equal(600m, PartialAdvanceLedger.Remaining(archive, advance, null).Net);
    }
}
