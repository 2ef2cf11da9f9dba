/*
 * Shows the company, account and mail folder, lets the user pick a date range, and runs
 * PurchaseMailboxReader.ReadAsync on a worker thread to load emailed invoices into the purchases
 * archive. One CancellationTokenSource per run is shared with the stop button and with form
 * closing. The report the reader fills is written to the log whether the run succeeds, is
 * cancelled or fails.
 */
using FatturaPA.Core;

namespace FatturaPA.App;
// Form: scarica le fatture allegate alle email e le carica nell'archivio acquisti:
// casella di posta, intervallo date, log dell'esito.
public sealed class PurchaseMailboxForm : Form
{
    public PurchaseMailboxForm(PurchasesArchive archive, Company company, ReceiptMailbox options, SdiConfig credentials)
    {
        Text = "Email fatture → archivio acquisti";
        Font = new Font("Segoe UI", 10);
        Size = new Size(790, 570);
        MinimumSize = new Size(650, 450);
        StartPosition = FormStartPosition.CenterParent;

        // Layout a tabelle su Dock=Fill.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 4 };
        // The 85 px row fits the two-line header label; the next two rows are fixed for dates and
        // buttons, and the log takes all remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 85f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Controls.Add(root);
        var rc = root.Controls;

        rc.Add(new Label { Text = $"Azienda: {company.Denominazione}   P.IVA {company.PartitaIva}\r\nAccount: {credentials.User}   Cartella: {options.Folder}",
            Dock = DockStyle.Fill }, 0, 0);

        var datesRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 135, Value = DateTime.Today.AddDays(-30) };
        var to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 135, Value = DateTime.Today };
        datesRow.Controls.Add(new Label { Text = "Da:", AutoSize = true });
        datesRow.Controls.Add(from);
        datesRow.Controls.Add(new Label { Text = "A:", AutoSize = true });
        datesRow.Controls.Add(to);
        root.Controls.Add(datesRow, 0, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var run = new Button { Text = "Scarica email", AutoSize = true };
        var cancel = new Button { Text = "Interrompi", Enabled = false, AutoSize = true };
        buttons.Controls.Add(run);
        buttons.Controls.Add(cancel);
        root.Controls.Add(buttons, 0, 2);

        var log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Text = "Premi \"Scarica email\": legge la posta e carica le fatture nell'archivio acquisti (salta quelle già presenti)." };
        root.Controls.Add(log, 0, 3);

        // Null while no download runs, so the null-conditional Cancel calls do nothing when idle.
        CancellationTokenSource? cts = null;
        cancel.Click += (_, _) => cts?.Cancel();
        // The empty catch keeps closing the form from failing if Cancel throws.
        FormClosing += (_, _) => { try { cts?.Cancel(); } catch { } };

        run.Click += async (_, _) =>
        {
            // Disabling run and the dates stops a second run from replacing cts while the first is
            // active.
            run.Enabled = false; datesRow.Enabled = false; cancel.Enabled = true;
            // Besides the stop button, the token also cancels itself after ten minutes, which
            // shows the same "interrupted" message.
            cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            PurchaseMailReport report = new();
            // Picker values are read here on the UI thread, since the worker lambda must not touch
            // controls.
            DateTime fromDay = from.Value, toDay = to.Value;
            log.Text = "Connessione alla casella in corso…";
            try
            {
                // .Date drops the time part, so a full day is passed at each end.
                await Task.Run(() => new PurchaseMailboxReader(archive, company).ReadAsync(options, credentials,
                    fromDay.Date, toDay.Date, report, cts.Token));
                log.Text = report.ToString();
            }
            catch (OperationCanceledException)
            {
                // The partial report still lists whatever was processed before cancellation.
                log.Text = "Operazione interrotta.\r\n" + report;
            }
            catch (Exception ex)
            {
                log.Text = $"Errore: {ex.Message}\r\n\r\n" + report;
            }
            finally { cts.Dispose(); cts = null; run.Enabled = true; datesRow.Enabled = true; cancel.Enabled = false; }
        };
    }
}
