/*
 * Exercises self-invoices for foreign suppliers (integrations), their corrections, internal
 * reverse-charge self-invoices and the ravvedimento flow against archives on disk. Most tests
 * build a FatturaData with Integration or ReverseChargePurchase, save it through the document
 * classes into an archive whose output folder comes from Out, and read the XML back to check
 * totals. Tests that open forms either drive them directly or go through the MainWindowTests and
 * MainWindowJobsTests helpers, which run the main window non-interactively and answer each shown
 * form through a callback. Accept adds a delivery receipt by hand, so later steps such as a
 * correction see the document as delivered.
 */
using System.Diagnostics;
using System.Globalization;
using FatturaPA.App;
using FatturaPA.Core;
using Xunit;

namespace FatturaPA.Tests;

public class ForeignTaxTests
{
    /// <summary>
    /// The value is discarded; TestRoots.Root is read only so that whatever it sets up on first
    /// access happens before the test body uses paths under it.
    /// </summary>
    public ForeignTaxTests() => _ = TestRoots.Root;

    static readonly Company Issuer = new() { Denominazione = "Acquirente Srl", PartitaIva = "01234567897", CodiceFiscale = "01234567897", Indirizzo = "Via Roma 1", CAP = "00100", Comune = "Roma", Provincia = "RM", Nazione = "IT", RegimeFiscale = "RF01" };

    /// <summary>
    /// For an archive rooted at .../foreign-x/Archivio this gives the sibling folder
    /// .../foreign-x/out, normalised by GetFullPath.
    /// </summary>
    static string Out(InvoiceArchive archive) => Path.GetFullPath(Path.Combine(archive.Root, "..", "out"));

    /// <summary>
    /// A fresh GUID per call gives each test its own archive folder; tests that go through the main
    /// window use InvoiceArchive.Default instead.
    /// </summary>
    static InvoiceArchive NewArchive() => new(Path.Combine(TestRoots.Root, "foreign-" + Guid.NewGuid().ToString("N"), "Archivio"));

    static FatturaData Integration(string country = "DE", string type = "TD17", decimal price = 1000m)
    {
        // Original, receipt and operation dates are all three days back, so none of them falls
        // after today's issue date.
        var date = DateTime.Today.AddDays(-3);
        var supplier = new Company { Denominazione = "Lieferant GmbH", PartitaIva = "DE123456789", Nazione = country, Indirizzo = "Hauptstrasse 1", Comune = "Berlin", CAP = "10115", RegimeFiscale = "RF19", CodiceDestinatario = string.Empty };
        // The GUID slices make the original number differ on every call; ScopeConfirmed is set so
        // this step is already confirmed.
        var source = new ForeignIntegration { OriginalNumber = "R-" + Guid.NewGuid().ToString("N")[..8], OriginalDate = date, ReceivedAt = date, OperationAt = date, ScopeConfirmed = true };
        // The document number has the form BOLLO-xxxxxxxx/year, taking the year from the same
        // date.
        return ForeignIntegrationDocuments.Create(Issuer, supplier, type, "BOLLO-" + Guid.NewGuid().ToString("N")[..8] + "/" + date.Year, date, source,
            [new Linea { Numero = 1, Descrizione = "Consulenza", Quantita = 1, PrezzoUnitario = price, AliquotaIva = 22 }]);
    }

    [Fact]
    public void SelfInvoiceIsSavedWithXmlPdfAndSnapshotInTheArchive()
    {
        var archive = NewArchive();
        var path = ForeignIntegrationDocuments.Save(archive, Integration(), Out(archive));
        Assert.True(File.Exists(path) && File.Exists(Path.ChangeExtension(path, ".pdf")));
        // With one line of 1000 at 22%, the VAT read back from the saved XML is 1000 × 0.22 = 220.
        Assert.Equal(220m, ForeignIntegrationDocuments.Read(path).TotaleIva);
        // Save must also register the document: exactly one archived entry points at the returned
        // path.
        Assert.Single(archive.Load(), i => i.XmlPath == path);
    }

    [Fact]
    public void SelfInvoiceIsSavedBesideACreditNoteToAConsumer()
    {
        var archive = NewArchive();
        var consumer = new Client { Nome = "Mario", Cognome = "Rossi", CodiceFiscale = "RSSMRA85T10A562S", Indirizzo = "Via Po 2", CAP = "10100", Comune = "Torino", Provincia = "TO", Nazione = "IT", CodiceDestinatario = "0000000" };
        var credit = new FatturaData { Cedente = Issuer, Cessionario = consumer, Documento = new DatiDocumento { TipoDocumento = "TD04", Numero = "NC" + Guid.NewGuid().ToString("N")[..6], Data = DateTime.Today, Divisa = "EUR" },
            Linee = [new Linea { Numero = 1, Descrizione = "Reso", Quantita = 1, PrezzoUnitario = 50m, AliquotaIva = 22 }], RelatedInvoice = new InvoiceReference("F1", DateTime.Today.AddDays(-5)) };
        // The credit note is written by hand into the same output folder and registered, so the
        // archive already holds a TD04 to a private consumer (no VAT number, code 0000000) before
        // the integration is saved beside it.
        var xmlPath = Path.Combine(Out(archive), "IT01234567897_C0001.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(xmlPath)!);
        XmlGenerator.CreateFatturaPA12(credit, "C0001", true, true, true, true).Save(xmlPath);
        archive.Register(xmlPath);
        Assert.True(File.Exists(ForeignIntegrationDocuments.Save(archive, Integration(), Out(archive))));
    }

    [Fact]
    public void SelfInvoiceFromTheArchiveOpensInTheIntegrationForm()
    {
        MainWindowJobsTests.SaveCompany();
        var archive = InvoiceArchive.Default();
        OpensFromTheArchivePage<ForeignIntegrationForm>(ForeignIntegrationDocuments.Save(archive, Integration(), Out(archive)), 624450001);
    }

    /// <summary>Selects the saved document on the main window's archive page and clicks the button captioned <paramref name="caption"/>: a <typeparamref name="T"/> opens.</summary>
    static void OpensFromTheArchivePage<T>(string path, int caption) where T : Form => MainWindowTests.Run(form =>
    {
        // The caption is looked up through StringDecoder with the number passed by the caller.
        MainWindowJobsTests.SelectArchived(form, path);
        var opened = 0;
        // The answer callback counts each shown form that is a T; exactly one must open, and on
        // failure the texts collected by Click become the assertion message.
        var seen = MainWindowJobsTests.Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Get(caption)), answer: f => { opened += f is T ? 1 : 0; return false; });
        Assert.True(opened == 1, string.Join("\n", seen));
    }, interactive: false);

    [Theory]
    [InlineData("", "Soggetto estero")]
    [InlineData("IT", "Soggetto estero")]
    [InlineData("US", null)]
    public void SupplierCountryIsRequiredAndForeign(string country, string? refusal)
    {
        // An empty or Italian supplier country must be refused with a message starting "Soggetto
        // estero"; a null refusal means Validate must not throw, as for US.
        var error = Record.Exception(() => ForeignIntegration.Validate(Integration(country)));
        if (refusal is null) Assert.Null(error); else Assert.StartsWith(refusal, error!.Message);
    }

    [Fact]
    public void SelfInvoiceInChileanPesosIsSaved()
    {
        var archive = NewArchive();
        var data = Integration();
        data.ForeignIntegration.SourceCurrency = "CLP";
        // At 1000 units per euro the single line of 1,000,000 CLP corresponds to 1,000,000 / 1000
        // = 1000 EUR, the same amount as the default integration line.
        data.ForeignIntegration.CurrencyConversion = new ForeignCurrencyConversion { UnitsPerEuro = 1000m, RateDate = data.ForeignIntegration.OperationAt, RateSource = "BCE", Reviewed = true,
            Lines = [new ForeignCurrencyLine { Description = "Consulenza", UnitPrice = 1_000_000m, VatRate = 22 }] };
        Assert.True(File.Exists(ForeignIntegrationDocuments.Save(archive, data, Out(archive))));
    }

    [Theory]
    [InlineData("pz\t", null)]
    [InlineData("pz", "CODICE-PIU-LUNGO-DI-TRENTACINQUE-CARATTERI")]
    public void VariationOriginalLineWithAControlCharacterOrALongCodeIsRefused(string unit, string? code)
    {
        var data = Integration();
        // Both cases share one original line and expect the same message: a unit ending in a tab,
        // or a code of 42 characters.
        var variation = new ForeignVariation { Reviewed = true, TargetPath = "x.xml", TargetHash = new string('a', 64), IntegrationNumber = "I1", InvoiceNumber = "F1", IntegrationDate = data.Documento.Data,
            InvoiceDate = data.ForeignIntegration.OriginalDate, Reason = "Reso", OriginalLines = [new ForeignCurrencyLine { Description = "Consulenza", UnitPrice = 1000m, VatRate = 22, Unit = unit, Code = code }] };
        Assert.Equal("Righe originali in valuta non valide", Assert.Throws<InvalidOperationException>(() => variation.Validate(data, DateTime.Today)).Message);
    }

    static string Accept(InvoiceArchive archive, string path)
    {
        // The entry is found by its XML path; Single throws if Save did not register exactly one.
        var id = archive.Load().Single(i => i.XmlPath == path).Id;
        // The receipt carries the file's current hash; the ticks string is padded with '1' and cut
        // to 16 characters, so the SdI id is always 16 long.
        archive.AddEvent(new PecEvent { InvoiceId = id, Kind = "RicevutaConsegna", XmlHash = InvoiceArchive.FileHash(path), SdiId = DateTime.Now.Ticks.ToString().PadLeft(16, '1')[..16] });
        return path;
    }

    [Fact]
    public void CorrectionReversesThenReplacesTheAcceptedIntegration()
    {
        var archive = NewArchive(); var output = Out(archive);
        var original = Accept(archive, ForeignIntegrationDocuments.Save(archive, Integration(), output));
        // A reversal is built from the accepted original and must be marked reviewed before it can
        // be saved.
        var reversal = ForeignCorrectionLedger.Reversal(archive, original, "Cedente errato");
        reversal.ForeignIntegration.Correction!.Reviewed = true;
        var reversalPath = Accept(archive, ForeignIntegrationDocuments.Save(archive, reversal, output));
        // The reversal mirrors the original's taxable amount: 1000 becomes -1000.
        Assert.Equal(-1000m, ForeignIntegrationDocuments.Read(reversalPath).TotaleImponibile);
        var replacement = ForeignCorrectionLedger.Replacement(archive, reversalPath);
        replacement.ForeignIntegration.Correction!.Reviewed = true;
        // The replacement is saved as a new TD17 with the next number for the current year,
        // reusing the correction data and lines read from the reversal.
        var replacementPath = ForeignIntegrationDocuments.Save(archive, ForeignIntegrationDocuments.Create(Issuer, replacement.Cedente, "TD17",
            ForeignIntegrationDocuments.NextNumber(archive, DateTime.Today.Year), DateTime.Today, replacement.ForeignIntegration, replacement.Linee), output);
        Assert.Equal("Approved", ForeignCorrectionLedger.Outcome(replacementPath)!.Phase);
        // Once a reversal exists, asking for a second one on the same original is refused.
        Assert.Throws<UserActionException>(() => ForeignCorrectionLedger.Reversal(archive, original, "Seconda"));
    }

    /// <summary>
    /// CallerFilePath is filled by the compiler with this source file's path; two GetDirectoryName
    /// steps climb from tests/ForeignTaxTests.cs to the folder holding both tests and stubs.
    /// </summary>
    static string Repository([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(Path.GetDirectoryName(file))!;

    [Fact]
    public void FormFillsTheEcbRateFromTheStandInFeed()
    {
        // Binding to port 0 lets the system pick a free port; its number is read and the listener
        // stopped so the feed script can listen there.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        using var server = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Repository(), "stubs", "ecb", "ecb_feed.py")} {port}") { UseShellExecute = false })!;
        // The ECB URL is pointed at the local server's history file for the length of the test and
        // cleared in finally.
        Environment.SetEnvironmentVariable("FATTURAPEC_ECB_URL", $"http://127.0.0.1:{port}/eurofxref-hist.xml");
        try
        {
            // Polls every 100 ms for up to 15 seconds; a SocketException means the script is not
            // listening yet, a successful connect ends the wait.
            for (var wait = Stopwatch.StartNew(); wait.Elapsed.TotalSeconds < 15; Thread.Sleep(100))
                try { using var probe = new System.Net.Sockets.TcpClient("127.0.0.1", port); break; } catch (System.Net.Sockets.SocketException) { }
            using var form = new ForeignIntegrationForm(Issuer, NewArchive(), TestRoots.Root, () => true);
            form.Show();
            ((ComboBox)form.Controls.Find(StringTable.aph(624670699), true).Single()).SelectedItem = "HUF";
            var rate = (NumericUpDown)form.Controls.Find(StringTable.aph(624670657), true).Single();
            var check = (Button)form.Controls.Find("dcmRateoComposto", true).Single();
            // Selects every tab page on the way up from the button, so it sits on the visible tab
            // when clicked.
            for (Control? c = check; c is not null; c = c.Parent) if (c is TabPage page) ((TabControl)page.Parent!).SelectedTab = page;
            check.PerformClick();
            // The message loop is pumped until the rate field turns non-zero or 30 seconds pass,
            // so work that completes on the UI thread can land.
            for (var wait = Stopwatch.StartNew(); rate.Value == 0 && wait.Elapsed.TotalSeconds < 30;) { Application.DoEvents(); Thread.Sleep(50); }
            // On failure the text of the outcome label is shown as the assertion message.
            Assert.True(rate.Value == 395.12m, form.Controls.Find("dcmEsitoRateoComposto", true).Single().Text);
        }
        finally { server.Kill(); Environment.SetEnvironmentVariable("FATTURAPEC_ECB_URL", null); }
    }

    [Theory]
    [InlineData(7, true)]
    [InlineData(8, false)]
    [InlineData(0, true)]
    public void RateDateMayBeAtMostSevenDaysOld(int age, bool accepted)
    {
        // A minimal ECB daily feed with one PLN rate of 4.3 dated age days before today.
        var xml = System.Text.Encoding.UTF8.GetBytes("<gesmes:Envelope xmlns:gesmes=\"http://www.gesmes.org/xml/2002-08-01\" xmlns=\"http://www.ecb.int/vocabulary/2002-08-01/eurofxref\"><Cube>" +
            $"<Cube time=\"{DateTime.Today.AddDays(-age):yyyy-MM-dd}\"><Cube currency=\"PLN\" rate=\"4.3\"/></Cube></Cube></gesmes:Envelope>");
        var error = Record.Exception(() => EcbExchangeRates.Select(xml, "PLN", DateTime.Today, DateTime.Today));
        // Ages 0 and 7 are accepted and 8 is refused, so seven days is the inclusive limit.
        Assert.Equal(accepted, error is null);
    }

    static readonly Company Builder = new() { Denominazione = "Edilizia Srl", PartitaIva = "12345678903", Indirizzo = "Via Po 2", CAP = "10100", Comune = "Torino", Provincia = "TO", Nazione = "IT", RegimeFiscale = "RF01" };

    /// <summary>
    /// Copies the company's identity into a Client with recipient code 0000000.
    /// </summary>
    static Client Buyer(Company c) => new() { Denominazione = c.Denominazione, PartitaIva = c.PartitaIva, Indirizzo = c.Indirizzo, CAP = c.CAP, Comune = c.Comune, Provincia = c.Provincia, Nazione = "IT", CodiceDestinatario = "0000000" };

    /// <summary>
    /// A TD01 for 500: from Builder to Issuer by default, from Issuer to Builder when issued; a
    /// nature gives a 0% line carrying it, an empty nature an ordinary 22% line.
    /// </summary>
    static FatturaData ReverseChargePurchase(string nature, bool issued = false) => new()
    {
        Cedente = issued ? Issuer : Builder,
        Cessionario = Buyer(issued ? Builder : Issuer),
        Documento = new DatiDocumento { TipoDocumento = "TD01", Numero = "E" + Guid.NewGuid().ToString("N")[..6], Data = DateTime.Today, Divisa = "EUR" },
        Linee = [new Linea { Numero = 1, Descrizione = "Lavori edili", Quantita = 1, PrezzoUnitario = 500m, AliquotaIva = nature.Length > 0 ? 0 : 22, Natura = nature }],
    };

    /// <summary>The form for a new self-invoice; unless <paramref name="imported"/>, from the purchase already imported.</summary>
    static InternalReverseChargeForm ReverseChargeForm(InvoiceArchive archive, string nature, bool imported = true)
    {
        // Purchases live in an Acquisti folder beside the archive, so forms built for the same
        // archive see the same purchases.
        var purchases = new PurchasesArchive(Path.Combine(archive.Root, "..", "Acquisti"));
        var xml = XmlGenerator.CreateFatturaPA12(ReverseChargePurchase(nature), "A" + Guid.NewGuid().ToString("N")[..4], true, true, true, true);
        // When imported is false nothing new is imported and Single picks up the purchase a
        // previous call already stored.
        if (imported) purchases.ImportBytes(System.Text.Encoding.UTF8.GetBytes(xml.ToString()), Issuer);
        var form = new InternalReverseChargeForm(archive, Out(archive), () => true,
            InternalReverseChargeDocuments.FromPurchase(purchases, purchases.Load(Issuer).Single(), Issuer));
        // The SdI field, each row's day cell ("22") and the check box named rev are filled so that
        // Build has complete input.
        form.Controls.Find("sdi", true).Single().Text = "1234567";
        var grid = (DataGridView)form.Controls.Find("rows", true).Single();
        foreach (DataGridViewRow row in grid.Rows) row.Cells["date"].Value = "22";
        ((CheckBox)form.Controls.Find("rev", true).Single()).Checked = true;
        return form;
    }

    [Fact]
    public void ReverseChargeSelfInvoiceIsBuiltFromThePurchaseAndSaved()
    {
        var archive = NewArchive();
        using var form = ReverseChargeForm(archive, "N6.3");
        var path = InternalReverseChargeDocuments.Save(archive, form.Build(), Out(archive));
        Assert.True(File.Exists(Path.ChangeExtension(path, ".pdf")));
        // The 500 reverse-charge purchase yields 22% VAT on the self-invoice: 110.
        Assert.Equal(110m, InternalReverseChargeDocuments.Read(path).TotaleIva);
    }

    [Fact]
    public void SecondSelfInvoiceForTheSamePurchaseIsRefused()
    {
        var archive = NewArchive();
        using var form = ReverseChargeForm(archive, "N6.3");
        InternalReverseChargeDocuments.Save(archive, form.Build(), Out(archive));
        // The second form starts from the same stored purchase, so saving its self-invoice must be
        // refused with a message mentioning Autofattura.
        using var again = ReverseChargeForm(archive, "N6.3", false);
        var error = Assert.Throws<UserActionException>(() => InternalReverseChargeDocuments.Save(archive, again.Build(), Out(archive)));
        Assert.Contains("Autofattura", error.Message);
    }

    [Fact]
    public void SavedSelfInvoiceOpensAgainFromTheArchivePage()
    {
        MainWindowJobsTests.SaveCompany();
        var archive = InvoiceArchive.Default();
        using var form = ReverseChargeForm(archive, "N6.3");
        OpensFromTheArchivePage<InternalReverseChargeForm>(InternalReverseChargeDocuments.Save(archive, form.Build(), Out(archive)), 624450275);
    }

    [Fact]
    public void PurchaseWithoutReverseChargeIsRefused()
    {
        var archive = NewArchive();
        using var form = ReverseChargeForm(archive, string.Empty);
        // With an empty nature the purchase is an ordinary 22% invoice, and saving a self-invoice
        // for it must fail.
        Assert.ThrowsAny<Exception>(() => InternalReverseChargeDocuments.Save(archive, form.Build(), Out(archive)));
    }

    [Fact]
    public void RavvedimentoCreatesTheInvoiceTheF24AndTheDossier()
    {
        var archive = NewArchive();
        // Issued by Issuer to Builder at 22%, so the 500 line carries 110 of VAT.
        var data = ReverseChargePurchase(string.Empty, true);
        var xmlPath = Path.Combine(Out(archive), "IT01234567897_R" + Guid.NewGuid().ToString("N")[..4] + ".xml");
        Directory.CreateDirectory(Path.GetDirectoryName(xmlPath)!);
        XmlGenerator.CreateFatturaPA12(data, "R0001", true, true, true, true).Save(xmlPath);
        var invoice = archive.Register(xmlPath);
        // The first ravvedimento for this invoice in the year gets number 1 and writes the reason
        // into Causale.
        var instance = RavvedimentoDossier.Create(archive, invoice, "01234567897", DateTime.Today.Year, DateTime.Today, DateTime.Today, false, false, 110, "Versamento tardivo");
        Assert.Equal(1, instance.Number);
        Assert.Contains(instance.Document.Descendants("Causale"), c => c.Value.Contains("Versamento tardivo"));
        // Residual taxes equal the invoice's full VAT of 110.
        Assert.Equal(110m, RavvedimentoDossier.ResidualTaxes(invoice, DateTime.Today, DateTime.Today, DateTime.Today.Year, false, false));
        var taxpayer = new F24Taxpayer { Denomination = Issuer.Denominazione, City = "Roma", Province = "RM", Address = "Via Roma 1" };
        var draft = new RavvedimentoDraft("01234567897", DateTime.Today.AddDays(-10), DateTime.Today, DateTime.Today.Year, 110m, "Versamento tardivo", taxpayer);
        // The F24 output must start with the PDF header bytes.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(OfficialF24.Create(draft), 0, 4));
        var zip = Path.Combine(Out(archive), "dossier.zip");
        RavvedimentoDossier.Export(zip, invoice, archive.Events(), draft);
        // The dossier must be a zip archive, whose files start with "PK".
        Assert.StartsWith("PK", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(zip), 0, 2));
    }
    [Fact]
    public void NewInvoiceKeepsTheCentsAndIsExportedToTheOfferedPlace()
    {
        var archive = NewArchive();
        var xmlPath = Path.Combine(Out(archive), "IT01234567897_R" + Guid.NewGuid().ToString("N")[..4] + ".xml");
        Directory.CreateDirectory(Path.GetDirectoryName(xmlPath)!);
        XmlGenerator.CreateFatturaPA12(ReverseChargePurchase(string.Empty, true), "R0001", true, true, true, true).Save(xmlPath);
        using var dialog = new RavvedimentoDialog(archive.Register(xmlPath), archive);
        dialog.Show();
        // The only two-decimal numeric field is set to 110.55 to check that the cents survive into
        // the new invoice.
        MainWindowTests.All(dialog).OfType<NumericUpDown>().Single(n => n.DecimalPlaces == 2).Value = 110.55m;
        // The new invoice is expected in LocalVersions, named after the source file with the
        // suffix _RAV001.
        var exported = Path.Combine(FatturaPA.Storage.Paths.LocalVersions, Path.GetFileNameWithoutExtension(xmlPath) + "_RAV001.xml");
        // Each message box and the save dialog (at the place it offers) are answered with OK or Save.
        var seen = MainWindowJobsTests.Click(MainWindowTests.All(dialog).OfType<Button>().Single(b => b.Text == "Crea nuova fattura"), () => !Application.OpenForms.Cast<Form>().Any(f => f != dialog),
            answer: f => { if (f == dialog) return true; var ok = MainWindowTests.All(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "OK" or "Save" or "Salva"); f.BeginInvoke(new Action(() => ok?.PerformClick())); return ok != null; });
        // Some shown text must contain "esportato", confirming the export step ran.
        Assert.True(seen.Any(s => s.Contains("esportato")), string.Join("\n", seen));
        // The amount appears with the Italian decimal comma, 110,55, in the Causale of the
        // exported XML.
        Assert.Contains(System.Xml.Linq.XDocument.Load(exported).Descendants("Causale"), c => c.Value.Contains("imposte residue 110,55 EUR"));
    }
}
