/*
 * Holds the invoice editor of the main window. BuildFatturaData turns the lines grid, the client
 * page and the draft fields (stamp, withholdings, contributions, instalments, references and the
 * rest) into one FatturaData. LoadWorkDraft puts such data back after ClearInvoiceFields has reset
 * every field. The dialogs for stamp duty, charges, gross total and percentage credit each
 * validate a test copy before changing the draft fields, and SaveAsync validates, writes and
 * archives the document. The file also loads and saves the company data, imports purchase files,
 * and declares the small state classes shared by the main form's event handlers.
 */
using System.Globalization;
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

    /// <summary>
    /// The PEC startup task is not awaited, so loading continues while it runs.
    /// </summary>
    private void BootstrapOnLoad(object? sender, EventArgs e)
    {
        CompleteCompanySetup();
        _ = RunPecStartupAsync();
    }

    private void OnAsyncExportClick(object? sender, EventArgs e) => CheckPendingPurchase();

    /// <summary>
    /// The first document type, TD01, is selected by default. SafeRefreshState then fills the
    /// client picker, whose selection handler copies the chosen client into the client fields.
    /// </summary>
    private void CreateUi()
    {
        documentTypePicker.Items.AddRange(new object[]
        {
            new DocType("TD01", "Fattura"), new DocType("TD02", "Acconto/anticipo su fattura"),
            new DocType("TD03", "Acconto/anticipo su parcella"), new DocType("TD04", "Nota di credito"),
            new DocType("TD05", "Nota di debito"), new DocType("TD06", "Parcella"),
            new DocType("TD16", "Integrazione fattura reverse charge interno"), new DocType("TD17", "Integrazione/autofattura per acquisto servizi dall'estero"),
            new DocType("TD20", "Autofattura per regolarizzazione"), new DocType("TD24", "Fattura differita di cui all'art. 21, comma 4, lett. a"),
            new DocType("TD25", "Fattura differita di cui all'art. 21, comma 4, terzo periodo lett. b"), new DocType("TD26", "Cessione di beni ammortizzabili e passaggi interni"),
            new DocType("TD27", "Fattura per autoconsumo o cessioni gratuite senza rivalsa")
        });
        documentTypePicker.SelectedIndex = 0;
        issueDatePicker.Value = DateTime.Today;
        LoadPaymentOptions();
        clientPicker.SelectedIndexChanged += (_, _) => { if (clientPicker.SelectedItem is ClientComboItem item) FillClientFields(item.Client); };
        SafeRefreshState();
    }

    /// <summary>
    /// The user can add lines directly in the grid, and any cell change recalculates the summary.
    /// </summary>
    private void CreateAllocationUi()
    {
        linesGrid.AllowUserToAddRows = true;
        linesGrid.CellValueChanged += OnSummaryRefresh;
    }

    /// <summary>
    /// Regime codes are listed in ordinal order. The stored regime is selected when it is one of
    /// them, otherwise the first code; this needs at least one label in FiscalRegimes.Labels.
    /// </summary>
    private void PopulateRegimes()
    {
        regimeCombo.Items.AddRange(FiscalRegimes.Labels.Keys.OrderBy(code => code, StringComparer.Ordinal).ToArray<object>());
        var regime = appStorage.LoadCompany().RegimeFiscale;
        regimeCombo.SelectedItem = regimeCombo.Items.Contains(regime) ? regime : regimeCombo.Items[0];
    }

    private void WireEventHandlers()
    {
        WireClickHandler(actionButton, OnSaveCommand);
        WireClickHandler(sendButton, OnSendClick);
        WireClickHandler(openPdfButton, OnOpenPdfClick);
        WireClickHandler(openXmlButton, OnOpenXmlClick);
        WireClickHandler(saveClientButton, OnSaveClientClick);
        WireClickHandler(clientSearchButton, OnClientSearchClick);
        WireClickHandler(saveCompanyButton, (_, _) => RunSafely(SaveCompanyFields));
    }

    /// <summary>
    /// The boxes and values arrays are index-aligned, and missing values show as empty. The
    /// controls for Pec and CodiceDestinatario are found by name each time, and a missing control
    /// throws.
    /// </summary>
    private void LoadCompanyFields()
    {
        var company = appStorage.LoadCompany();
        var boxes = new[] { companyNameBox, companyVatBox, companyTaxCodeBox, companyAddressBox, companyPostalCodeBox, companyCityBox, companyProvinceBox, companyCountryBox, companyEmailBox, companyIbanBox };
        var values = new[] { company.Denominazione, company.PartitaIva, company.CodiceFiscale, company.Indirizzo, company.CAP, company.Comune, company.Provincia, company.Nazione, company.Email, company.Iban };
        for (var i = 0; i < boxes.Length; i++) boxes[i].Text = values[i] ?? string.Empty;
        FindControl(this, StringDecoder.Get(624460220))!.Text = company.Pec ?? string.Empty;
        FindControl(this, StringDecoder.Get(624460172))!.Text = company.CodiceDestinatario ?? string.Empty;
        chargeStampCheckBox.Checked = company.ChargeStampToCustomer;
    }

    /// <summary>
    /// Starts from the stored company, so fields without a box on this page keep their stored
    /// values. A blank tax code, email or IBAN is stored as null; the other fields are stored as
    /// trimmed, possibly empty, text. If validation finds anything, all errors are shown together
    /// and nothing is saved.
    /// </summary>
    private void SaveCompanyFields()
    {
        var company = appStorage.LoadCompany();
        company.Denominazione = companyNameBox.Text.Trim();
        company.PartitaIva = companyVatBox.Text.Trim().ToUpperInvariant();
        company.CodiceFiscale = string.IsNullOrWhiteSpace(companyTaxCodeBox.Text) ? null! : companyTaxCodeBox.Text.Trim().ToUpperInvariant();
        company.Indirizzo = companyAddressBox.Text.Trim();
        company.CAP = companyPostalCodeBox.Text.Trim();
        company.Comune = companyCityBox.Text.Trim();
        company.Provincia = companyProvinceBox.Text.Trim();
        company.Nazione = companyCountryBox.Text.Trim();
        company.Email = string.IsNullOrWhiteSpace(companyEmailBox.Text) ? null! : companyEmailBox.Text.Trim();
        company.Iban = string.IsNullOrWhiteSpace(companyIbanBox.Text) ? null! : companyIbanBox.Text.Trim();
        company.Pec = GetFieldText(StringDecoder.Get(624460220)).Trim();
        company.CodiceDestinatario = GetFieldText(StringDecoder.Get(624460172)).Trim();
        company.RegimeFiscale = Convert.ToString(regimeCombo.SelectedItem) ?? company.RegimeFiscale;
        company.ChargeStampToCustomer = chargeStampCheckBox.Checked;
        var errors = new CompanyValidator().Validate(company);
        // The VAT-number check adds its error only when the number is not empty.
        if (FiscalIdentifierValidator.PartitaIvaError(company.PartitaIva) is { } vatError && company.PartitaIva.Length > 0) errors.Add(vatError);
        if (errors.Count > 0)
        {
            MessageBox.Show("Dati azienda non validi:\n\n" + string.Join("\n", errors));
            return;
        }
        // After saving, the company label is refreshed and the stamp state re-reads
        // ChargeStampToCustomer from storage.
        appStorage.SaveCompany(company);
        RefreshCompanyLabel();
        UpdateStampDutyState();
    }

    /// <summary>An unset stamp mode goes back to the automatic stamp the editor starts with.</summary>
    private void RepairAutomaticMarketTax()
    {
        if (stampDuty.Mode == StampMode.Unspecified) stampDuty.Mode = StampMode.Automatic;
    }

    /// <summary>
    /// Reads the company from storage on every call, so the stamp follows the last saved setting;
    /// the totals are then recomputed.
    /// </summary>
    private void UpdateStampDutyState()
    {
        stampDuty.ChargeCustomer = appStorage.LoadCompany().ChargeStampToCustomer;
        UpdateTotals();
    }

    private void SetPurchaseJobRunning(bool running)
    {
        isPurchaseJobRunning = running;
        UpdateStatusText();
    }

    private void UpdateStatusText() => generatedFileLabel.Text = generatedXmlPath == null ? string.Empty : Path.GetFileName(generatedXmlPath);

    /// <summary>
    /// The preview is the prefix, a hyphen, the next number, a slash and the year. With prefix A,
    /// next number 7 and year Y it reads A-7/Y; without a prefix it reads 7/Y. The number is only
    /// peeked here; SaveAsync calls CommitInvoiceNumber after a new invoice has been saved.
    /// </summary>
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

    /// <summary>
    /// Searches the whole control tree below root and returns the first match, or null if there is
    /// none.
    /// </summary>
    private static Control? FindControl(Control root, string name) => root.Controls.Find(name, true).FirstOrDefault();

    private string GetFieldText(string name) => FindControl(this, name)?.Text ?? string.Empty;

    private string GetTextValue(string name) => GetFieldText(StringDecoder.Get(ClientFieldNames[name]));

    /// <summary>
    /// A control that does not exist is skipped, but an unknown name still throws in the dictionary
    /// lookup.
    /// </summary>
    private void SetTextValue(string name, string? value)
    {
        var control = FindControl(this, StringDecoder.Get(ClientFieldNames[name]));
        if (control != null) control.Text = value ?? string.Empty;
    }

    private static int MeasureTextWidth(string text, Font font) => TextRenderer.MeasureText(text, font).Width;

    private void SaveClientFromForm()
    {
        pageClient = new ClientComboItem(ClientFromPage());
    }

    /// <summary>
    /// If LoadClients throws, the picker keeps its old items, because it is cleared only after a
    /// successful load. The error is recorded for the support report and is not shown to the user.
    /// </summary>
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

    /// <summary>
    /// The parameter is not used; the only effect is clearing the selection.
    /// </summary>
    private void MarkInvoiceModified(bool updateInternalHash) => ClearSelection();

    private void OnFlagChanged(object? sender, EventArgs e)
    {
        isCellEditPending = true;
        UpdateStatusText();
    }

    /// <summary>
    /// True only when nothing has been generated yet and the grid holds at least one real row, not
    /// counting the new-row placeholder.
    /// </summary>
    private bool IsReadyToSave() => generatedXmlPath == null && linesGrid.Rows.Cast<DataGridViewRow>().Any(row => !row.IsNewRow);

    /// <summary>
    /// Builds a minimal invoice with only the selected regime and the issue date, used to read
    /// IsSmallBusinessExempt and SmallBusinessReference.
    /// </summary>
    private FatturaData RegimeData() => new()
    {
        Cedente = new Company { RegimeFiscale = Convert.ToString(regimeCombo.SelectedItem) ?? "RF01" },
        Documento = new DatiDocumento { Data = issueDatePicker.Value.Date }
    };

    private bool IsSmallBusinessRegime() => RegimeData().IsSmallBusinessExempt;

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
            // A row counts only while its net, VAT rate and nature all still equal the catalogue
            // values stored in its RowPricingTag; changing any of them drops the row from the
            // rounding.
            if (ParseCellDecimal(row, StringDecoder.Get(624467045)) != pricing.Net || ParseCellDecimal(row, StringDecoder.Get(624467061)) != pricing.Vat
                || (Convert.ToString(row.Cells[StringDecoder.Get(624467010)].Value) ?? string.Empty) != (pricing.Nature ?? string.Empty)) continue;
            var quantity = ParseCellDecimal(row, StringDecoder.Get(624467084));
            var net = FatturaData.RoundAmount(quantity * pricing.Net);
            // Example, assuming RoundAmount rounds to cents: quantity 3, net 8.20, VAT 22 and
            // gross 10.00 give net 24.60, VAT 5.41 (from 5.412) and gross 30.00, so this row adds
            // -0.01.
            difference += FatturaData.RoundAmount(quantity * pricing.Gross) - net - FatturaData.RoundAmount(net * pricing.Vat / 100m);
        }
        return difference;
    }

    /// <summary>
    /// The current cell is moved before the row is marked selected, so the row ends up both current
    /// and the only one selected.
    /// </summary>
    private void SelectGridRow(int index)
    {
        archiveGrid.ClearSelection();
        archiveGrid.CurrentCell = archiveGrid.Rows[index].Cells[0];
        archiveGrid.Rows[index].Selected = true;
    }

    /// <summary>
    /// EndEdit commits a cell still being typed, and SaveClientFromForm refreshes pageClient,
    /// before either is read. An edited invoice keeps its original seller; a new one uses the
    /// stored company.
    /// </summary>
    private FatturaData BuildFatturaData()
    {
        linesGrid.EndEdit();
        SaveClientFromForm();
        var data = new FatturaData
        {
            Cedente = editableInvoice?.Data.Cedente ?? appStorage.LoadCompany(),
            Cessionario = pageClient.Client,
            Documento = new DatiDocumento
            {
                Numero = invoiceNumberBox.Text.Trim(),
                Data = issueDatePicker.Value.Date,
                TipoDocumento = (documentTypePicker.SelectedItem as DocType)?.Code ?? "TD01",
                Divisa = "EUR"
            },
            ModalitaPagamento = paymentComboBox.SelectedValue as string,
            CondizioniPagamento = paymentConditionsComboBox.SelectedValue as string,
            RelatedInvoice = invoiceReference,
            AdvanceAmount = advanceAmount,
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
            // Rows with a blank description are skipped, and Numero counts only the rows kept, so
            // lines are numbered 1, 2, 3 without gaps. LineRows uses the same filter, so its index
            // i matches Linee[i].
            if (row.IsNewRow || string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[0].Value))) continue;
            // Withholding comes from the row's Tag, which EditInvoiceCharges sets to a bool. A
            // blank reference becomes null.
            data.Linee.Add(new Linea
            {
                Numero = data.Linee.Count + 1,
                Descrizione = Convert.ToString(row.Cells[0].Value)!.Trim(),
                Quantita = ParseLineAmount(row, StringDecoder.Get(624467084)),
                UnitaMisura = Convert.ToString(row.Cells[2].Value),
                PrezzoUnitario = ParseLineAmount(row, StringDecoder.Get(624467045)),
                AliquotaIva = ParseLineAmount(row, StringDecoder.Get(624467061)),
                Natura = VatNatureOptions.CodeOf(row.Cells[5].Value),
                Riferimento = string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[6].Value)) ? null : Convert.ToString(row.Cells[6].Value),
                Withholding = row.Tag is true,
                Adjustments = GetRowAdjustments(row)
            });
        }
        // The delivery and work allocations are gathered from the same grid after all lines have
        // been added.
        CollectDeliveryAllocations(data, linesGrid);
        CollectWorkAllocations(data, linesGrid);
        return data;
    }

    /// <summary>
    /// BuildDraft, CollectInvoiceData and EffectiveInvoiceData all return a fresh BuildFatturaData
    /// result.
    /// </summary>
    private FatturaData BuildDraft() => BuildFatturaData();

    private FatturaData CollectInvoiceData() => BuildFatturaData();

    private FatturaData EffectiveInvoiceData() => BuildFatturaData();

    /// <summary>
    /// Resets every draft field to the state of a new invoice, including editableInvoice, so a
    /// following load or new invoice starts clean. The stamp is set back to automatic before
    /// UpdateStampDutyState fills in its customer charge from the company and recomputes the
    /// totals.
    /// </summary>
    private void ClearInvoiceFields()
    {
        linesGrid.Rows.Clear();
        editableInvoice = null;
        editingInvoice = false;
        issueDatePicker.Enabled = true;
        actionButton.Text = StringDecoder.Get(624464571);
        allocationNote = null;
        invoiceReference = null;
        advanceAmount = null;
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
        // The number preview runs after ClearInvoiceFields has set editableInvoice to null, so a
        // fresh number is shown.
        RefreshInvoiceNumberPreview(issueDatePicker.Value.Date);
        ShowPage(StringDecoder.Get(624474070));
    }

    /// <summary>
    /// Replaces the whole draft: ClearInvoiceFields runs first, so nothing of the previous document
    /// survives. The collections are taken as new lists with ToList, and stamp and VAT payment
    /// through Copy.
    /// </summary>
    private void LoadWorkDraft(FatturaData data)
    {
        ClearInvoiceFields();
        FillClientFields(data.Cessionario);
        // An unknown document type code leaves the current selection in place, and a default date
        // leaves the picker's date unchanged.
        documentTypePicker.SelectedItem = documentTypePicker.Items.Cast<object>().FirstOrDefault(item => item is DocType kind && kind.Code == data.Documento.TipoDocumento) ?? documentTypePicker.SelectedItem;
        if (data.Documento.Data != default) issueDatePicker.Value = data.Documento.Data;
        if (!string.IsNullOrWhiteSpace(data.ModalitaPagamento)) paymentComboBox.SelectedValue = data.ModalitaPagamento;
        if (!string.IsNullOrWhiteSpace(data.CondizioniPagamento)) paymentConditionsComboBox.SelectedValue = data.CondizioniPagamento;
        invoiceReference = data.RelatedInvoice;
        advanceAmount = data.AdvanceAmount;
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
        // A draft's placeholder number keeps the previewed one.
        if (!string.IsNullOrWhiteSpace(data.Documento.Numero) && data.Documento.Numero != "PROVVISORIO") invoiceNumberBox.Text = data.Documento.Numero;
        UpdateTotals();
        ClearSelection();
        ShowPage(StringDecoder.Get(624474070));
    }

    private void LoadDeliveryDraft(FatturaData data) => LoadWorkDraft(data);

    /// <summary>
    /// LoadWorkDraft clears editableInvoice, so it can only be set afterwards. The invoice's own
    /// number then replaces the preview, even when it is the placeholder. editingInvoice stays
    /// false, so SaveAsync writes back to the invoice's own path through editing.Save.
    /// </summary>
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
        // A save is ignored while another save or send is running. Nothing is written while
        // FatturaValidator reports errors or when the professional-work confirmation is declined.
        if (isSavingOrSending) return;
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
            // A rejected invoice opened for correction is saved as a new transmission (new
            // ProgressivoInvio and file name) beside the original, which stays as it was.
            var xmlPath = editing != null && !editingInvoice ? editing.Path : appStorage.GetXmlOutputPath(data.Documento.Numero, data.Documento.Data);
            isSavingOrSending = true;
            try
            {
                // The last underscore-separated part of the new file name is passed on; for
                // example "a_b_c" gives "c". All writes run on a worker thread, and the busy flag
                // is cleared in finally even when a write fails.
                if (editing != null && editingInvoice) await Task.Run(() => RejectedInvoiceCorrection.Save(archive, editing, data, xmlPath, Path.GetFileNameWithoutExtension(xmlPath).Split('_').Last()));
                else if (editing != null) await Task.Run(() => editing.Save(archive, data));
                else await Task.Run(() => DeliveryInvoiceWriter.Save(archive, data, xmlPath));
            }
            finally { isSavingOrSending = false; }
            // A new invoice commits its number. An edited one is reloaded from the saved file, so
            // later saves start from what was actually written.
            if (editing == null) CommitInvoiceNumber();
            else { editableInvoice = EditableInvoice.Load(archive, xmlPath); editingInvoice = false; }
            archivedInvoices = archive.Load(false);
            ReloadInvoices();
            generatedXmlPath = xmlPath;
            // The PDF is expected beside the XML, with the same name and a .pdf extension.
            generatedPdfPath = Path.ChangeExtension(xmlPath, ".pdf");
            EnableSelectionActions();
        }
        catch (Exception error)
        {
            // A UserActionException is a message for the user and is only shown; any other error
            // is also recorded for the support report.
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

    /// <summary>
    /// Being async void, the receipt check starts without the caller waiting for it. The mailbox is
    /// read from 30 days before today.
    /// </summary>
    private async void StartSyncAsync() => await CheckReceiptsAsync(null, null, (box, cfg, token) => new PecReceiptReader(archive).ReadMailboxAsync(box, cfg, DateTime.Today.AddDays(-30), token));

    private void StartFetchAsync() => ImportReceiptFiles();

    private void ScanDueInvoices() => RunSafely(LoadPurchases);
    /// <summary>Stamp duty of the draft; OK checks it with InvoiceFiscalRules before it is kept.</summary>
    private void ShowStampDutyDialog()
    {
        using var dialog = new Form();
        var layout = DisplayClosure.CreateDialogLayout(dialog, "Imposta di bollo", 640, 520);
        layout.RowCount = 7;
        for (var i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // modes is index-aligned with the labels added below. A stored mode not found in it gives
        // IndexOf -1, so Math.Max shows the first one, Automatic.
        var modes = new[] { StampMode.Automatic, StampMode.Apply, StampMode.Exempt, StampMode.Unspecified };
        var mode = new ComboBox { Name = "stampMode", DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.AddRange(new object[] { "Automatico (oltre 77,47 €)", "Bollo virtuale", "Nessun bollo (esenzione)", "Non indicato" });
        mode.SelectedIndex = Math.Max(0, Array.IndexOf(modes, stampDuty.Mode));
        var charge = new CheckBox { Name = "stampCharge", Text = "Riaddebitato al cliente", Checked = stampDuty.ChargeCustomer, AutoSize = true };
        // The VAT rate is shown and later parsed with the current culture. Text that does not
        // parse makes decimal.Parse throw FormatException inside the OK handler.
        TextBox rate = new() { Name = "stampVat", Text = stampDuty.ChargeVatRate.ToString(CultureInfo.CurrentCulture) }, nature = new() { Name = "stampNature", Text = stampDuty.ChargeNature },
            code = new() { Name = "stampCode", Text = stampDuty.ExemptionCode }, reason = new() { Name = "stampReason", Text = stampDuty.ExemptionReason };
        layout.Add("Modalità", mode, 0, 0); layout.Add("", charge, 0, 1); layout.Add("IVA % del riaddebito", rate, 0, 2); layout.Add("Natura del riaddebito (IVA 0)", nature, 0, 3);
        layout.Add("Codice esenzione (8, 9, 10)", code, 0, 4); layout.Add("Ragione dell'esenzione", reason, 0, 5);
        dialog.ShowWithOkCancel(layout, 6, this, () =>
        {
            // The new stamp is built on a copy and checked together with the rest of the draft.
            // stampDuty is replaced only if InvoiceFiscalRules.Validate does not throw.
            var stamp = stampDuty.Copy();
            stamp.Mode = modes[mode.SelectedIndex]; stamp.ChargeCustomer = charge.Checked;
            stamp.ChargeVatRate = decimal.Parse(rate.Text, NumberStyles.Number, CultureInfo.CurrentCulture); stamp.ChargeNature = nature.Text.Trim();
            stamp.ExemptionCode = code.Text.Trim(); stamp.ExemptionReason = reason.Text.Trim();
            var test = BuildFatturaData();
            test.Stamp = stamp;
            InvoiceFiscalRules.Validate(test);
            stampDuty = stamp;
            UpdateTotals();
            ClearSelection();
        });
    }

    /// <summary>
    /// A credit note (TD04) for a percentage of an archived invoice, preselected when it is the
    /// linked invoice: PartialVariation scales it and the result replaces the draft.
    /// </summary>
    private void ShowPercentageAdjustment()
    {
        // The dialog form is created up front and kept in the state object; the using below
        // disposes it.
        var state = new PercentageAdjustmentState { Owner = this, Reference = invoiceReference, ParentForm = new Form() };
        var archived = archive.Load(false).Where(invoice => !invoice.IsSimulation).ToList();
        // Simulations are left out, so an archive holding only simulations fails here before any
        // dialog opens.
        if (archived.Count == 0) throw new UserActionException("Nessuna fattura in archivio da rettificare.");
        using var dialog = state.ParentForm;
        var layout = DisplayClosure.CreateDialogLayout(dialog, "Rettifica percentuale", 620, 480);
        layout.RowCount = 3;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var list = new ListBox { Name = "invoices", Dock = DockStyle.Fill, Height = 240 };
        list.Items.AddRange(archived.Select(invoice => $"{invoice.Number} del {invoice.Date:dd/MM/yyyy} - {invoice.Customer}").ToArray<object>());
        // The linked invoice, matched by number and date, is preselected. Without a match
        // FindIndex gives -1 and the first invoice is chosen.
        list.SelectedIndex = Math.Max(0, archived.FindIndex(invoice => invoice.Number == state.Reference?.Number && invoice.Date.Date == state.Reference.Date.Date));
        state.CountInput = new NumericUpDown { Name = "percent", DecimalPlaces = 2, Minimum = 0m, Maximum = 1000m, Value = 100m };
        layout.Add("Fattura da rettificare", list, 0, 0).Dock = DockStyle.Fill;
        layout.Add("Percentuale", state.CountInput, 0, 1);
        dialog.ShowWithOkCancel(layout, 2, this, () =>
        {
            state.CurrentInvoice = EditableInvoice.ReadForVariation(archived[list.SelectedIndex].XmlPath);
            // The scaled TD04 replaces the whole draft through LoadWorkDraft and takes the
            // editor's issue date.
            LoadWorkDraft(PartialVariation.Create(state.CurrentInvoice, state.CountInput.Value, "TD04", issueDatePicker.Value.Date, string.Empty));
        });
    }

    /// <summary>
    /// Scales the unit prices of the lines so the net payable reaches the gross total asked for
    /// (GrossTotalCalculator); the cent left over goes into the document rounding.
    /// </summary>
    private void ShowGrossTotalDialog()
    {
        // The draft is built once, before the dialog opens. The target defaults to its current net
        // payable, written with two decimals in the current culture.
        var data = BuildFatturaData();
        using var dialog = new Form();
        var layout = DisplayClosure.CreateDialogLayout(dialog, "Totale lordo", 460, 240);
        layout.RowCount = 2;
        for (var i = 0; i < 2; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var target = new TextBox { Name = "grossTotal", Text = data.NetPayable.ToString("0.00", CultureInfo.CurrentCulture) };
        layout.Add("Totale da incassare", target, 0, 0);
        dialog.ShowWithOkCancel(layout, 1, this, () =>
        {
            var result = GrossTotalCalculator.Calculate(data, decimal.Parse(target.Text, NumberStyles.Number, CultureInfo.CurrentCulture));
            var rows = LineRows();
            // result.Linee[i] belongs to LineRows()[i], because both follow BuildFatturaData's row
            // filter. Only the unit prices and documentRounding are written back.
            for (var i = 0; i < rows.Count; i++) rows[i].Cells[StringDecoder.Get(624467045)].Value = result.Linee[i].PrezzoUnitario;
            documentRounding = result.DocumentRounding;
            UpdateTotals();
            ClearSelection();
        });
    }

    /// <summary>The grid rows that become invoice lines, in the order of Linee.</summary>
    private List<DataGridViewRow> LineRows() => linesGrid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[0].Value))).ToList();

    /// <summary>
    /// The dialog works on a freshly built draft. On OK its lists replace withholdings and
    /// pensionContributions, and each line row's Tag takes its withholding flag, which
    /// BuildFatturaData reads back. SelectedLines[i] matches LineRows()[i] because the dialog's
    /// lines come from the same Linee.
    /// </summary>
    private void EditInvoiceCharges()
    {
        using var dialog = new InvoiceChargesDialog(BuildFatturaData());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        withholdings = dialog.Withholdings;
        pensionContributions = dialog.Contributions;
        var rows = LineRows();
        for (var i = 0; i < rows.Count; i++) rows[i].Tag = dialog.SelectedLines[i];
        UpdateTotals();
        ClearSelection();
    }

    /// <summary>Stamp, VAT chargeability, withholdings and contributions go back to a new invoice's.</summary>
    private void ResetTaxDefaults()
    {
        stampDuty = new StampDuty { Mode = StampMode.Automatic };
        vatPayment = new VatPayment();
        withholdings = new List<Withholding>();
        pensionContributions = new List<PensionContribution>();
        // UpdateStampDutyState puts the company's customer-charge setting back into the new stamp.
        UpdateStampDutyState();
        ClearSelection();
    }
    /// <summary>
    /// Maps import keys to control names; it must be set before ImportClientQr runs.
    /// </summary>
    private ClientLookupState? clientLookup;
    private void ShowClientOptions()
    {
        var menu = new ContextMenuStrip { Name = "clientOptions" };
        // The fiscal-code calculator gets the two name text boxes, found through
        // StringDecoder.Get, and the client tax-code box that it fills.
        menu.Items.Add("Calcola codice fiscale", null, (_, _) => RunSafely(() => FiscalCodeDialog.Open(this, (TextBox)FindControl(this, StringDecoder.Get(624464508))!, (TextBox)FindControl(this, StringDecoder.Get(624464461))!, clientTaxCodeBox)));
        menu.Items.Add("Importa da QR code", null, (_, _) => RunSafely(ImportClientQr));
        menu.Show(Cursor.Position);
    }
    /// <summary>Reads the client's QR code from an image and fills the fields chosen in the import form.</summary>
    private void ImportClientQr()
    {
        using var open = new OpenFileDialog { Filter = "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        ClientLookupResult result;
        // The image is disposed once its QR text has been decoded and parsed, before the import
        // form opens.
        using (var image = new Bitmap(open.FileName)) result = ClientDataSources.ParseQr(ClientDataSources.DecodeQr(image));
        using var dialog = new ClientImportForm(result, clientLookup!.GetValue);
        // Only the fields ticked in the import form are written, through
        // ClientLookupState.SetValue.
        if (dialog.ShowDialog(this) == DialogResult.OK) foreach (var item in dialog.SelectedFields) clientLookup.SetValue(item.Key, item.Value);
    }
    /// <summary>Starts an invoice for the client: its data go into the invoice's client fields and the invoice page is shown.</summary>
    internal void StartInvoice(Client client)
    {
        // What the recipient does not carry (the address, phone, IBAN, PA flag) stays as the client page holds it.
        var page = ClientFromPage();
        (client.Indirizzo, client.CAP, client.Comune, client.Provincia, client.Nazione) = (page.Indirizzo, page.CAP, page.Comune, page.Provincia, page.Nazione);
        (client.Telefono, client.Iban, client.IsPublicAdministration) = (page.Telefono, page.Iban, page.IsPublicAdministration);
        FillClientFields(client);
        // Shows the page whose panels include the lines grid; First throws if no page holds it.
        ShowPage(panelsByKey.First(page => page.Value.Contains(linesGrid)).Key);
    }
    /// <summary>
    /// RunSecondaryAction starts a save without waiting for it to finish.
    /// </summary>
    private void RunSecondaryAction() => _ = SaveAsync();
    private void RunBackgroundTasks() => CreateSimulatedInvoice();
    private void ExportInvoices()
    {
        using var dialog = new FolderBrowserDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Copies the XML and PDF of every invoice row currently in the archive grid into the
        // chosen folder, overwriting files with the same name. Files that do not exist are
        // skipped.
        foreach (var invoice in archiveGrid.Rows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<ArchivedInvoice>())
            foreach (var file in new[] { invoice.XmlPath, invoice.PdfPath }.Where(File.Exists)) File.Copy(file, Path.Combine(dialog.SelectedPath, Path.GetFileName(file)), true);
    }
    private void PreviewInvoice()
    {
        // The temporary file name never changes, so each preview overwrites the previous one.
        var path = Path.Combine(Path.GetTempPath(), "anteprima-fattura.pdf");
        pdfGenerator.Generate(BuildFatturaData(), path);
        OpenFile(path);
    }
    /// <summary>
    /// The corrected file is saved first, synchronously; the PEC send then runs without being
    /// awaited.
    /// </summary>
    private void OverwriteDuplicate(ArchivedInvoice invoice) => _ = SendInvoiceByPecAsync(DuplicateFileCorrection.Save(archive, invoice));
    /// <summary>
    /// fromArchive opens the selected archived self-invoice (its rejected copy when rejected is set);
    /// otherwise a new one is built from the selected purchase invoice.
    /// </summary>
    private void OpenInternalReverseCharge(bool fromArchive, bool rejected)
    {
        // Refused while a purchase job, a save or send, or an archive load is running.
        if (isPurchaseJobRunning || isSavingOrSending || isArchiveLoading) throw new UserActionException(StringDecoder.Decode(624466187));
        var company = appStorage.LoadCompany();
        FatturaData data;
        EditableInvoice? editable = null;
        if (fromArchive)
        {
            var invoice = SelectedInvoice ?? throw new UserActionException(StringDecoder.Decode(624466520));
            // rejected loads the rejected copy instead. In both cases a document without internal
            // reverse-charge data is refused.
            editable = rejected ? EditableInvoice.LoadRejected(archive, invoice.XmlPath) : EditableInvoice.Load(archive, invoice.XmlPath);
            data = editable.Data;
            if (data.InternalReverseCharge is null) throw new UserActionException("Il documento selezionato non è un'autofattura reverse charge interna.");
        }
        else
        {
            var purchase = purchasesGrid.CurrentRow?.DataBoundItem as PurchaseInvoice ?? throw new UserActionException(StringDecoder.Decode(624466520));
            data = InternalReverseChargeDocuments.FromPurchase(purchasesArchive, purchase, company);
        }
        using var form = new InternalReverseChargeForm(archive, Path.Combine(FatturaPA.Storage.Paths.BaseDir, StringDecoder.Decode(624487352)), EnsureLicensed, data, editable, rejected);
        form.ShowDialog(this);
        // The archive is reloaded only when the form produced a file.
        if (form.GeneratedPath != null) LoadArchiveAsync(false, null);
    }

    private void OpenInternalReverseFromArchive() => OpenInternalReverseCharge(true, false);
    private Task OpenPecMessageForSelectedInvoiceAsync(PecEvent chosen)
    {
        // The chosen event's stored receipt is shown, else the latest stored one of its message; without
        // one the PEC viewer opens on the mailbox. Every event of one send shares its Message-ID.
        var evidence = File.Exists(chosen.EvidencePath) ? chosen : archive.Events().LastOrDefault(e => e.MessageId == chosen.MessageId && File.Exists(e.EvidencePath));
        if (evidence != null) ReceiptPreview.Show(this, evidence.EvidencePath); else OpenReceiptMailbox();
        return Task.CompletedTask;
    }
    private void OnAsyncCommandClick(object? sender, EventArgs e) => OnSdiConfigClick(sender, e);
    /// <summary>
    /// Imports purchase files on a worker thread, one container file at a time;
    /// PurchaseFiles.Extract can yield several payloads from one file. The button stays disabled
    /// and isPurchaseJobRunning stays set until the end, also when the import fails.
    /// </summary>
    private async Task ImportPurchaseFilesAsync(Button button, string[] paths)
    {
        isPurchaseJobRunning = true;
        button.Enabled = false;
        try
        {
            var company = appStorage.LoadCompany();
            var result = await Task.Run(() =>
            {
                var batch = new PurchaseBatchResult();
                var sdi = new PurchaseSdiMetadata.Batch(purchasesArchive, company);
                foreach (var path in paths)
                {
                    var name = Path.GetFileName(path);
                    try
                    {
                        var bytes = PurchaseFiles.Read(path);
                        var archived = false;
                        foreach (var payload in PurchaseFiles.Extract(name, bytes))
                        {
                            try
                            {
                                // A payload that Extract marked with an error is reported by its
                                // name, just like unreadable XML, and the other payloads of the
                                // same file are still processed.
                                if (payload.Error != null) throw new InvalidDataException(payload.Error);
                                // Every payload is passed to the SDI batch, including ones that
                                // turn out not to be invoices.
                                sdi.Observe(payload);
                                // DTDs are prohibited and no XmlResolver is set. Only the root
                                // element's name is read here, to tell invoices from other XML.
                                using var reader = System.Xml.XmlReader.Create(new MemoryStream(payload.Xml), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null });
                                if (reader.MoveToContent() != System.Xml.XmlNodeType.Element || reader.LocalName != "FatturaElettronica") { batch.OtherXml++; continue; }
                                var imported = purchasesArchive.ImportBytes(payload.Xml, company);
                                // ImportBytes returning zero counts as a duplicate. Any other
                                // count adds to the imported total, and the container is then
                                // marked for keeping.
                                if (imported == 0) batch.Duplicates++; else batch.Imported += imported;
                                archived = true;
                            }
                            catch (Exception error) when (error is InvalidDataException or System.Xml.XmlException or FormatException or InvalidOperationException)
                            {
                                batch.Errors.Add(payload.Name + ": " + error.Message);
                            }
                        }
                        // The original file is preserved only if at least one of its payloads
                        // reached ImportBytes.
                        if (archived) PurchaseFiles.PreserveContainer(purchasesArchive, name, bytes);
                    }
                    catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
                    {
                        batch.Errors.Add(name + ": " + error.Message);
                    }
                }
                // Commit runs once, after all files. An exception of a type not caught above ends
                // the batch before Commit, and the finally still re-enables the button.
                sdi.Commit();
                return batch;
            });
            LoadPurchases();
            MessageBox.Show(this, result.Describe(), StringDecoder.Format(624472262));
        }
        finally
        {
            isPurchaseJobRunning = false;
            button.Enabled = true;
        }
    }
    /// <summary>
    /// Returns the environment variable with that name, or empty text when it is not set.
    /// </summary>
    private string previousLicenseEmail(string name) => Environment.GetEnvironmentVariable(name) ?? string.Empty;
}

public partial class MainForm
{
    /// <summary>
    /// Holds one shared set of delegates: selectors for purchase-invoice columns and filters for
    /// PEC events.
    /// </summary>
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
        // Sends the report by PEC through the configured SMTP account; the draft folder keeps the copy and the outcome.
        public readonly Action OpenSupportMail = () => MessageBox.Show("Segnalazione inviata. Copia e esito in " + Task.Run(() => SupportReport.Default.SendViaPecAsync(SdiConfigManager.Load(), SupportReport.Default.BuildText())).GetAwaiter().GetResult(), "Aiuto e segnalazioni");
    }

    /// <summary>
    /// Search state of the archive grid: Matches applies the year and text filters, and
    /// OrderInvoices applies the owner's sort direction.
    /// </summary>
    private sealed class ExportContext
    {
        public MainForm owner = null!;
        public string? selectedId;
        public string searchText = string.Empty;
        public string? yearFilter;
        public List<ArchivedInvoice> invoices = new();

        /// <summary>
        /// A null year filter, or the entry StringDecoder.Decode returns for that number, lets
        /// every year through; otherwise the invoice's year must equal the filter text. The search
        /// matches, ignoring case under the current culture, when number, customer, type or status
        /// contains it; null fields never match.
        /// </summary>
        internal bool Matches(ArchivedInvoice invoice) =>
            (yearFilter == null || yearFilter == StringDecoder.Decode(624469530) || invoice.Date.Year.ToString() == yearFilter)
            && (searchText.Length == 0 || new[] { invoice.Number, invoice.Customer, invoice.DocumentType, invoice.Status }
                .Any(text => text?.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0));

        internal IOrderedEnumerable<ArchivedInvoice> OrderInvoices<T>(Func<ArchivedInvoice, T> key, IComparer<T>? comparer) =>
            owner.SortDescending ? invoices.OrderByDescending(key, comparer) : invoices.OrderBy(key, comparer);

        internal bool IsSelected(ArchivedInvoice invoice) => invoice.Id == selectedId;
    }

    /// <summary>
    /// Applies the same filtering and sorting to the purchases grid, searching supplier, supplier
    /// id, number, type and details and using the purchase sort direction. Selection is by Key.
    /// </summary>
    private sealed class InvoiceListCapture
    {
        public MainForm Owner = null!;
        public string SearchText = string.Empty;
        public string? SelectedKey;
        public List<PurchaseInvoice> Invoices = new();

        internal bool MatchesSearch(PurchaseInvoice invoice) =>
            SearchText.Length == 0 || new[] { invoice.Supplier, invoice.SupplierId, invoice.Number, invoice.Type, invoice.Details }
                .Any(text => text?.IndexOf(SearchText, StringComparison.CurrentCultureIgnoreCase) >= 0);

        internal IOrderedEnumerable<PurchaseInvoice> Order<T>(Func<PurchaseInvoice, T> key, IComparer<T>? comparer) =>
            Owner.purchaseSortDescending ? Invoices.OrderByDescending(key, comparer) : Invoices.OrderBy(key, comparer);

        internal bool IsSelected(PurchaseInvoice invoice) => invoice.Key == SelectedKey;
    }

    private sealed class ArchivedInvoiceCapture
    {
        public ArchivedInvoice Invoice = null!;

        internal bool MatchesInvoice(PecEvent e) => e.InvoiceId == Invoice.Id;
    }

    /// <summary>
    /// A key without an entry in Values reads as empty and is ignored when set. A mapped control
    /// that cannot be found is also skipped when setting.
    /// </summary>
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

    /// <summary>
    /// State of the support-report button: a timer keeps moving the button to the end of its
    /// parent's controls. When the owner is disposed, the tick handler is removed and the timer
    /// disposed.
    /// </summary>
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
        public MainForm Owner = null!;
        public Form dialog = null!;
        public TextBox addressBox = null!;
        public Label statusLabel = null!;
        public FlowLayoutPanel buttonPanel = null!;
        public Button closeButton = null!;
        public bool isSending;
        public bool isBusy;

        /// <summary>
        /// Closing is refused while a send or other work is in progress.
        /// </summary>
        internal void OnDialogClosing(object? sender, FormClosingEventArgs e) => e.Cancel = isSending || isBusy;
        internal void OnOpenReportClick(object? sender, EventArgs e) => Owner.RunSafely(() => OpenFile(SupportReport.Default.CreateDraft(addressBox.Text)));
        internal void CopyReport() => Clipboard.SetText(addressBox.Text);
    }

    private sealed class DocumentTypeContext
    {
        public string Text = string.Empty;

        internal bool MatchesType(object item) => item is DocType kind && kind.Code == Text;
    }

    /// <summary>
    /// Holds what one PEC send of an invoice needs. SendAsync passes the prepared attachment's
    /// bytes and file name to MailSender under the given Message-ID.
    /// </summary>
    private sealed class PecSendContext
    {
        public MainForm owner = null!;
        public PreparedInvoiceAttachment attachment = null!;
        public SdiConfig config = null!;
        public string sender = string.Empty;
        public string recipient = string.Empty;
        public ArchivedInvoice invoice = null!;
        public string xmlHash = string.Empty;
        public string subject = string.Empty;

        internal bool IsForInvoice(PecEvent e) => e.InvoiceId == invoice.Id;
        internal void OnDeadlineAction() => owner.OpenInvoiceFile(true);
        internal Task SendAsync(string messageId) =>
            MailSender.SendAsync(config, attachment.Bytes, null, sender, recipient, subject, messageId, null, attachment.FileName);
    }

    private sealed partial class AsyncWorkflows
    {
        public MainForm owner = null!;
        public TableLayoutPanel tablePanel = null!;
        public FlowLayoutPanel flowPanel = null!;
        public TableLayoutPanel innerTablePanel = null!;
        public Label infoLabel = null!;
        public Button buttonA = null!, buttonB = null!, buttonC = null!, buttonD = null!, buttonE = null!, buttonF = null!;

        /// <summary>
        /// Null when no purchase row is current; the actions below then open an empty path or show
        /// empty details.
        /// </summary>
        private PurchaseInvoice? Current => owner.purchasesGrid.CurrentRow?.DataBoundItem as PurchaseInvoice;

        /// <summary>
        /// The button panel may grow no wider than the table.
        /// </summary>
        internal void OnTableSizeChanged(object? sender, EventArgs e) => flowPanel.MaximumSize = new Size(tablePanel.ClientSize.Width, 0);
        internal void OnBannerSizeChanged(object? sender, EventArgs e) => UpdateBanner();
        /// <summary>
        /// The banner text may use the table's width minus button C and a 40-pixel margin, but
        /// never less than 250 pixels.
        /// </summary>
        internal void UpdateBanner() => infoLabel.MaximumSize = new Size(Math.Max(250, tablePanel.ClientSize.Width - buttonC.Width - 40), 0);
        internal void OnSearchTextChanged(object? sender, EventArgs e) => owner.RefreshPurchaseGrid();
        internal void OnColumnHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            var property = owner.purchasesGrid.Columns[e.ColumnIndex].DataPropertyName;
            // A second click on the sorted column flips the direction; a new column starts descending.
            owner.purchaseSortDescending = property != owner.purchaseSortColumn || !owner.purchaseSortDescending;
            owner.purchaseSortColumn = property;
            owner.RefreshPurchaseGrid();
        }
        internal void OnCurrentCellChanged(object? sender, EventArgs e) => owner.notesBox.Text = Current?.Details ?? string.Empty;
        internal void OnOpenSelectionChanged(object? sender, EventArgs e) => buttonD.Enabled = Current != null;
        internal void OnDetailSelectionChanged(object? sender, EventArgs e) => buttonE.Enabled = Current != null;
        internal void RunOpenAction() => OpenFile(Current?.XmlPath ?? string.Empty);
        internal void RunDetailAction() => MessageBox.Show(owner, Current?.Details ?? string.Empty, Current?.Supplier);
        /// <summary>
        /// Closing the form cancels the owner's cancellation source, if there is one.
        /// </summary>
        internal void OnFormClosing(object? sender, FormClosingEventArgs e) => owner.cancellationSource?.Cancel();
        internal void OnSecondButtonClick(object? sender, EventArgs e) => owner.RunSafely(() =>
        {
            using var form = new PurchaseMailboxForm(owner.purchasesArchive, owner.appStorage.LoadCompany(), ReceiptMailbox.Load(), SdiConfigManager.Load());
            form.ShowDialog(owner);
            owner.LoadPurchases();
        });
        internal void RunRefresh() => owner.OpenReceiptMailbox();
        internal void RunFirstAction() => owner.OpenInvoiceEditor(false, false);
        internal void RunSecondAction() => owner.OpenInternalReverseCharge(false, false);
        internal void RunSearchAction() => ShowAde(false);
        internal void RunBannerAction() => ShowAde(true);
        private void ShowAde(bool recipientRegistration)
        {
            using var form = new AdePurchasesForm(owner.purchasesArchive, owner.appStorage.LoadCompany(), recipientRegistration: recipientRegistration);
            form.ShowDialog(owner);
            owner.LoadPurchases();
        }
    }

    private sealed partial class TimeoutClosure
    {
        /// <summary>
        /// Whether the dialog was answered Yes is passed to PurchaseSignatures.Refresh as a bool,
        /// and the token lets the run be cancelled.
        /// </summary>
        internal string Run() => PurchaseSignatures.Refresh(Owner.purchasesArchive, Result == DialogResult.Yes, Cts.Token);
    }

    private sealed partial class ValidationDialogState
    {
        /// <summary>
        /// Leaves the report text unselected when the dialog is shown.
        /// </summary>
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
            // Example: with the grid sorted by Date, a click on Number sorts by Number descending,
            // and a second click on Number sorts ascending.
            Owner.SortDescending = property != Owner.SortColumn || !Owner.SortDescending;
            Owner.SortColumn = property;
            Owner.ReloadInvoices();
        }
        internal void OnArchiveCurrentCellChanged(object? sender, EventArgs e)
        {
            // Ignored during a refresh, so the grid's own rebuilding does not trigger summary
            // updates.
            if (!Owner.IsRefreshing) Owner.RefreshSummary();
        }
        /// <summary>
        /// The button layout may grow no wider than the root layout.
        /// </summary>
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
        /// <summary>
        /// Stores the linked document's number and date from the dialog, recomputes the totals and
        /// closes the dialog with OK.
        /// </summary>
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
        /// <summary>
        /// Read-only cells are left alone, and cancelling the editor leaves the cell's value
        /// unchanged.
        /// </summary>
        internal void OpenDescriptionEditor()
        {
            var cell = Owner.linesGrid.Rows[CellArgs.RowIndex].Cells[CellArgs.ColumnIndex];
            if (cell.ReadOnly) return;
            // The double-click began an edit of the cell: it is ended first, so it cannot write the old text back later.
            Owner.linesGrid.EndEdit();
            using var dialog = new DescriptionEditorDialog(Convert.ToString(cell.Value) ?? string.Empty);
            if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
            cell.Value = dialog.Description;
        }
    }
}
