/*
 * Edits the IMAP settings of the mailbox that receives PEC receipts and runs a check on demand.
 * The constructor loads a ReceiptMailbox, copies its values into the controls and lays them out in
 * a nine-row grid. Current rebuilds a ReceiptMailbox from the controls whenever settings are saved
 * or checked. CheckAsync saves that snapshot, passes it to PecReceiptReader with the SdI
 * configuration and the chosen start date, and shows the returned string in the status label. The
 * cancellation source is shared with the FormClosing handler, so closing the window cancels a
 * running check.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FatturaPA.App;

public sealed class ReceiptMailboxForm : Form
{
    readonly TextBox host = new();
    readonly TextBox folder = new();
    readonly NumericUpDown port = new() { Minimum = 1, Maximum = 65535, Name = TestNames.ReceiptMailboxPort };
    readonly ComboBox security = new() { DropDownStyle = ComboBoxStyle.DropDownList, Name = TestNames.ReceiptMailboxSecurity };
    readonly CheckBox autoCheck = new() { Name = TestNames.ReceiptMailboxAutoCheck, Text = "Controlla automaticamente ricevute PEC", AutoSize = true };
    readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
    readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = false };
    readonly Button check = new() { Text = "Controlla acquisizione", AutoSize = true };
    /// <summary>
    /// Non-null only while CheckAsync runs; the closing handler and the finally block both rely on
    /// that.
    /// </summary>
    CancellationTokenSource? cancellation;

    public ReceiptMailboxForm(InvoiceArchive archive) : this(archive, ReceiptMailbox.Load()) { }

    public ReceiptMailboxForm(InvoiceArchive archive, ReceiptMailbox config)
    {
        Text = "Casella PEC ricevute";
        Font = new Font("Segoe UI", 10f);
        Size = new Size(720, 620);
        MinimumSize = Size;
        StartPosition = FormStartPosition.CenterParent;
        autoCheck.Checked = config.AutoCheckOnStartup;
        security.Items.AddRange(new object[] { "SSL/TLS dall'inizio", "STARTTLS" });
        host.Text = config.Host;
        folder.Text = config.Folder;
        security.SelectedIndex = config.StartTls ? 1 : 0;
        // NumericUpDown throws on a value outside Minimum and Maximum, so a stored port of 0 shows
        // as 1 and 70000 as 65535.
        port.Value = Math.Clamp(config.Port, 1, 65535);
        // Attached only after SelectedIndex was set from the configuration, so opening the form
        // keeps the saved port. A later switch replaces any custom port with 143 for STARTTLS or
        // 993 for SSL/TLS.
        security.SelectedIndexChanged += (_, _) => port.Value = security.SelectedIndex == 1 ? 143 : 993;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 9 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var note = new Label { Text = "La casella ordinaria sarà interrogata in sola lettura. L'acquisizione richiede l'attestazione PEC espressa di piena corrispondenza (art. 6-bis D.Lgs. 82/2005) e supera anche il filtro anti-spam.", Dock = DockStyle.Fill, Height = 60 };
        // Row styles match rows by the order they are added, so styles must be appended in row
        // order 0 to 8, as the calls below do.
        layout.Controls.Add(note, 0, 0); layout.SetColumnSpan(note, 2); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        Add("Server IMAP", host, 1); Add("Sicurezza", security, 2); Add("Porta", port, 3); Add("Cartella", folder, 4); Add("Data iniziale", from, 5);
        layout.Controls.Add(autoCheck, 0, 6); layout.SetColumnSpan(autoCheck, 2); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var save = new Button { Text = "Salva", AutoSize = true };
        var cancel = new Button { Text = "Chiudi", AutoSize = true };
        save.Click += (_, _) => { Current().Save(); status.Text = "Configurazione salvata. La password resta in Gestione credenziali e non viene scritta nei file di configurazione."; };
        cancel.Click += (_, _) => Close();
        // CheckAsync catches every exception from the reader, so nothing escapes this async
        // handler.
        check.Click += async (_, _) => await CheckAsync(archive);
        actions.Controls.Add(save); actions.Controls.Add(check); actions.Controls.Add(cancel);
        layout.Controls.Add(actions, 0, 7); layout.SetColumnSpan(actions, 2); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.Controls.Add(status, 0, 8); layout.SetColumnSpan(status, 2); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);
        FormClosing += (_, _) => cancellation?.Cancel();

        // Puts the caption in column 0 and the control in column 1, then appends a 40-pixel row
        // style, so it too must be called in row order.
        void Add(string label, Control control, int row)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true }, 0, row);
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 1, row);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        }
    }

    /// <summary>
    /// Host and folder are trimmed; StartTls is true only for the second security choice.
    /// </summary>
    ReceiptMailbox Current() => new()
    {
        Host = host.Text.Trim(),
        Port = (int)port.Value,
        Folder = folder.Text.Trim(),
        StartTls = security.SelectedIndex == 1,
        AutoCheckOnStartup = autoCheck.Checked
    };

    async System.Threading.Tasks.Task CheckAsync(InvoiceArchive archive)
    {
        // The token also cancels itself after three minutes, so a stalled server ends in the
        // cancellation message.
        check.Enabled = false; cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3)); status.Text = "Verifica della casella PEC in corso…";
        // The finally block disposes the source and clears the field, and re-enables the button
        // only if closing has not already disposed the form.
        try
        {
            // Saved before reading, so the stored configuration is the one that was checked.
            var box = Current(); box.Save();
            status.Text = await new PecReceiptReader(archive).ReadMailboxAsync(box, SdiConfigManager.Load(), from.Value, cancellation.Token);
        }
        catch (OperationCanceledException) { status.Text = "Controllo annullato. Nessuna ricevuta è stata acquisita parzialmente."; }
        catch (Exception exception) { status.Text = "Controllo non concluso: " + exception.Message; }
        finally { cancellation.Dispose(); cancellation = null; if (!IsDisposed) check.Enabled = true; }
    }
}
