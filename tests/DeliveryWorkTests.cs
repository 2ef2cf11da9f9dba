/*
 * Drives the delivery-note and work-contract windows through their buttons, then reads the results
 * back from the stores, the archive and the saved XML. Click presses a button while a WinForms
 * timer polls the open windows during the click's modal loop. It hands each new window to a
 * callback, or answers message boxes and keeps their texts, so an empty list means no message box
 * appeared. Customers get random names and VAT numbers, so each test finds only its own records in
 * the shared archive. The last test calls ProfessionalWorkRules directly.
 */
using System.Xml.Linq;
using FatturaPA.App;
using FatturaPA.Core;
using FatturaPA.Storage;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>Delivery notes, work contracts and SAL, professional-work review, behind the licence gate.</summary>
public class DeliveryWorkTests
{
    /// <summary>
    /// The discard makes TestRoots.Root's getter run before any test body; its result is not kept.
    /// </summary>
    public DeliveryWorkTests() => _ = TestRoots.Root;

    /// <summary>
    /// One shared seller. Its VAT number is also the prefix of the archived file name written in
    /// the work-contract test.
    /// </summary>
    static readonly Company Owner = new() { Denominazione = "Ditta Prova", PartitaIva = "01234567897", Indirizzo = "Via Roma 1", CAP = "00100", Comune = "Roma", Provincia = "RM", Nazione = "IT", RegimeFiscale = "RF01" };

    /// <summary>
    /// The six-character random suffix keeps every test's customer distinct, so the search box and
    /// the Denominazione filters below match only records made by this test.
    /// </summary>
    static Client Customer() => new() { Denominazione = "Cliente " + Guid.NewGuid().ToString("N").Substring(0, 6), PartitaIva = Vat(), Indirizzo = "Via Po 2", CAP = "10100", Comune = "Torino", Provincia = "TO", Nazione = "IT", CodiceDestinatario = "ABC1234" };

    /// <summary>A new valid Italian VAT number: ten random digits and their check digit.</summary>
    static string Vat()
    {
        // Random.Next returns 100000000 to 999999998, always nine digits, so with the leading 1
        // there are ten.
        var digits = "1" + new Random().Next(100000000, 999999999);
        // Digits at even indexes count as they are; digits at odd indexes are doubled, less 9 when
        // the double passes 9. For 1100000000 the sum is 1 + 2 = 3, so the check digit is (10 - 3)
        // % 10 = 7, giving 11000000007.
        var sum = digits.Select((c, i) => i % 2 == 0 ? c - '0' : (c - '0') * 2 - ((c - '0') * 2 > 9 ? 9 : 0)).Sum();
        return digits + (10 - sum % 10) % 10;
    }

    static IEnumerable<Control> All(Control root) => MainWindowTests.All(root);

    /// <summary>
    /// Finds the first panel holding a label with exactly this text and returns the first control
    /// of type T in that panel; First throws when none matches.
    /// </summary>
    static T Input<T>(Form form, string label) where T : Control => All(form).OfType<Panel>().First(p => p.Controls.OfType<Label>().Any(l => l.Text == label)).Controls.OfType<T>().First();

    /// <summary>Clicks the button captioned <paramref name="caption"/>; each modal window that opens goes to <paramref name="dialog"/> (a message box is answered OK and its text kept).</summary>
    static List<string> Click(Form host, string caption, Action<Form>? dialog = null)
    {
        var messages = new List<string>();
        // Each window is handled only once, even though it stays open across many ticks.
        var handled = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal loops that
        // the PerformClick below starts.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var started = DateTime.Now;
        timer.Tick += (_, _) =>
        {
            // After 30 seconds every window but the host is closed, which lets the click return,
            // and the recorded timeout makes Assert.Empty fail.
            if (DateTime.Now - started > TimeSpan.FromSeconds(30)) { messages.Add("timeout"); foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != host).ToList()) open.Close(); }
            // The main window is never handed out, and windows not yet visible wait for a later
            // tick.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != host && f is not MainForm && f.Visible && handled.Add(f)).ToList())
            {
                var ok = All(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK || b.Text == "OK");
                // A message box is recognised by its type name. Its text is taken from its private
                // string fields, joined with a bar.
                if (form.GetType().Name.Contains("MessageBox")) { messages.Add(string.Join("|", form.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form)))); if (ok != null) ok.PerformClick(); else form.Close(); }
                // Run after the tick, so that the timer keeps ticking while the dialog opens windows of its own.
                else if (dialog != null) form.BeginInvoke(() => { try { dialog(form); } catch (Exception e) { messages.Add(e.Message); form.Close(); } });
                else form.Close();
            }
        };
        timer.Start();
        // When the click shows its dialogs modally, PerformClick returns only after they close, so
        // the timer stops once every window has been dealt with.
        All(host).OfType<Button>().First(b => b.Text == caption).PerformClick();
        timer.Stop();
        return messages;
    }

    /// <summary>The delivery documents form's search box.</summary>
    static TextBox Search(Form form) => All(form).OfType<TextBox>().First(t => t.AccessibleDescription == "Cerca bolla o cessionaria");

    static void Button(Form form, string caption) => All(form).OfType<Button>().First(b => b.Text == caption).PerformClick();

    static void Select(DataGridView grid, params int[] rows)
    {
        // CurrentCell goes to the first listed row, which becomes the grid's CurrentRow as read in
        // the delivery test. rows must hold at least one index.
        grid.ClearSelection();
        grid.CurrentCell = grid.Rows[rows[0]].Cells[0];
        foreach (var row in rows) grid.Rows[row].Selected = true;
    }

    /// <summary>The draft with a unique number in place of PROVVISORIO, as the main window gives it on saving.</summary>
    static FatturaData Numbered(FatturaData draft)
    {
        // A JSON round trip gives a separate FatturaData with only Documento.Numero changed to T
        // plus eight hex digits; the draft passed in is left as it was.
        var node = System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(draft))!;
        node["Documento"]!["Numero"] = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        return System.Text.Json.JsonSerializer.Deserialize<FatturaData>(node.ToJsonString())!;
    }

    [Fact]
    public void DeliveryNotesAreSavedRevisedDuplicatedCancelledAndBilledAsTd24()
    {
        var archive = InvoiceArchive.Default();
        var store = new DeliveryDocumentStore(archive);
        var customer = Customer();
        // The last argument is a callback that always returns true here.
        using var form = new DeliveryDocumentsForm(archive, Owner, [customer], () => true);
        form.Show();
        var grid = All(form).OfType<DataGridView>().First();
        var search = Search(form);
        // Filtering to this customer leaves only this test's notes in the grid, so row 0 is the
        // note just made.
        search.Text = customer.Denominazione;
        // New note with two rows, saved with its PDF.
        Assert.Empty(Click(form, "Nuova bolla", editor =>
        {
            Input<ComboBox>(editor, "Cliente").SelectedIndex = 0;
            Input<TextBox>(editor, "Trasportatore").Text = "Mittente";
            var rows = All(editor).OfType<DataGridView>().Single(g => g.Name == "delivery_rows");
            rows.Rows.Add("Mattoni", "10", "pz", "2", "22", "", "ORD-1");
            rows.Rows.Add("Sabbia", "3", "kg", "5", "22", "", "ORD-1");
            Button(editor, "Genera PDF");
        }));
        var first = Assert.Single(store.Load(Owner), d => d.Customer.Denominazione == customer.Denominazione);
        Assert.True(File.Exists(store.PdfPath(first.Id)));
        Assert.Equal(2, first.Rows.Count);
        // Revision: the old JSON and PDF go to _Revisioni.
        Select(grid, 0);
        Assert.Empty(Click(form, "Apri selezionata", editor => { Input<TextBox>(editor, "Note").Text = "Consegna al piano"; Button(editor, "Genera PDF"); }));
        Assert.Equal("Consegna al piano", store.Read(first.Id).Notes);
        // Single also proves that the revision left exactly one old bolla.json under _Revisioni
        // and the note's id, at whatever depth.
        Assert.True(File.Exists(Directory.EnumerateFiles(Path.Combine(store.Root, "_Revisioni", first.Id), "bolla.json", SearchOption.AllDirectories).Single()));
        // Two duplicates with new numbers; the second is cancelled.
        for (var i = 0; i < 2; i++) { Select(grid, 0); Assert.Empty(Click(form, "Duplica", editor => Button(editor, "Genera PDF"))); }
        Assert.Equal(3, grid.Rows.Count);
        var notes = grid.Rows.Cast<DataGridViewRow>().Select(r => (DeliveryDocument)r.Tag!).ToList();
        Assert.Equal(3, notes.Select(n => n.Number).Distinct().Count());
        // A duplicate is cancelled, not the original, so the original and the other duplicate are
        // the two notes billed below.
        Select(grid, notes.IndexOf(notes.First(n => n.Id != first.Id)));
        var cancelled = ((DeliveryDocument)grid.CurrentRow!.Tag!).Id;
        // Cancelling shows exactly one message box, which Click answers with OK.
        Assert.Single(Click(form, "Annulla"));
        Assert.True(store.Read(cancelled).Cancelled);
        // Bill the two valid notes from the editor's delivery command: a TD24 draft with the delivery allocations, saved under the previewed number.
        form.Close();
        new JsonAppStorage().SaveCompany(Owner);
        string path = "", preview = "";
        MainWindowTests.Run(main =>
        {
            MainWindowJobsTests.Show(main, 624474070);
            // The expected number is taken before saving: PeekNext's value for this year, a slash,
            // then the year, so 12 gives 12/ followed by the four-digit year.
            preview = InvoiceNumberManager.PeekNext(DateTime.Today.Year) + "/" + DateTime.Today.Year;
            Assert.Empty(Click(main, StringDecoder.Get(624451729), notes =>
            {
                // Only the delivery documents window is driven; any other window this click opens
                // is left as it is.
                if (notes is not DeliveryDocumentsForm) return;
                Search(notes).Text = customer.Denominazione;
                var rows = All(notes).OfType<DataGridView>().First();
                // Selects every row that is not cancelled: the original and the remaining
                // duplicate.
                Select(rows, rows.Rows.Cast<DataGridViewRow>().Where(r => !((DeliveryDocument)r.Tag!).Cancelled).Select(r => r.Index).ToArray());
                Assert.Empty(Click(notes, "Fattura selezionate", billing => Button(billing, "Crea bozza")));
            }));
            var before = archive.Load().Count;
            // The editor's action button saves the draft. MainWindowJobsTests.Click gets a
            // condition that holds once the archive has grown, and its returned messages become
            // the failure text.
            var seen = MainWindowJobsTests.Click(All(main).OfType<Button>().Single(b => b.Name == "actionButton"), () => archive.Load().Count > before);
            Assert.True(archive.Load().Count > before, string.Join("\n", seen));
            // The newest file by write time is taken as the one just saved.
            path = archive.Load().OrderBy(i => File.GetLastWriteTime(i.XmlPath)).Last().XmlPath;
        }, interactive: false);
        var saved = XDocument.Load(path);
        Assert.Equal("TD24", saved.Descendants("TipoDocumento").Single().Value);
        Assert.Equal(preview, saved.Descendants("DatiGeneraliDocumento").Elements("Numero").Single().Value);
        var ddt = saved.Descendants("DatiGenerali").Elements("DatiDDT").ToList();
        // One DatiDDT element for each of the two billed notes.
        Assert.Equal(2, ddt.Count);
        // The billed rows are no longer offered, and a billed note opens read-only while its duplicate does not.
        foreach (var note in store.Load(Owner).Where(d => d.Customer.Denominazione == customer.Denominazione && !d.Cancelled))
            Assert.All(DeliveryBillingLedger.Remaining(archive, note).Values, left => Assert.Equal(0m, left));
        Assert.True(DeliveryBillingLedger.IsReferenced(archive, first));
        using var again = new DeliveryDocumentsForm(archive, Owner, [customer], () => true);
        again.Show();
        grid = All(again).OfType<DataGridView>().First();
        Search(again).Text = customer.Denominazione;
        Select(grid, grid.Rows.Cast<DataGridViewRow>().First(r => ((DeliveryDocument)r.Tag!).Id == first.Id).Index);
        var captions = new List<string>();
        // The editor is closed at once, so the duplicate is never saved; only its title is
        // recorded.
        Click(again, "Duplica", editor => { captions.Add(editor.Text); editor.Close(); });
        // Exactly one window opened, and its title is DDT.
        Assert.Equal(["DDT"], captions);
    }

    [Fact]
    public void DeliveryNoteIsSavedWithNeitherDestinationNorCarrier()
    {
        var archive = InvoiceArchive.Default();
        var customer = Customer();
        using var form = new DeliveryDocumentsForm(archive, Owner, [customer], () => true);
        form.Show();
        Assert.Empty(Click(form, "Nuova bolla", editor =>
        {
            Input<ComboBox>(editor, "Cliente").SelectedIndex = 0;
            // The destination is cleared and the carrier is never filled in; the note must still
            // save.
            Input<TextBox>(editor, "Destinazione").Text = "";
            All(editor).OfType<DataGridView>().Single(g => g.Name == "delivery_rows").Rows.Add("Mattoni", "10", "pz", "2", "22", "", "");
            Button(editor, "Genera PDF");
        }));
        var saved = Assert.Single(new DeliveryDocumentStore(archive).Load(Owner), d => d.Customer.Denominazione == customer.Denominazione);
        Assert.Equal(("", ""), (saved.Destination, saved.Carrier));
    }

    static DataGridView Grid(Form form, string name) => All(form).OfType<DataGridView>().Single(g => g.Name == name);

    static void Check(Form form, string name) => All(form).OfType<CheckBox>().First(c => c.Name == name).Checked = true;

    [Fact]
    public void WorkContractWithSalCorrectiveDraftVariantAndHistory()
    {
        // A fresh archive under its own random folder, so no other test's contracts or SAL appear.
        var archive = new InvoiceArchive(Path.Combine(TestRoots.Root, "work-" + Guid.NewGuid().ToString("N"), "Archivio"));
        var store = new WorkProgressStore(archive);
        var customer = Customer();
        // An archived invoice of the program with a line outside the VAT field must not stop the work billing.
        Directory.CreateDirectory(archive.Root);
        // The invoice gets a unique number through Numbered; the file name carries the owner's VAT
        // number.
        DeliveryInvoiceWriter.Save(archive, Numbered(new FatturaData { Cedente = Owner, Cessionario = Customer(), Documento = new DatiDocumento { TipoDocumento = "TD01", Numero = "X", Data = DateTime.Today, Divisa = "EUR" }, Linee = { new Linea { Numero = 1, Descrizione = "Servizio", Quantita = 1, PrezzoUnitario = 300m, Natura = "N2.2" } } }), Path.Combine(archive.Root, "IT01234567897_ABCDE.xml"));
        using var form = new WorkContractsForm(archive, Owner, [customer], () => true);
        form.Show();
        var grids = All(form).OfType<DataGridView>().ToList();
        // The first grid found lists contracts and the second lists SAL, in the order All
        // enumerates them.
        var (contracts, sals) = (grids[0], grids[1]);
        All(form).OfType<TextBox>().First(t => t.AccessibleDescription == "Cerca per numero, oggetto o committente").Text = customer.Denominazione;
        Assert.Empty(Click(form, "Nuovo cantiere", editor =>
        {
            Input<ComboBox>(editor, "Cliente fatturabile").SelectedIndex = 0;
            Input<TextBox>(editor, "Titolo opera").Text = "Scuola";
            // Two work rows, 1000 and 500 net at 22%, for a contract net of 1500.
            Grid(editor, "WorkRows").Rows.Add("Muratura", 1000m, 22m, "", "");
            Grid(editor, "WorkRows").Rows.Add("Impianti", 500m, 22m, "", "");
            Button(editor, "Salva appalto");
        }));
        Assert.Equal(1, contracts.Rows.Count);
        var job = (WorkContract)contracts.Rows[0].Tag!;
        // A SAL with its PDF, then a corrective of it: same number, next revision.
        void Sal(string caption, decimal first, decimal second) => Assert.Empty(Click(form, caption, editor =>
        {
            var rows = Grid(editor, "salItems");
            // The first two item rows receive the amounts, and the review box is ticked after the
            // edits, because an edit after the tick makes saving refuse (see the next test).
            rows.Rows[0].Cells["Net"].Value = first; rows.Rows[1].Cells["Net"].Value = second;
            Check(editor, "salReviewed");
            Button(editor, "Salva");
        }));
        Sal("Nuovo sal", 400m, 100m);
        var sal = Assert.Single(store.Sals(job.Id));
        Assert.True(File.Exists(Path.ChangeExtension(store.SalPath(sal.Id), ".pdf")));
        Select(sals, 0);
        Sal("Correttivo", 100m, 50m);
        Assert.Equal([(sal.Number, 0), (sal.Number, 1)], store.Sals(job.Id).Select(s => (s.Number, s.Revision)).OrderBy(s => s.Item2));
        // Both revisions count against the contract: (1000 - 400 - 100) + (500 - 100 - 50) = 500 +
        // 350 = 850.
        Assert.Equal(850m, store.JobRemaining(job).Values.Sum());
        // Export: the billing dialog prepares the draft handed to the main window.
        Select(sals, 0);
        Assert.Empty(Click(form, "Esporta", billing => { Check(billing, "Confirm"); Button(billing, "Crea bozza"); }));
        // Prepared holds the draft meant for the main window; its two work allocations equal the
        // number of contract rows.
        Assert.Equal(2, form.Prepared!.WorkAllocations!.Count);
        // A variant with its PDF, listed in the history.
        Select(contracts, 0);
        Assert.Empty(Click(form, "Nuova variante", editor =>
        {
            // Raising the first row from 1000 to 1200 gives an effective net of 1200 + 500 = 1700.
            Grid(editor, "variantRows").Rows[0].Cells["Net"].Value = 1200m;
            All(editor).OfType<TextBox>().First(t => t.Name == "variantReason").Text = "Maggiori lavori";
            Check(editor, "variantReviewed");
            Button(editor, "Applica");
        }));
        Assert.Equal(1700m, store.EffectiveJob(job).Net);
        Assert.True(File.Exists(store.VariantPdfPath(job.Id, 1)));
        var history = new List<string>();
        Click(form, "Storico pagamenti", window => { history.AddRange(Grid(window, "HistoryGrid").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value)); window.Close(); });
        // The history's first column lists the main document, then the variant.
        Assert.Equal(["Documento principale", "Variante 1"], history);
    }

    [Fact]
    public void SalEditedAfterItsReviewIsNotSaved()
    {
        var archive = new InvoiceArchive(Path.Combine(TestRoots.Root, "work-" + Guid.NewGuid().ToString("N"), "Archivio"));
        var customer = Customer();
        using var form = new WorkContractsForm(archive, Owner, [customer], () => true);
        form.Show();
        Assert.Empty(Click(form, "Nuovo cantiere", editor =>
        {
            Input<ComboBox>(editor, "Cliente fatturabile").SelectedIndex = 0;
            Input<TextBox>(editor, "Titolo opera").Text = "Scuola";
            Grid(editor, "WorkRows").Rows.Add("Muratura", 1000m, 22m, "", "");
            Button(editor, "Salva appalto");
        }));
        var job = (WorkContract)All(form).OfType<DataGridView>().First().Rows[0].Tag!;
        // The review is ticked, then an amount changes: saving asks for a new review.
        var messages = Click(form, "Nuovo sal", editor =>
        {
            Check(editor, "salReviewed");
            Grid(editor, "salItems").Rows[0].Cells["Net"].Value = 400m;
            Button(editor, "Salva");
            // After the refused save the editor is closed to end the click; the store must then
            // hold no SAL for the contract.
            editor.Close();
        });
        Assert.Contains(messages, m => m.Contains("Verificare lavori e percentuali prima di salvare."));
        Assert.Empty(new WorkProgressStore(archive).Sals(job.Id));
    }

    [Fact]
    public void ProfessionalWorkIsRefusedUntilItsFiscalReviewIsConfirmed()
    {
        var data = new FatturaData
        {
            Cedente = Owner, Cessionario = Customer(),
            Documento = new DatiDocumento { TipoDocumento = "TD26", Numero = "P1" },
            Linee = { new Linea { Numero = 1, Descrizione = "Parcella", Quantita = 1, PrezzoUnitario = 100, AliquotaIva = 22 } }
        };
        // With a TD26 document and one contribution, Needs reports that a fiscal review is
        // required.
        data.Contributions.Add(new PensionContribution());
        Assert.True(ProfessionalWorkRules.Needs(data));
        Assert.Throws<UserActionException>(() => ProfessionalWorkRules.RequireReviewed(data));
        // Confirm marks the current content as reviewed, so RequireReviewed passes only until the
        // document changes.
        ProfessionalWorkRules.Confirm(data);
        ProfessionalWorkRules.RequireReviewed(data);
        // An edit after the review needs a new one.
        data.Linee.Add(new Linea { Numero = 2, Descrizione = "Spese", Quantita = 1, PrezzoUnitario = 10, AliquotaIva = 22 });
        Assert.Throws<UserActionException>(() => ProfessionalWorkRules.RequireReviewed(data));
    }
}
