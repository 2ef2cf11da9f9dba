using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    // Legacy field names used by FillClientFields and SaveClient, mapped to the names of the client
    // page controls.
    private static readonly Dictionary<string, int> ClientFieldNames = new()
    {
        ["txtDenominazioneCessionario"] = 624464417,
        ["txtNome"] = 624464508,
        ["txtCognome"] = 624464461,
        ["txtCFCessionario"] = 624464443,
        ["txtPIVACessionario"] = 624464485,
        ["txtIndirizzoCessionario"] = 624464401,
        ["txtCAPCessionario"] = 624464871,
        ["txtComuneCessionario"] = 624464887,
        ["txtProvinciaCessionario"] = 624464842,
        ["txtNazioneCessionario"] = 624464800,
        ["txtTelefono"] = 624464772,
        ["txtPECCessionario"] = 624464820,
        ["txtIBANCessionario"] = 624464793,
        ["txtCodiceDestinatario"] = 624464746,
    };

    private void BootstrapOnLoad(object? sender, EventArgs e)
    {
        CompleteCompanySetup();
        _ = RunPecStartupAsync();
    }

    private void OnAsyncExportClick(object? sender, EventArgs e) => CheckPendingPurchase();

    private void CreateUi()
    {
        currencyPicker.Items.AddRange(new object[]
        {
            new DocType("TD01", "Fattura"), new DocType("TD02", "Acconto/anticipo su fattura"),
            new DocType("TD03", "Acconto/anticipo su parcella"), new DocType("TD04", "Nota di credito"),
            new DocType("TD05", "Nota di debito"), new DocType("TD06", "Parcella"),
            new DocType("TD16", "Integrazione fattura reverse charge interno"), new DocType("TD17", "Integrazione/autofattura per acquisto servizi dall'estero"),
            new DocType("TD20", "Autofattura per regolarizzazione"), new DocType("TD24", "Fattura differita di cui all'art. 21, comma 4, lett. a"),
            new DocType("TD25", "Fattura differita di cui all'art. 21, comma 4, terzo periodo lett. b"), new DocType("TD26", "Cessione di beni ammortizzabili e passaggi interni"),
            new DocType("TD27", "Fattura per autoconsumo o cessioni gratuite senza rivalsa")
        });
        currencyPicker.SelectedIndex = 0;
        issueDatePicker.Value = DateTime.Today;
        LoadPaymentOptions();
        clientPicker.SelectedIndexChanged += (_, _) => { if (clientPicker.SelectedItem is ClientComboItem item) FillClientFields(item.Client); };
        SafeRefreshState();
    }

    private void CreateAllocationUi()
    {
        linesGrid.AllowUserToAddRows = true;
        linesGrid.CellValueChanged += OnSummaryRefresh;
    }

    private void PopulateRegimes()
    {
        modeCombo.Items.AddRange(FiscalRegimes.Labels.Keys.OrderBy(code => code, StringComparer.Ordinal).ToArray<object>());
        var regime = appStorage.LoadCompany().RegimeFiscale;
        modeCombo.SelectedItem = modeCombo.Items.Contains(regime) ? regime : modeCombo.Items[0];
    }

    private void WireEventHandlers()
    {
        WireClickHandler(actionButton, OnSaveCommand);
        WireClickHandler(DeleteButton, OnReviewRequested);
        WireClickHandler(FirstButton, OnSubmitClick);
        WireClickHandler(LastButton, OnSaveDraftClick);
        WireClickHandler(clearButton, OnTertiaryActionClick);
        WireClickHandler(exportButton, OnArchiveClick);
    }

    private void RepairAutomaticMarketTax() => throw new NotImplementedException();

    private void UpdateStampDutyState()
    {
        stampDuty.ChargeCustomer = appStorage.LoadCompany().ChargeStampToCustomer;
        UpdateTotals();
    }

    private void SetDraftState(bool locked)
    {
        isDraftLocked = locked;
        UpdateStatusText();
    }

    private void UpdateStatusText() => errorLabel.Text = SelectedFileName == null ? string.Empty : Path.GetFileName(SelectedFileName);

    private void RefreshInvoiceNumberPreview(DateTime date)
    {
        // An invoice being edited keeps its number.
        if (editableInvoice != null) return;
        var prefix = InvoiceNumberManager.SelectedPrefix;
        invoiceNumberBox.Text = (prefix.Length > 0 ? prefix + "-" : string.Empty) + InvoiceNumberManager.PeekNext(date.Year, prefix) + "/" + date.Year;
    }

    private Task RefreshAsync()
    {
        RefreshCompanyLabel();
        RefreshLicenseStatus();
        return Task.CompletedTask;
    }

    private static Control? FindControl(Control root, string name) => root.Controls.Find(name, true).FirstOrDefault();

    private string GetFieldText(string name) => FindControl(this, name)?.Text ?? string.Empty;

    private string GetTextValue(string name) => GetFieldText(StringDecoder.Get(ClientFieldNames[name]));

    private void SetTextValue(string name, string? value)
    {
        var control = FindControl(this, StringDecoder.Get(ClientFieldNames[name]));
        if (control != null) control.Text = value ?? string.Empty;
    }

    private static int MeasureTextWidth(string text, Font font) => TextRenderer.MeasureText(text, font).Width;

    private void SaveClientFromForm()
    {
        editState = new ClientComboItem(new Client
        {
            Denominazione = GetTextValue("txtDenominazioneCessionario"),
            IsPublicAdministration = publicAdministrationCheck.Checked,
            Nome = GetTextValue("txtNome"),
            Cognome = GetTextValue("txtCognome"),
            CodiceFiscale = GetTextValue("txtCFCessionario").ToUpperInvariant(),
            PartitaIva = GetTextValue("txtPIVACessionario").ToUpperInvariant(),
            Indirizzo = GetTextValue("txtIndirizzoCessionario"),
            CAP = GetTextValue("txtCAPCessionario"),
            Comune = GetTextValue("txtComuneCessionario"),
            Provincia = GetTextValue("txtProvinciaCessionario"),
            Nazione = string.IsNullOrWhiteSpace(GetTextValue("txtNazioneCessionario")) ? "IT" : GetTextValue("txtNazioneCessionario"),
            Telefono = string.IsNullOrWhiteSpace(GetTextValue("txtTelefono")) ? null : GetTextValue("txtTelefono"),
            Pec = string.IsNullOrWhiteSpace(GetTextValue("txtPECCessionario")) ? null : GetTextValue("txtPECCessionario"),
            Iban = string.IsNullOrWhiteSpace(GetTextValue("txtIBANCessionario")) ? null : GetTextValue("txtIBANCessionario"),
            CodiceDestinatario = string.IsNullOrWhiteSpace(GetTextValue("txtCodiceDestinatario")) ? "0000000" : GetTextValue("txtCodiceDestinatario")
        });
    }

    private void SafeRefreshState()
    {
        try
        {
            clients = appStorage.LoadClients();
            clientPicker.Items.Clear();
            clientPicker.Items.AddRange(clients.Select(client => new ClientComboItem(client)).ToArray<object>());
        }
        catch (Exception error)
        {
            SupportReport.Default.Record(error, ErrorArea.Interface);
        }
    }

    private void MarkInvoiceModified(bool updateInternalHash) => ClearSelection();

    private void OnFlagChanged(object? sender, EventArgs e)
    {
        isCellEditPending = true;
        UpdateStatusText();
    }

    private bool IsReadyToSave() => SelectedFileName == null && linesGrid.Rows.Cast<DataGridViewRow>().Any(row => !row.IsNewRow);

    private FatturaData RegimeData() => new()
    {
        Cedente = new Company { RegimeFiscale = Convert.ToString(modeCombo.SelectedItem) ?? "RF01" },
        Documento = new DatiDocumento { Data = issueDatePicker.Value.Date }
    };

    private bool IsDateAllowed() => RegimeData().IsSmallBusinessExempt;

    private string GetDefaultNature() => RegimeData().SmallBusinessReference;

    private void ApplyModeState()
    {
        for (var i = 0; i < linesGrid.Rows.Count; i++) UpdateRowState(i);
    }

    /// <summary>
    /// Rows still priced as the catalogue product (net, rate and nature unchanged) keep its gross
    /// price: the difference between the gross amount and net plus VAT goes into the rounding.
    /// </summary>
    private decimal ComputeRoundingDifference(FatturaData data)
    {
        var difference = 0m;
        foreach (DataGridViewRow row in linesGrid.Rows)
        {
            if (row.IsNewRow || row.Cells[StringDecoder.Get(624474632)].Tag is not RowPricingTag pricing) continue;
            if (ParseCellDecimal(row, StringDecoder.Get(624467045)) != pricing.Net || ParseCellDecimal(row, StringDecoder.Get(624467061)) != pricing.Vat
                || (Convert.ToString(row.Cells[StringDecoder.Get(624467010)].Value) ?? string.Empty) != (pricing.Nature ?? string.Empty)) continue;
            var quantity = ParseCellDecimal(row, StringDecoder.Get(624467084));
            var net = FatturaData.RoundAmount(quantity * pricing.Net);
            difference += FatturaData.RoundAmount(quantity * pricing.Gross) - net - FatturaData.RoundAmount(net * pricing.Vat / 100m);
        }
        return difference;
    }

    private void SelectGridRow(int index)
    {
        archiveGrid.ClearSelection();
        archiveGrid.CurrentCell = archiveGrid.Rows[index].Cells[0];
        archiveGrid.Rows[index].Selected = true;
    }

    private FatturaData BuildFatturaData()
    {
        linesGrid.EndEdit();
        SaveClientFromForm();
        var data = new FatturaData
        {
            Cedente = editableInvoice?.Data.Cedente ?? appStorage.LoadCompany(),
            Cessionario = editState.Client,
            Documento = new DatiDocumento
            {
                Numero = invoiceNumberBox.Text.Trim(),
                Data = issueDatePicker.Value.Date,
                TipoDocumento = (currencyPicker.SelectedItem as DocType)?.Code ?? "TD01",
                Divisa = "EUR"
            },
            ModalitaPagamento = paymentComboBox.SelectedValue as string,
            CondizioniPagamento = installmentComboBox.SelectedValue as string,
            RelatedInvoice = invoiceReference,
            AdvanceAmount = discountOverride,
            Installments = paymentInstallments,
            InvoicedAdvances = invoicedAdvances,
            DocumentAdjustments = documentAdjustments,
            DocumentRounding = documentRounding,
            DocumentReferences = documentReferences,
            DeliveryNotes = deliveryNoteReferences,
            ServiceEvidence = serviceEvidenceReferences,
            WorkProgressPhases = phases,
            AllocationNote = allocationNote,
            Stamp = stampDuty,
            VatPayment = vatPayment,
            Withholdings = withholdings,
            Contributions = pensionContributions
        };
        foreach (DataGridViewRow row in linesGrid.Rows)
        {
            if (row.IsNewRow || string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[0].Value))) continue;
            data.Linee.Add(new Linea
            {
                Numero = data.Linee.Count + 1,
                Descrizione = Convert.ToString(row.Cells[0].Value)!.Trim(),
                Quantita = ParseLineAmount(row, StringDecoder.Get(624467084)),
                UnitaMisura = Convert.ToString(row.Cells[2].Value),
                PrezzoUnitario = ParseLineAmount(row, StringDecoder.Get(624467045)),
                AliquotaIva = ParseLineAmount(row, StringDecoder.Get(624467061)),
                Natura = string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[5].Value)) ? null : Convert.ToString(row.Cells[5].Value),
                Riferimento = string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[6].Value)) ? null : Convert.ToString(row.Cells[6].Value),
                Withholding = row.Tag is true,
                Adjustments = GetRowAdjustments(row)
            });
        }
        CollectDeliveryAllocations(data, linesGrid);
        CollectWorkAllocations(data, linesGrid);
        return data;
    }

    private FatturaData BuildDraft() => BuildFatturaData();

    private FatturaData CollectInvoiceData() => BuildFatturaData();

    private FatturaData EffectiveInvoiceData() => BuildFatturaData();

    private void ClearInvoiceFields()
    {
        linesGrid.Rows.Clear();
        editableInvoice = null;
        editingInvoice = false;
        issueDatePicker.Enabled = true;
        actionButton.Text = StringDecoder.Get(624464571);
        allocationNote = null;
        invoiceReference = null;
        discountOverride = null;
        hasDeliveryAllocations = false;
        hasWorkAllocations = false;
        documentReferences = new List<InvoiceDocumentReference>();
        documentAdjustments = new List<PriceAdjustment>();
        documentRounding = 0m;
        invoicedAdvances = new List<InvoicedAdvance>();
        withholdings = new List<Withholding>();
        pensionContributions = new List<PensionContribution>();
        deliveryNoteReferences = new List<DeliveryNoteReference>();
        serviceEvidenceReferences = new List<ServiceEvidenceReference>();
        phases = new List<int>();
        paymentInstallments = new List<PaymentInstallment>();
        vatPayment = new VatPayment();
        stampDuty = new StampDuty { Mode = StampMode.Automatic };
        UpdateStampDutyState();
    }

    private void BeginNewInvoice(Client client)
    {
        ClearInvoiceFields();
        FillClientFields(client);
        RefreshInvoiceNumberPreview(issueDatePicker.Value.Date);
        ShowPage(StringDecoder.Get(624474070));
    }

    private void LoadWorkDraft(FatturaData data)
    {
        ClearInvoiceFields();
        FillClientFields(data.Cessionario);
        currencyPicker.SelectedItem = currencyPicker.Items.Cast<object>().FirstOrDefault(item => item is DocType kind && kind.Code == data.Documento.TipoDocumento) ?? currencyPicker.SelectedItem;
        if (data.Documento.Data != default) issueDatePicker.Value = data.Documento.Data;
        if (!string.IsNullOrWhiteSpace(data.ModalitaPagamento)) paymentComboBox.SelectedValue = data.ModalitaPagamento;
        if (!string.IsNullOrWhiteSpace(data.CondizioniPagamento)) installmentComboBox.SelectedValue = data.CondizioniPagamento;
        invoiceReference = data.RelatedInvoice;
        discountOverride = data.AdvanceAmount;
        paymentInstallments = data.Installments.ToList();
        invoicedAdvances = data.InvoicedAdvances.ToList();
        documentAdjustments = data.DocumentAdjustments.ToList();
        documentRounding = data.DocumentRounding;
        documentReferences = data.DocumentReferences.ToList();
        deliveryNoteReferences = data.DeliveryNotes.ToList();
        serviceEvidenceReferences = data.ServiceEvidence.ToList();
        phases = data.WorkProgressPhases.ToList();
        stampDuty = data.Stamp.Copy();
        vatPayment = data.VatPayment.Copy();
        withholdings = data.Withholdings.ToList();
        pensionContributions = data.Contributions.ToList();
        foreach (var line in data.Linee) AddInvoiceLine(line);
        ApplyAllocationNote(data);
        MarkWorkAllocationRows(data);
        ApplyDeliveryAllocations(data);
        RefreshInvoiceNumberPreview(issueDatePicker.Value.Date);
        if (!string.IsNullOrWhiteSpace(data.Documento.Numero)) invoiceNumberBox.Text = data.Documento.Numero;
        UpdateTotals();
        ClearSelection();
        ShowPage(StringDecoder.Get(624474070));
    }

    private void LoadDeliveryDraft(FatturaData data) => LoadWorkDraft(data);

    private void LoadEditableInvoice(EditableInvoice invoice)
    {
        LoadWorkDraft(invoice.Data);
        editableInvoice = invoice;
        invoiceNumberBox.Text = invoice.Data.Documento.Numero;
        actionButton.Text = StringDecoder.Get(624670913);
    }

    private void CommitAndReload()
    {
        ClearInvoiceFields();
        ClearSelection();
        RefreshInvoiceNumberPreview(issueDatePicker.Value.Date);
    }

    private async Task SaveAsync()
    {
        if (IsReadOnly || !EnsureLicensed()) return;
        try
        {
            var data = BuildFatturaData();
            var errors = new FatturaValidator().Validate(data);
            if (errors.Count > 0)
            {
                MessageBox.Show(this, "Dati fattura non ancora corretti:\n\n" + string.Join("\n", errors), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!ConfirmProfessionalWork(data)) return;
            var editing = editableInvoice;
            var xmlPath = editing?.Path ?? appStorage.GetXmlOutputPath(data.Documento.Numero, data.Documento.Data);
            IsReadOnly = true;
            try
            {
                if (editing != null) await Task.Run(() => editing.Save(archive, data));
                else await Task.Run(() => DeliveryInvoiceWriter.Save(archive, data, xmlPath));
            }
            finally { IsReadOnly = false; }
            if (editing == null) CommitInvoiceNumber2();
            else editableInvoice = EditableInvoice.Load(archive, xmlPath);
            archivedInvoices = archive.Load(false);
            ReloadInvoices();
            SelectedFileName = xmlPath;
            SelectedFileKey = Path.ChangeExtension(xmlPath, ".pdf");
            EnableSelectionActions();
        }
        catch (Exception error)
        {
            if (error is not UserActionException) SupportReport.Default.Record(error, ErrorArea.Interface);
            MessageBox.Show(this, error.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BuildGridContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(StringDecoder.Get(624452462), null, (_, _) => RunSafely(() => OpenInvoiceFile(false)));
        menu.Items.Add(StringDecoder.Get(624560255), null, (_, _) => RunSafely(() => OpenInvoiceFile(true)));
        menu.Items.Add(StringDecoder.Get(624463170), null, (_, _) => RunSafely(ShowPecEvents));
        archiveGrid.ContextMenuStrip = menu;
    }

    private async void StartSyncAsync() => await SendToSdiAsync(null, null, (box, cfg, token) => new PecReceiptReader(archive).ReadMailboxAsync(box, cfg, DateTime.Today.AddDays(-30), token));

    private void StartFetchAsync() => ImportReceiptFiles();

    private void ScanDueInvoices() => throw new NotImplementedException();
    private void ShowStampDutyDialog() => throw new NotImplementedException();
    private void ShowPercentageAdjustment() => throw new NotImplementedException();
    private void ShowGrossTotalDialog() => throw new NotImplementedException();
    private void EditInvoiceCharges() => throw new NotImplementedException();
    private void ResetTaxDefaults() => throw new NotImplementedException();
    private void ShowClientOptions() => throw new NotImplementedException();
    private void RunSecondaryAction() => throw new NotImplementedException();
    private void RunBackgroundTasks() => throw new NotImplementedException();
    private void ExportInvoices() => throw new NotImplementedException();
    private void PreviewInvoice() => throw new NotImplementedException();
    private void OverwriteDuplicate(ArchivedInvoice invoice) => throw new NotImplementedException();
    private void OpenInternalReverseCharge(bool fromArchive, bool rejected) => throw new NotImplementedException();
    private void OpenInternalReverseFromArchive() => throw new NotImplementedException();
    private Task OpenPecMessageForSelectedInvoiceAsync(string reference) => throw new NotImplementedException();
    private string GetLatestMessageReferenceForSelectedInvoice() => throw new NotImplementedException();
    private void OnAsyncCommandClick(object? sender, EventArgs e) => throw new NotImplementedException();
    private Task RunActionWithArgsAsync(Button button, string[] paths) => throw new NotImplementedException();
    private string previousLicenseEmail(string name) => throw new NotImplementedException();
}

public partial class MainForm
{
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();
        public readonly Action InvokeActionE = () => { };
        public readonly Action InvokeActionF = () => { };
        public readonly Action InvokeActionG = () => { };
        public readonly Func<PurchaseInvoice, string> SelectTextA = invoice => invoice.Supplier;
        public readonly Func<PurchaseInvoice, string> SelectTextB = invoice => invoice.Number;
        public readonly Func<PurchaseInvoice, string> SelectTextC = invoice => invoice.Type;
        public readonly Func<PurchaseInvoice, string> SelectTextD = invoice => invoice.SignatureSummary;
        public readonly Func<PurchaseInvoice, string> SelectTextE = invoice => invoice.Number;
        public readonly Func<PurchaseInvoice, string> SelectTextF = invoice => invoice.Key;
        public readonly Func<PurchaseInvoice, decimal?> SelectAmount = invoice => invoice.Total;
        public readonly Func<PurchaseInvoice, DateTime> SelectDateA = invoice => invoice.Date;
        public readonly Func<PurchaseInvoice, DateTime> SelectDateB = invoice => invoice.Date;
        // A send that went out (or was confirmed) blocks a second one; an unconfirmed attempt only
        // adds a notice to the confirmation.
        public readonly Func<PecEvent, bool> IsBlockingEvent = e => e.Kind is "Inviata" or "Accettata" or "Consegnata";
        public readonly Func<PecEvent, bool> RequiresNotice = e => e.Kind is "DestinatoAccettato" or "NonCertificata";
        public readonly Action OpenSupportMail = () => OpenFile(SupportReport.Default.CreateDraft(SupportReport.Default.BuildText()));
    }

    private sealed class ExportContext
    {
        public MainForm owner = null!;
        public string? message;
        public string fileName = string.Empty;
        public string? filePath;
        public List<ArchivedInvoice> invoices = new();

        internal bool Matches(ArchivedInvoice invoice) =>
            (filePath == null || filePath == StringDecoder.Decode(624469530) || invoice.Date.Year.ToString() == filePath)
            && (fileName.Length == 0 || new[] { invoice.Number, invoice.Customer, invoice.DocumentType, invoice.Status }
                .Any(text => text?.IndexOf(fileName, StringComparison.CurrentCultureIgnoreCase) >= 0));

        internal IOrderedEnumerable<ArchivedInvoice> OrderInvoices<T>(Func<ArchivedInvoice, T> key, IComparer<T>? comparer) =>
            owner.SortDescending ? invoices.OrderByDescending(key, comparer) : invoices.OrderBy(key, comparer);

        internal bool IsSelected(ArchivedInvoice invoice) => invoice.Id == message;
    }

    private sealed class InvoiceListCapture
    {
        public MainForm Owner = null!;
        public string Path = string.Empty;
        public string? Label;
        public List<PurchaseInvoice> Invoices = new();

        internal bool MatchesSearch(PurchaseInvoice invoice) =>
            Path.Length == 0 || new[] { invoice.Supplier, invoice.SupplierId, invoice.Number, invoice.Type, invoice.Details }
                .Any(text => text?.IndexOf(Path, StringComparison.CurrentCultureIgnoreCase) >= 0);

        internal IOrderedEnumerable<PurchaseInvoice> Order<T>(Func<PurchaseInvoice, T> key, IComparer<T>? comparer) =>
            Owner.isPurchaseEnabled ? Invoices.OrderByDescending(key, comparer) : Invoices.OrderBy(key, comparer);

        internal bool IsSelected(PurchaseInvoice invoice) => invoice.Key == Label;
    }

    private sealed class ArchivedInvoiceCapture
    {
        public ArchivedInvoice Invoice = null!;

        internal bool MatchesInvoice(PecEvent e) => e.InvoiceId == Invoice.Id;
    }

    private sealed class ClientLookupState
    {
        public MainForm Owner = null!;
        public Dictionary<string, string> Values = new();

        internal string GetValue(string key) => Values.TryGetValue(key, out var name) ? Owner.GetFieldText(name) : string.Empty;

        internal void SetValue(string key, string value)
        {
            if (Values.TryGetValue(key, out var name) && FindControl(Owner, name) is { } control) control.Text = value;
        }
    }

    private sealed class BusyIndicatorContext
    {
        public bool isBusy;
        public MainForm owner = null!;
        public Button button = null!;
        public System.Windows.Forms.Timer timer = null!;

        // Keeps the button last in its panel, below anything added after it.
        internal void Place() => button.Parent?.Controls.SetChildIndex(button, button.Parent.Controls.Count - 1);
        internal void Place(object? sender, EventArgs e) => Place();
        internal void OnOwnerDisposed(object? sender, EventArgs e)
        {
            timer.Tick -= Place;
            timer.Dispose();
        }
        internal void OnButtonClick(object? sender, EventArgs e) => owner.RunSafely(owner.ShowSupportReport);
    }

    private sealed class PecTestDialogContext
    {
        public Form dialog = null!;
        public TextBox addressBox = null!;
        public Label statusLabel = null!;
        public FlowLayoutPanel buttonPanel = null!;
        public Button closeButton = null!;
        public bool isSending;
        public bool isBusy;

        internal void OnDialogClosing(object? sender, FormClosingEventArgs e) => e.Cancel = isSending || isBusy;
        internal void OnOpenReportClick(object? sender, EventArgs e) => OpenFile(SupportReport.Default.CreateDraft(addressBox.Text));
        internal void CopyReport() => Clipboard.SetText(addressBox.Text);
    }

    private sealed class DocumentTypeContext
    {
        public string Text = string.Empty;

        internal bool MatchesType(object item) => item is DocType kind && kind.Code == Text;
    }

    private sealed class PecSendContext
    {
        public MainForm owner = null!;
        public PreparedInvoiceAttachment attachment = null!;
        public SdiConfig config = null!;
        public string subject = string.Empty;
        public string body = string.Empty;
        public ArchivedInvoice invoice = null!;
        public string recipient = string.Empty;
        public string fileName = string.Empty;

        internal bool IsForInvoice(PecEvent e) => e.InvoiceId == invoice.Id;
        internal void OnDeadlineAction() => owner.OpenInvoiceFile(true);
        internal Task ReportProgressAsync(string messageId) =>
            MailSender.SendAsync(config, attachment.Bytes, null, subject, body, fileName, messageId, null, attachment.FileName);
    }

    private sealed partial class AsyncWorkflows
    {
        public MainForm owner = null!;
        public TableLayoutPanel tablePanel = null!;
        public FlowLayoutPanel flowPanel = null!;
        public TableLayoutPanel innerTablePanel = null!;
        public Label infoLabel = null!;
        public Button buttonA = null!, buttonB = null!, buttonC = null!, buttonD = null!, buttonE = null!, buttonF = null!;

        private PurchaseInvoice? Current => owner.purchasesGrid.CurrentRow?.DataBoundItem as PurchaseInvoice;

        internal void OnTableSizeChanged(object? sender, EventArgs e) => flowPanel.MaximumSize = new Size(tablePanel.ClientSize.Width, 0);
        internal void OnBannerSizeChanged(object? sender, EventArgs e) => UpdateBanner();
        internal void UpdateBanner() => infoLabel.MaximumSize = new Size(Math.Max(250, tablePanel.ClientSize.Width - buttonC.Width - 40), 0);
        internal void OnSearchTextChanged(object? sender, EventArgs e) => owner.RefreshPurchaseGrid();
        internal void OnColumnHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            var property = owner.purchasesGrid.Columns[e.ColumnIndex].DataPropertyName;
            // A second click on the sorted column flips the direction; a new column starts descending.
            owner.isPurchaseEnabled = property != owner.purchaseSearchText || !owner.isPurchaseEnabled;
            owner.purchaseSearchText = property;
            owner.RefreshPurchaseGrid();
        }
        internal void OnCurrentCellChanged(object? sender, EventArgs e) => owner.notesBox.Text = Current?.Details ?? string.Empty;
        internal void OnOpenSelectionChanged(object? sender, EventArgs e) => buttonD.Enabled = Current != null;
        internal void OnDetailSelectionChanged(object? sender, EventArgs e) => buttonE.Enabled = Current != null;
        internal void RunOpenAction() => OpenFile(Current?.XmlPath ?? string.Empty);
        internal void RunDetailAction() => MessageBox.Show(owner, Current?.Details ?? string.Empty, Current?.Supplier);
        internal void OnFormClosing(object? sender, FormClosingEventArgs e) => owner.cancellationSource?.Cancel();
        internal void OnSecondButtonClick(object? sender, EventArgs e) => throw new NotImplementedException();
        internal void RunRefresh() => throw new NotImplementedException();
        internal void RunFirstAction() => throw new NotImplementedException();
        internal void RunSecondAction() => throw new NotImplementedException();
        internal void RunSearchAction() => throw new NotImplementedException();
        internal void RunBannerAction() => throw new NotImplementedException();
    }

    private sealed partial class TimeoutClosure
    {
        internal string Run() => throw new NotImplementedException();
    }

    private sealed partial class ValidationDialogState
    {
        internal void OnReportShown(object? sender, EventArgs e) => ReportTextBox.Select(0, 0);
        internal void OnPrimaryClick(object? sender, EventArgs e) => Clipboard.SetText(ReportTextBox.Text);
        internal void OnDialogShownFocus(object? sender, EventArgs e) => CloseButton.Focus();
    }
}

public partial class MainForm
{
    private sealed partial class FolderActions
    {
        internal void OnSearchTextChanged(object? sender, EventArgs e) => Owner.ReloadInvoices();
        internal void OnSearchFieldChanged(object? sender, EventArgs e) => Owner.ReloadInvoices();
        internal void ApplySearch() => Owner.ReloadInvoices();
        internal void OnArchiveCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Simulations are greyed out so they are not mistaken for real invoices.
            if (e.RowIndex >= 0 && Owner.archiveGrid.Rows[e.RowIndex].DataBoundItem is ArchivedInvoice { IsSimulation: true })
                e.CellStyle.ForeColor = Color.Gray;
        }
        internal void OnArchiveHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            var property = Owner.archiveGrid.Columns[e.ColumnIndex].DataPropertyName;
            Owner.SortDescending = property != Owner.SortColumn || !Owner.SortDescending;
            Owner.SortColumn = property;
            Owner.ReloadInvoices();
        }
        internal void OnArchiveCurrentCellChanged(object? sender, EventArgs e)
        {
            if (!Owner.IsRefreshing) Owner.RefreshSummary();
        }
        internal void OnRootLayoutSizeChanged(object? sender, EventArgs e) => ButtonLayout.MaximumSize = new Size(RootLayout.ClientSize.Width, 0);
        internal void OpenSelected() => Owner.OpenInvoiceFile(false);
        internal void RunPrimaryAction() => Owner.OpenInvoiceFile(false);
        internal void RunLayoutAction() => Owner.OpenInvoiceFile(true);
        internal void RunFirstFilterAction() => Owner.StartVariation("TD16");
        internal void RunSecondFilterAction() => Owner.StartVariation("TD17");
        internal void RunSelectionAction() => Owner.ShowRavvedimentoDialog(null!);
        internal void RunExtraAction() => Owner.SignInvoice(true);
    }

    private sealed partial class DateCorrectionDialog
    {
        internal void OnCreateClick(object? sender, EventArgs e)
        {
            Owner.invoiceReference = new InvoiceReference(InputBox.Text.Trim(), DatePicker.Value.Date);
            Owner.UpdateTotals();
            Owner.ClearSelection();
            Dialog.DialogResult = DialogResult.OK;
        }
    }

    private sealed partial class CellClickClosure
    {
        internal void OpenDescriptionEditor()
        {
            var cell = Owner.linesGrid.Rows[CellArgs.RowIndex].Cells[CellArgs.ColumnIndex];
            if (cell.ReadOnly) return;
            using var dialog = new DescriptionEditorDialog(Convert.ToString(cell.Value) ?? string.Empty);
            if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
            cell.Value = dialog.Description;
        }
    }
}
