/*
 * Main Windows Forms window: it holds the state for editing the current invoice, browsing the
 * archive and listing purchases, and opens modal dialogs that work on archived invoices. The
 * constructor creates the controls, the storage and XML/PDF generator services and the in-memory
 * collections, then runs InitializeComponent and the layout builders. Each dialog is created,
 * shown modally against this form and disposed in a finally block, so it is released even when
 * ShowDialog throws. Allocation-note and cumulative-credit results replace the grid lines through
 * LoadWorkDraft, but only after the user confirms whenever the grid already holds lines. The
 * foreign-integration entry points refuse to start while isPurchaseJobRunning, isSavingOrSending
 * or isArchiveLoading is set, and afterwards they call LoadArchiveAsync(false, null).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using FatturaPA.Core;
using FatturaPA.Storage;
using ZXing;
using ZXing.Common;

namespace FatturaPA.App
{
    public partial class MainForm : Form
    {
        private AllocationNote allocationNote;
        private InvoiceSequencer invoiceSequencer;
        private List<Client> clients;
        /// <summary>
        /// The three client lookup dictionaries use StringComparer.OrdinalIgnoreCase, set in the
        /// constructor, so a key such as "ab12" and "AB12" finds the same client.
        /// </summary>
        private Dictionary<string, Client> clientsByKey;
        private Dictionary<string, Client> clientsByAlias;
        private Dictionary<string, Client> clientsByCode;
        private bool isInitialized;
        private readonly Label receiptCheckLabel;
        private CancellationTokenSource cancellationSource;
        private string receiptCheckReport;
        private List<Withholding> withholdings;
        private List<PensionContribution> pensionContributions;
        private bool isFillingClientFields;
        private ClientComboItem pageClient;
        private readonly Label companyLabel;
        private bool requiresCompanyCheck;
        private string requestedCompanyId;
        private TableLayoutPanel mainLayout;
        private FlowLayoutPanel topButtonsPanel;
        private TableLayoutPanel detailsLayout;
        private TableLayoutPanel gridLayout;
        private FlowLayoutPanel actionPanel;
        private FlowLayoutPanel footerPanel;
        /// <summary>
        /// The storage and the two generators are fixed to concrete implementations in the
        /// constructor and never reassigned, because they are readonly.
        /// </summary>
        private readonly IAppStorage appStorage;
        private readonly IXmlGenerator xmlGenerator;
        private readonly IPdfGenerator pdfGenerator;
        private string generatedXmlPath;
        private string generatedPdfPath;
        private bool isSavingClient;
        private bool hasDeliveryAllocations;
        private List<DeliveryNoteReference> deliveryNoteReferences;
        private List<ServiceEvidenceReference> serviceEvidenceReferences;
        private List<int> phases;
        private IContainer components;
        private Label customerLabel;
        private Label totalLabel;
        private Label statusLabel;
        private ComboBox clientPicker;
        private Button clientSearchButton;
        private Button importButton;
        private Button saveClientButton;
        private TextBox clientNameBox;
        private TextBox clientTaxCodeBox;
        private TextBox clientAddressBox;
        private TextBox clientPostalCodeBox;
        private TextBox clientCityBox;
        private TextBox clientProvinceBox;
        private TextBox clientCountryBox;
        private TextBox clientPhoneBox;
        private TextBox clientPecBox;
        private TextBox clientIbanBox;
        private TextBox clientRecipientCodeBox;
        private TextBox companyNameBox;
        private TextBox companyVatBox;
        private TextBox companyAddressBox;
        private TextBox companyPostalCodeBox;
        private TextBox companyCityBox;
        private TextBox companyProvinceBox;
        private TextBox companyCountryBox;
        private TextBox companyEmailBox;
        private TextBox companyIbanBox;
        private TextBox companyTaxCodeBox;
        private Button saveCompanyButton;
        private TextBox invoiceNumberBox;
        private DateTimePicker issueDatePicker;
        private ComboBox documentTypePicker;
        private ComboBox paymentComboBox;
        private Button actionButton;
        private Button editInvoiceButton;
        private Button openPdfButton;
        private Button openXmlButton;
        private Button sendButton;
        private Button ResetButton;
        private DataGridView linesGrid;
        private DataGridViewTextBoxColumn numberColumn;
        private DataGridViewTextBoxColumn dateColumn;
        private DataGridViewTextBoxColumn customerColumn;
        private DataGridViewTextBoxColumn totalColumn;
        private DataGridViewTextBoxColumn vatColumn;
        private DataGridViewTextBoxColumn statusColumn;
        private DataGridViewTextBoxColumn notesColumn;
        private readonly Label generatedFileLabel;
        private TextBox activeEditor;
        private bool isCellEditPending;
        private Func<bool> canContinue;
        private StampDuty stampDuty;
        private readonly CheckBox flatRateRegimeCheckBox;
        private readonly CheckBox chargeStampCheckBox;
        private readonly ComboBox regimeCombo;
        private bool isFiltering;
        private Action<string, string> reportProgress;
        private List<InvoicedAdvance> invoicedAdvances;
        private readonly Button licenseButton;
        private readonly Label hintLabel;
        /// <summary>
        /// Fires every 60000 ms, which is one minute; it is only created here, and a WinForms Timer
        /// stays disabled until it is started.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer;
        private ProductLicense license;
        private bool hasLicense;
        private Button activateButton;

        internal const string RenewalPec = "els_fatt_elettronica@arubapec.it";

        private InvoiceArchive archive;
        private readonly Dictionary<string, Panel> panelsByKey;
        private readonly Dictionary<string, Button> NavButtons;
        private readonly Label TitleLabel;
        private readonly Label statusLabel2;
        private readonly Label ClientSummaryLabel;
        private readonly Label CountLabel;
        private readonly TextBox SearchBox;
        private readonly ComboBox archiveYearCombo;
        private readonly DataGridView archiveGrid;
        private readonly TextBox DetailBox;
        private List<ArchivedInvoice> archivedInvoices;
        private string SortColumn;
        private bool SortDescending;
        private bool IsRefreshing;
        private bool isSavingOrSending;
        private bool isArchiveLoading;
        /// <summary>
        /// The same dark RGB value (27, 42, 65) is used as the licence button's text colour in the
        /// constructor.
        /// </summary>
        private readonly Color InactiveNavColor;
        private readonly Color accentColor;
        private TextBoxHighlighter changeTracker;
        private readonly CheckBox publicAdministrationCheck;
        private List<InvoiceDocumentReference> documentReferences;
        private List<PriceAdjustment> documentAdjustments;
        private decimal documentRounding;
        private PurchasesArchive purchasesArchive;
        private readonly DataGridView purchasesGrid;
        private readonly TextBox purchaseSearchTextBox;
        private readonly TextBox notesBox;
        private readonly Label countLabel;
        private List<PurchaseInvoice> purchaseInvoices;
        private bool isPurchaseJobRunning;
        private string purchaseSortColumn;
        private bool purchaseSortDescending;
        private EditableInvoice editableInvoice;
        private bool editingInvoice;
        private bool autoGenerateNumber;
        private decimal? advanceAmount;
        private List<PaymentInstallment> paymentInstallments;
        private readonly Label totalsLabel;
        private readonly ComboBox paymentConditionsComboBox;
        private InvoiceReference invoiceReference;
        private VatPayment vatPayment;
        private bool hasWorkAllocations;
        private string confirmedWorkReview;
        private ComboBox documentTypeComboBox;
        private Label documentTypeLabel;

        public MainForm() : this(true)
        {
        }

        /// <summary>
        /// When interactive is false, the constructor still builds every control and layout, but it
        /// skips RepairAutomaticMarketTax, the Load handler, UpdateStampDutyState,
        /// SetPurchaseJobRunning and the invoice number preview; the public constructor always
        /// passes true.
        /// </summary>
        internal MainForm(bool interactive)
        {
            invoiceSequencer = new InvoiceSequencer(null);
            clients = new List<Client>();
            // The client lists start empty, and all three lookups ignore case in the ordinal
            // sense, with no culture rules applied.
            clientsByKey = new Dictionary<string, Client>(StringComparer.OrdinalIgnoreCase);
            clientsByAlias = new Dictionary<string, Client>(StringComparer.OrdinalIgnoreCase);
            clientsByCode = new Dictionary<string, Client>(StringComparer.OrdinalIgnoreCase);

            receiptCheckLabel = new System.Windows.Forms.Label
            {
                Name = "wvPreview",
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            receiptCheckReport = "";
            withholdings = new List<Withholding>();
            pensionContributions = new List<PensionContribution>();
            companyLabel = new Label
            {
                Name = "title",
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Segoe UI", 12, FontStyle.Bold)
            };
            appStorage = new JsonAppStorage();
            xmlGenerator = new SimpleXmlGenerator();
            pdfGenerator = new PdfSharpPdfGenerator();
            deliveryNoteReferences = new List<DeliveryNoteReference>();
            serviceEvidenceReferences = new List<ServiceEvidenceReference>();
            phases = new List<int>();
            generatedFileLabel = new Label
            {
                Name = StringDecoder.Decode(624468486),
                Dock = DockStyle.Fill,
                ForeColor = Color.Firebrick,
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand
            };
            // A new form starts in automatic stamp-duty mode until the user or loaded data changes
            // it.
            stampDuty = new StampDuty { Mode = StampMode.Automatic };
            flatRateRegimeCheckBox = new CheckBox
            {
                Name = StringDecoder.Decode(624468505),
                Text = StringDecoder.Decode(624468974),
                AutoSize = true
            };
            chargeStampCheckBox = new CheckBox
            {
                Name = StringDecoder.Decode(624468942),
                Text = StringDecoder.Decode(624468907),
                AutoSize = true
            };
            regimeCombo = new ComboBox
            {
                Name = StringDecoder.Decode(624468834),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            invoicedAdvances = new List<InvoicedAdvance>();
            // Created hidden, with a fixed size of 152 by 48 pixels; it shows only once something
            // sets Visible to true.
            licenseButton = new Button
            {
                Name = StringDecoder.Decode(624468853),
                Text = StringDecoder.Decode(624476483),
                Width = 152,
                Height = 48,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(27, 42, 65),
                Visible = false,
                Margin = new Padding(0, 8, 0, 0)
            };
            hintLabel = new Label
            {
                Name = StringDecoder.Decode(624468813),
                AutoSize = true,
                Dock = DockStyle.Fill,
                ForeColor = Color.Firebrick,
                Padding = new Padding(4),
                Cursor = Cursors.Hand,
                Visible = false
            };
            // An interval of 60000 ms means one tick per minute once the timer is started.
            refreshTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            archive = InvoiceArchive.Default();
            panelsByKey = new Dictionary<string, Panel>();
            NavButtons = new Dictionary<string, Button>();
            TitleLabel = new Label();
            statusLabel2 = new Label();
            ClientSummaryLabel = new Label();
            CountLabel = new Label();
            SearchBox = new TextBox();
            archiveYearCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            archiveGrid = new DataGridView();
            DetailBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical
            };
            archivedInvoices = new List<ArchivedInvoice>();
            // The archive and purchase lists start sorted on the same decoded column key, in
            // descending order.
            SortColumn = StringDecoder.Decode(624568156);
            SortDescending = true;
            InactiveNavColor = Color.FromArgb(27, 42, 65);
            accentColor = Color.FromArgb(35, 98, 205);
            publicAdministrationCheck = new CheckBox
            {
                Name = StringDecoder.Decode(624468770),
                Text = StringDecoder.Decode(624468789),
                AutoSize = true
            };
            documentReferences = new List<InvoiceDocumentReference>();
            documentAdjustments = new List<PriceAdjustment>();
            purchasesArchive = PurchasesArchive.Default();
            purchasesGrid = new DataGridView();
            purchaseSearchTextBox = new TextBox
            {
                Width = 280
            };
            notesBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            countLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            purchaseInvoices = new List<PurchaseInvoice>();
            purchaseSortColumn = StringDecoder.Decode(624568156);
            purchaseSortDescending = true;
            // Invoice numbers start in automatic mode, so the number box is filled from the
            // sequencer until this flag is cleared.
            autoGenerateNumber = true;
            paymentInstallments = new List<PaymentInstallment>();
            totalsLabel = new Label
            {
                Name = StringDecoder.Decode(624467158),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight
            };
            paymentConditionsComboBox = new ComboBox
            {
                Name = StringDecoder.Decode(624467119),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            vatPayment = new VatPayment();
            // InitializeComponent must run before linesGrid is touched below, because it creates
            // the grid and its columns.
            InitializeComponent();
            InitializeProductGridColumns();
            // Columns are renamed only when the grid has at least seven; with fewer, every column
            // keeps its designer name, so no index can go out of range.
            if (linesGrid.Columns.Count >= 7)
            {
                linesGrid.Columns[0].Name = StringDecoder.Decode(624474632);
                linesGrid.Columns[1].Name = StringDecoder.Decode(624467084);
                linesGrid.Columns[2].Name = StringDecoder.Decode(624467097);
                linesGrid.Columns[3].Name = StringDecoder.Decode(624467045);
                linesGrid.Columns[4].Name = StringDecoder.Decode(624467061);
                linesGrid.Columns[5].Name = StringDecoder.Decode(624467010);
                linesGrid.Columns[6].Name = StringDecoder.Decode(624467026);
            }
            if (interactive)
            {
                // Any exception is swallowed so that a failure here never stops the form from
                // being built.
                try { RepairAutomaticMarketTax(); } catch { }
            }
            // The return value is discarded.
            IsInDesignMode();
            if (interactive)
            {
                // Only interactive instances hook BootstrapOnLoad, so a non-interactive form never
                // runs that startup work when it loads.
                Load += BootstrapOnLoad;
            }
            // The UI is built in the order shown, and BuildLayout receives the interactive flag,
            // so it can adapt the layout to that mode.
            CreateUi();
            CreateAllocationUi();
            ReplaceNatureColumn();
            InitializeFormLayout();
            BuildLayout(interactive);
            if (interactive)
            {
                UpdateStampDutyState();
                SetPurchaseJobRunning(false);
                // .Date drops the time of day, so the preview is computed from the calendar date
                // of the picker alone.
                RefreshInvoiceNumberPreview(issueDatePicker.Value.Date);
            }
        }

        /// <summary>
        /// Eighteen fixed pairs of symbol and display name, decoded once when the type is
        /// initialised and shared by every instance.
        /// </summary>
        private static readonly (string Symbol, string Name)[] RegimeFiscaleOptions =
        {
            (StringDecoder.Decode(624583506), StringDecoder.Decode(624467039)),
            (StringDecoder.Decode(624563797), StringDecoder.Decode(624466991)),
            (StringDecoder.Decode(624679650), StringDecoder.Decode(624466953)),
            (StringDecoder.Decode(624679559), StringDecoder.Decode(624467427)),
            (StringDecoder.Decode(624679511), StringDecoder.Decode(624467393)),
            (StringDecoder.Decode(624679912), StringDecoder.Decode(624467420)),
            (StringDecoder.Decode(624679849), StringDecoder.Decode(624467371)),
            (StringDecoder.Decode(624679755), StringDecoder.Decode(624467340)),
            (StringDecoder.Decode(624678139), StringDecoder.Decode(624467315)),
            (StringDecoder.Decode(624677962), StringDecoder.Decode(624467282)),
            (StringDecoder.Decode(624677917), StringDecoder.Decode(624467236)),
            (StringDecoder.Decode(624678364), StringDecoder.Decode(624467262)),
            (StringDecoder.Decode(624678252), StringDecoder.Decode(624467695)),
            (StringDecoder.Decode(624678544), StringDecoder.Decode(624467628)),
            (StringDecoder.Decode(624678846), StringDecoder.Decode(624467589)),
            (StringDecoder.Decode(624678728), StringDecoder.Decode(624467559)),
            (StringDecoder.Decode(624678666), StringDecoder.Decode(624467520)),
            (StringDecoder.Decode(624563786), StringDecoder.Decode(624467532)),
        };

        /// <summary>
        /// A cumulative invoice is accepted only for one specific kind; any other kind raises
        /// UserActionException and the dialog never opens. That allowed kind is handed to
        /// CreateCumulativeCredit. A non-cumulative invoice goes through AllocationNoteDialog, and
        /// its result replaces the current draft.
        /// </summary>
        private void EditAllocationNote(ArchivedInvoice invoice, string kind)
        {
            // The ledger decides from the XML that ReadForVariation reads at invoice.XmlPath,
            // before any dialog is created.
            if (AllocationNoteLedger.IsCumulative(EditableInvoice.ReadForVariation(invoice.XmlPath)))
            {
                if (kind != StringDecoder.Decode(624595934))
                {
                    throw new UserActionException(StringDecoder.Decode(624467506));
                }
                CreateCumulativeCredit(invoice);
                return;
            }
            var finestra = new AllocationNoteDialog(archive, invoice.XmlPath, kind, false, null, null);
            try
            {
                // Cancel or any other result besides OK leaves the form untouched.
                if (finestra.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The grid's placeholder new row is not counted, so an otherwise empty grid loads
                // without asking; a grid with lines loads only on Yes, because LoadWorkDraft
                // replaces what is there.
                if (linesGrid.Rows.Cast<DataGridViewRow>().Any(riga => !riga.IsNewRow)
                    && MessageBox.Show(this, StringDecoder.Decode(624467923), StringDecoder.Decode(624467860),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                LoadWorkDraft(finestra.Result);
                statusLabel2.Text = StringDecoder.Decode(624467821);
            }
            finally { finestra.Dispose(); }
        }

        /// <summary>
        /// Stores the note carried by the data, which may be null. When a note is present, every
        /// existing line becomes read-only; the new-row placeholder is skipped. When the note is
        /// null, the method returns at once without touching the rows.
        /// </summary>
        private void ApplyAllocationNote(FatturaData data)
        {
            allocationNote = data.AllocationNote;
            if (allocationNote == null)
            {
                return;
            }
            foreach (DataGridViewRow riga in linesGrid.Rows)
            {
                if (!riga.IsNewRow)
                {
                    riga.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Loads the company record just to pass its Denominazione, together with the state
        /// directory, to the conservation dialog; the dialog is disposed however it closes.
        /// </summary>
        private void ShowConservationDialog()
        {
            string denominazione = appStorage.LoadCompany().Denominazione;
            var finestra = new ConservationForm(denominazione,
                FatturaPA.Storage.Paths.StateDir);
            try { finestra.ShowDialog(this); }
            finally { finestra.Dispose(); }
        }

        /// <summary>
        /// Opens the cumulative-credit dialog with true as its third argument, while
        /// ModifyCumulativeCredit passes false for an existing credit. The confirmation before the
        /// grid is replaced defaults to the second button, No, so pressing Enter keeps the current
        /// lines.
        /// </summary>
        private void CreateCumulativeCredit(ArchivedInvoice invoice)
        {
            var finestra = new CumulativeCreditDialog(archive, invoice, true);
            try
            {
                if (finestra.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                if (linesGrid.Rows.Cast<DataGridViewRow>().Any(riga => !riga.IsNewRow)
                    && MessageBox.Show(this, StringDecoder.Decode(624466173), StringDecoder.Decode(624466103),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                LoadWorkDraft(finestra.Result);
                statusLabel2.Text = StringDecoder.Decode(624466067);
            }
            finally { finestra.Dispose(); }
        }

        /// <summary>
        /// Needs a selected archived invoice, or UserActionException is raised. The company check
        /// runs only when requiresCompanyCheck is set, unlike the foreign-integration paths, where
        /// it always runs.
        /// </summary>
        private void ModifyCumulativeCredit()
        {
            ArchivedInvoice invoice = SelectedInvoice
                ?? throw new UserActionException(StringDecoder.Decode(624465927));
            if (requiresCompanyCheck)
            {
                RequireInvoiceCompany(invoice.XmlPath, appStorage.LoadCompany());
            }
            var finestra = new CumulativeCreditDialog(archive, invoice, false);
            try
            {
                if (finestra.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // As in CreateCumulativeCredit, the placeholder row is ignored and No is the
                // default answer, so loading over existing lines needs an explicit Yes.
                if (linesGrid.Rows.Cast<DataGridViewRow>().Any(riga => !riga.IsNewRow)
                    && MessageBox.Show(this, StringDecoder.Decode(624466369), StringDecoder.Decode(624466315),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                LoadWorkDraft(finestra.Result);
                statusLabel2.Text = StringDecoder.Decode(624466273);
            }
            finally { finestra.Dispose(); }
        }

        private void OpenForeignIntegration()
        {
            // Refused while an invoice is being saved or sent, the archive is loading or a purchase
            // job runs, so the window never runs alongside them.
            if (isPurchaseJobRunning || isSavingOrSending || isArchiveLoading)
            {
                throw new UserActionException(StringDecoder.Decode(624466187));
            }
            // A selection is required, and the check comes before any storage or XML access.
            ArchivedInvoice invoice = SelectedInvoice
                ?? throw new UserActionException(StringDecoder.Decode(624466629));
            Company company = appStorage.LoadCompany();
            // Checked on every call, and done before the document type, so an invoice that belongs
            // to a different company is refused first.
            RequireInvoiceCompany(invoice.XmlPath, company);
            if (!FatturaPA.Core.ForeignIntegration.Supported(invoice.DocumentType))
            {
                throw new UserActionException(StringDecoder.Decode(624466570));
            }
            // All foreign-integration output goes to the same subfolder of BaseDir, and the same
            // path is built in OpenInvoiceEditor and OpenForeignPdfBatch.
            string outputDirectory = Path.Combine(FatturaPA.Storage.Paths.BaseDir, StringDecoder.Decode(624487352));
            // The ?. yields null when there is no Correction, and null never equals the decoded
            // phase. So only an invoice whose correction is in that phase opens
            // ForeignIntegrationForm with the ledger's replacement data; every other invoice,
            // including one with no correction at all, opens ForeignCorrectionForm.
            if (ForeignIntegrationDocuments.Read(invoice.XmlPath).ForeignIntegration.Correction?.Phase
                == StringDecoder.Decode(624674848))
            {
                FatturaData replacement = ForeignCorrectionLedger.Replacement(archive, invoice.XmlPath);
                var finestra = new ForeignIntegrationForm(company, archive, outputDirectory,
                    EnsureLicensed, replacement, null, false, null, null, null);
                try { finestra.ShowDialog(this); }
                finally { finestra.Dispose(); }
            }
            else
            {
                var finestra = new ForeignCorrectionForm(archive, invoice.XmlPath, outputDirectory,
                    EnsureLicensed, null);
                try { finestra.ShowDialog(this); }
                finally { finestra.Dispose(); }
            }
            // Runs after either dialog closes, whatever its result, whereas OpenInvoiceEditor
            // reloads only when a file was generated.
            LoadArchiveAsync(false, null);
        }

        private void OpenInvoiceEditor(bool fromArchive, bool rejected)
        {
            // Same guard as OpenForeignIntegration: no editing while a save, send, archive load or
            // purchase job runs.
            if (isPurchaseJobRunning || isSavingOrSending || isArchiveLoading)
            {
                throw new UserActionException(StringDecoder.Decode(624466187));
            }
            Company company = appStorage.LoadCompany();
            FatturaData data = null;
            EditableInvoice editable = null;
            // From the archive, the selected invoice is checked against the company and loaded
            // either in its rejected form or normally. Otherwise the current purchase row can seed
            // the data: Yes builds it from the purchase, No leaves data null for an empty form,
            // and Cancel stops. With no purchase row, data also stays null.
            if (fromArchive)
            {
                ArchivedInvoice invoice = SelectedInvoice
                    ?? throw new UserActionException(StringDecoder.Decode(624466520));
                RequireInvoiceCompany(invoice.XmlPath, company);
                editable = rejected
                    ? EditableInvoice.LoadRejected(archive, invoice.XmlPath)
                    : EditableInvoice.Load(archive, invoice.XmlPath);
                data = editable.Data;
            }
            else
            {
                var purchase = purchasesGrid.CurrentRow?.DataBoundItem as PurchaseInvoice;
                if (purchase != null)
                {
                    string message = $"{StringDecoder.Decode(624466434)}{purchase.Number}{StringDecoder.Decode(624466920)}{purchase.Supplier}{StringDecoder.Decode(624466931)}";
                    // The second button, No, is the default, so pressing Enter opens an empty form
                    // instead of importing the purchase.
                    DialogResult answer = MessageBox.Show(this, message, StringDecoder.Decode(624466800),
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                    if (answer == DialogResult.Cancel)
                    {
                        return;
                    }
                    if (answer == DialogResult.Yes)
                    {
                        data = ForeignIntegrationDocuments.FromPurchase(purchase, company);
                    }
                }
            }
            // The chain of ?. yields null when data, its ForeignIntegration or its Correction is
            // missing, for example on the purchase path after No.
            ForeignCorrection correction = data?.ForeignIntegration?.Correction;
            string outputDirectory = Path.Combine(FatturaPA.Storage.Paths.BaseDir, StringDecoder.Decode(624487352));
            // ForeignCorrectionForm opens only when all three hold: a correction exists, it is in
            // the decoded phase and the invoice was opened as rejected. It works on
            // correction.Original.TargetPath and not on the selected file; every other case falls
            // through to ForeignIntegrationForm.
            if (correction != null && correction.Phase == StringDecoder.Decode(624674848) && rejected)
            {
                var finestra = new ForeignCorrectionForm(archive, correction.Original.TargetPath,
                    outputDirectory, EnsureLicensed, editable);
                try
                {
                    finestra.ShowDialog(this);
                    // GeneratedPath stays null when nothing was produced, so the archive is
                    // reloaded only when the dialog actually wrote a file.
                    if (finestra.GeneratedPath != null)
                    {
                        LoadArchiveAsync(false, null);
                    }
                }
                finally { finestra.Dispose(); }
            }
            else
            {
                // data and editable may both be null here, on the purchase path after No or with
                // no purchase row; the form then receives no prefilled invoice.
                var finestra = new ForeignIntegrationForm(company, archive, outputDirectory,
                    EnsureLicensed, data, editable, rejected, null, null, null);
                try
                {
                    finestra.ShowDialog(this);
                    if (finestra.GeneratedPath != null)
                    {
                        LoadArchiveAsync(false, null);
                    }
                }
                finally { finestra.Dispose(); }
            }
        }

        private void OpenForeignPdfBatch()
        {
            // Same busy guard as the other integration entry points, with its own message.
            if (isPurchaseJobRunning || isSavingOrSending || isArchiveLoading)
            {
                throw new UserActionException(StringDecoder.Decode(624466764));
            }
            // The batch form gets a working folder under StateDir and the shared output subfolder
            // under BaseDir, plus EnsureLicensed as a callback that it calls itself.
            var finestra = new ForeignPdfBatchForm(appStorage.LoadCompany(), archive,
                Path.Combine(FatturaPA.Storage.Paths.StateDir, StringDecoder.Decode(624466693)),
                Path.Combine(FatturaPA.Storage.Paths.BaseDir, StringDecoder.Decode(624487352)),
                EnsureLicensed);
            try
            {
                finestra.ShowDialog(this);
                // The archive is reloaded only when the batch reports that it generated something,
                // so a cancelled batch leaves the archive list as it was.
                if (finestra.Generated)
                {
                    LoadArchiveAsync(false, null);
                }
            }
            finally { finestra.Dispose(); }
        }
    }
}
