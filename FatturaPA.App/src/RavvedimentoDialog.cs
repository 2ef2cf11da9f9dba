/*
 * Dialog that gathers the fiscal code, dates, year, options, amount and note and passes them to
 * RavvedimentoDossier.Create, which returns a new XML document kept in memory until it is
 * exported. The residual-tax amount fills itself from RavvedimentoDossier.ResidualTaxes while the
 * dates and options change, until the user types a value. Export writes the pending document where
 * the user chooses and keeps a copy under Paths.LocalVersions. A separate button hands the
 * invoice, year and amount to F24DocumentDialog.GeneratePayment.
 */
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>
/// Dialogo del ravvedimento operoso: crea ed esporta la nuova fattura XML
/// rettificata e, a richiesta, prepara l'F24 per il versamento.
/// </summary>
public sealed class RavvedimentoDialog : Form
{
    public RavvedimentoDialog(ArchivedInvoice invoice, InvoiceArchive archive)
    {
        Text = "Errori rilevati dopo l'invio — ravvedimento operoso";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(790, 650);
        MinimumSize = new Size(790, 650);
        Font = new Font("Segoe UI", 10.0f);

        // Each row adds exactly one RowStyle, in row order, so RowStyles[8] later addresses the
        // note row.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 10, AutoScroll = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        // Puts a label in column 0 and the control in column 1, and adds a 44-pixel row style for
        // each call.
        void Row(string label, Control control, int row)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Top;
            control.Width = 440;
            layout.Controls.Add(control, 1, row);
        }

        var notice = new Label { Text = "Il ravvedimento operoso aggiunge la nuova fattura rettificata in sempre più istanze, senza PEC né firma, ma il calcolo dell'importo da versare resta una responsabilità dell'utente.", Dock = DockStyle.Fill, ForeColor = Color.Firebrick };
        layout.Controls.Add(notice, 0, 0);
        layout.SetColumnSpan(notice, 2);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));

        var fiscalCode = new TextBox { Text = RavvedimentoDossier.CompanyValue(invoice, "CodiceFiscale") };
        Row("IdSistema (19, esp. 5)", fiscalCode, 1);

        // The default presentation date is 12 days after the invoice date.
        var submission = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = invoice.Date.AddDays(12) };
        Row("Data presentazione dichiarazione IVA", submission, 2);
        var payment = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today };
        Row("Data effettivo versamento", payment, 3);
        // NumericUpDown throws when Value is outside Minimum and Maximum, so an invoice year
        // outside 2000–2099 stops the dialog from being built.
        var year = new NumericUpDown { Minimum = 2000, Maximum = 2099, Value = invoice.Date.Year };
        Row("Anno di competenza", year, 4);

        var sixty = new CheckBox { Text = "Versamento entro 60 giorni (soglia 1%)", Dock = DockStyle.Fill };
        layout.Controls.Add(sixty, 0, 5);
        layout.SetColumnSpan(sixty, 2);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        var vat = new CheckBox { Text = "Commissioni/IVA collegate legalmente in modo non scindibile", Dock = DockStyle.Fill };
        layout.Controls.Add(vat, 0, 6);
        layout.SetColumnSpan(vat, 2);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        var manual = new NumericUpDown { Minimum = 0, Maximum = 10_000_000, DecimalPlaces = 2 };
        Row("Importo manuale imposte residue", manual, 7);
        var note = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 400 };
        Row("Nota", note, 8);
        // Resizes the style added by Row for the note to fit the multiline box; this only works
        // while rows 0–7 each add a single style first.
        layout.RowStyles[8].Height = 85;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        layout.Controls.Add(buttons, 0, 9);
        layout.SetColumnSpan(buttons, 2);
        var create = new Button { Text = "Crea nuova fattura", AutoSize = true };
        var export = new Button { Text = "Esporta XML", AutoSize = true };
        var cancel = new Button { Text = "Annulla modifica", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { create, export, cancel });
        CancelButton = cancel;

        // Paga imposte: genera un F24 ELIDE dai dati della nuova
        // istanza, senza inviarlo.
        F24Taxpayer? payerProfile = null;
        var payF24 = new Button { Text = "Paga imposte (F24 ELIDE)", AutoSize = true };
        buttons.Controls.Add(payF24);
        payF24.Click += (_, _) =>
        {
            // Passes the invoice's IdCodice value, not the text typed in the fiscal code box,
            // together with the current year and amount.
            F24DocumentDialog.GeneratePayment(this, invoice, RavvedimentoDossier.CompanyValue(invoice, "IdCodice"), 19, (int)year.Value, manual.Value, payerProfile);
        };
        // Any edit to the fiscal code discards the stored payer profile.
        fiscalCode.TextChanged += (_, _) => payerProfile = null;

        // L'importo si ricalcola al variare di date e opzioni; una modifica
        // manuale resta invariata.
        bool suppress = false;
        // Once set, this flag stops every later automatic fill for as long as the dialog is open.
        bool manualEdited = false;
        // Runs only when the two dates or the two check boxes change; the year box has no handler,
        // and the amount stays 0 until one of those first changes.
        void AutoFill()
        {
            if (manualEdited) return;
            // The flag makes the ValueChanged handler below ignore this programmatic assignment,
            // so it is not mistaken for a manual edit.
            suppress = true;
            manual.Value = RavvedimentoDossier.ResidualTaxes(invoice, submission.Value, payment.Value,
                (int)year.Value, sixty.Checked, vat.Checked);
            suppress = false;
        }
        submission.ValueChanged += (_, _) => AutoFill();
        payment.ValueChanged += (_, _) => AutoFill();
        sixty.CheckedChanged += (_, _) => AutoFill();
        vat.CheckedChanged += (_, _) => AutoFill();
        manual.ValueChanged += (_, _) => { if (!suppress) manualEdited = true; };

        // Destinazione del file scelta dall'utente dopo la generazione.
        XDocument? pending = null;
        string? pendingName = null;
        string? lastFolder = null;
        // Reached only after pending and pendingName have been set by Create, which makes the
        // null-forgiving uses safe.
        void Export()
        {
            using var saver = new SaveFileDialog
            {
                Filter = "XML FatturaPA (*.xml)|*.xml",
                FileName = pendingName,
                InitialDirectory = lastFolder ?? Paths.LocalVersions
            };
            // Cancelling the save dialog writes nothing and leaves pending available for a later
            // Export.
            if (saver.ShowDialog(this) != DialogResult.OK) return;
            var settings = new XmlWriterSettings
            {
                Indent = true, IndentChars = " ", Encoding = System.Text.UTF8Encoding.UTF8,
                CheckCharacters = true, NewLineOnAttributes = false
            };
            using (var writer = XmlWriter.Create(saver.FileName, settings)) pending!.Save(writer);
            // The next save dialog opens in the folder last used.
            lastFolder = Path.GetDirectoryName(saver.FileName);
            var copy = Path.Combine(Paths.LocalVersions, pendingName!);
            // Full paths are compared case-insensitively, so saving straight into LocalVersions
            // skips copying the file onto itself.
            if (!string.Equals(Path.GetFullPath(saver.FileName), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
                File.Copy(saver.FileName, copy, overwrite: true);
            MessageBox.Show(this, pendingName + " esportato.", Text);
        }

        create.Click += (_, _) =>
        {
            try
            {
                var result = RavvedimentoDossier.Create(archive, invoice, fiscalCode.Text.Trim(), (int)year.Value,
                    submission.Value, payment.Value, sixty.Checked, vat.Checked, manual.Value, note.Text.Trim());
                // The result is stored before the confirmation, so declining here still leaves
                // Export XML usable.
                pending = result.Document;
                pendingName = result.FileName;
                if (MessageBox.Show(this,
                        result.FileName + " — sempre più istanza " + result.Number.ToString("D3") + " di " + result.InstanceCount + ".\n\n" +
                        "Questo modello può essere trasmesso con ravvedimento operoso. Il calcolo dell'importo da versare resta una responsabilità dell'utente: conferma i dati verso l'Agenzia delle Entrate quando richiesto. Il software non certifica il calcolo e non invia nulla alla PEC.\n\nScegliere dove salvare il file?",
                        "Ravvedimento operoso", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    Export();
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Ravvedimento operoso", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        export.Click += (_, _) =>
        {
            if (pending is null)
                MessageBox.Show(this, "Prima genera il file con il pulsante Crea nuova fattura.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else Export();
        };
    }
}
