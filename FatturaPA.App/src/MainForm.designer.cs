using FatturaPA.Core;

namespace FatturaPA.App;

partial class MainForm {
    private void BuildLayout(bool finalePerTest) {
        FormButtonsContext context = new() { Owner = this };
        SuspendLayout();
        Control summaryHost = Controls.Find(StringDecoder.Get(624452983), true).Single();
        List<Control> previousControls = Controls.Cast<Control>().ToList();
        Controls.Clear();
        Font = new("Segoe UI", 10F);
        ForeColor = InactiveNavColor;
        BackColor = Color.FromArgb(243, 246, 250);
        Text = "FatturaPA PEC";
        MinimumSize = new(1080, 740);
        Size = new(1360, 900);

        TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = Padding.Empty };
        root.RowStyles.Add(new(SizeType.Absolute, 54F));
        root.RowStyles.Add(new(SizeType.Percent, 100F));
        Control statusHeader = CreateCompanyPanel(finalePerTest);
        root.Controls.Add(statusHeader, 0, 0);
        root.SetColumnSpan(statusHeader, 2);
        root.ColumnStyles.Add(new(SizeType.Absolute, 190F));
        root.ColumnStyles.Add(new(SizeType.Percent, 100F));
        Controls.Add(root);

        Label marchioDescrizione = new() {
            Text = "Gestione partite IVA,\ncontatori e invio fatture",
            Font = new("Segoe UI", 8F),
            ForeColor = Color.LightSteelBlue,
            Size = new(155, 36)
        };
        FlowLayoutPanel sideMenu = new() {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = InactiveNavColor,
            Padding = new(18, 24, 12, 12)
        };
        sideMenu.Controls.Add(new Label { Name = StringDecoder.Get(624452922), Text = "FatturaPA\nPEC", Font = new("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.White, Size = new(155, 64) });
        sideMenu.Controls.Add(marchioDescrizione);
        root.Controls.Add(sideMenu, 0, 1);

        TableLayoutPanel content = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(26, 16, 26, 20) };
        content.RowStyles.Add(new(SizeType.Absolute, 84F));
        content.RowStyles.Add(new(SizeType.Percent, 100F));
        root.Controls.Add(content, 1, 1);

        Panel header = new() { Dock = DockStyle.Fill };
        TitleLabel.Dock = DockStyle.Top;
        TitleLabel.Height = 40;
        TitleLabel.Font = new("Segoe UI", 23F, FontStyle.Bold);
        statusLabel2.Dock = DockStyle.Bottom;
        statusLabel2.Height = 30;
        statusLabel2.ForeColor = Color.FromArgb(100, 115, 135);
        header.Controls.Add(TitleLabel);
        header.Controls.Add(statusLabel2);
        content.Controls.Add(header, 0, 0);

        Panel pagina = new() { Dock = DockStyle.Fill };
        content.Controls.Add(pagina, 0, 1);

        content.RowStyles.Add(new(SizeType.Absolute, 44F));
        content.Controls.Add(generatedFileLabel, 0, 2);
        WireEventHandlers();
        content.RowStyles.Add(new() { SizeType = SizeType.AutoSize });
        TableLayoutPanel path = new() { Name = "pPercorsoDati", ColumnCount = 1, RowCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        path.ColumnStyles.Add(new() { SizeType = SizeType.Percent, Width = 100F });
        path.Controls.Add(hintLabel, 0, 0);
        content.Controls.Add(path, 0, 3);

        (string v, string t)[] quelleConIngresso = [
            (StringDecoder.Get(624627011), StringDecoder.Get(624621853)),
            (StringDecoder.Get(624453343), StringDecoder.Get(624472262)),
            (StringDecoder.Get(624474070), StringDecoder.Get(624463835)),
            (StringDecoder.Get(624473636), StringDecoder.Get(624453295)),
            (StringDecoder.Get(624473689), StringDecoder.Get(624453253)),
            (StringDecoder.Get(624473710), StringDecoder.Get(624453274)),
            (StringDecoder.Get(624473651), StringDecoder.Get(624453224)),
            (StringDecoder.Get(624574662), StringDecoder.Get(624453239)),
            (StringDecoder.Get(624473759), StringDecoder.Get(624453194))
        ];
        foreach ((string v, string t) in quelleConIngresso) {
            ButtonBinding binding = new() { Context = context, Path = v };
            Panel pagePanel = new() { Name = "page-" + v, Dock = DockStyle.Fill, Visible = false };
            panelsByKey[v] = pagePanel;
            pagina.Controls.Add(pagePanel);
            Button navButton = new() {
                Text = t,
                Width = 152,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                BackColor = InactiveNavColor,
                Margin = new(0, 4, 0, 4),
                Padding = new(10, 0, 0, 0)
            };
            navButton.FlatAppearance.BorderSize = 0;
            navButton.Name = StringDecoder.Get(624453161) + v;
            navButton.Click += binding.OnNavClick;
            NavButtons[v] = navButton;
            sideMenu.Controls.Add(navButton);
        }

        SetupLicenseControls(sideMenu, finalePerTest);
        AddMessageToast(sideMenu, finalePerTest);
        BuildInvoicePage();
        BuildLayout();
        TableLayoutPanel main = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        main.ColumnStyles.Add(new(SizeType.Percent, 100F));
        main.RowStyles.Add(new(SizeType.Absolute, 100F));
        main.RowStyles.Add(new(SizeType.Absolute, 130F));
        main.RowStyles.Add(new(SizeType.Percent, 100F));
        main.RowStyles.Add(new(SizeType.Absolute, 100F));
        main.RowStyles.Add(new() { SizeType = SizeType.AutoSize });
        panelsByKey[StringDecoder.Get(624474070)].Controls.Add(main);

        TableLayoutPanel action = CreateColumnLayout(5);
        action.RowCount = 1;
        action.RowStyles.Add(new(SizeType.Percent, 100F));
        Panel fileOpen = new();
        Button browse = new() { Text = "Sfoglia...", Dock = DockStyle.Right, Width = 65, FlatStyle = FlatStyle.Flat };
        browse.Click += context.OnBrowseClick;
        invoiceNumberBox.Dock = DockStyle.Fill;
        fileOpen.Controls.Add(invoiceNumberBox);
        fileOpen.Controls.Add(browse);
        AddLabeledField(action, "File JSON", fileOpen, 0, 0);
        AddLabeledField(action, "Data invio (facoltativo)", issueDatePicker, 1, 0);
        issueDatePicker.Format = DateTimePickerFormat.Short;
        AddLabeledField(action, "Ora invio (facoltativo)", documentTypePicker, 2, 0);
        AddLabeledField(action, "Tipo fattura", paymentComboBox, 3, 0);
        AddLabeledField(action, "Stato", paymentConditionsComboBox, 4, 0);
        main.Controls.Add(action, 0, 0);

        TableLayoutPanel reference = CreateColumnLayout(3);
        reference.RowCount = 1;
        reference.RowStyles.Add(new(SizeType.Percent, 100F));
        reference.ColumnStyles.Clear();
        reference.ColumnStyles.Add(new(SizeType.Percent, 45F));
        reference.ColumnStyles.Add(new(SizeType.Percent, 30F));
        reference.ColumnStyles.Add(new(SizeType.Percent, 25F));
        AddLabeledField(reference, "File legato", clientPicker, 0, 0);
        ClientSummaryLabel.Dock = DockStyle.Fill;
        ClientSummaryLabel.TextAlign = ContentAlignment.MiddleLeft;
        ClientSummaryLabel.AutoEllipsis = true;
        reference.Controls.Add(ClientSummaryLabel, 1, 0);
        FlowLayoutPanel refActions = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        clientSearchButton.Text = "Salta alla chiave mancante";
        StyleButton(clientSearchButton, false);
        Button deleteButton = CreateActionButton("Elimina", context.RunReferenceAction, false);
        foreach (Button b in new[] { clientSearchButton, deleteButton }) {
            b.AutoSize = false;
            b.Size = new(150, 38);
        }

        refActions.Controls.Add(clientSearchButton);
        refActions.Controls.Add(deleteButton);
        reference.Controls.Add(refActions, 2, 0);
        main.Controls.Add(reference, 0, 1);

        linesGrid.Dock = DockStyle.Fill;
        linesGrid.Margin = new(0, 0, 0, 12);
        StyleGrid(linesGrid);
        linesGrid.Columns[StringDecoder.Get(624474632)]!.FillWeight = 300;
        WireGridEvents();
        linesGrid.Columns[StringDecoder.Get(624467097)]!.ToolTipText = "";

        TableLayoutPanel lineColumn = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        lineColumn.ColumnStyles.Add(new(SizeType.Percent, 100F));
        lineColumn.RowStyles.Add(new() { SizeType = SizeType.AutoSize });
        lineColumn.RowStyles.Add(new(SizeType.Percent, 100F));
        FlowLayoutPanel lineCommands = new() { Name = StringDecoder.Get(624453377), Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new(0, 0, 0, 8) };
        lineCommands.Controls.Add(CreateActionButton(StringDecoder.Get(624453403), AddCatalogProduct, false));
        lineCommands.Controls.Add(CreateActionButton(StringDecoder.Get(624451837), PickInvoiceFile, false));
        Button thirdCommandButton = CreateActionButton(StringDecoder.Get(624451806), context.RunThirdCommand, false);
        thirdCommandButton.Name = StringDecoder.Get(624451773);
        lineCommands.Controls.Add(thirdCommandButton);
        Button fourthCommandButton = CreateActionButton(StringDecoder.Get(624451729), context.RunFourthCommand, false);
        fourthCommandButton.Name = StringDecoder.Get(624451656);
        lineCommands.Controls.Add(fourthCommandButton);
        Button grossTotalButton = CreateActionButton(StringDecoder.Get(624639302), ShowGrossTotalDialog, false);
        grossTotalButton.Name = StringDecoder.Get(624451617);
        lineCommands.Controls.Add(grossTotalButton);
        Button advancesButton = CreateActionButton(StringDecoder.Get(624451586), AllocateAdvances, false);
        advancesButton.Name = StringDecoder.Get(624452093);
        lineCommands.Controls.Add(advancesButton);
        context.FirstButton = CreateActionButton(StringDecoder.Get(624452055), ShowDateCorrectionDialog, false);
        context.FirstButton.Name = StringDecoder.Get(624451970);
        documentTypePicker.SelectedIndexChanged += context.OnCurrencyChangedForFirst;
        context.UpdateFirstButton();
        lineCommands.Controls.Add(context.FirstButton);
        context.SecondButton = CreateActionButton(StringDecoder.Get(624451996), ShowPercentageAdjustment, false);
        context.SecondButton.Name = StringDecoder.Get(624451915);
        lineCommands.Controls.Add(context.SecondButton);
        documentTypePicker.SelectedIndexChanged += context.OnCurrencyChangedForSecond;
        context.UpdateSecondButton();
        context.ThirdButton = CreateActionButton(StringDecoder.Get(624451879), context.RunThirdButtonAction, false);
        context.ThirdButton.Name = StringDecoder.Get(624451844);
        context.ThirdButton.Visible = paymentConditionsComboBox.SelectedValue as string == StringDecoder.Get(624683379);
        paymentConditionsComboBox.SelectedValueChanged += context.OnInstallmentChangedForThird;
        lineCommands.Controls.Add(context.ThirdButton);
        context.FourthButton = CreateActionButton(StringDecoder.Get(624451863), context.RunFourthButtonAction, false);
        context.FourthButton.Name = StringDecoder.Get(624452336);
        context.FourthButton.Visible = paymentConditionsComboBox.SelectedValue as string == StringDecoder.Get(624683390);
        paymentConditionsComboBox.SelectedValueChanged += context.OnInstallmentChangedForFourth;
        lineCommands.Controls.Add(context.FourthButton);
        context.FifthButton = CreateActionButton(StringDecoder.Get(624452290), RemoveSelectedRow, false);
        context.FifthButton.Name = StringDecoder.Get(624452309);
        context.FifthButton.CausesValidation = false;
        lineCommands.Controls.Add(context.FifthButton);
        linesGrid.SelectionChanged += context.OnLinesSelectionChanged;
        linesGrid.RowsRemoved += context.OnLinesEdited;
        linesGrid.RowsAdded += context.OnLinesEdited;
        linesGrid.CellBeginEdit += context.OnLinesEdited;
        context.UpdateFifthButton();
        lineColumn.Controls.Add(lineCommands, 0, 0);
        lineColumn.Controls.Add(linesGrid, 0, 1);
        main.Controls.Add(lineColumn, 0, 2);

        summaryHost.Dock = DockStyle.Fill;
        summaryHost.Margin = new(0, 0, 0, 10);
        summaryHost.BackColor = Color.White;
        totalsLabel.Font = new("Segoe UI", 11F, FontStyle.Bold);
        main.Controls.Add(summaryHost, 0, 3);

        FlowLayoutPanel commands = new() { Name = StringDecoder.Get(624452266), Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new(0, 0, 0, 8), AutoScroll = false };
        actionButton.Text = StringDecoder.Get(624464571);
        sendButton.Text = StringDecoder.Get(624463244);
        openXmlButton.Text = StringDecoder.Get(624560255);
        openPdfButton.Text = StringDecoder.Get(624464655);
        foreach (Button button in new[] { actionButton, openXmlButton, openPdfButton, sendButton }) {
            StyleButton(button, button == actionButton);
            commands.Controls.Add(button);
        }

        importButton.Click -= OnDeliveryDateChanged;
        importButton.Text = "Ricalcola\nquantità";
        StyleButton(importButton, false);
        commands.Controls.Add(importButton);
        Button chargesButton = CreateActionButton(StringDecoder.Get(624452245), EditInvoiceCharges, false);
        chargesButton.Name = StringDecoder.Get(624452168);
        commands.Controls.Add(chargesButton);
        Button stampDutyButton = CreateActionButton(StringDecoder.Get(624452132), ShowStampDutyDialog, false);
        stampDutyButton.Name = StringDecoder.Get(624452151);
        commands.Controls.Add(stampDutyButton);
        Button taxDefaultsButton = CreateActionButton(StringDecoder.Get(624452102), ResetTaxDefaults, false);
        taxDefaultsButton.Name = StringDecoder.Get(624456271);
        taxDefaultsButton.Visible = false;
        flatRateRegimeCheckBox.CheckedChanged += context.OnFlatRateRegimeChanged;
        commands.Controls.Add(taxDefaultsButton);
        Button vatPaymentButton = CreateActionButton(StringDecoder.Get(624452580), ShowVatPaymentDialog, false);
        vatPaymentButton.Name = StringDecoder.Get(624452555);
        commands.Controls.Add(vatPaymentButton);
        Button documentsButton = CreateActionButton(StringDecoder.Get(624452515), EditDocumentReferences, false);
        documentsButton.Name = StringDecoder.Get(624452496);
        commands.Controls.Add(documentsButton);
        Button extraCommandButton = CreateActionButton(StringDecoder.Get(624452462), context.RunExtraCommand, false);
        extraCommandButton.Name = StringDecoder.Get(624452423);
        commands.Controls.Add(extraCommandButton);
        Button deliveryButton = CreateActionButton(StringDecoder.Get(624452440), EditDeliveryReferences, false);
        deliveryButton.Name = StringDecoder.Get(624452363);
        commands.Controls.Add(deliveryButton);
        foreach (var (text, handler) in new (string, EventHandler)[] { ("Nuova fattura", OnNewInvoiceClick), ("Anteprima PDF", OnPreviewClick), ("Verifica fattura", OnValidateClick) }) {
            Button button = new() { Text = text };
            StyleButton(button, false);
            button.Click += handler;
            commands.Controls.Add(button);
        }
        main.Controls.Add(commands, 0, 4);

        TextBox pivaSolo = new() { Name = StringDecoder.Get(624464485), CharacterCasing = CharacterCasing.Upper };
        changeTracker = new(this, clientTaxCodeBox, pivaSolo, clientCountryBox);
        pivaSolo.TextChanged += context.OnVatNumberChanged;
        TextBox cognome = new() { Name = StringDecoder.Get(624464461) };
        TextBox nome = new() { Name = StringDecoder.Get(624464508) };
        foreach (TextBox textBox in new[] { cognome, nome })
            textBox.TextChanged += context.OnNameChanged;

        publicAdministrationCheck.CheckedChanged += context.OnPublicAdministrationChanged;
        BuildSectionPanel(panelsByKey[StringDecoder.Get(624473710)], [
            ("Nome", nome),
            ("Cognome", cognome),
            (StringDecoder.Get(624573856), clientNameBox),
            (StringDecoder.Get(624450753), LookupTable.WithCopy(clientRecipientCodeBox)),
            (StringDecoder.Get(624573797), clientTaxCodeBox),
            (StringDecoder.Get(624573818), pivaSolo),
            (StringDecoder.Get(624575761), clientAddressBox),
            (StringDecoder.Get(624575786), clientPostalCodeBox),
            (StringDecoder.Get(624575796), clientCityBox),
            (StringDecoder.Get(624575745), clientProvinceBox),
            (StringDecoder.Get(624601095), DialogCaptures.With(clientCountryBox)),
            (StringDecoder.Get(624573772), clientPhoneBox),
            (StringDecoder.Get(624573782), clientPecBox),
            (StringDecoder.Get(624573744), clientIbanBox),
            ("In base ad una ditta", publicAdministrationCheck)
        ], saveClientButton, false);

        TextBox companyPecBox = new() { Name = StringDecoder.Get(624460220) };
        TextBox companyRecipientCodeBox = new() { Name = StringDecoder.Get(624460172), Text = StringDecoder.Get(624583492), CharacterCasing = CharacterCasing.Upper };
        companyRecipientCodeBox.MaxLength = 7;
        companyPecBox.TextChanged += context.OnCompanyPecChanged;
        companyRecipientCodeBox.TextChanged += context.OnCompanyRecipientCodeChanged;
        PopulateRegimes();
        BuildSectionPanel(panelsByKey[StringDecoder.Get(624473759)], [
            (StringDecoder.Get(624601178), companyNameBox),
            (StringDecoder.Get(624573818), companyVatBox),
            (StringDecoder.Get(624573797), companyTaxCodeBox),
            (StringDecoder.Get(624575761), companyAddressBox),
            (StringDecoder.Get(624575786), companyPostalCodeBox),
            (StringDecoder.Get(624575796), companyCityBox),
            (StringDecoder.Get(624575745), companyProvinceBox),
            (StringDecoder.Get(624601095), DialogCaptures.With(companyCountryBox)),
            (StringDecoder.Get(624683264), companyEmailBox),
            (StringDecoder.Get(624573744), companyIbanBox),
            (StringDecoder.Get(624450688), companyPecBox),
            (StringDecoder.Get(624450676), LookupTable.WithCopy(companyRecipientCodeBox)),
            (StringDecoder.Get(624450654), flatRateRegimeCheckBox),
            (StringDecoder.Get(624450604), regimeCombo),
            (StringDecoder.Get(624450561), chargeStampCheckBox)
        ], saveCompanyButton, true);
        LoadCompanyFields();

        foreach (Control field in new Control[] { clientNameBox, clientTaxCodeBox, clientCityBox, clientAddressBox, clientPostalCodeBox, clientProvinceBox, clientCountryBox, clientPecBox, clientPhoneBox, clientIbanBox, clientRecipientCodeBox })
            field.TextChanged += context.OnPartyFieldChanged;
        foreach (TextBox textBox in previousControls.OfType<TextBox>())
            textBox.TextChanged += context.OnPreviousTextChanged;
        foreach (ComboBox combo in new ComboBox[] { documentTypePicker, paymentComboBox, paymentConditionsComboBox })
            combo.SelectedIndexChanged += context.OnComboChanged;
        issueDatePicker.ValueChanged += context.OnIssueDateValueChanged;
        linesGrid.CellValueChanged += context.OnLinesModified;
        linesGrid.RowsRemoved += context.OnLinesModified;
        linesGrid.RowsAdded += context.OnLinesModified;
        RefreshClientSummary();
        ClearSelection();
        ShowPage(StringDecoder.Get(624627011));

        base.ResumeLayout(true);
        if (finalePerTest)
            Shown += context.OnShownForTest;
        FormClosed += context.OnFormClosed;
        Disposed += context.OnDisposed;
        receiptCheckLabel.Click += context.OnSummaryClick;
    }
    private void InitializeComponent() {
        components = new System.ComponentModel.Container();
        clientPicker = new() { Name = "clientPicker", DropDownStyle = ComboBoxStyle.DropDownList };
        clientSearchButton = new() { Name = "exportButton" };
        importButton = new() { Name = "importButton" };
        saveClientButton = new() { Name = "clearButton", Text = "Salva cliente" };
        saveCompanyButton = new() { Name = "searchButton", Text = "Salva azienda" };
        clientNameBox = new() { Name = StringDecoder.Get(624464417) };
        clientTaxCodeBox = new() { Name = StringDecoder.Get(624464443), CharacterCasing = CharacterCasing.Upper };
        clientAddressBox = new() { Name = StringDecoder.Get(624464401) };
        clientPostalCodeBox = new() { Name = StringDecoder.Get(624464871) };
        clientCityBox = new() { Name = StringDecoder.Get(624464887) };
        clientProvinceBox = new() { Name = StringDecoder.Get(624464842) };
        clientCountryBox = new() { Name = StringDecoder.Get(624464800) };
        clientPhoneBox = new() { Name = StringDecoder.Get(624464772) };
        clientPecBox = new() { Name = StringDecoder.Get(624464820) };
        clientIbanBox = new() { Name = StringDecoder.Get(624464793) };
        clientRecipientCodeBox = new() { Name = StringDecoder.Get(624464746) };
        companyNameBox = new();
        companyVatBox = new();
        companyTaxCodeBox = new();
        companyAddressBox = new();
        companyPostalCodeBox = new();
        companyCityBox = new();
        companyProvinceBox = new();
        companyCountryBox = new();
        companyEmailBox = new();
        companyIbanBox = new();
        invoiceNumberBox = new() { Name = "invoiceNumberBox" };
        issueDatePicker = new() { Name = "issueDatePicker" };
        documentTypePicker = new() { Name = "currencyPicker", DropDownStyle = ComboBoxStyle.DropDownList };
        paymentComboBox = new() { Name = "paymentComboBox", DropDownStyle = ComboBoxStyle.DropDownList };
        actionButton = new() { Name = "actionButton" };
        editInvoiceButton = new() { Name = "editInvoiceButton" };
        openPdfButton = new() { Name = "FirstButton" };
        openXmlButton = new() { Name = "LastButton" };
        sendButton = new() { Name = "DeleteButton" };
        ResetButton = new() { Name = "ResetButton" };
        linesGrid = new() { Name = "linesGrid", Location = new(20, 200), Size = new(900, 300) };
        importButton.Click += OnDeliveryDateChanged;
        SuspendLayout();
        Controls.AddRange(new Control[] { invoiceNumberBox, issueDatePicker, documentTypePicker, paymentComboBox, clientPicker, linesGrid });
        ClientSize = new(1344, 861);
        ResumeLayout(false);
    }

    private void InitializeProductGridColumns() {
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrizione" });
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Quantità" });
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "U.M." });
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Prezzo unitario" });
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "IVA %" });
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Natura" });
        linesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Riferimento" });
    }
    private sealed class FormButtonsContext {
        public MainForm Owner = null!;
        public Button FirstButton = null!;
        public Button SecondButton = null!;
        public Button ThirdButton = null!;
        public Button FourthButton = null!;
        public Button FifthButton = null!;

        internal void UpdateFirstButton() => FirstButton.Enabled = Owner.allocationNote == null;
        internal void UpdateSecondButton() => SecondButton.Enabled = Owner.allocationNote == null;
        internal void UpdateFifthButton() => FifthButton.Enabled = Owner.linesGrid.CurrentRow is { IsNewRow: false };
        internal void OnCurrencyChangedForFirst(object? sender, EventArgs e) => UpdateFirstButton();
        internal void OnCurrencyChangedForSecond(object? sender, EventArgs e) => UpdateSecondButton();
        internal void OnInstallmentChangedForThird(object? sender, EventArgs e) => ThirdButton.Visible = Owner.paymentConditionsComboBox.SelectedValue as string == StringDecoder.Get(624683379);
        internal void OnInstallmentChangedForFourth(object? sender, EventArgs e) => FourthButton.Visible = Owner.paymentConditionsComboBox.SelectedValue as string == StringDecoder.Get(624683390);
        internal void OnLinesSelectionChanged(object? sender, EventArgs e) => UpdateFifthButton();
        internal void OnLinesEdited(object? sender, EventArgs e) => UpdateFifthButton();
        internal void OnBrowseClick(object? sender, EventArgs e) => Owner.RunSafely(Owner.ConfigureInvoiceSeries);
        internal void RunReferenceAction() => Owner.FillClientFields(new Client());
        internal void RunThirdCommand() => Owner.OpenWorkContracts();
        internal void RunFourthCommand() => Owner.LoadDeliveryDocument();
        internal void RunExtraCommand() => Owner.EditPriceAdjustments(true);
        /// <summary>Instalments of the payment terms; OK checks them with InstallmentPlan as TP01.</summary>
        internal void RunThirdButtonAction() {
            var data = Owner.EffectiveInvoiceData();
            using var dialog = new Form();
            var layout = DisplayClosure.CreateDialogLayout(dialog, "Rate", 560, 420);
            layout.RowCount = 2;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var grid = DisplayClosure.Grid(("due", "Scadenza"), ("amount", "Importo"));
            grid.Name = "installments"; grid.AllowUserToAddRows = true; grid.AllowUserToDeleteRows = true;
            foreach (var installment in Owner.paymentInstallments) grid.Rows.Add(installment.DueDate.ToString("d"), installment.Amount);
            layout.Controls.Add(grid, 0, 0);
            dialog.ShowWithOkCancel(layout, 1, Owner, () =>
            {
                grid.EndEdit();
                data.Installments = grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).Select(row => new PaymentInstallment { DueDate = DateTime.Parse(Convert.ToString(row.Cells["due"].Value), System.Globalization.CultureInfo.CurrentCulture), Amount = DisplayClosure.Dec(row, "amount") }).ToList();
                data.CondizioniPagamento = CondizioniPagamento.Installments;
                InstallmentPlan.Validate(data);
                Owner.paymentInstallments = data.Installments;
                Owner.UpdateTotals();
                Owner.ClearSelection();
            });
        }
        internal void RunFourthButtonAction() {
            using var dialog = new AdvancePaymentDialog(Owner.EffectiveInvoiceData().NetPayable, Owner.advanceAmount);
            if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
            Owner.advanceAmount = dialog.Amount;
            Owner.UpdateTotals();
            Owner.ClearSelection();
        }
        internal void OnFlatRateRegimeChanged(object? sender, EventArgs e) => Owner.OnFlatRateRegimeCheckChanged(sender, e);
        internal void OnVatNumberChanged(object? sender, EventArgs e) => OnPartyFieldChanged(sender, e);
        internal void OnNameChanged(object? sender, EventArgs e) => OnPartyFieldChanged(sender, e);
        internal void OnPublicAdministrationChanged(object? sender, EventArgs e) => OnPartyFieldChanged(sender, e);
        internal void OnPartyFieldChanged(object? sender, EventArgs e) {
            if (!Owner.isFillingClientFields) Owner.RefreshClientSummary();
        }
        internal void OnCompanyPecChanged(object? sender, EventArgs e) => Owner.RefreshCompanyLabel();
        internal void OnCompanyRecipientCodeChanged(object? sender, EventArgs e) => Owner.RefreshCompanyLabel();
        internal void OnPreviousTextChanged(object? sender, EventArgs e) => Owner.ClearSelection();
        internal void OnComboChanged(object? sender, EventArgs e) {
            Owner.UpdateTotals();
            Owner.ClearSelection();
        }
        internal void OnIssueDateValueChanged(object? sender, EventArgs e) {
            Owner.RefreshInvoiceNumberPreview(Owner.issueDatePicker.Value.Date);
            OnComboChanged(sender, e);
        }
        internal void OnLinesModified(object? sender, EventArgs e) => Owner.ClearSelection();
        internal void OnShownForTest(object? sender, EventArgs e) => Owner.RunSafely(Owner.ShowStartupDialog);
        internal void OnFormClosed(object? sender, FormClosedEventArgs e) => Owner.cancellationSource?.Cancel();
        internal void OnDisposed(object? sender, EventArgs e) => Owner.receiptCheckLabel.Click -= OnSummaryClick;
        internal void OnSummaryClick(object? sender, EventArgs e) {
            if (!string.IsNullOrWhiteSpace(Owner.receiptCheckReport)) MessageBox.Show(Owner, Owner.receiptCheckReport, Owner.receiptCheckLabel.Text);
        }
    }
}
