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

    private async Task RefreshAsync()
    {
        RefreshCompanyLabel();
        if (license != null) await license.RefreshAsync();
        RefreshLicenseStatus();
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
