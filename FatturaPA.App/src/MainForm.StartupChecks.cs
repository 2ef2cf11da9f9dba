/*
 * Runs follow-up work for the main form: finishing company setup, refreshing license purchase
 * state, creating a simulated SDI invoice, and an optional startup check of a receipt mailbox.
 * Most paths end by reloading the archive or refreshing displayed state. Several paths check
 * whether the form is disposed after an await before touching controls again. The receipt check
 * exposes its cancellation source through a shared field while it runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FatturaPA.Core;
using System.Windows.Forms;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    private async void CompleteCompanySetup()
    {
        // A blank stored VAT number (PartitaIva) first sends the user to the page named by the
        // StringDecoder.aph text. The archive load and refresh still run afterwards.
        if (string.IsNullOrWhiteSpace(appStorage.LoadCompany().PartitaIva))
            ShowPage(StringDecoder.aph(624473759));
        await LoadArchiveAsync(true, null);
        // The form may close while the archive loads, so returning here keeps RefreshAsync from
        // running on a disposed form.
        if (IsDisposed || Disposing) return;
        await RefreshAsync();
    }

    private async void CheckPendingPurchase()
    {
        if (license == null) return;
        try
        {
            // The two license calls are wrapped separately so that a failed purchase check still
            // lets RefreshAsync run. Any failure of either call is ignored.
            if (license.HasPendingPurchase)
                await license.CheckPurchaseAsync(default(CancellationToken));
        }
        catch { }
        try { await license.RefreshAsync(); } catch { }
        if (!IsDisposed) RefreshLicenseStatus();
    }

    private async void CreateSimulatedInvoice()
    {
        using var dialog = new SimulationScenarioDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The simulated invoice is written into the archive using a folder path under
            // Paths.BaseDir and the scenario chosen in the dialog. Its Id is used below to find
            // its grid row.
            ArchivedInvoice simulated = SdiSimulation.Create(
                archive,
                System.IO.Path.Combine(FatturaPA.Storage.Paths.BaseDir, StringDecoder.aph(624487352), StringDecoder.aph(624471157)),
                dialog.Selected);
            // After the reload, the search text is cleared and the first year entry is selected,
            // which changes the grid's filters before the rows are scanned for the new invoice. If
            // no row matches, nothing is selected.
            await LoadArchiveAsync(false, null);
            SearchBox.Text = string.Empty;
            archiveYearCombo.SelectedIndex = 0;
            foreach (DataGridViewRow row in archiveGrid.Rows)
            {
                if (row.DataBoundItem is ArchivedInvoice item && item.Id == simulated.Id)
                {
                    SelectGridRow(row.Index);
                    break;
                }
            }
            MessageBox.Show(this, StringDecoder.aph(624471111) + dialog.Selected.Exercise + StringDecoder.aph(624471550), StringDecoder.aph(624471456));
        }
        catch (Exception ex)
        {
            // Any failure from creation, reload or row selection is shown as a message and does
            // not propagate out of the async void method.
            MessageBox.Show(this, ex.Message, StringDecoder.aph(624471481));
        }
    }

    private async Task CheckReceiptsAsync(
        ReceiptMailbox? mailbox,
        SdiConfig? config,
        Func<ReceiptMailbox, SdiConfig, CancellationToken, Task<string>> checkReceipts)
    {
        try
        {
            try
            {
                // Null arguments fall back to the saved mailbox and SDI settings, so callers can
                // pass already-loaded objects or nothing.
                ReceiptMailbox box = mailbox ?? ReceiptMailbox.Load();
                if (!box.AutoCheckOnStartup)
                {
                    receiptCheckLabel.Text = StringDecoder.aph(624469143);
                    return;
                }
                SdiConfig cfg = config ?? SdiConfigManager.Load();
                // Host, user and password must all be non-blank. Otherwise only the label is set
                // and no check is attempted.
                if (string.IsNullOrWhiteSpace(box.Host) || string.IsNullOrWhiteSpace(cfg.User) || string.IsNullOrWhiteSpace(cfg.GetPassword()))
                {
                    receiptCheckLabel.Text = StringDecoder.aph(624469028);
                    return;
                }
                // The check is cancelled after three minutes. The source is also stored in
                // cancellationSource so other form code can cancel it while it runs.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                cancellationSource = cts;
                receiptCheckLabel.Text = StringDecoder.aph(624469019);
                // The delegate runs on the thread pool, which keeps the UI thread free, and the
                // string it returns becomes the stored report.
                receiptCheckReport = await Task.Run(() => checkReceipts(box, cfg, cts.Token));
                if (!IsDisposed && !Disposing)
                    receiptCheckLabel.Text = StringDecoder.aph(624469410);
            }
            catch (OperationCanceledException)
            {
                receiptCheckReport = StringDecoder.aph(624469399);
                if (!IsDisposed && !Disposing)
                    receiptCheckLabel.Text = StringDecoder.aph(624469276);
            }
            catch (Exception ex)
            {
                receiptCheckReport = StringDecoder.aph(624469713) + ex.Message + StringDecoder.aph(624469691);
                if (!IsDisposed && !Disposing)
                    receiptCheckLabel.Text = StringDecoder.aph(624469608);
            }
        }
        finally
        {
            // This runs on every exit, including the early returns above, so the field is always
            // cleared and the archive reloads whenever the form is still alive.
            cancellationSource = null;
            if (!IsDisposed && !Disposing)
                await LoadArchiveAsync(false, null);
        }
    }
}
