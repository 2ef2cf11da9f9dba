/*
 * Loads invoice files into the main window's archive view, imports purchase folders, and holds
 * small async event handlers and state holders for the form's dialogs. A folder pick or reload
 * goes to LoadArchiveAsync, which parses on a background thread and collects per-file failures.
 * Back on the UI thread it stores the result in archivedInvoices, rebuilds the year combo and
 * reloads the list. The flags isArchiveLoading and isPurchaseJobRunning keep a second load or
 * import from starting while one is running.
 */
using System.ComponentModel;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    private sealed partial class AsyncWorkflows
    {
        /// <summary>
        /// Declared async void so it can be attached to a control event; it awaits the form's
        /// signature refresh with buttonF passed in.
        /// </summary>
        internal async void RunSignatureRefresh(object? sender, EventArgs e)
        {
            await owner.RefreshPurchaseSignaturesAsync(buttonF);
        }

        internal async void RunFolderImport(object? sender, EventArgs e)
        {
            await owner.ImportPurchaseFolderAsync(buttonA);
        }
    }

    /// <summary>
    /// Passes null as the invoice, whereas OnProcessCopy passes a copy of the archived invoice.
    /// </summary>
    private async void OnSendClick(object? sender, EventArgs e)
    {
        await SendInvoiceByPecAsync(null);
    }

    private sealed class OptionControls
    {
        public Button ActionButton;
        public CheckBox OptionCheckBox;
    }

    /// <summary>
    /// Asks for a folder, lists its purchase files and hands them to ImportPurchaseFilesAsync; any
    /// exception from listing or importing ends in a message box rather than escaping.
    /// </summary>
    private async Task ImportPurchaseFolderAsync(Button button)
    {
        // While isPurchaseJobRunning is set, the import is ignored without any message.
        if (isPurchaseJobRunning)
        {
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = StringDecoder.Format(624471435)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            var paths = PurchaseFiles.InFolder(dialog.SelectedPath);
            // An empty folder shows a message and stops before any import is started.
            if (paths.Length == 0)
            {
                MessageBox.Show(this, StringDecoder.Format(624471334), StringDecoder.Format(624472262));
                return;
            }

            await ImportPurchaseFilesAsync(button, paths);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, StringDecoder.Format(624471779));
        }
    }

    /// <summary>
    /// Loads the archive from the folder, rebuilds the year filter and reloads the list.
    /// isArchiveLoading serves as the busy flag, so a second call while a load is running returns
    /// without doing anything.
    /// </summary>
    private async Task LoadArchiveAsync(bool preserveSelection, string folder)
    {
        if (isArchiveLoading)
        {
            return;
        }

        // The count label is changed before the background work so it shows a status while parsing
        // runs.
        isArchiveLoading = true;
        CountLabel.Text = StringDecoder.Format(624469599);
        try
        {
            var loaded = await Task.Run(() =>
            {
                // With no folder, the archive's own Load result is used and the failure list stays
                // empty; otherwise each file is registered one by one.
                if (folder == null) return (parsed: archive.Load(false), failed: new List<string>());
                var files = PurchaseFiles.InFolder(folder);
                var parsed = new List<ArchivedInvoice>(files.Length);
                var failed = new List<string>();
                foreach (var path in files)
                {
                    try
                    {
                        var xml = FatturaXml.Prepare(File.ReadAllBytes(path));
                        parsed.Add(archive.Register(path));
                    }
                    catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException or System.Xml.XmlException or ArgumentException)
                    {
                        failed.Add(Path.GetFileName(path) + StringDecoder.Format(624471282) + exception.Message);
                    }
                }

                return (parsed, failed);
            });

            // The form may have closed during the await, and its controls must not be touched
            // after that.
            if (IsDisposed || Disposing)
            {
                return;
            }

            archivedInvoices = loaded.parsed;
            // The old year text is read before Clear so the same year can be selected again
            // afterwards.
            var previousYearSelection = archiveYearCombo.SelectedItem?.ToString();
            // Set while the combo is rebuilt and reset in finally, so it is false again even if
            // rebuilding throws.
            IsRefreshing = true;
            try
            {
                archiveYearCombo.Items.Clear();
                archiveYearCombo.Items.Add(StringDecoder.Format(624469530));
                // Years are distinct and newest first after the fixed first entry; two invoices
                // from one year and one from an earlier year give the fixed entry, the later year,
                // then the earlier year.
                foreach (var year in archivedInvoices.Select(x => x.Date.Year).Distinct().OrderByDescending(x => x))
                {
                    archiveYearCombo.Items.Add(year.ToString());
                }

                // After Clear the index is -1, and it stays negative if the old text is not among
                // the new items, so the first entry is chosen.
                archiveYearCombo.SelectedItem = previousYearSelection;
                if (archiveYearCombo.SelectedIndex < 0)
                {
                    archiveYearCombo.SelectedIndex = 0;
                }
            }
            finally
            {
                IsRefreshing = false;
            }
            ReloadInvoices();
            if (loaded.failed.Count > 0)
            {
                // At most the first ten failures are shown, joined into the detail box.
                DetailBox.Text = StringDecoder.Format(624469999) + string.Join(StringDecoder.Format(624621018), loaded.failed.Take(10));
            }
        }
        catch (Exception exception)
        {
            SupportReport.Default.Record(exception, ErrorArea.Archive);
            // The error is recorded even when the form has closed; the message box only appears
            // while the form is still alive.
            if (!IsDisposed && !Disposing)
            {
                MessageBox.Show(this, StringDecoder.Format(624469982) + exception.Message);
            }
        }
        finally
        {
            // Cleared on every path, including the early return for a closed form, so later loads
            // are not blocked.
            isArchiveLoading = false;
        }
    }

    private sealed partial class FolderActions
    {
        public MainForm Owner;
        public TableLayoutPanel RootLayout;
        public FlowLayoutPanel ButtonLayout;

        internal async void OnBrowseFolder(object? sender, EventArgs e)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = StringDecoder.Format(624473626)
            };

            if (dialog.ShowDialog(Owner) != DialogResult.OK)
            {
                return;
            }

            // Loads the chosen folder with preserveSelection false; a cancelled dialog does
            // nothing.
            await Owner.LoadArchiveAsync(false, dialog.SelectedPath);
        }

        internal async void OnProcessCopy(object? sender, EventArgs e)
        {
            try
            {
                // Errors from making the copy or from sending both become a warning box.
                await Owner.SendInvoiceByPecAsync(Owner.CopyArchivedInvoice());
            }
            catch (Exception exception)
            {
                MessageBox.Show(Owner, exception.Message, StringDecoder.Format(624473602), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal async void OnReload(object? sender, EventArgs e)
        {
            // A null folder makes the load use the archive's own Load instead of scanning a
            // folder.
            await Owner.LoadArchiveAsync(true, null);
        }
    }

    private sealed class RenewalContext
    {
        public bool IsRunning;
        public LicenseRenewalRequest Request;
        public FlowLayoutPanel StatusPanel;
        public TextBox CodeTextBox;
        public Label StatusLabel;
        public Func<SdiConfig, MimeKit.MimeMessage, Task> Sender;
        public Button CloseButton;

        internal async void SendRenewal(object? source, EventArgs e)
        {
            // Once Request.Attempted is true, further clicks do nothing, so a renewal is sent at
            // most once per request.
            if (IsRunning || Request.Attempted)
            {
                return;
            }

            IsRunning = true;
            StatusPanel.Enabled = false;
            CodeTextBox.ReadOnly = true;
            StatusLabel.ForeColor = Color.DarkBlue;
            StatusLabel.Text = StringDecoder.Format(624475131);
            try
            {
                await Request.SendAsync(CodeTextBox.Text, Sender);
                StatusLabel.ForeColor = Color.DarkGreen;
                StatusLabel.Text = StringDecoder.Format(624474994);
            }
            catch (UserActionException exception)
            {
                StatusLabel.ForeColor = Color.Firebrick;
                StatusLabel.Text = exception.Message;
            }
            catch (Exception exception)
            {
                SupportReport.Default.Record(exception, ErrorArea.Pec);
                StatusLabel.ForeColor = Color.Firebrick;
                // The failure text depends on whether the request was already attempted before the
                // error.
                StatusLabel.Text = Request.Attempted ? StringDecoder.Format(624473212) : StringDecoder.Format(624473282);
            }
            finally
            {
                IsRunning = false;
                StatusPanel.Enabled = true;
                // Before an attempt the user can edit the code and retry; after one, the code box
                // stays read-only and the close button is disabled.
                CloseButton.Enabled = !Request.Attempted;
                CodeTextBox.ReadOnly = Request.Attempted;
            }
        }
    }

    private sealed class InvoiceHolder
    {
        public FatturaData Invoice;
    }

    private sealed class PercentageAdjustmentState
    {
        public InvoiceReference Reference;
        public FatturaData CurrentInvoice;
        public List<FatturaData> Invoices;
        public NumericUpDown CountInput;
        public MainForm Owner;
        public Form ParentForm;
    }

    private async void OnSaveCommand(object? sender, EventArgs e)
    {
        await SaveAsync();
    }

    private sealed class ExportHolder
    {
        public FatturaData Invoice;
    }

    private sealed class ArchiveChooserState
    {
        public Button SubmitButton;
        public ListBox ItemsBox;
    }
}
