/*
 * Drives the main window through whole jobs a user performs: saving the company, picking clients,
 * and writing, validating, editing, deleting, sorting and filtering invoices. It also changes the
 * number series and switches company. Helpers prepare JSON state, open pages by clicking side-menu
 * buttons, and answer or close every dialog from a timer while a click runs, recording what each
 * dialog showed for failure messages. Saves are awaited on the archive count and button state, not
 * fixed delays. Results are checked in the written XML, the PDF beside it and the number series,
 * and control names come from StringDecoder.Get.
 */
using System.Xml.Linq;
using FatturaPA.App;
using FatturaPA.Core;
using FatturaPA.Storage;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>The main window's jobs: company, clients, new invoice, validation, archive, edit, delete, series.</summary>
public class MainWindowJobsTests
{
    public MainWindowJobsTests() => _ = TestRoots.Root;

    /// <summary>
    /// Unlike the Find in the other test classes, this takes the first control with the name and
    /// does not require it to be unique.
    /// </summary>
    internal static T Find<T>(Control root, string name) where T : Control => MainWindowTests.All(root).OfType<T>().First(c => c.Name == name);

    static string Field(int id) => StringDecoder.Get(id);

    /// <summary>Shows the page of the side-menu button with that key, as a click on it does.</summary>
    internal static void Show(MainForm form, int key)
    {
        // The button's name joins two decoded strings. DoEvents lets the page switch finish before
        // the caller searches the page.
        Find<Button>(form, StringDecoder.Get(624453161) + StringDecoder.Get(key)).PerformClick();
        Application.DoEvents();
    }

    /// <summary>Clicks, closing (and recording the texts of) every window that opens, until <paramref name="done"/> holds.</summary>
    internal static List<string> Click(Control button, Func<bool>? done = null, Func<Form, bool>? answer = null)
    {
        var seen = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            // Each tick handles every open window except the main one. A window left open by
            // answer is seen again on later ticks, so its texts can appear in the result more than
            // once.
            foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f is not MainForm).ToList())
            {
                // Besides the title and all control texts, the window's private string fields are
                // read too, so text a window keeps only in a field is captured.
                seen.Add(string.Join("|", new[] { other.Text }.Concat(MainWindowTests.All(other).Select(c => c.Text))
                    .Concat(other.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string?)f.GetValue(other) ?? ""))));
                // answer returns true when it has dealt with the window itself. Otherwise the
                // window is closed.
                if (answer == null || !answer(other)) other.Close();
            }
        };
        timer.Start();
        ((Button)button).PerformClick();
        var started = DateTime.Now;
        // Without done, nothing is awaited after the click. With done, messages are pumped for up
        // to 30 seconds, and a timeout is left to the caller's assertions.
        while (done != null && !done() && DateTime.Now - started < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(20); }
        // One more DoEvents runs any pending messages before the timer stops.
        Application.DoEvents();
        timer.Stop();
        return seen;
    }

    internal static Company SaveCompany()
    {
        // The VAT number has a valid check digit, as the core rule tests confirm.
        var company = new Company { Denominazione = "Ditta Prova", PartitaIva = "01234567897", Indirizzo = "Via Roma 1", CAP = "00100", Comune = "Roma", Provincia = "RM", Nazione = "IT" };
        new JsonAppStorage().SaveCompany(company);
        return company;
    }

    internal static Client SaveClient(string name, string? vat = "12345678903")
    {
        // A null vat is stored as it is; the ! only suppresses the nullable warning.
        var client = new Client { Denominazione = name, PartitaIva = vat!, Indirizzo = "Via Po 2", CAP = "10100", Comune = "Torino", Provincia = "TO", Nazione = "IT" };
        var storage = new JsonAppStorage();
        // Appends to the stored clients rather than replacing them, so clients saved by earlier
        // tests remain.
        storage.SaveClients(storage.LoadClients().Append(client).ToList());
        return client;
    }

    /// <summary>
    /// One shared generator, so clients created in the same run get different numbers.
    /// </summary>
    static readonly Random Rng = new();

    /// <summary>Saves the company and a client named after <paramref name="label"/>, with a VAT number of its own so the archive holds no other invoice of it; returns the name.</summary>
    internal static string NewClient(string label)
    {
        SaveCompany();
        var name = "Cliente " + label + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        // Nine random digits plus a 1 make ten digits, and the eleventh is the check digit
        // computed next.
        var digits = Rng.Next(100000000, 999999999).ToString() + "1";
        // Digits at even indices count as they are. Digits at odd indices are doubled and the two
        // digits of the result added. For 0123456789 that is 20 + 23 = 43, so the check digit is
        // (10 − 3) mod 10 = 7, giving 01234567897.
        var sum = digits.Select((c, i) => i % 2 == 0 ? c - '0' : (c - '0') * 2 % 10 + (c - '0') * 2 / 10).Sum();
        SaveClient(name, digits + (10 - sum % 10) % 10);
        return name;
    }

    /// <summary>Saves two invoices for the client, dated <paramref name="first"/> and <paramref name="second"/>; returns their XML.</summary>
    static (string First, string Second) SaveTwoInvoices(MainForm form, string clientName, DateTime first, DateTime second)
    {
        Find<DateTimePicker>(form, "issueDatePicker").Value = first;
        var firstXml = SaveNewInvoice(form, clientName);
        // The line grid is emptied between the two saves, otherwise the second invoice would also
        // carry the first one's two lines.
        Find<DataGridView>(form, "linesGrid").Rows.Clear();
        Find<DateTimePicker>(form, "issueDatePicker").Value = second;
        return (firstXml, SaveNewInvoice(form, clientName));
    }

    /// <summary>Clicks the header of the grid's column bound to <paramref name="property"/>, as the user sorts by it.</summary>
    internal static void ClickHeader(DataGridView grid, string property) =>
        typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(grid,
            [new DataGridViewCellMouseEventArgs(grid.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == property).Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);

    /// <summary>Fills the editor for the client (null: the client the page holds) and two lines (22% and 4%) and saves; returns the XML written.</summary>
    internal static string SaveNewInvoice(MainForm form, string? clientName)
    {
        Show(form, 624474070);
        var picker = Find<ComboBox>(form, "clientPicker");
        // With a null name the picker is left alone and the client already on the page is used.
        // Otherwise the first item containing the name is picked, and the random suffix makes that
        // item unique.
        if (clientName != null) picker.SelectedItem = picker.Items.Cast<object>().First(item => item.ToString()!.Contains(clientName));
        var grid = Find<DataGridView>(form, "linesGrid");
        // The cells are description, quantity, unit, price and rate. 2 × 100 at 22% gives 200 and
        // 44 tax, 1 × 50 at 4% gives 50 and 2 tax, for a total of 296.
        grid.Rows.Add("Consulenza", "2", "h", "100", "22");
        grid.Rows.Add("Libro", "1", "pz", "50", "4");
        // The count taken before the save lets the wait tell a newly archived invoice from older
        // ones.
        var before = new InvoiceArchive(InvoiceArchive.Default().Root).Load().Count;
        // The save has ended when the send button is enabled for the saved file.
        var seen = Click(Find<Button>(form, "actionButton"), () => InvoiceArchive.Default().Load().Count > before && Find<Button>(form, "DeleteButton").Enabled);
        // The failure message lists every window seen during the save, so a refusal is visible
        // when no invoice was archived.
        Assert.True(InvoiceArchive.Default().Load().Count > before, string.Join("\n", seen));
        // The XML with the latest write time is taken as the one just saved.
        return InvoiceArchive.Default().Load().OrderBy(i => File.GetLastWriteTime(i.XmlPath)).Last().XmlPath;
    }

    [Fact]
    public void NewInvoiceWritesXmlAndPdfCommitsTheNumberAndArchivesIt()
    {
        var name = NewClient("Editor");
        MainWindowTests.Run(form =>
        {
            var year = DateTime.Today.Year;
            // The user sets the date: the number preview follows it.
            Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            // The next number is read only after the date is set, because the preview shows it for
            // that date's year.
            var number = InvoiceNumberManager.PeekNext(year);
            Assert.Equal(number + "/" + year, Find<TextBox>(form, "invoiceNumberBox").Text);
            var xml = SaveNewInvoice(form, name);
            // The XML is filed under xml/<year> in the base folder with the PDF beside it, and the
            // series has moved on by one.
            Assert.Equal(Path.Combine(Paths.BaseDir, "xml", year.ToString()), Path.GetDirectoryName(xml));
            Assert.True(File.Exists(Path.ChangeExtension(xml, ".pdf")));
            Assert.Equal(number + 1, InvoiceNumberManager.PeekNext(year));
            var doc = XDocument.Load(xml);
            Assert.Equal("FPR12", doc.Descendants("FormatoTrasmissione").Single().Value);
            // Summaries are keyed by rate parsed with the invariant culture, because the XML
            // writes amounts with a dot.
            var summaries = doc.Descendants("DatiRiepilogo").ToDictionary(d => decimal.Parse(d.Element("AliquotaIVA")!.Value, System.Globalization.CultureInfo.InvariantCulture), d => (d.Element("ImponibileImporto")!.Value, d.Element("Imposta")!.Value));
            Assert.Equal(("200.00", "44.00"), summaries[22m]);
            Assert.Equal(("50.00", "2.00"), summaries[4m]);
            Assert.Equal("296.00", doc.Descendants("ImportoTotaleDocumento").Single().Value);
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.ChangeExtension(xml, ".pdf"));
            // Words are joined with spaces so phrases spanning several words can be matched. The
            // PDF prints amounts with comma decimals.
            var text = string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
            Assert.Contains("imponibile 200,00 imposta 44,00", text);
            Assert.Contains("imponibile 50,00 imposta 2,00", text);
            Assert.Contains("Totale documento: 296,00", text);
            // The new-invoice button leaves the saved invoice: a blank editor with the next number.
            Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == "Nuova fattura"), answer: Yes);
            // Only the grid's placeholder row for new input may remain.
            Assert.Equal(0, Find<DataGridView>(form, "linesGrid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            Assert.Equal(number + 1 + "/" + year, Find<TextBox>(form, "invoiceNumberBox").Text);
        });
    }

    [Fact]
    public void NewInvoiceForAClientWithoutTaxCodeIsRefusedWithItsMessage()
    {
        SaveCompany();
        var name = "Cliente senza codice " + Guid.NewGuid().ToString("N").Substring(0, 6);
        // The client is saved without a VAT number, and SaveClient sets no fiscal code.
        SaveClient(name, vat: null);
        MainWindowTests.Run(form =>
        {
            Show(form, 624474070);
            Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            var picker = Find<ComboBox>(form, "clientPicker");
            picker.SelectedItem = picker.Items.Cast<object>().First(item => item.ToString()!.Contains(name));
            Find<DataGridView>(form, "linesGrid").Rows.Add("Consulenza", "1", "h", "100", "22");
            var before = InvoiceArchive.Default().Load().Count;
            // No done condition is given: the refusal appears as a window, which the timer records
            // and closes.
            var seen = Click(Find<Button>(form, "actionButton"));
            Assert.Contains(seen, text => text.Contains("Codice Fiscale or Partita IVA is required."));
            // A refused save leaves the archive count unchanged.
            Assert.Equal(before, InvoiceArchive.Default().Load().Count);
        }, interactive: false);
    }

    [Theory]
    [InlineData("01234567897", null)]
    [InlineData("01234567890", "Partita IVA control digit is invalid.")]
    public void CompanyPageSavesToCompanyJsonOrRefusesAWrongVatNumber(string vat, string? message)
    {
        // The stored company is reset first, so a refused save can be told apart by the missing
        // new name.
        new JsonAppStorage().SaveCompany(new Company());
        var name = "Azienda " + Guid.NewGuid().ToString("N").Substring(0, 6);
        MainWindowTests.Run(form =>
        {
            Show(form, 624473759);
            // The page's text boxes are filled in order. Zip stops at the shorter list, so any
            // extra boxes keep their text.
            var boxes = MainWindowTests.All(Find<Panel>(form, "page-" + Field(624473759))).OfType<TextBox>().ToList();
            foreach (var (box, value) in boxes.Zip(new[] { name, vat, "", "Via Roma 1", "00100", "Roma", "RM", "IT", "", "", "", "0000000" }, (box, value) => (box, value))) box.Text = value;
            // Clicking searchButton is what saves the company on this page.
            var seen = Click(Find<Button>(form, "searchButton"));
            var saved = new JsonAppStorage().LoadCompany();
            if (message == null) Assert.Equal((name, vat, "Roma"), (saved.Denominazione, saved.PartitaIva, saved.Comune));
            else
            {
                Assert.Contains(seen, text => text.Contains(message));
                // After a refusal the stored company still lacks the new name.
                Assert.NotEqual(name, saved.Denominazione);
            }
        }, interactive: false);
        // The page loads what was saved.
        if (message == null) MainWindowTests.Run(form => Assert.Contains(MainWindowTests.All(form).OfType<TextBox>(), box => box.Text == name), interactive: false);
    }

    [Fact]
    public void ClientSearchPicksAClientAndFillsTheClientFields()
    {
        var name = "Cliente rubrica " + Guid.NewGuid().ToString("N").Substring(0, 6);
        SaveClient(name);
        MainWindowTests.Run(form =>
        {
            Show(form, 624474070);
            // The answer types the name into the search window and selects the client. It returns
            // true so the timer does not close the window before the selection.
            Click(Find<Button>(form, "exportButton"), answer: dialog =>
            {
                if (dialog is not ClientSearchForm) return false;
                Find<TextBox>(dialog, "txtClientSearch").Text = name;
                Find<Button>(dialog, "btnSelectClient").PerformClick();
                return true;
            });
            // The page's buyer fields now hold the picked client's name and city.
            Assert.Equal(name, Find<TextBox>(form, Field(624464417)).Text);
            Assert.Equal("Torino", Find<TextBox>(form, Field(624464887)).Text);
        }, interactive: false);
    }

    [Fact]
    public void InvoiceStartedFromTheClientFormKeepsThePageAddressAndIsSaved()
    {
        var name = NewClient("Lookup");
        MainWindowTests.Run(form =>
        {
            Show(form, 624474070);
            // The client is picked onto the page, then opened again in the client form to start the invoice.
            var invoiced = false;
            // The first pass puts the client on the page, and the second opens the client for
            // editing, from where the invoice is started. Each click waits until only the main
            // window is left open.
            foreach (var button in new[] { "btnSelectClient", "btnEditClient" })
                Click(Find<Button>(form, "exportButton"), () => Application.OpenForms.Count == 1, dialog =>
                {
                    // The edit form starts the invoice and then, because false is returned, is
                    // closed by the timer.
                    if (dialog is ClientEditForm) { Find<Button>(dialog, "btnInvoiceFromClient").PerformClick(); invoiced = true; return false; }
                    // The search stays open while its button works, and is closed once the invoice is started.
                    if (dialog is not ClientSearchForm || dialog.Tag != null) return dialog is ClientSearchForm && !invoiced;
                    Find<TextBox>(dialog, "txtClientSearch").Text = name;
                    // The Tag marks the search window as handled, so later ticks neither type into
                    // it nor click again.
                    dialog.Tag = button;
                    // The click is queued so this tick returns first, and later ticks deal with
                    // the windows the click opens.
                    dialog.BeginInvoke(new Action(() => Find<Button>(dialog, button).PerformClick()));
                    return true;
                });
            Assert.True(invoiced);
            // Saving with a null client keeps what the page holds, so the XML's buyer must be this
            // client at its address.
            var buyer = XDocument.Load(SaveNewInvoice(form, null)).Descendants("CessionarioCommittente").Single();
            Assert.Equal(name, buyer.Descendants("Denominazione").Single().Value);
            Assert.Equal("Via Po 2", buyer.Descendants("Indirizzo").Single().Value);
        });
    }

    internal static bool Yes(Form dialog)
    {
        // Mnemonic ampersands are stripped before comparing, and both the English and the Italian
        // captions are accepted.
        var yes = MainWindowTests.All(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Yes" or "Sì");
        yes?.PerformClick();
        // True tells Click that the window was answered and must not be closed.
        return yes != null;
    }

    /// <summary>Shows the archive page, reloads it and selects the invoice of that XML.</summary>
    internal static DataGridView SelectArchived(MainForm form, string xml)
    {
        Show(form, 624627011);
        var page = Find<Panel>(form, "page-" + Field(624627011));
        var grid = Find<DataGridView>(page, Field(624449739));
        // The reload waits until the grid has rows and no label with that decoded text remains.
        Click(MainWindowTests.All(page).OfType<Button>().First(b => b.Text == Field(624573300)), () => grid.Rows.Count > 0 && !MainWindowTests.All(page).OfType<Label>().Any(l => l.Text == Field(624469599)));
        // First throws if the saved invoice is not listed.
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => ((ArchivedInvoice)r.DataBoundItem).XmlPath == xml);
        // Setting the current cell selects the row that the page's buttons act on.
        grid.CurrentCell = row.Cells[0];
        return grid;
    }

    [Fact]
    public void ArchivePageListsSavedInvoicesFiltersAndDeletesAnUnsentOne()
    {
        var name = NewClient("Delete");
        MainWindowTests.Run(form =>
        {
            // Both invoices are dated today, one hour apart.
            var (first, second) = SaveTwoInvoices(form, name, DateTime.Today.AddHours(1), DateTime.Today.AddHours(2));
            var grid = SelectArchived(form, second);
            var search = MainWindowTests.All(Find<Panel>(form, "page-" + Field(624627011))).OfType<TextBox>().First();
            // The search text keeps only this client's two invoices, with the later one listed
            // first.
            search.Text = name;
            Application.DoEvents();
            Assert.Equal(new[] { second, first }, grid.Rows.Cast<DataGridViewRow>().Select(r => ((ArchivedInvoice)r.DataBoundItem).XmlPath));
            grid.CurrentCell = grid.Rows[0].Cells[0];
            // The delete is confirmed with Yes, and the recorded texts explain a failure.
            var seen = Click(Find<Button>(form, Field(624449944)), answer: Yes);
            Assert.False(InvoiceArchive.Default().Load().Any(i => i.XmlPath == second), string.Join("\n", seen));
            Assert.False(File.Exists(second), string.Join("\n", seen));
            Assert.Single(grid.Rows.Cast<DataGridViewRow>(), r => ((ArchivedInvoice)r.DataBoundItem).XmlPath == first);
        }, interactive: false);
    }

    [Fact]
    public void ArchivedInvoiceIsEditedAndSavedUnderItsNumber()
    {
        var name = NewClient("Edit");
        MainWindowTests.Run(form =>
        {
            Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            var xml = SaveNewInvoice(form, name);
            var number = XDocument.Load(xml).Descendants("Numero").First().Value;
            SelectArchived(form, xml);
            // The edit button is confirmed with Yes and loads the invoice into the editor.
            var seen = Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == Field(624450001)), answer: Yes);
            var grid = Find<DataGridView>(form, "linesGrid");
            Assert.True(grid.Rows.Cast<DataGridViewRow>().Any(r => (string?)r.Cells[0].Value == "Libro"), string.Join("\n", seen));
            // Raising the first line's price to 120 gives 240 plus 52.80 tax, and the second line
            // adds 50 + 2, for 344.80.
            grid.Rows[0].Cells[3].Value = "120";
            // The wait watches the same XML file, because the edited invoice overwrites it under
            // its own number.
            seen = Click(Find<Button>(form, "actionButton"), () => XDocument.Load(xml).Descendants("ImportoTotaleDocumento").Single().Value != "296.00");
            var doc = XDocument.Load(xml);
            Assert.True("344.80" == doc.Descendants("ImportoTotaleDocumento").Single().Value, string.Join("\n", seen));
            Assert.Equal(number, doc.Descendants("Numero").First().Value);
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.ChangeExtension(xml, ".pdf"));
            Assert.Contains("Totale documento: 344,80", string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text)));
        });
    }

    [Fact]
    public void NumberSeriesBStartsFromOneBesideThePlainSeries()
    {
        var year = DateTime.Today.Year;
        var plain = InvoiceNumberManager.PeekNext(year);
        // A unique prefix makes this series new, so it must start at 1.
        var series = "B" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant();
        // The finally restores the empty prefix, because the chosen prefix outlives the window,
        // and later tests must number in the plain series.
        try
        {
            MainWindowTests.Run(form =>
            {
                Show(form, 624474070);
                // The Sfoglia... button opens the series dialog, where the prefix is typed in and
                // confirmed.
                Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == "Sfoglia..."), answer: dialog =>
                {
                    if (dialog is not InvoiceSeriesForm) return false;
                    Find<ComboBox>(dialog, "seriesPrefix").Text = series;
                    Find<Button>(dialog, "seriesOk").PerformClick();
                    return true;
                });
                // The number shows as prefix, hyphen, number and year, which is the form TryParse
                // reads.
                Assert.Equal(series + "-1/" + year, Find<TextBox>(form, "invoiceNumberBox").Text);
            }, interactive: false);
            Assert.Equal(series, InvoiceNumberManager.SelectedPrefix);
            // The plain series is left untouched by the new one.
            Assert.Equal(plain, InvoiceNumberManager.PeekNext(year));
        }
        finally { InvoiceNumberManager.SetPrefix(""); }
    }

    /// <summary>Answers Mono's open-file dialog with <paramref name="path"/>.</summary>
    internal static bool OpenFile(Form dialog, string path)
    {
        // The file-name box is taken to be the first enabled, editable drop-down combo that is not
        // dropped down.
        var name = MainWindowTests.All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.Parent != null && !c.DroppedDown && c.Enabled && c.DropDownStyle == ComboBoxStyle.DropDown);
        var open = MainWindowTests.All(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Open" or "Apri");
        // Returns false when the window is not a file picker, so Click closes it.
        if (name == null || open == null) return false;
        name.Text = path;
        open.PerformClick();
        return true;
    }

    [Theory]
    [InlineData(true, "Fattura valida")]
    [InlineData(false, "Fattura non valida")]
    public void AnXmlFilePickedFromTheArchivePageIsValidatedAndReported(bool valid, string heading)
    {
        var name = NewClient("Validate");
        MainWindowTests.Run(form =>
        {
            Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            var doc = XDocument.Load(SaveNewInvoice(form, name));
            // Removing the buyer's VAT identity makes the file invalid, since the client has no
            // fiscal code either.
            if (!valid) doc.Descendants("CessionarioCommittente").Descendants("IdFiscaleIVA").Remove();
            var path = Path.Combine(Path.GetTempPath(), "j7-" + Guid.NewGuid().ToString("N") + ".xml");
            doc.Save(path);
            Show(form, 624627011);
            var report = "";
            Click(MainWindowTests.All(Find<Panel>(form, "page-" + Field(624627011))).OfType<Button>().First(b => b.Text == Field(624451837)), answer: dialog =>
            {
                // A window without a read-only multiline text box is taken for the file picker.
                // The window that has one is the report: its texts are kept and it is then closed.
                if (!MainWindowTests.All(dialog).OfType<TextBox>().Any(box => box.ReadOnly && box.Multiline)) return OpenFile(dialog, path);
                report = string.Join("\n", MainWindowTests.All(dialog).Select(c => c.Text));
                return false;
            });
            // The newline after the heading makes it match only as a whole line.
            Assert.Contains(heading + "\n", report);
            if (!valid) Assert.Contains("Il cessionario deve avere partita IVA o codice fiscale.", report);
        }, interactive: false);
    }

    [Fact]
    public void ArchivePageSortsFiltersByYearAndShowsDetails()
    {
        var name = NewClient("Archive");
        MainWindowTests.Run(form =>
        {
            // One invoice is dated a year back and the other today, so the year filter can
            // separate them.
            var (old, recent) = SaveTwoInvoices(form, name, DateTime.Today.AddYears(-1), DateTime.Today.AddHours(1));
            var grid = SelectArchived(form, recent);
            var page = Find<Panel>(form, "page-" + Field(624627011));
            MainWindowTests.All(page).OfType<TextBox>().First().Text = name;
            Application.DoEvents();
            List<string> Numbers() => grid.Rows.Cast<DataGridViewRow>().Select(r => ((ArchivedInvoice)r.DataBoundItem).Number).ToList();
            // The first header click must give descending order, compared case-insensitively in
            // the current culture. The second click must reverse it.
            ClickHeader(grid, Field(624599969));
            var descending = Numbers();
            Assert.Equal(descending.OrderByDescending(n => n, StringComparer.CurrentCultureIgnoreCase), descending);
            ClickHeader(grid, Field(624599969));
            Assert.Equal(descending.AsEnumerable().Reverse(), Numbers());
            var years = MainWindowTests.All(page).OfType<ComboBox>().First();
            // Choosing last year leaves only the old invoice, and the details box, the page's last
            // text box, names its XML file.
            years.SelectedItem = DateTime.Today.AddYears(-1).Year.ToString();
            Application.DoEvents();
            Assert.Equal(new[] { old }, grid.Rows.Cast<DataGridViewRow>().Select(r => ((ArchivedInvoice)r.DataBoundItem).XmlPath));
            Assert.Contains("XML: " + Path.GetFileName(old), MainWindowTests.All(page).OfType<TextBox>().Last().Text);
        }, interactive: false);
    }

    [Fact]
    public void AccountPicksANewCompanyAndTheWindowClosesAskingToStartOnIt()
    {
        MainWindowTests.Run(form =>
        {
            // Not through Click: its last DoEvents would take the quit message of the closed window, and Run would wait forever.
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            // Each tick looks for the company picker and presses its new-company button.
            timer.Tick += (_, _) => Application.OpenForms.OfType<CompanyPicker>().FirstOrDefault()?.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Nuova azienda").PerformClick();
            timer.Start();
            // PerformClick returns only after the picker has been answered, and by then the main
            // window must be disposed.
            Find<Button>(form, "btnAccount").PerformClick();
            timer.Stop();
            Assert.True(form.IsDisposed);
            // RequestedCompanyId is non-public, so it is read through reflection. It must be a
            // GUID written as 32 hex digits, the N format.
            var requested = (string?)typeof(MainForm).GetProperty("RequestedCompanyId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(form);
            Assert.True(Guid.TryParseExact(requested, "N", out _), requested);
        });
    }
}
