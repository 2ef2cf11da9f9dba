using System.Xml.Linq;
using FatturaPA.App;
using FatturaPA.Core;
using Xunit;
using Jobs = FatturaPA.Tests.MainWindowJobsTests;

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

    /// <summary>An advance portion on a TD24 invoice is deducted from its totals and its metadata is written into the XML and read back.</summary>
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

    /// <summary>An advance with a withholding taken in full is the whole advance, its withholding rate kept.</summary>
    [Fact]
    public void AdvanceWithAWithholdingIsTakenInFull()
    {
        var source = Invoice("TD24", "A7", Buyer(Vat()), 1000m);
        source.Linee[0].Withholding = true;
        source.Withholdings.Add(new Withholding { Type = "RT01", Reason = "A", Rate = 20m });
        var advance = InvoicedAdvanceRules.FromInvoice(source, new string('1', 64));
        var portion = PartialAdvanceLedger.Select(advance, advance, advance.Net);
        Assert.False(portion.IsPartial);
        Assert.Equal(20m, Assert.Single(portion.Withholdings).Rate);
    }

    /// <summary>A portion whose per-rate shares round up still deducts exactly the net asked for.</summary>
    [Fact]
    public void AdvancePortionKeepsTheNetAskedFor()
    {
        var source = Invoice("TD24", "A8", Buyer(Vat()), 100m);
        source.Linee.Add(new Linea { Numero = 2, Descrizione = "Libri", Quantita = 1, PrezzoUnitario = 100m, AliquotaIva = 4 });
        source.Linee.Add(new Linea { Numero = 3, Descrizione = "Vitto", Quantita = 1, PrezzoUnitario = 100m, AliquotaIva = 10 });
        var advance = InvoicedAdvanceRules.FromInvoice(source, new string('2', 64));
        Assert.Equal(200m, PartialAdvanceLedger.Select(advance, advance, 200m).Net);
    }

    /// <summary>Advances with the same number from different years (numbering restarts) are both deducted.</summary>
    [Fact]
    public void AdvancesWithTheSameNumberFromDifferentYearsAreTaken()
    {
        var buyer = Buyer(Vat());
        var lastYear = Invoice("TD24", "1", buyer, 100m);
        lastYear.Documento.Data = DateTime.Today.AddYears(-1);
        var final = Invoice("TD24", "F3", buyer, 800m);
        final.InvoicedAdvances = new() { InvoicedAdvanceRules.FromInvoice(lastYear, new string('3', 64)), InvoicedAdvanceRules.FromInvoice(Invoice("TD24", "1", buyer, 100m), new string('4', 64)) };
        InvoicedAdvanceRules.Validate(final);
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

    /// <summary>The note percentage must lie in (0, 100] with two decimals; it is refused before any file is read.</summary>
    [Theory]
    [InlineData(0)]
    [InlineData(100.01)]
    [InlineData(12.345)]
    public void NotePercentageOutOfRangeIsRefused(double percent)
    {
        var error = Assert.Throws<UserActionException>(() => AllocationNoteLedger.Prepare(InvoiceArchive.Default(), "missing.xml", "TD04", (decimal)percent, "Sconto", "", DateTime.Today));
        Assert.Contains("percentuale", error.Message);
    }

    /// <summary>A cumulative credit note needs at least two credit notes.</summary>
    [Fact]
    public void CumulativeCreditNeedsTwoCreditNotes()
    {
        var credit = Invoice("TD04", "N1", Buyer(Vat()), 100m);
        credit.AllocationNote = new AllocationNote { Kind = AllocationNote.CreditNote };
        Assert.Throws<UserActionException>(() => AllocationNoteLedger.PrepareCumulative(InvoiceArchive.Default(), new[] { credit }, "", DateTime.Today, "Storno"));
    }

    /// <summary>The note's data written into the XML in several parts (over 200000 bytes) read back whole.</summary>
    [Fact]
    public void LargeNoteDataIsReadBack()
    {
        var credit = Invoice("TD04", "N2", Buyer(Vat()), 100m);
        credit.AllocationNote = new AllocationNote { Kind = AllocationNote.CreditNote, Reason = "Storno", RowDescriptions = [.. Enumerable.Range(1, 300).Select(i => new AllocationNoteRowDescription { Id = "work:" + i, Description = new string('x', 1000) })] };
        var xml = XmlGenerator.CreateFatturaPA12(credit, "ABCDE");
        Assert.Equal(300, AllocationNoteLedger.ReadMetadata(xml.Root!)!.RowDescriptions!.Count);
    }

    /// <summary>Saves a <paramref name="type"/> invoice for a new client from the editor page; returns its XML path.</summary>
    static string SaveArchived(MainForm form, string type, string name)
    {
        Jobs.Show(form, 624474070);
        var kinds = Jobs.Find<ComboBox>(form, "currencyPicker");
        kinds.SelectedItem = kinds.Items.Cast<object>().First(item => item.ToString()!.StartsWith(type));
        // A changed date shows the next number, as when the user picks it.
        Jobs.Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddMinutes(++saves);
        var xml = Jobs.SaveNewInvoice(form, name);
        // Delivered through SdI, as its receipt records it.
        var archive = InvoiceArchive.Default();
        archive.AddEvent(new PecEvent { InvoiceId = archive.Load().Single(i => i.XmlPath == xml).Id, Kind = "RicevutaConsegna", XmlHash = InvoiceArchive.FileHash(xml), SdiId = DateTime.Now.Ticks.ToString()[..16] });
        return xml;
    }

    static int saves;

    static Button Archive(MainForm form, int caption) => MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Get(caption));

    /// <summary>From the archive, the note on a delivered TD26 opens the note dialog, which reads the source's budget; a TD26 that deducts no advance has none and is refused.</summary>
    [Fact]
    public void AllocationNoteOnATD26WithoutAdvancesIsRefused()
    {
        var name = Jobs.NewClient("Note");
        MainWindowTests.Run(form =>
        {
            var source = SaveArchived(form, "TD26", name);
            Jobs.SelectArchived(form, source);
            var seen = Jobs.Click(Archive(form, 624579952));
            Assert.Contains(seen, text => text.Contains("Le anticipazioni fatturate con TD26 non si cumulano"));
        }, interactive: false);
    }

    /// <summary>The advances dialog turns the net typed on a row into a partial portion, handed on at once so the totals follow; the per-rate dialog wants its confirmation ticked.</summary>
    [Fact]
    public void AdvanceDialogTakesTheNetTypedOnEachRow()
    {
        var advance = InvoicedAdvanceRules.FromInvoice(Invoice("TD24", "A6", Buyer(Vat()), 1000m), new string('F', 64));
        List<InvoicedAdvance>? live = null;
        using var dialog = new AdvanceAllocationDialog(new() { (advance, advance) }, new(), taken => live = taken);
        MainWindowTests.All(dialog).OfType<DataGridView>().Single().Rows[0].Cells["Net"].Value = 250m;
        Assert.Equal(250m, Assert.Single(live!).Net);
        Assert.True(Assert.Single(dialog.Build()).IsPartial);
        using var components = new AdvanceComponentsDialog(advance, advance, null!);
        Assert.Throws<UserActionException>(() => components.Build());
    }

    /// <summary>The per-rate dialog starts each row from the selected amount of its own reference, two lines at 22% differing only in it.</summary>
    [Fact]
    public void AdvanceComponentsStartFromTheAmountOfTheirReference()
    {
        var source = Invoice("TD24", "A9", Buyer(Vat()), 100m);
        source.Linee.Add(new Linea { Numero = 2, Descrizione = "Servizio", Quantita = 1, PrezzoUnitario = 200m, AliquotaIva = 22, Riferimento = "Contratto 2" });
        var advance = InvoicedAdvanceRules.FromInvoice(source, new string('5', 64));
        using var components = new AdvanceComponentsDialog(advance, advance, PartialAdvanceLedger.SelectAmounts(advance, advance, new[] { 40m, 150m }));
        Assert.Equal(new object[] { 40m, 150m }, MainWindowTests.All(components).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Net"].Value));
    }

    /// <summary>The archive's cumulative credit button offers the client's other invoices; the variation of a plain invoice is refused (the note kind and type compared are hidden strings).</summary>
    [Fact]
    public void CumulativeCreditOfTheArchiveOffersTheClientsInvoices()
    {
        var name = Jobs.NewClient("Cumulative");
        MainWindowTests.Run(form =>
        {
            var first = SaveArchived(form, "TD01", name);
            SaveArchived(form, "TD01", name);
            SaveArchived(form, "TD01", name);
            Jobs.SelectArchived(form, first);
            var offered = 0;
            var seen = Jobs.Click(Jobs.Find<Button>(form, StringDecoder.Get(624450022)), answer: dialog =>
            {
                // Once answered, the dialog left open by the refusal is closed.
                if (dialog is not CumulativeCreditDialog credit || offered > 0) return false;
                var grid = MainWindowTests.All(credit).OfType<DataGridView>().Single();
                offered = grid.Rows.Count;
                foreach (DataGridViewRow row in grid.Rows) row.Cells["Selected"].Value = true;
                // Posted: a refusal shown inside this tick would wait for a tick Mono does not re-enter.
                credit.BeginInvoke(new Action(MainWindowTests.All(credit).OfType<Button>().First(b => b.Text == "OK").PerformClick));
                return true;
            });
            Assert.Equal(2, offered);
            Assert.Contains(seen, text => text.Contains(StringTable.aph(624592852)));
        }, interactive: false);
    }
}
