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

    static readonly Random Rng = new();

    static string Vat() => "0" + Rng.Next(100000000, 999999999).ToString() + "0";

    /// <summary>J27: an advance portion on a TD24 invoice is deducted from its totals and its metadata is written into the XML and read back.</summary>
    [Fact]
    public void AdvanceDeductionIsWrittenAndReadBack()
    {
        var buyer = Buyer(Vat());
        var source = Invoice("TD24", "A1", buyer, 1000m);
        var advance = InvoicedAdvanceRules.FromInvoice(source, new string('A', 64));
        var portion = PartialAdvanceLedger.Select(advance, advance, 400m);
        var final = Invoice("TD24", "F1", buyer, 2000m);
        final.InvoicedAdvances = new() { portion };
        var xml = XmlGenerator.CreateFatturaPA12(final, "ABCDE");
        Assert.Equal(400m, final.AdvancesNet);
        Assert.Equal(1600m, final.TotaleImponibile);
        Assert.Equal(1952m, final.Totale);
        var back = InvoicedAdvanceRules.ReadMetadata(xml.Root!);
        Assert.Equal(400m, Assert.Single(back).Net);
        Assert.True(back[0].IsPartial);
    }

    /// <summary>Advances are deducted only on TD24/TD25/TD26, the types AllocateAdvances offers them on.</summary>
    [Theory]
    [InlineData("TD24", true)]
    [InlineData("TD26", true)]
    [InlineData("TD01", false)]
    [InlineData("TD04", false)]
    public void AdvancesAreTakenOnlyByTheDeductingTypes(string type, bool accepted)
    {
        var buyer = Buyer(Vat());
        var advance = InvoicedAdvanceRules.FromInvoice(Invoice("TD24", "A2", buyer, 500m), new string('B', 64));
        var final = Invoice(type, "F2", buyer, 800m);
        final.InvoicedAdvances = new() { advance };
        var error = Record.Exception(() => InvoicedAdvanceRules.Validate(final));
        Assert.True(accepted == (error == null), error?.Message);
    }

    /// <summary>An advance source must be TD24/TD25 and must not carry advances of its own.</summary>
    [Fact]
    public void AdvanceSourceRules()
    {
        var buyer = Buyer(Vat());
        Assert.Throws<UserActionException>(() => InvoicedAdvanceRules.FromInvoice(Invoice("TD01", "A3", buyer, 100m), new string('C', 64)));
        var carrying = Invoice("TD25", "A4", buyer, 300m);
        carrying.InvoicedAdvances = new() { InvoicedAdvanceRules.FromInvoice(Invoice("TD24", "A5", buyer, 100m), new string('D', 64)) };
        Assert.Throws<UserActionException>(() => InvoicedAdvanceRules.FromInvoice(carrying, new string('E', 64)));
    }

    /// <summary>J25: the note percentage must lie in (0, 100] with two decimals; it is refused before any file is read.</summary>
    [Theory]
    [InlineData(0)]
    [InlineData(100.01)]
    [InlineData(12.345)]
    public void NotePercentageOutOfRangeIsRefused(double percent)
    {
        var error = Assert.Throws<UserActionException>(() => AllocationNoteLedger.Prepare(InvoiceArchive.Default(), "missing.xml", "TD04", (decimal)percent, "Sconto", "", DateTime.Today));
        Assert.Contains("percentuale", error.Message);
    }

    /// <summary>J26: a cumulative credit note needs at least two credit notes.</summary>
    [Fact]
    public void CumulativeCreditNeedsTwoCreditNotes()
    {
        var credit = Invoice("TD04", "N1", Buyer(Vat()), 100m);
        credit.AllocationNote = new AllocationNote { Kind = AllocationNote.CommissionAllocation };
        Assert.Throws<UserActionException>(() => AllocationNoteLedger.PrepareCumulative(InvoiceArchive.Default(), new[] { credit }, "", DateTime.Today, "Storno"));
    }
}
