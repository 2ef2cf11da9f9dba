/*
 * Sends invoices to the exchange system by PEC, imports receipts and refreshes purchase signatures
 * for the main window, plus small holder types that carry state into callbacks. At startup, either
 * a setup wizard runs or the mailbox is read for recent receipts. A send passes a chain of gates
 * (file, company, ledgers, XML validation, blocking events, deadline, user confirmation) and then
 * hands a PecSendContext to archive.SendTrackedAsync. The isSavingOrSending and
 * isPurchaseJobRunning flags keep a second send or purchase job from starting while one runs.
 */
using FatturaPA.Core;
using FatturaPA.Storage;
using MimeKit;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    /// <summary>
    /// No exception leaves this method. When setup is still needed, the modal wizard runs and the
    /// receipt check is skipped until a later startup.
    /// </summary>
    private async Task RunPecStartupAsync()
    {
        try
        {
            var config = SdiConfigManager.Load();
            var mailbox = ReceiptMailbox.Load();
            if (PecSetup.Needed(config, mailbox))
            {
                using var wizard = new PecSetupWizard(config, mailbox);
                wizard.ShowDialog(this);
            }
            else
            {
                // The reader lambda builds a fresh PecReceiptReader over the shared archive on
                // each call, with a window starting at midnight 30 days before today.
                await CheckReceiptsAsync(mailbox, config, (box, cfg, token) => new PecReceiptReader(archive).ReadMailboxAsync(box, cfg, DateTime.Today.AddDays(-30), token));
            }
        }
        catch (Exception ex)
        {
            // The full error text is kept in receiptCheckReport while the label gets only a fixed
            // string.
            receiptCheckReport = ex.Message;
            receiptCheckLabel.Text = StringTable.aph(624471963);
        }
    }

    /// <summary>
    /// A null invoice means the XML and PDF just generated in the editor; a non-null one sends that
    /// archived invoice's own files.
    /// </summary>
    private async Task SendInvoiceByPecAsync(ArchivedInvoice? invoice)
    {
        // The context carries state into the callbacks used later (IsForInvoice, OnDeadlineAction,
        // SendAsync), so its fields must be set before those callbacks run.
        var context = new PecSendContext();
        context.owner = this;
        // The checks short-circuit, so while a send is running neither the licence nor the terms
        // prompt is shown.
        if (isSavingOrSending || !EnsureLicensed() || !TermsConsent.EnsureAccepted())
        {
            return;
        }
        string xmlPath = invoice?.XmlPath ?? generatedXmlPath;
        string pdfPath = invoice?.PdfPath ?? generatedPdfPath;
        // The busy flag is set only after the early guards, so the finally block below clears it
        // exactly when it was set.
        isSavingOrSending = true;
        sendButton.Enabled = false;
        try
        {
            DiagnosticLogger.Append(StringTable.aph(624471895));
            // Returning here still runs the finally block, which re-enables the UI.
            if (string.IsNullOrWhiteSpace(xmlPath) || !File.Exists(xmlPath))
            {
                MessageBox.Show(StringTable.aph(624471811), StringTable.aph(624573772), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DiagnosticLogger.Append(StringTable.aph(624471837));
                return;
            }
            if (requiresCompanyCheck)
            {
                RequireInvoiceCompany(xmlPath, appStorage.LoadCompany());
            }
            // These calls return nothing used here, so they refuse a send only by throwing; the
            // catch clauses below turn that into a message.
            SdiSimulation.RequireSendable(archive, xmlPath);
            ForeignCorrectionLedger.RequireSendable(archive, xmlPath);
            InternalReverseChargeDocuments.RequireSendable(archive, xmlPath);
            DeliveryBillingLedger.RequireSendable(archive, xmlPath);
            WorkProgressLedger.RequireSendable(archive, xmlPath);
            XmlValidationReport report = InvoiceXmlValidator.ValidateFile(xmlPath, true, null);
            if (!report.IsValid)
            {
                ShowValidationReport(report);
                return;
            }
            // Allocation links are checked only for invoices that have managed links.
            if (InvoiceAllocationLedger.HasManagedLinks(xmlPath))
            {
                InvoiceAllocationLedger.Validate(archive, EditableInvoice.ReadForVariation(xmlPath), xmlPath);
            }
            context.attachment = OutgoingSignedInvoice.Prepare(xmlPath);
            context.config = SdiConfigManager.Load();
            DiagnosticLogger.Append(StringTable.aph(624470227) + context.config.Host
                + StringTable.aph(624470189) + context.config.Port
                + StringTable.aph(624470203) + context.config.Ssl
                + StringTable.aph(624470152) + context.config.StartTls
                + StringTable.aph(624563624) + StringTable.aph(624470170) + context.config.User
                + StringTable.aph(624470118) + context.config.From
                + StringTable.aph(624470132) + context.config.PecSdi);
            // A blank or whitespace From falls back to User, e.g. From "" and User "a" gives
            // sender "a".
            context.sender = string.IsNullOrWhiteSpace(context.config.From) ? context.config.User : context.config.From;
            context.recipient = PecRouting.Default.Destination(context.config);
            if (string.IsNullOrWhiteSpace(context.recipient))
            {
                throw new InvalidOperationException(StringTable.aph(624470084));
            }
            // The hash is taken from the XML path the archive returns, not from xmlPath.
            context.invoice = archive.Register(xmlPath, pdfPath, null, false);
            context.xmlHash = InvoiceArchive.FileHash(context.invoice.XmlPath);
            // The event list is built once and reused for the blocking check, the deadline check
            // and the notice text.
            List<PecEvent> events = archive.Events().Where(context.IsForInvoice).ToList();
            if (events.Any(DelegateCache.Instance.IsBlockingEvent))
            {
                throw new InvalidOperationException(StringTable.aph(624470042));
            }
            bool isTest = PecRouting.IsTest(context.config);
            // Any dialog result other than OK cancels the send; Integration notices get no
            // deadline action callback.
            InvoiceDeadlineNotice? notice = InvoiceSendDeadline.Evaluate(context.invoice, events, DateTime.Today, isTest);
            if (notice != null)
            {
                using var deadlineDialog = new InvoiceDeadlineDialog(notice, notice.Integration ? null : new Action(context.OnDeadlineAction));
                if (deadlineDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
            string confirmation = PecSendConfirmation.Build(context.invoice, context.recipient, isTest);
            confirmation = confirmation + StringTable.aph(624470454) + context.attachment.FileName;
            // Only outside test routing, when the latest route for this sender has an evidence
            // path, the confirmation adds that route's local time.
            if (!PecRouting.IsTest(context.config))
            {
                SdiRoute? route = PecRouting.Default.Latest(PecRouting.Sender(context.config));
                if (route is not null)
                {
                    string? evidencePath = route.EvidencePath;
                    if (!string.IsNullOrEmpty(evidencePath))
                    {
                        confirmation += StringTable.aph(624470408) + route.At.LocalDateTime.ToString(StringTable.aph(624570997)) + StringTable.aph(624470393);
                    }
                }
            }
            if (events.Any(DelegateCache.Instance.RequiresNotice))
            {
                confirmation += StringTable.aph(624470700);
            }
            // Button2 (No) is the default, so pressing Enter does not send; test sends show a
            // warning icon.
            if (MessageBox.Show(this, confirmation, isTest ? StringTable.aph(624470622) : StringTable.aph(624470654), MessageBoxButtons.YesNo, isTest ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            context.subject = StringTable.aph(624470538) + context.invoice.Number;
            // Panels are disabled only just before the network send, and the finally block turns
            // them back on.
            foreach (var panel in panelsByKey.Values)
            {
                panel.Enabled = false;
            }
            // context.SendAsync is passed as the callback that does the actual mail transfer, with
            // sender, recipient and attachment taken from the context.
            await archive.SendTrackedAsync(context.invoice, context.sender, context.recipient, context.SendAsync, context.attachment);
            await LoadArchiveAsync(false, null);
            // The editor's generated invoice is committed only when it was the one sent, not for
            // an archived invoice.
            if (invoice == null)
            {
                CommitAndReload();
            }
            MessageBox.Show(StringTable.aph(624470553), StringTable.aph(624573772), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (UserActionException ex)
        {
            MessageBox.Show(this, ex.Message, StringTable.aph(624470970), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (SentButNotRecordedException ex)
        {
            // This case is recorded for support and shown as a warning rather than an error.
            SupportReport.Default.Record(ex, ErrorArea.Pec);
            MessageBox.Show(this, ex.Message, StringTable.aph(624470933), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (MailKit.Security.SslHandshakeException ex)
        {
            // The first matching catch clause wins, so these MailKit-specific handlers sit before
            // the general Exception one; each writes the full exception to the log and shows only
            // the message.
            SupportReport.Default.Record(ex, ErrorArea.Pec);
            DiagnosticLogger.Append(StringTable.aph(624470848) + ex);
            MessageBox.Show(StringTable.aph(624470871) + ex.Message, StringTable.aph(624573772), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (MailKit.Security.AuthenticationException ex)
        {
            SupportReport.Default.Record(ex, ErrorArea.Pec);
            DiagnosticLogger.Append(StringTable.aph(624470838) + ex);
            MessageBox.Show(StringTable.aph(624470798) + ex.Message, StringTable.aph(624573772), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (MailKit.CommandException ex)
        {
            SupportReport.Default.Record(ex, ErrorArea.Pec);
            DiagnosticLogger.Append(StringTable.aph(624469235) + ex);
            MessageBox.Show(StringTable.aph(624469195) + ex.Message, StringTable.aph(624573772), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            SupportReport.Default.Record(ex, ErrorArea.Pec);
            DiagnosticLogger.Append(StringTable.aph(624469163) + ex);
            MessageBox.Show(StringTable.aph(624469181) + ex.Message, StringTable.aph(624573772), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            isSavingOrSending = false;
            foreach (var panel in panelsByKey.Values)
            {
                panel.Enabled = true;
            }
            // The send button depends on the generated XML, not on the invoice just sent. After
            // sending an archived invoice with no generated file, it stays disabled.
            sendButton.Enabled = !string.IsNullOrWhiteSpace(generatedXmlPath) && File.Exists(generatedXmlPath);
        }
    }

    /// <summary>
    /// Each selected file is handled on its own; any failure, including the size limit, becomes a
    /// line in the summary, so one bad file does not stop the rest.
    /// </summary>
    private async void ImportReceiptFiles()
    {
        using var dialog = new OpenFileDialog();
        dialog.Filter = StringTable.aph(624472062);
        dialog.Multiselect = true;
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var results = new List<string>();
        foreach (string path in dialog.FileNames)
        {
            try
            {
                // Files over 10,000,000 bytes are refused before any parsing.
                if (new FileInfo(path).Length > 10000000L)
                {
                    throw new InvalidDataException(StringTable.aph(624471985));
                }
                // A case-insensitive extension match picks the rejection reader; every other file
                // is parsed as a MIME message and routed with the config, which is reloaded for
                // each file.
                results.Add(Path.GetFileName(path) + StringTable.aph(624621484) + (Path.GetExtension(path).Equals(StringTable.aph(624622432), StringComparison.OrdinalIgnoreCase) ? new SdiRejectionReader(archive).ImportFile(path) : new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(path), SdiConfigManager.Load())));
            }
            catch (Exception ex)
            {
                results.Add(Path.GetFileName(path) + StringTable.aph(624621484) + ex.Message);
            }
        }
        // The archive is reloaded once, after all files, and one joined summary is shown.
        await LoadArchiveAsync(false, null);
        MessageBox.Show(this, string.Join(StringTable.aph(624649307), results), StringTable.aph(624471944));
    }

    /// <summary>
    /// A Yes or No answer is kept on the closure that the background job runs from; Cancel aborts
    /// before any state changes.
    /// </summary>
    private async Task RefreshPurchaseSignaturesAsync(Button button)
    {
        var timeout = new TimeoutClosure();
        timeout.Owner = this;
        if (isPurchaseJobRunning)
        {
            return;
        }
        timeout.Result = MessageBox.Show(this, StringTable.aph(624468446), StringTable.aph(624468715), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (timeout.Result == DialogResult.Cancel)
        {
            return;
        }
        isPurchaseJobRunning = true;
        button.Enabled = false;
        // The token source cancels itself after five minutes, which ends the job with
        // OperationCanceledException.
        timeout.Cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            try
            {
                // Task.Run moves the job off the UI thread, and the await returns to it, so the
                // message boxes and LoadPurchases run on the UI thread.
                string message = await Task.Run<string>(timeout.Run);
                LoadPurchases();
                MessageBox.Show(this, message, StringTable.aph(624468715));
            }
            catch (OperationCanceledException)
            {
                // After a cancel, purchases are still reloaded so work done before the timeout
                // shows; other failures show only the message.
                LoadPurchases();
                MessageBox.Show(this, StringTable.aph(624468672), StringTable.aph(624468715));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, StringTable.aph(624468715));
            }
            finally
            {
                isPurchaseJobRunning = false;
                button.Enabled = true;
            }
        }
        finally
        {
            // Disposing the token source in the outer finally happens only after the job has
            // ended, whatever its outcome.
            timeout.Cts?.Dispose();
        }
    }

    private sealed class ButtonBinding
    {
        public string Path = null!;
        public FormButtonsContext Context = null!;

        /// <summary>
        /// Navigation goes through RunSafely, so a failing ShowPage is handled there instead of
        /// inside the click event.
        /// </summary>
        internal void OnNavClick(object? sender, EventArgs e) => Context.Owner.RunSafely(() => Context.Owner.ShowPage(Path));
    }

    /// <summary>
    /// The holder classes below only carry fields for callbacks and dialogs; their behaviour lives
    /// in the code that fills and reads them.
    /// </summary>
    private sealed class ImportSelectionHolder
    {
        public string[] Paths = null!;
        public MainForm Form = null!;
        public FatturaPA.Core.Company Company = null!;
    }

    private sealed class MenuCallbackHolder
    {
        public Action Callback = null!;
        public AsyncBuilderHolder Menu = null!;
    }

    private sealed class ClientComboItem
    {
        private readonly FatturaPA.Core.Client WrappedClient;

        public ClientComboItem(FatturaPA.Core.Client client)
        {
            WrappedClient = client;
        }

        public FatturaPA.Core.Client Client => WrappedClient;

        /// <summary>
        /// The combo box shows this text: the display name and fiscal summary joined by fixed
        /// strings.
        /// </summary>
        public override string ToString()
        {
            return Client.DisplayName + StringTable.aph(624588887) + Client.FiscalSummary + StringTable.aph(624563811);
        }
    }

    private sealed class InputDialogControls
    {
        public Button ActionButton = null!;
        public TextBox InputBox = null!;
    }

    private sealed class ClientDraftHolder
    {
        public FatturaPA.Core.Client SelectedClient = null!;
    }

    private sealed class InvoiceClosure
    {
        public ArchivedInvoice Invoice = null!;
    }

    private sealed class ControlPanelClosure
    {
        public Control Control = null!;
        public Panel Panel = null!;
    }

    private sealed partial class DateCorrectionDialog
    {
        public TextBox InputBox = null!;
        public DateTimePicker DatePicker = null!;
        public MainForm Owner = null!;
        public Form Dialog = null!;
    }

    private sealed partial class TimeoutClosure
    {
        public MainForm Owner = null!;
        public DialogResult Result;
        public CancellationTokenSource Cts = null!;
    }

    private sealed partial class CellClickClosure
    {
        public DataGridViewCellEventArgs CellArgs = null!;
        public MainForm Owner = null!;
    }

    private sealed class FlagHolder
    {
        public bool Flag;
    }

    /// <summary>
    /// As a record, two tags with equal gross, net, VAT and nature compare equal.
    /// </summary>
    private sealed record RowPricingTag(decimal Gross, decimal Net, decimal Vat, string Nature);

    private sealed partial class AsyncBuilderHolder
    {
        public MainForm Owner = null!;
        public ContextMenuStrip ContextMenu = null!;
        public ToolStripMenuItem FirstMenuItem = null!;
        public ToolStripMenuItem SecondMenuItem = null!;
        public ToolStripMenuItem ThirdMenuItem = null!;
        public ToolStripMenuItem FourthMenuItem = null!;
        public ToolStripMenuItem FifthMenuItem = null!;
        public ToolStripMenuItem SixthMenuItem = null!;
        public ToolStripMenuItem SeventhMenuItem = null!;
        public ToolStripMenuItem EighthMenuItem = null!;

        /// <summary>
        /// The copy returned by CopyArchivedInvoice is passed as a non-null invoice, so its own
        /// paths are sent and the editor's generated invoice is not committed.
        /// </summary>
        internal async void ProcessCopiedInvoice()
        {
            try
            {
                // Exceptions from CopyArchivedInvoice, or from the licence check that runs before
                // SendInvoiceByPecAsync's own try block, only reach this handler.
                await Owner.SendInvoiceByPecAsync(Owner.CopyArchivedInvoice());
            }
            catch (Exception ex)
            {
                MessageBox.Show(Owner, ex.Message, StringTable.aph(624474019), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
