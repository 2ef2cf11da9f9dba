/*
 * Runs the invoice editor inside the main window, drives one side dialog per test and checks what
 * the saved XML contains. Edit saves a company and a unique client, then picks them with the
 * document type and adds a line of 2 × 100 at 22%. After the test's action it clicks save and
 * loads the newest archived XML, whose PDF must exist. Open clicks a button and gives each new
 * window to the next step in order. It closes message boxes and any window left over, returning
 * their texts; steps may call Open again, and only the innermost call handles windows.
 */
using System.Xml.Linq;
using FatturaPA.App;
using FatturaPA.Core;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>
/// The side dialogs of the invoice editor, opened from the editor page's buttons; each one's
/// effect is read back from the XML the editor page's save button writes.
/// </summary>
public class EditorDialogsTests
{
    public EditorDialogsTests() => _ = TestRoots.Root;

    /// <summary>
    /// Returns the first control of type T whose Name is exactly this, in the order
    /// MainWindowTests.All gives.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control => MainWindowTests.All(root).OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// Captions are given as numbers and turned into text by StringDecoder.Get.
    /// </summary>
    static Button Command(MainForm form, int caption) => MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Get(caption));

    /// <summary>
    /// Clicks <paramref name="button"/>; each window it opens goes to the next step, in order, and
    /// message boxes are closed, their texts returned.
    /// </summary>
    static int depth;

    /// <summary>
    /// With no completion check, the click is followed by a single DoEvents pass.
    /// </summary>
    static List<string> Open(Button button, params Action<Form>[] steps) => Open(button, null, steps);

    static List<string> Open(Button button, Func<bool>? done, params Action<Form>[] steps)
    {
        var messages = new List<string>();
        // Windows already open before the click are marked handled, so only those the click brings
        // up are processed.
        var handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        // Each call takes the next nesting level. A step that calls Open raises depth, and the
        // outer timer's ticks, which still fire inside the inner modal loop, return at once until
        // the finally below lowers it again.
        var level = ++depth;
        var next = 0;
        Exception? failure = null;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Only the innermost click hands out the windows.
            if (level != depth) return;
            foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f is not MainForm && handled.Add(f)).ToList())
            {
                // Once every step has been used, further windows are treated like message boxes:
                // their private string fields and title are recorded and the window is closed.
                if (other.GetType().FullName!.Contains("MessageBox") || next >= steps.Length)
                {
                    messages.Add(string.Join("|", other.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string?)f.GetValue(other)).Append(other.Text)));
                    other.Close();
                    continue;
                }
                // Only the first step failure is kept. The window is closed so the click can
                // return, and the error is raised on the test's own call after the timer stops.
                try { steps[next++](other); } catch (Exception error) { failure ??= error; other.Close(); }
            }
        };
        timer.Start();
        try
        {
            // The click event itself: after a modal dialog Mono may leave the window unselectable for PerformClick.
            typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(button, new object[] { EventArgs.Empty });
            var started = DateTime.Now;
            // For clicks whose result shows up later, the message loop is pumped every 20 ms until
            // done holds or 30 seconds pass.
            while (done != null && !done() && DateTime.Now - started < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(20); }
            Application.DoEvents();
        }
        finally { timer.Stop(); depth--; }
        // The XunitException carries the full text of the step's exception, stack included.
        if (failure != null) throw new Xunit.Sdk.XunitException(failure.ToString());
        return messages;
    }

    static void Ok(Form dialog) => Find<Button>(dialog, "ok").PerformClick();

    static void Set(Form dialog, string name, string text) => Find<Control>(dialog, name).Text = text;

    /// <summary>Starts an editor for a new client with one line, runs <paramref name="act"/> and saves; returns the XML.</summary>
    static XDocument Edit(Action<MainForm, DataGridView> act, string type = "TD01", bool save = true)
    {
        // The company and a randomly named client are saved first, so the picker below finds this
        // run's client by its name.
        MainWindowJobsTests.SaveCompany();
        var name = "Cliente dialoghi " + Guid.NewGuid().ToString("N").Substring(0, 6);
        MainWindowJobsTests.SaveClient(name);
        XDocument? xml = null;
        MainWindowTests.Run(form =>
        {
            var picker = Find<ComboBox>(form, "clientPicker");
            picker.SelectedItem = picker.Items.Cast<object>().First(item => item.ToString()!.Contains(name));
            var kinds = Find<ComboBox>(form, "currencyPicker");
            // The type is picked from the item whose text starts with the code, such as TD01.
            kinds.SelectedItem = kinds.Items.Cast<object>().First(item => item.ToString()!.StartsWith(type));
            // The date change shows the next number, as when the user picks the date.
            Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            var grid = Find<DataGridView>(form, "linesGrid");
            // One line of 2 units at 100 with VAT 22, which the totals in the tests below start
            // from.
            grid.Rows.Add("Consulenza", "2", "h", "100", "22");
            act(form, grid);
            // Without saving, xml stays null and Edit returns null.
            if (!save) return;
            var before = InvoiceArchive.Default().Load().Count;
            // Saving counts as finished when the archive holds one more invoice. Any window the
            // save opens is closed and its texts become the failure text.
            var seen = Open(Find<Button>(form, "actionButton"), () => InvoiceArchive.Default().Load().Count > before);
            Assert.True(InvoiceArchive.Default().Load().Count > before, string.Join("\n", seen));
            // The newest XML by write time is taken as the one just saved.
            var path = InvoiceArchive.Default().Load().OrderBy(i => File.GetLastWriteTime(i.XmlPath)).Last().XmlPath;
            Assert.True(File.Exists(Path.ChangeExtension(path, ".pdf")));
            xml = XDocument.Load(path);
        }, interactive: false);
        return xml!;
    }

    /// <summary>
    /// Joins the values of all matching elements with commas, or gives an empty string when none
    /// exist, so several values can be compared against one string.
    /// </summary>
    static string Value(XDocument xml, string element) => string.Join(",", xml.Descendants(element).Select(e => e.Value));

    [Fact]
    public void CatalogueProductIsAddedAndPickedAsALine()
    {
        var code = "P" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var xml = Edit((form, grid) =>
        {
            var messages = Open(Command(form, 624453403), dialog =>
            {
                // An empty description with a price is refused by Aggiungi; the nested Open
                // collects the refusal text.
                Set(dialog, "description", ""); Set(dialog, "price", "40");
                var refused = Open(MainWindowTests.All(dialog).OfType<Button>().First(b => b.Text == "Aggiungi"));
                Assert.Contains(StringTable.Get(624580122), string.Join("\n", refused));
                Set(dialog, "code", code); Set(dialog, "description", "Lampada " + code); Set(dialog, "unit", "pz"); Set(dialog, "price", "40"); Set(dialog, "vat", "22");
                MainWindowTests.All(dialog).OfType<Button>().First(b => b.Text == "Aggiungi").PerformClick();
                // The product is added to the catalogue and then used as a line, with no message
                // box along the way.
                Find<Button>(dialog, "use").PerformClick();
            });
            Assert.Empty(messages);
        });
        Assert.Contains("Lampada " + code, Value(xml, "Descrizione"));
        // The product also persists in the catalogue file in the state folder.
        Assert.Contains(code, File.ReadAllText(Path.Combine(FatturaPA.Storage.Paths.StateDir, "catalog.json")));
    }

    [Fact]
    public void LineDiscountAndDocumentSurchargeReachLinesAndTotals()
    {
        var xml = Edit((form, grid) =>
        {
            var price = grid.Columns[StringDecoder.Get(624467045)].Index;
            // The price cell of the only line is made current before its double-click is raised.
            grid.CurrentCell = grid.Rows[0].Cells[price];
            void Adjust(Form dialog, string type, decimal value)
            {
                var adjustments = Find<DataGridView>(dialog, "adjustments");
                MainWindowTests.All(dialog).OfType<Button>().First(b => b.Text == "Aggiungi").PerformClick();
                // Adds one adjustment row and sets it to a percentage of the given type and
                // amount.
                adjustments.Rows[0].Cells["type"].Value = type; adjustments.Rows[0].Cells["percent"].Value = true; adjustments.Rows[0].Cells["amount"].Value = value.ToString();
            }
            // A discount over 100% keeps the dialog open; 10% is taken.
            var invoke = typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            var line = new Button();
            // OnCellDoubleClick is raised from a temporary button's Click so that Open can drive
            // the dialog it shows.
            line.Click += (_, _) => invoke.Invoke(grid, new object[] { new DataGridViewCellEventArgs(price, 0) });
            Open(line, dialog =>
            {
                Adjust(dialog, "SC", 150m); Ok(dialog);
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Find<DataGridView>(dialog, "adjustments").Rows[0].Cells["amount"].Value = "10"; Ok(dialog);
            });
            // MG 5% is applied to the whole document from the editor's own button.
            Open(Find<Button>(form, StringDecoder.Get(624452423)), dialog => { Adjust(dialog, "MG", 5m); Ok(dialog); });
        });
        Assert.Contains("<ScontoMaggiorazione><Tipo>SC</Tipo><Percentuale>10.00</Percentuale>", xml.ToString(SaveOptions.DisableFormatting));
        Assert.Contains("MG%", Value(xml, "RiferimentoTesto"));
        Assert.Contains("Maggiorazione 5%", Value(xml, "Descrizione"));
        // 2 x 100 less 10% is 180, plus 5% is 189, plus 22% VAT.
        Assert.Equal("230.58", Value(xml, "ImportoTotaleDocumento"));
    }

    [Fact]
    public void DocumentReferenceGoesIntoTheXml()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624452515), dialog =>
        {
            var references = Find<DataGridView>(dialog, "grid");
            // The cells follow column order; the first holds the first reference kind that
            // DocumentReferenceRules offers.
            references.Rows.Add(DocumentReferenceRules.Kinds[0].tipo, "ORD-7", DateTime.Today.ToString("yyyy-MM-dd"), "", "", "", "123", "1");
            Ok(dialog);
            // The first Ok is refused with a CUP warning on the label; clearing the cup cell lets
            // the second through.
            Assert.Equal("CUP non valido", Find<Label>(dialog, "warning").Text);
            references.Rows[0].Cells["cup"].Value = "";
            Ok(dialog);
        }));
        Assert.Equal("ORD-7", xml.Descendants("DatiOrdineAcquisto").Single().Element("IdDocumento")!.Value);
    }

    [Fact]
    public void WorkProgressPhasesGoIntoTheXml()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624452440), dialog =>
        {
            // A phase list with a non-number is refused; 1, 2 passes.
            Set(dialog, StringTable.Get(624558365), "1, x");
            var refused = Open(Find<Button>(dialog, StringTable.Get(624559096)));
            Assert.Contains(StringTable.Get(624559198), string.Join("\n", refused));
            Set(dialog, StringTable.Get(624558365), "1, 2");
            Find<Button>(dialog, StringTable.Get(624559096)).PerformClick();
            Find<Button>(dialog, StringTable.Get(624558602)).PerformClick();
        }));
        // Value gives 1,2 both for two elements holding 1 and 2 and for one element holding 1,2.
        Assert.Equal("1,2", Value(xml, "RiferimentoFase"));
    }

    [Fact]
    public void LongDescriptionIsEditedFromTheLinesGrid()
    {
        var xml = Edit((form, grid) =>
        {
            var invoke = typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            var open = new Button();
            // As a real double-click does: the first click puts the cell into edit mode with the old text.
            open.Click += (_, _) => { grid.CurrentCell = grid.Rows[0].Cells[0]; grid.BeginEdit(false); invoke.Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) }); };
            Open(open, dialog => { Set(dialog, StringTable.Get(624688362), "Consulenza tecnica del mese di marzo"); Find<Button>(dialog, StringTable.Get(624688325)).PerformClick(); });
        });
        Assert.Equal("Consulenza tecnica del mese di marzo", Value(xml, "Descrizione"));
    }

    [Fact]
    public void ANatureChosenInTheLinesGridIsSavedAsItsCode()
    {
        var xml = Edit((form, grid) =>
        {
            // VAT is set to 0 on the line, then its nature is picked in the combo box of column 5
            // while that cell is being edited.
            grid.Rows[0].Cells[4].Value = "0";
            grid.CurrentCell = grid.Rows[0].Cells[5];
            grid.BeginEdit(false);
            ((ComboBox)grid.EditingControl).SelectedItem = VatNatureOptions.N22;
            grid.EndEdit();
        });
        // The line and its VAT summary.
        Assert.Equal("N2.2,N2.2", Value(xml, "Natura"));
    }

    [Fact]
    public void StampDutyIsAppliedAfterARefusedExemption()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624452132), dialog =>
        {
            var mode = Find<ComboBox>(dialog, "stampMode");
            // Index 2 without an exemption reason is refused; index 1 with the charge ticked and
            // nature N1 is accepted.
            mode.SelectedIndex = 2;
            var refused = Open(Find<Button>(dialog, "ok"));
            Assert.Contains("va indicata la ragione dell'esenzione", string.Join("\n", refused));
            mode.SelectedIndex = 1;
            Find<CheckBox>(dialog, "stampCharge").Checked = true;
            Set(dialog, "stampNature", "N1");
            Ok(dialog);
        }));
        // With the charge ticked, Imposta di bollo also appears among the descriptions, besides
        // ImportoBollo 2.00.
        Assert.Equal("2.00", Value(xml, "ImportoBollo"));
        Assert.Contains("Imposta di bollo", Value(xml, "Descrizione"));
    }

    [Fact]
    public void DeferredVatIsWrittenAndSplitPaymentRefused()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624452580), dialog =>
        {
            // Split payment is refused outright, and deferred VAT needs a reference text before Ok
            // is taken.
            Find<RadioButton>(dialog, "split").Checked = true;
            Assert.Contains("non supportato", string.Join("\n", Open(Find<Button>(dialog, "ok"))));
            Find<RadioButton>(dialog, "deferred").Checked = true;
            Assert.Contains("richiamo univoco", string.Join("\n", Open(Find<Button>(dialog, "ok"))));
            Set(dialog, "reference", "Art. 6 c.5 DPR 633/72");
            Ok(dialog);
        }));
        Assert.Equal("D", Value(xml, "EsigibilitaIVA"));
    }

    [Fact]
    public void WithholdingIsChargedOnTheChosenLine()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624452245), dialog =>
        {
            var withholdings = Find<DataGridView>(dialog, "withholdings");
            // Type RT09 is refused. After switching to RT01, 20% is withheld on the chosen line: 2
            // × 100 = 200, and 20% of 200 is 40.00.
            withholdings.Rows.Add("RT09", "A", "20", "100");
            Find<DataGridView>(dialog, "lines").Rows[0].Cells["withholding"].Value = true;
            Assert.Contains("Tipo ritenuta non valido", string.Join("\n", Open(Find<Button>(dialog, "ok"))));
            withholdings.Rows[0].Cells["type"].Value = "RT01";
            Ok(dialog);
        }));
        Assert.Equal("40.00", Value(xml, "ImportoRitenuta"));
        Assert.Equal("SI", Value(xml, "Ritenuta"));
    }

    [Fact]
    public void GrossTotalScalesThePrices()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624639302), dialog =>
        {
            // Zero is refused as a gross total; 300 rescales the line prices so the TD24 document
            // totals exactly 300.00 including VAT.
            Set(dialog, "grossTotal", "0");
            Assert.Contains("Inserire una cifra numerica corretta", string.Join("\n", Open(Find<Button>(dialog, "ok"))));
            Set(dialog, "grossTotal", 300m.ToString("0.00"));
            Ok(dialog);
        }), "TD24");
        Assert.Equal("300.00", Value(xml, "ImportoTotaleDocumento"));
    }

    [Fact]
    public void GrossTotalScalesAnOrdinaryInvoice()
    {
        var xml = Edit((form, grid) => Open(Command(form, 624639302), dialog =>
        {
            Set(dialog, "grossTotal", 300m.ToString("0.00"));
            // On a TD01 invoice the same scaling shows no message and leaves the type as it was.
            Assert.Empty(Open(Find<Button>(dialog, "ok")));
        }));
        Assert.Equal(("TD01", "300.00"), (Value(xml, "TipoDocumento"), Value(xml, "ImportoTotaleDocumento")));
    }

    [Fact]
    public void LinkedInvoiceIsWrittenAndOfferedForThePercentageAdjustment()
    {
        // A first invoice is saved only to give a real number to link to; its first Numero element
        // is taken.
        var number = Edit((form, grid) => { }).Descendants("Numero").First().Value;
        var xml = Edit((form, grid) =>
        {
            Open(Command(form, 624452055), dialog =>
            {
                MainWindowTests.All(dialog).OfType<TextBox>().First().Text = number;
                // The number is typed into the dialog's first text box before Crea allegato vuoto
                // is pressed.
                MainWindowTests.All(dialog).OfType<Button>().First(b => b.Text == "Crea allegato vuoto").PerformClick();
            });
            Open(Command(form, 624451996), dialog =>
            {
                // The percentage dialog offers the linked invoice as its selected entry.
                Assert.Contains(number, Find<ListBox>(dialog, "invoices").SelectedItem!.ToString());
                Find<NumericUpDown>(dialog, "percent").Value = 50m;
                Ok(dialog);
            });
        });
        Assert.Equal(number, xml.Descendants("DatiFattureCollegate").Single().Element("IdDocumento")!.Value);
        // Half of the linked 2 x 100 at 22%, as a credit note.
        Assert.Equal(("TD04", "122.00"), (Value(xml, "TipoDocumento"), Value(xml, "ImportoTotaleDocumento")));
    }

    [Fact]
    public void InstalmentsMustAddUpToTheNetPayable()
    {
        Edit((form, grid) =>
        {
            Open(Command(form, 624451879), dialog =>
            {
                var rows = Find<DataGridView>(dialog, "installments");
                // The net payable is 2 × 100 + 22% = 244. One instalment of 100 is refused, and
                // adding 144 makes the sum 244; nothing is saved afterwards.
                rows.Rows.Add(DateTime.Today.AddDays(30).ToString("d"), "100");
                Assert.Contains("La somma delle rate", string.Join("\n", Open(Find<Button>(dialog, "ok"))));
                rows.Rows.Add(DateTime.Today.AddDays(60).ToString("d"), "144");
                Ok(dialog);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            });
        }, save: false);
    }
}
