/*
 * Runs a WinForms dialog that collects a foreign integration document (supplier, original invoice,
 * dates, product lines, currency conversion and an optional foreign variation) and turns the
 * inputs into a FatturaData through Build. The constructor builds the tabs, then loads any seed,
 * then switches on correction, review or edit mode, and wires the event handlers only after that.
 * Small nested helper objects keep a reference back to the form, receive the control events and
 * share its fields: the linked variation, the source file, the correction and the two highlight
 * dictionaries. RefreshSummary calls Build and validation, and passes any exception to ShowError.
 * ShowError matches the message text to the fields it concerns, colours them, and moves focus to
 * the first one.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public sealed partial class ForeignIntegrationForm : Form
{
   /// <summary>
   /// Company that issues the integration; its name and VAT number appear in the header label, and
   /// Build passes it as the first argument of ForeignIntegrationDocuments.Create.
   /// </summary>
   private readonly Company issuer;
   private readonly InvoiceArchive invoiceArchive;
   /// <summary>
   /// Shown only in correction mode, on the correction tab; Build copies its Checked state into the
   /// copied correction's Reviewed flag.
   /// </summary>
   private readonly CheckBox correctionReviewed = new CheckBox { Name =
      StringTable.aph(624669777), AutoSize = true, Text =
      StringTable.aph(624669744) };
   private readonly string outputDirectory;
   private readonly Func<bool> isAllowed;
   /// <summary>
   /// The first four characters of the selected item's text become the document type code (see
   /// SelectedDocumentType), so every item's text must be at least four characters long.
   /// </summary>
   private readonly ComboBox documentType = new ComboBox { Name =
      StringTable.aph(624670166), DropDownStyle = ComboBoxStyle.DropDownList,
      Dock = DockStyle.Fill };
   private readonly TextBox numberBox = new TextBox { Name =
      StringTable.aph(624670120) };
   private readonly TextBox supplierName = new TextBox { Name =
      StringTable.aph(624670140) };
   /// <summary>
   /// Input is limited to two upper-case letters; Build trims it and upper-cases it again with the
   /// invariant culture.
   /// </summary>
   private readonly TextBox supplierCountry = new TextBox { Name =
      StringTable.aph(624670098), MaxLength = 2,
      CharacterCasing = CharacterCasing.Upper };
   private readonly TextBox supplierVatId = new TextBox { Name =
      StringTable.aph(624670055), CharacterCasing = CharacterCasing.Upper };
   private readonly TextBox supplierAddress = new TextBox();
   private readonly TextBox supplierCity = new TextBox();
   /// <summary>
   /// The preset text stays until LoadSeed sets the field, or LinkVariation sets it when the
   /// supplier name is still blank.
   /// </summary>
   private readonly TextBox supplierPostalCode = new TextBox { Text =
      StringTable.aph(624670072) };
   private readonly TextBox originalNumber = new TextBox { Name =
      StringTable.aph(624670020) };
   private readonly TextBox originalSdiId = new TextBox();
   private readonly DateTimePicker originalDate = new DateTimePicker
      { Format = DateTimePickerFormat.Short };
   /// <summary>
   /// Build reads only the .Date part of each picker, so the time of day the picker carries never
   /// reaches the document.
   /// </summary>
   private readonly DateTimePicker receivedDate = new DateTimePicker
      { Name = StringTable.aph(624669984), Format = DateTimePickerFormat.Short };
   private readonly DateTimePicker operationDate = new DateTimePicker
      { Name = StringTable.aph(624670006), Format = DateTimePickerFormat.Short };
   private readonly DateTimePicker documentDate = new DateTimePicker
      { Name = StringTable.aph(624669965), Format = DateTimePickerFormat.Short };
   /// <summary>
   /// The column Names set in the constructor are the keys that ReadLine, ParseCell and markRows
   /// use to read cells. The extra new row that AllowUserToAddRows shows is skipped wherever rows
   /// are read, through IsNewRow.
   /// </summary>
   private readonly DataGridView lines = new DataGridView { Name =
      StringTable.aph(624669983), Dock = DockStyle.Fill,
      AllowUserToAddRows = true, AllowUserToDeleteRows = true,
      AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
      BackgroundColor = Color.White };
   private readonly CheckBox scopeConfirmed = new CheckBox { Name =
      StringTable.aph(624670450), AutoSize = false, Dock = DockStyle.Fill,
      Text = StringTable.aph(624670407) };
   private readonly Label summaryLabel = new Label { Name =
      StringTable.aph(624670281), Dock = DockStyle.Fill };
   private readonly TextBox detailsBox = new TextBox { Name =
      StringTable.aph(624670301), Multiline = true, ReadOnly = true,
      Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
   private readonly Button generateButton = new Button { Name =
      StringTable.aph(624670257), Text = StringTable.aph(624670218),
      AutoSize = true };
   /// <summary>
   /// Non-null in edit mode; the constructor then makes the number read-only and changes the
   /// generate button's caption.
   /// </summary>
   private EditableInvoice? editedInvoice;
   private bool isCorrection;
   /// <summary>
   /// Set only by LoadSeed from the seed's integration. When it is non-null, the constructor
   /// requires its phase to match and adds the correction tab.
   /// </summary>
   private ForeignCorrection? foreignCorrection;
   /// <summary>
   /// Both stay empty unless LoadSeed copies them from the seed; LinkVariation treats an empty
   /// sourcePath as "no source file", and the preview tab loads the PDF only when sourcePath names
   /// an existing file.
   /// </summary>
   private string sourcePath = string.Empty, sourceHash = string.Empty;
   private string? generatedPath;
   private FatturaData? reviewedData;
   private readonly ComboBox currency = new ComboBox { Name =
      StringTable.aph(624670699), DropDownStyle = ComboBoxStyle.DropDownList };
   /// <summary>
   /// Eight decimal places with a minimum of 0. Loaders clamp stored values into [0, Maximum]
   /// because setting a NumericUpDown Value outside its range throws. LinkVariation treats 0 as "no
   /// rate entered yet".
   /// </summary>
   private readonly NumericUpDown rate = new NumericUpDown { Name =
      StringTable.aph(624670657), DecimalPlaces = 8, Minimum = 0m,
      Maximum = 999999999m, Increment = 0.0001m, ThousandsSeparator = false };
   private readonly DateTimePicker rateDate = new DateTimePicker { Name =
      StringTable.aph(624670683), Format = DateTimePickerFormat.Short };
   private readonly ComboBox dateBasis = new ComboBox { Name =
      StringTable.aph(624670645), DropDownStyle = ComboBoxStyle.DropDownList };
   private readonly TextBox rateSource = new TextBox { Name =
      StringTable.aph(624670608), MaxLength = 120 };
   private readonly TextBox previousDateReason = new TextBox { Name =
      StringTable.aph(624670572), MaxLength = 120 };
   private readonly TextBox originalTotal = new TextBox { Name =
      StringTable.aph(624670540) };
   private readonly CheckBox conversionReviewed = new CheckBox { Name =
      StringTable.aph(624670503), AutoSize = true, Text =
      StringTable.aph(624670468) };
   /// <summary>
   /// referenceToReview is fixed in the constructor: it is true only when a review text is given
   /// and contains a particular table string.
   /// </summary>
   private bool rateCheckRunning, rateCheckPassed, referenceToReview;
   private string? checkedRateKey;
   /// <summary>
   /// Created in AttachValidation and disposed with the form; the ?. calls cover the period before
   /// it exists.
   /// </summary>
   private ErrorProvider? errorProvider;
   /// <summary>
   /// Remembers each highlighted control's colours from before the first highlight, so
   /// RestoreColors can put them back and remove the entry.
   /// </summary>
   private readonly Dictionary<Control, (Color Back, Color Fore)>
      highlighted = [ ];
   /// <summary>
   /// Holds a cloned style for each cell that markRows has coloured; ClearErrors and
   /// OnCellValueChanged restore the clone.
   /// </summary>
   private readonly Dictionary<DataGridViewCell, DataGridViewCellStyle>
      highlightedCells = [ ];
   /// <summary>
   /// Both combo boxes are declared in one statement. Index 0 of variationKind means no variation,
   /// 1 a credit note and 2 a debit note; BuildVariation and markRows both rely on this order.
   /// </summary>
   private readonly ComboBox variationKind = new ComboBox { Name =
      "e-variation-kind",
      DropDownStyle = ComboBoxStyle.DropDownList }, variationTarget = new ComboBox {
      Name = StringTable.aph(624668850), DropDownStyle = ComboBoxStyle
      .DropDownList };
   private readonly TextBox variationReason = new TextBox { Name =
      "e-variation-reason", MaxLength = 180 };
   /// <summary>
   /// A MaximumSize height of 0 leaves the height unbounded, so with AutoSize the label wraps at
   /// 950 pixels and grows downwards.
   /// </summary>
   private readonly Label variationOutcome = new Label
      { Name = "e-variation-outcome", AutoSize = true, MaximumSize =
      new Size(950, 0) };
   private readonly CheckBox variationReviewed = new CheckBox { Name =
      "e-variation-reviewed", AutoSize = true, Text =
      "Ho verificato gli importi già indicati nel documento originale" };
   /// <summary>
   /// The foreign variation linked to an archived invoice, set by LinkVariation or LoadVariation.
   /// BuildVariation works on a copy of it and never changes this instance.
   /// </summary>
   private ForeignVariation? variation;

   /// <summary>
   /// Every argument after allowed is optional: seed prefills the fields, edit and correction
   /// switch on edit mode, and a non-null reviewText switches on review mode with a preview tab and
   /// an optional approval callback. The steps run in a fixed order. The layout comes first, then
   /// the conversion and variation tabs, then the seed. The correction and review adjustments
   /// follow, and the handlers come last, so loading the seed does not raise the handlers wired at
   /// the end.
   /// </summary>
   public ForeignIntegrationForm(Company issuer, InvoiceArchive invoiceArchive,
      string output, Func<bool> allowed, FatturaData? seed = null,
      EditableInvoice? edit = null, bool correction = false,
      string? reviewText = null, Action<FatturaData>? approveReview = null,
      string? suggestedDocumentType = null)
   {
      // FormState carries the review text, the approval callback and the owning form to the event
      // handlers; LayoutHost carries the layout panels and tabs that the constructor and later
      // handlers share.
      var state = new FormState { ReviewText = reviewText,
         ApproveReview = approveReview, Owner = this };
      var host = new LayoutHost { state = state };
      // With no review text the ?? gives false.
      referenceToReview = host.state.ReviewText?.Contains(
         StringTable.aph(624669132)) ?? false;
      this.issuer = issuer;
      this.invoiceArchive = invoiceArchive;
      outputDirectory = output;
      isAllowed = allowed;
      editedInvoice = edit;
      isCorrection = correction;
      Text = StringTable.aph(624669104);
      Font = new Font(StringTable.aph(624615774), 10f);
      Size = new Size(1220, 920);
      MinimumSize = new Size(1000, 800);
      StartPosition = FormStartPosition.CenterParent;
      BackColor = Color.FromArgb(243, 246, 250);

      // There are five rows: a header, the tabs, the scope check box, the actions and the results.
      // In the loop a height of 0 becomes a 100 % percent row, so the tabs take all the space the
      // fixed rows (76, 60, 46 and 95 pixels) leave.
      host.mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill,
         Padding = new Padding(16), ColumnCount = 1, RowCount = 5 };
      host.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      foreach ( var height in new[] { 76, 0, 60, 46, 95 } )
         host.mainLayout.RowStyles.Add(new RowStyle(height == 0 ?
            SizeType.Percent : SizeType.Absolute, height == 0 ? 100 : height));
      Controls.Add(host.mainLayout);
      host.mainLayout.Controls.Add(new Label { Dock = DockStyle.Fill, Text =
         $"{StringTable.aph(624669028)}{this.issuer.Denominazione}{
         StringTable.aph(624613983)}{this.issuer.PartitaIva}{
         StringTable.aph(624669001)}" }, 0, 0);
      host.tabs = new StyledTabControl();
      var dataTab = new TabPage(StringTable.aph(624669308));
      var linesTab = new TabPage(StringTable.aph(624669277));
      host.tabs.TabPages.AddRange(new[] { dataTab, linesTab });
      host.mainLayout.Controls.Add(host.tabs, 0, 1);

      // Two 50 % columns. AddField places each label and field; nextRow is reset to 0 so that the
      // refresh button's row can be worked out from where the fields end.
      host.conversionLayout = new TableLayoutPanel { Dock = DockStyle.Top,
         AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
      host.conversionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
      host.conversionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
      dataTab.AutoScroll = true;
      dataTab.Controls.Add(host.conversionLayout);
      host.nextRow = 0;
      // Three document types, the first selected by default; review mode may clear the selection
      // or replace it later in the constructor.
      documentType.Items.AddRange(new object[] { StringTable.aph(624669245),
         StringTable.aph(624669681), StringTable.aph(624669600) });
      documentType.SelectedIndex = 0;
      host.AddField(StringTable.aph(624669536), documentType);
      host.AddField(StringTable.aph(624669513), numberBox);
      host.AddField(StringTable.aph(624669486), supplierName);
      host.AddField(StringTable.aph(624669445), supplierCountry);
      host.AddField(StringTable.aph(624667881), supplierVatId);
      host.AddField(StringTable.aph(624667867), supplierAddress);
      host.AddField(StringTable.aph(624667825), supplierCity);
      host.AddField(StringTable.aph(624667780), supplierPostalCode);
      host.AddField(StringTable.aph(624667760), originalNumber);
      host.AddField(StringTable.aph(624667694), originalDate);
      host.AddField(StringTable.aph(624667665), receivedDate);
      host.AddField(StringTable.aph(624668142), operationDate);
      host.AddField(StringTable.aph(624668114), documentDate);
      host.AddField(StringTable.aph(624668079), originalSdiId);
      var refreshLines = new Button { Text = StringTable.aph(624668002),
         AutoSize = true };
      refreshLines.Click += state.OnLinesChanged;
      // (nextRow + 1) / 2 is integer division that rounds up, so for example a nextRow of 13 or 14
      // both give row 7, the row just after the fields.
      host.conversionLayout.Controls.Add(refreshLines, 0, (host.nextRow + 1) / 2);

      var linesLayout = new TableLayoutPanel { Dock = DockStyle.Fill,
         ColumnCount = 1, RowCount = 3, Padding = new Padding(10) };
      linesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      linesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75F));
      linesLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      linesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
      linesTab.Controls.Add(linesLayout);
      linesLayout.Controls.Add(new Label { Dock = DockStyle.Fill, Text =
         StringTable.aph(624667937) }, 0, 0);
      // Each tuple gives the column Name (the key used in code), the header text shown to the
      // user, and a FillWeight relative to the other columns; 300 against 65 makes the description
      // column about 4.6 times as wide as quantity.
      foreach ( var (name, header, weight) in new[] {
         ("Descrizione", StringTable.aph(624685969), 300),
         ("Quantita", StringTable.aph(624668476), 65),
         ("Prezzo unitario", StringTable.aph(624668427), 110),
         ("Aliquota IVA", StringTable.aph(624666857), 80) } )
         lines.Columns.Add(new DataGridViewTextBoxColumn { Name = name,
            HeaderText = header, FillWeight = weight });
      // The same shared handler also serves the "Applica al modulo" button on the conversion tab.
      lines.DefaultValuesNeeded += Callbacks.Shared.OnRowDefaultsOrApplyOriginal;
      linesLayout.Controls.Add(lines, 0, 1);
      var addLine = new Button { Text = StringTable.aph(624666878),
         AutoSize = true, Dock = DockStyle.Left };
      addLine.Click += state.OnAddLineClick;
      linesLayout.Controls.Add(addLine, 0, 2);
      // The scope check box sits in the main layout, outside the tabs, so it stays visible
      // whichever tab is open.
      host.mainLayout.Controls.Add(scopeConfirmed, 0, 2);

      var actions = new FlowLayoutPanel { Dock = DockStyle.Fill,
         WrapContents = false, AutoScroll = true };
      var browse = new Button { Text = StringTable.aph(624666845),
         AutoSize = true };
      browse.Click += state.OnBrowseClick;
      actions.Controls.Add(browse);
      actions.Controls.Add(generateButton);
      host.mainLayout.SizeChanged += host.OnMainLayoutResized;
      // In review mode the primary button has a different caption; both captions call the same
      // click handler.
      var primary = new Button { Text = state.ReviewText != null ?
         StringTable.aph(624666806) : StringTable.aph(624560255),
         AutoSize = true };
      primary.Click += state.OnPrimaryActionClick;
      actions.Controls.Add(primary);
      host.mainLayout.Controls.Add(actions, 0, 3);

      var results = new TableLayoutPanel { Dock = DockStyle.Fill,
         ColumnCount = 1, RowCount = 2 };
      results.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      results.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
      results.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      results.Controls.Add(summaryLabel, 0, 0);
      results.Controls.Add(detailsBox, 0, 1);
      host.mainLayout.Controls.Add(results, 0, 4);

      // Proposes the next free number in the archive for the current year; LoadSeed replaces it
      // only when the seed carries a non-empty number.
      numberBox.Text = ForeignIntegrationDocuments.NextNumber(
         this.invoiceArchive, DateTime.Today.Year);
      // Tabs are added in this order: data, lines, conversion and variation, then the optional
      // correction and preview tabs.
      AddConversionTab(host.tabs);
      AddVariationTab(host.tabs);
      // LoadSeed is what sets foreignCorrection, so the correction block below must run after it.
      if ( seed is not null ) LoadSeed(seed);
      if ( foreignCorrection is not null )
      {
         // A correction in any other phase makes the constructor throw, so no form is created for
         // it.
         if ( foreignCorrection.Phase != StringTable.aph(624675303) )
            throw new UserActionException(StringTable.aph(624666763));
         Text = StringTable.aph(624667121);
         // A correction may not change the document type or the variation, so those inputs are
         // locked here.
         documentType.Enabled = false;
         variationKind.Enabled = false;
         variationTarget.Enabled = false;
         variationReason.Enabled = false;
         var correctionTab = new TabPage(StringTable.aph(624667045))
            { AutoScroll = true };
         var notes = new FlowLayoutPanel { Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(16) };
         correctionTab.Controls.Add(notes);
         host.tabs.TabPages.Add(correctionTab);
         notes.Controls.Add(new Label { AutoSize = true, MaximumSize =
            new Size(880, 0), Text = string.Join(StringTable.aph(624582368),
            foreignCorrection.Notes()) + StringTable.aph(624667016) });
         correctionReviewed.MaximumSize = new Size(860, 0);
         notes.Controls.Add(correctionReviewed);
         // Opens the dialog on the correction notes so the user sees them before editing.
         host.tabs.SelectedTab = correctionTab;
      }
      // Review mode: the number is fixed, line refresh is disabled, and the supplier fields are
      // coloured by whether they hold text.
      if ( host.state.ReviewText != null )
      {
         var correctionPreview = new CorrectionPreview { layoutHost = host };
         Text = StringTable.aph(624667388);
         generateButton.Text = StringTable.aph(624667315);
         refreshLines.Enabled = false;
         numberBox.ReadOnly = true;
         scopeConfirmed.Text = StringTable.aph(624667282);
         // Blank fields turn MistyRose and filled ones LemonChiffon. Highlight later records
         // whichever of these colours is current, so clearing an error brings that colour back.
         foreach ( var box in new[] { supplierName, supplierCountry,
                  supplierVatId, supplierAddress, supplierCity,
                  supplierPostalCode, originalNumber } )
            box.BackColor = string.IsNullOrWhiteSpace(box.Text) ?
               Color.MistyRose : Color.LemonChiffon;
         // Unless the seed says its scope was confirmed, the type is cleared so the user has to
         // choose it; Build throws while no type is selected.
         if ( seed?.ForeignIntegration?.ScopeConfirmed != true )
            documentType.SelectedIndex = -1;
         if ( seed?.ForeignIntegration?.ScopeConfirmed != true &&
            ForeignIntegration.Supported(suggestedDocumentType ?? string.Empty) )
         {
            // Indices 0, 1 and 2 stand for TD17, TD18 and TD19, as in LoadSeed and LinkVariation;
            // any other supported type falls to index 2.
            documentType.SelectedIndex = suggestedDocumentType == "TD17" ? 0 :
               suggestedDocumentType == "TD18" ? 1 : 2;
            documentType.BackColor = Color.LemonChiffon;
         }
         // The preview tab shows the review text on the left and, once the tab is opened, the
         // source PDF on the right.
         correctionPreview.PreviewTab = new TabPage(StringTable.aph(624667577));
         correctionPreview.layoutHost.tabs.TabPages.Add(correctionPreview.PreviewTab);
         correctionPreview.splitter = new SplitContainer { Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical, SplitterDistance = 580 };
         correctionPreview.PreviewTab.Controls.Add(correctionPreview.splitter);
         correctionPreview.splitter.Panel1.Controls.Add(new TextBox { Name =
            StringTable.aph(624667550), Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = true, Dock = DockStyle.Fill,
            Text = correctionPreview.layoutHost.state.ReviewText });
         correctionPreview.preview = new PecPdfPreview(Path.Combine(
            Paths.StateDir, StringTable.aph(624667513))) { Dock = DockStyle.Fill };
         correctionPreview.splitter.Panel2.Controls.Add(correctionPreview.preview);
         // Starting at false lets the first selection of the preview tab load the PDF once.
         correctionPreview.isPreviewLoaded = false;
         correctionPreview.layoutHost.tabs.SelectedIndexChanged +=
            correctionPreview.OnTabChanged;
         detailsBox.Text = StringTable.aph(624667475);
      }
      // In edit mode the number is fixed; the document date stays editable only when the edit is
      // not a correction.
      if ( editedInvoice is not null )
      {
         numberBox.ReadOnly = true;
         documentDate.Enabled = !isCorrection;
         generateButton.Text = isCorrection ? StringTable.aph(624665745) :
            StringTable.aph(624670913);
      }
      // These handlers are attached after the seed and the mode settings, so the values set above
      // do not raise them.
      receivedDate.ValueChanged += state.OnReceivedDateChanged;
      operationDate.ValueChanged += state.OnOperationDateChangedInForm;
      supplierCountry.TextChanged += state.OnCountryChanged;
      documentType.SelectedIndexChanged += state.OnDocumentTypeChanged;
      generateButton.Click += state.OnActionClick;
      if ( host.state.ReviewText == null )
         detailsBox.Text = StringTable.aph(624665712);
      foreach ( var box in new[] { supplierName, supplierCountry, supplierVatId,
               supplierAddress, supplierCity, supplierPostalCode,
               originalNumber, originalSdiId, numberBox } )
         box.TextChanged += state.OnFieldTextChanged;
      foreach ( var picker in new[] { originalDate, receivedDate,
               operationDate, documentDate } )
         picker.ValueChanged += state.OnFieldDateChanged;
      // Must follow the state handlers, so each control's watcher runs after them on the same
      // event.
      AttachValidation();

      // A second handler on the same event; WinForms calls handlers in subscription order, so this
      // one runs after OnDocumentTypeChanged and the validation watcher.
      documentType.SelectedIndexChanged += state.OnDocumentTypeRefresh;
      // OnLinesChanged is added after AttachValidation's OnCellValueChanged, so a cell's highlight
      // is cleared before the lines are processed.
      lines.CellValueChanged += state.OnLinesChanged;
      lines.RowsRemoved += state.OnLinesChanged;
   }

   /// <summary>
   /// Stays null until a generate handler sets it through the private setter.
   /// </summary>
   public string? GeneratedPath
   {
      get => generatedPath; private set => generatedPath = value;
   }
   /// <summary>
   /// Stays null unless a review handler sets it.
   /// </summary>
   public FatturaData? ReviewedData { get => reviewedData; private set => reviewedData = value; }
   /// <summary>
   /// Returns an empty string when nothing is selected, otherwise the first four characters of the
   /// item's text.
   /// </summary>
   private string SelectedDocumentType()
      { var selected = documentType.SelectedItem; var text = selected?.ToString();
        return text?.Substring(0, 4) ?? string.Empty; }
   /// <summary>
   /// Builds the document from the current inputs and throws UserActionException for anything
   /// missing or unparseable. The lines are read as original-currency values; for a non-EUR
   /// currency the conversion object turns them into euro lines, while for EUR with a variation the
   /// variation supplies the euro lines.
   /// </summary>
   public FatturaData Build()
   {
      if ( documentType.SelectedIndex < 0 ) throw new UserActionException
         ("Scegliere il tipo documento");
      // Commits a cell that is still being edited, so its value is part of the rows read below.
      lines.EndEdit();
      // The empty currency item gives an empty Text, which is rejected here.
      if ( currency.Text.Length == 0 ) throw new UserActionException
         ("Scegliere la valuta del documento originale");
      var integration = new ForeignIntegration {
          OriginalNumber = originalNumber.Text.Trim(),
          OriginalDate = originalDate.Value.Date,
          OriginalSdiId = originalSdiId.Text.Trim(), ReceivedAt = receivedDate.Value.Date,
          OperationAt = operationDate.Value.Date,
          SourcePath = sourcePath, SourceHash = sourceHash,
          SourceCurrency = currency.Text,
          ScopeConfirmed = scopeConfirmed.Checked };
      // The supplier's fiscal regime is a fixed table value, and its recipient code is always
      // empty.
      var supplier = new Company { Denominazione = supplierName.Text.Trim(),
          PartitaIva = supplierVatId.Text.Trim().ToUpperInvariant(),
          Nazione = supplierCountry.Text.Trim().ToUpperInvariant(),
          Indirizzo = supplierAddress.Text.Trim(), Comune = supplierCity.Text.Trim(),
          CAP = supplierPostalCode.Text.Trim(),
          RegimeFiscale = StringTable.aph(624583506),
          CodiceDestinatario = string.Empty };
      // Select runs after the Where, so the index counts only real rows; a cell that fails to
      // parse throws from ReadLine with the row number.
      var invoiceLines = lines.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
         .Select((row, i) => ReadLine(row, i)).ToList();
      integration.Variation = BuildVariation(invoiceLines);
      // The JSON round trip gives a separate copy, so setting Reviewed here leaves the loaded
      // foreignCorrection unchanged between builds.
      if ( foreignCorrection is not null )
      { integration.Correction = JsonSerializer.Deserialize<ForeignCorrection>
           (JsonSerializer.Serialize(foreignCorrection))!;
        integration.Correction.Reviewed = correctionReviewed.Checked; }
      // Any currency other than "EUR" gets a conversion. ConvertLines takes the variation's sign,
      // or 1 when there is no variation.
      if ( integration.SourceCurrency != "EUR" )
      { integration.CurrencyConversion = BuildConversion(invoiceLines);
        invoiceLines = integration.CurrencyConversion.ConvertLines
           (integration.Variation?.Sign ?? 1); }
      else if ( integration.Variation is not null )
         invoiceLines = integration.Variation.EuroLines();
      // The document type, number and date are taken here; Create assembles the final FatturaData.
      return ForeignIntegrationDocuments.Create (issuer, supplier, SelectedDocumentType(),
         numberBox.Text.Trim(), documentDate.Value.Date, integration, invoiceLines);
   }
   /// <summary>
   /// Copies a saved document back into the inputs. Build treats the grid as original-currency
   /// lines, so the variation's or conversion's stored original lines are preferred over
   /// seed.Linee.
   /// </summary>
   private void LoadSeed(FatturaData seed)
   {
      var integration = seed.ForeignIntegration;
      foreignCorrection = integration.Correction;
      // Types other than TD17, TD18 and TD19 give -1 and leave no type selected.
      documentType.SelectedIndex = Array.IndexOf(
         new[] { "TD17", "TD18", "TD19" },
         seed.Documento.TipoDocumento);
      supplierName.Text = seed.Cedente.Denominazione; supplierCountry.Text = seed.Cedente.Nazione;
      supplierVatId.Text = seed.Cedente.PartitaIva; supplierAddress.Text = seed.Cedente.Indirizzo;
      supplierCity.Text = seed.Cedente.Comune; supplierPostalCode.Text = seed.Cedente.CAP;
      originalNumber.Text = integration.OriginalNumber;
      originalDate.Value = integration.OriginalDate;
      receivedDate.Value = integration.ReceivedAt;
      operationDate.Value = integration.OperationAt;
      documentDate.Value = seed.Documento.Data;
      originalSdiId.Text = integration.OriginalSdiId;
      sourcePath = integration.SourcePath; sourceHash = integration.SourceHash;
      // Loading the conversion first sets the currency; LinkVariation later consults that
      // currency.
      LoadConversion(integration);
      // An empty seed number keeps the number proposed from the archive.
      if ( seed.Documento.Numero.Length > 0 )
         numberBox.Text = seed.Documento.Numero;
      // Sets variationKind and variation before the lines are added.
      LoadVariation(integration.Variation);
      if ( integration.Variation is not null &&
         integration.Variation.OriginalLines.Count > 0 )
         foreach ( var line in integration.Variation.OriginalLines )
            lines.Rows.Add(line.Description, line.Quantity, line.UnitPrice,
               line.VatRate);
      else if ( integration.CurrencyConversion is not null &&
               integration.CurrencyConversion.Lines.Count > 0 )
         foreach ( var line in integration.CurrencyConversion.Lines )
            lines.Rows.Add(line.Description, line.Quantity, line.UnitPrice,
               line.VatRate);
      else
         foreach ( var riga in seed.Linee )
            lines.Rows.Add(riga.Descrizione, riga.Quantita, riga.PrezzoUnitario,
               riga.AliquotaIva);
   }
   /// <summary>
   /// Rebuilds and validates on demand without saving anything. Old highlights are cleared first;
   /// on success the totals and due date are shown, otherwise ShowError marks the fields that
   /// caused the failure.
   /// </summary>
   private void RefreshSummary()
   {
      try {
         ClearErrors();
         var data = Build();
         ForeignIntegration.Validate(data);
         summaryLabel.Text = $"Imponibile: {data.TotaleImponibile:N2}; imposta: {
            data.TotaleIva:N2}; totale: {data.Totale:N2}{StringTable.aph(624598555)}";
         detailsBox.Text = $"Scadenza: {data.ForeignIntegration.DueDate(data):d}" +
            StringTable.aph(624666358);
      } catch ( Exception e ) { ShowError(e); }
   }
   /// <summary>
   /// Builds the conversion tab and wires its inputs to a ConversionPanel, which handles their
   /// events using this form's fields.
   /// </summary>
   private void AddConversionTab(TabControl tabs)
   {
      var panel = new ConversionPanel { form = this };
      var tab = new TabPage("I. Integrazione del cedente"){ AutoScroll = true };
      tabs.TabPages.Add(tab);

      panel.layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize =
         true, ColumnCount = 1, Padding = new Padding(16) };
      panel.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      tab.Controls.Add(panel.layout);

      panel.layout.Controls.Add(new Label { AutoSize = true, MaximumSize =
         new Size(850, 0),
         Text = "I. Integrazione. Si seleziona un documento emesso sul " +
         "territorio dello Stato. L’aliquota resta a 0 e il cessionario è " +
         "quello originario, senza identificativo SDI né destinatario. " +
         "Non genera cessioni intraunionali né plafond di esportatore." });

      // The leading empty item lets LoadConversion show "no currency" when a stored code is not in
      // the list, and Build then rejects it.
      currency.Items.Add(string.Empty);
      currency.Items.AddRange(FatturaPA.Core.ForeignCurrencyConversion
         .Currencies.Cast<object>().ToArray());
      currency.SelectedItem = "EUR";

      // Item order maps to "OperationDate", "OriginalInvoiceDate" and "InvoiceDate" in
      // BuildConversion and back in LoadConversion.
      dateBasis.Items.AddRange(["data della consegna al cedente",
         "data della scadenza della fattura", "data del documento"]);
      dateBasis.SelectedIndex = 0;
      panel.AddField("Valuta del documento originale", currency);
      panel.AddField("EUR per 1 unità", rate);
      panel.AddField("Data del documento", dateBasis);
      panel.AddField("Data del tasso", rateDate);
      panel.AddField("Fonte del tasso", rateSource);
      panel.AddField("Data non riportata", previousDateReason);
      panel.AddField("Totale originale", originalTotal);
      panel.layout.Controls.Add(conversionReviewed);
      panel.notesBox = new TextBox
      { Name = "reviewed-original", Multiline = true, ReadOnly = true,
        ScrollBars = ScrollBars.Vertical, Height = 150,
        Dock = DockStyle.Top };
      // The button that imports the original PDF and the read-only notes box below it are handled
      // by the same panel.
      var model = new Button { Name = "load-original-pdf", Text =
         "Importa documento originale PDF", AutoSize = true };
      model.Click += panel.OnLoadOriginalPdfClick;
      panel.layout.Controls.Add(model); panel.layout.Controls.Add(panel.notesBox);
      var app = new Button { Text = "Applica al modulo", AutoSize = true };
      // Uses the same shared handler as the grid's DefaultValuesNeeded event.
      app.Click += Callbacks.Shared.OnRowDefaultsOrApplyOriginal;
      panel.layout.Controls.Add(app);
      // The rate-check button and its note go after the apply button, in the same column.
      AddRateCheck(panel.layout);
      panel.layout.Controls.Add(new Label { AutoSize = true, MaximumSize =
         new Size(850, 0), Text = StringTable.aph(624665127) });
      currency.SelectedIndexChanged += panel.OnCurrencyChanged;
      rate.ValueChanged += panel.OnUnitsChanged;
      rateDate.ValueChanged += panel.OnRateDateChanged;
      dateBasis.SelectedIndexChanged += panel.OnDateBasisChanged;
      rateSource.TextChanged += panel.OnRateSourceChanged;
      previousDateReason.TextChanged += panel.OnPreviousReasonChanged;
      originalTotal.TextChanged += panel.OnOriginalTotalChanged;
      // Sets the enabled state of the rate fields for the initial EUR selection before the user
      // changes anything.
      panel.UpdateRateFieldsEnabled();
   }
   /// <summary>
   /// A blank field gives null. Otherwise the text is parsed with the current culture, where
   /// NumberStyles.Number allows thousands separators: under an Italian culture "1.234,50" gives
   /// 1234.50. Text that does not parse throws. Both the conversion and the variation use this
   /// total.
   /// </summary>
   private decimal? ParseOriginalTotal()
   {
      decimal? value = null;
      if ( !string.IsNullOrWhiteSpace(originalTotal.Text) )
      {
         if ( !decimal.TryParse(originalTotal.Text, NumberStyles.Number,
               CultureInfo.CurrentCulture, out var parsed) )
            throw new UserActionException("Totale originale non valido");
         value = parsed;
      }

      return value;
   }
   /// <summary>
   /// The rate's value is stored as UnitsPerEuro. A date-basis index of -1 falls to "OperationDate"
   /// like index 0, and the lines are copied field by field as ForeignCurrencyLine objects.
   /// </summary>
   private ForeignCurrencyConversion BuildConversion
      (List<Linea> originalLines) => new ForeignCurrencyConversion {
         UnitsPerEuro = rate.Value, RateDate = rateDate.Value.Date,
         DateBasis = dateBasis.SelectedIndex == 2 ? "InvoiceDate" : dateBasis.
            SelectedIndex == 1 ? "OriginalInvoiceDate" : "OperationDate",
         RateSource = rateSource.Text.Trim(), PreviousDateReason =
            previousDateReason.Text.Trim(),
         Reviewed = conversionReviewed.Checked, OriginalTotal = ParseOriginalTotal(),
         Lines = originalLines.Select(line => new ForeignCurrencyLine {
            Description = line.Descrizione, Quantity = line.Quantita,
            UnitPrice = line.PrezzoUnitario, VatRate = line.AliquotaIva }).ToList() };
   /// <summary>
   /// Restores the conversion inputs from a saved integration. The currency is set even when there
   /// is no stored conversion, and the reviewed box is always cleared so the user has to confirm
   /// the values again.
   /// </summary>
   private void LoadConversion(ForeignIntegration integration)
   {
      currency.SelectedItem = FatturaPA.Core.ForeignCurrencyConversion.Currencies
         .Contains(integration.SourceCurrency) ? integration.SourceCurrency : string.Empty;
      var c = integration.CurrencyConversion; if ( c is null ) return;
      rate.Value = Math.Clamp(c.UnitsPerEuro, 0, rate.Maximum);
      // A default RateDate means no rate date was saved, so the picker keeps its current value.
      if ( c.RateDate != default ) rateDate.Value = c.RateDate;
      // Any unknown basis text loads as index 0, the operation date.
      dateBasis.SelectedIndex = c.DateBasis == "InvoiceDate" ? 2 : c.DateBasis ==
         "OriginalInvoiceDate" ? 1 : 0;
      rateSource.Text = c.RateSource; previousDateReason.Text = c.PreviousDateReason;
      originalTotal.Text = c.OriginalTotal?.ToString(CultureInfo.CurrentCulture) ??
         string.Empty;
      conversionReviewed.Checked = false;
   }
   /// <summary>
   /// The key joins the currency, the original and operation dates in round-trip "O" format, and
   /// the date-basis index, for example "USD:&lt;date&gt;:&lt;date&gt;:0". The rate value and the
   /// source are not part of it.
   /// </summary>
   private string RateKey()
      => $"{currency.Text}:{originalDate.Value.Date:O}:{operationDate.Value.Date:O}:{dateBasis.SelectedIndex}";
   /// <summary>
   /// Adds the ECB rate-check button and its note, and routes the form's Shown event and every
   /// input the rate depends on to one RateRefreshPanel.
   /// </summary>
   private void AddRateCheck(TableLayoutPanel layout)
   {
      var panel = new RateRefreshPanel { form = this };
      panel.refreshButton = new Button { Name = "dcmRateoComposto", Text =
         "Verifica cambio ufficiale BCE e compila i ratei", AutoSize = true };
      panel.noteLabel = new Label { Name = "dcmEsitoRateoComposto",
         AutoSize = true, MaximumSize = new Size(850, 0),
         Text = "La verifica confronta il cambio inserito con la " +
            "pubblicazione BCE della data del tasso; in caso di festivo " +
            "e previo esito positivo propone l’effettiva data di " +
            "esportazione. Il prospetto viene eseguito solo dopo la " +
            "conferma finale." };
      layout.Controls.Add(panel.refreshButton); layout.Controls.Add(panel.noteLabel);
      panel.refreshButton.Click += panel.OnRefreshClick;
      Shown += panel.OnShown;
      currency.SelectedIndexChanged += panel.OnCurrencySelected;
      originalDate.ValueChanged += panel.OnOriginalDateChanged;
      operationDate.ValueChanged += panel.OnOperationDateChanged;
      dateBasis.SelectedIndexChanged += panel.OnDateBasisSelected;
      rate.ValueChanged += panel.OnRateUnitsChanged;
      rateSource.TextChanged += panel.OnRateSourceTextChanged;
      rateDate.ValueChanged += panel.OnRateDateChangedInPanel;
      previousDateReason.TextChanged += panel.OnPreviousReasonTextChanged;
   }
   /// <summary>
   /// Sets up the ErrorProvider and attaches one watcher per input. The type checks choose the
   /// event that carries each kind of change, and TextChanged is used only for controls that are
   /// none of the listed types.
   /// </summary>
   private void AttachValidation()
   {
      errorProvider = new ErrorProvider { ContainerControl = this,
         BlinkStyle = ErrorBlinkStyle.NeverBlink };
      Disposed += OnDisposed;
      // These fields get names only here; the fields declared with a name get it at construction.
      supplierAddress.Name = StringTable.aph(624663967);
      supplierCity.Name = StringTable.aph(624663924);
      supplierPostalCode.Name = StringTable.aph(624663878);
      originalDate.Name = StringTable.aph(624663898);
      originalSdiId.Name = StringTable.aph(624663860);
      foreach ( var control in new Control[] { documentType, supplierName,
               supplierCountry, supplierVatId, supplierAddress, supplierCity,
               supplierPostalCode, originalNumber, originalSdiId, numberBox,
               currency, rate, rateDate, dateBasis, rateSource,
               previousDateReason, originalTotal, variationKind,
               variationTarget, variationReason, originalDate, receivedDate,
               operationDate, documentDate } )
      {
         var watcher = new ControlWatcher { form = this, control = control };
         if ( watcher.control is DateTimePicker picker )
            picker.ValueChanged += watcher.OnDateChanged;
         else if ( watcher.control is NumericUpDown number )
            number.ValueChanged += watcher.OnNumberChanged;
         else if ( watcher.control is ComboBox combo )
            combo.SelectedIndexChanged += watcher.OnComboChanged;
         else
            watcher.control.TextChanged += watcher.OnTextChanged;
      }
      // Check boxes are watched through CheckedChanged.
      foreach ( var checkBox in new[] { scopeConfirmed, conversionReviewed,
               variationReviewed, correctionReviewed } )
      {
         var watcher = new CheckBoxWatcher { form = this, checkBox = checkBox };
         watcher.checkBox.CheckedChanged += watcher.OnCheckedChanged;
      }
      lines.CellValueChanged += OnCellValueChanged;
   }

   /// <summary>
   /// Returns the control added just before this one in the same parent if that control is a Label.
   /// It returns null when there is no parent or the control is first (index 0); an index of -1
   /// also gives null.
   /// </summary>
   private System.Windows.Forms.Label? AssociatedLabel
      (Control control) => control.Parent is null ? null
      : control.Parent.Controls.IndexOf(control) <= 0 ? null
      : control.Parent.Controls[control.Parent.Controls.IndexOf(control) - 1] as Label;
   /// <summary>
   /// Does nothing for a control whose colours were never saved.
   /// </summary>
   private void RestoreColors(Control control)
   {
      if ( highlighted.Remove(control, out var original) )
      { control.BackColor = original.Back; control.ForeColor = original.Fore; }
   }
   /// <summary>
   /// Clears one control's error icon and colours, and its label's colours too.
   /// </summary>
   private void ClearError(Control control)
   {
      errorProvider?.SetError(control, string.Empty); RestoreColors(control);
      if ( AssociatedLabel(control) is Label label ) RestoreColors(label);
   }
   /// <summary>
   /// The keys are copied to an array because RestoreColors removes entries, and removing from a
   /// Dictionary while enumerating it throws. Cells whose row has left the grid (DataGridView null)
   /// are skipped, and the whole map is then emptied.
   /// </summary>
   private void ClearErrors()
   {
      errorProvider?.Clear();
      foreach ( var control in highlighted.Keys.ToArray() ) RestoreColors(control);
      foreach ( var cell in highlightedCells )
         if ( cell.Key.DataGridView is not null )
         {
            cell.Key.Style = cell.Value; cell.Key.ErrorText = string.Empty;
         }
      highlightedCells.Clear();
   }
   /// <summary>
   /// TryAdd keeps the colours saved on the first highlight, so a second highlight does not record
   /// MistyRose as the original.
   /// </summary>
   private void Highlight(Control control)
   {
      highlighted.TryAdd(control, new(control.BackColor, control.ForeColor));
      control.BackColor = Color.MistyRose; control.ForeColor = Color.DarkRed;
   }
   /// <summary>
   /// Maps an exception to the inputs it concerns by testing the start of its message, branch after
   /// branch, so the first matching branch wins and the order of branches matters. The matched
   /// controls are highlighted and get an error icon, and their tab is opened and focused. A
   /// message that matches nothing gets a generic summary.
   /// </summary>
   private void ShowError(Exception exception)
   {
      ClearErrors();
      var message = exception.Message;
      var controls = new List<(Control Control, string Message)>();
      DataGridViewCell? firstCell = null;
      // Uses the exception message when no specific text is given.
      void add(Control control, string? value = null)
         => controls.Add((control, value ?? message));
      // Marks the grid and colours its invalid cells. A "riga N" in the message limits the check
      // to that row: "Riga 3: ..." gives index 2. Without it every row is checked.
      void markRows()
      {
         add(lines, "Riga prodotto o servizio non valida");
         var matchRiga = Regex.Match(message, @"riga\s+(\d+)", RegexOptions.IgnoreCase);
         var rigaMessaggio = matchRiga.Success ? int.Parse(matchRiga.Groups[1].Value,
            CultureInfo.InvariantCulture) - 1 : -1;
         foreach ( var row in lines.Rows.Cast<DataGridViewRow>() )
         {
            if ( row.IsNewRow || (rigaMessaggio >= 0 && row.Index != rigaMessaggio) ) continue;
            foreach ( var column in new[] { "Descrizione", "Quantita",
                     "Prezzo unitario", "Aliquota IVA" } )
            {
               var cell = row.Cells[column];
               var value = Convert.ToString(cell.Value);
               // A description must not be blank. Quantity must be above 0, and the VAT rate above
               // 0 and at most 100. A price must be non-zero and may be negative only when
               // variationKind is 1, so -5 is flagged under index 0 or 2 but accepted under 1.
               var invalid =
                  column == "Descrizione" ? string.IsNullOrWhiteSpace(value) :
                  !decimal.TryParse(value, NumberStyles.Number,
                     CultureInfo.CurrentCulture, out var number) ||
                  (column == "Quantita" ? number <= 0 :
                  column == "Prezzo unitario" ? number == 0 ||
                     number < 0 &&
                     variationKind.SelectedIndex != 1 :
                  number <= 0 || number > 100);
               if ( !invalid ) continue;
               firstCell ??= cell;
               // The style is cloned before the colours change, so ClearErrors and
               // OnCellValueChanged can restore it.
               highlightedCells.TryAdd(cell, cell.Style.Clone());
               cell.Style.BackColor = Color.MistyRose;
               cell.Style.ForeColor = Color.DarkRed;
               cell.Style.SelectionBackColor = Color.MistyRose;
               cell.Style.SelectionForeColor = Color.DarkRed;
               cell.ErrorText = message;
            }
         }
         // The first entry's text is replaced with the position of the first bad cell: row index 1
         // gives "Riga 2, " followed by the column header.
         if ( firstCell is not null )
            controls[0] = (lines, $"Riga {firstCell.RowIndex + 1}, " +
               lines.Columns[firstCell.ColumnIndex].HeaderText);
      }
      // Each branch below adds the controls for one family of messages.
      if ( message.StartsWith("Nell’integrazione") )
        add(scopeConfirmed, StringTable.aph(624664302));
      else if ( message.StartsWith("Indicare il tipo documento") ||
               message.StartsWith("Bollo virtuale") ||
               message.StartsWith("Nell’integrazione con cliente UE") )
        add(documentType, StringTable.aph(624664164));
      else if ( message.StartsWith("Nell’integrazione nazionale") )
        add(supplierCountry, StringTable.aph(624664147));
      else if ( message.StartsWith("Nell’integrazione nazionale senza") )
        add(supplierVatId, StringTable.aph(624664076));
      else if ( message.StartsWith("La partita IVA del cedente") )
      { if ( string.IsNullOrWhiteSpace(supplierName.Text) ) add(supplierName, "Intestazione del " +
            "cedente obbligatoria");
        if ( string.IsNullOrWhiteSpace(supplierAddress.Text) ) add(supplierAddress, "Indirizzo del " +
            "cedente obbligatorio");
        if ( string.IsNullOrWhiteSpace(supplierCity.Text) ) add(supplierCity, "Comune del " +
            "cedente obbligatorio"); }
      else if ( message.StartsWith("Il documento originale") )
      { var original = originalNumber.Text.Trim();
        // The length pattern rejects both an empty number and one over 20 characters.
        if ( original.Length is > 20 or 0 ) add(originalNumber, "Numero da 1 " +
            "a 20 caratteri");
        var invoice = numberBox.Text.Trim();
        // The regex requires an alphanumeric character at both ends and allows / . _ - in between,
        // so "A/1" and "7" pass and "A-" fails. It checks the untrimmed text, so leading or
        // trailing spaces also fail.
        if ( invoice.Length is > 20 or 0 ||
           !Regex.IsMatch(numberBox.Text, @"\A[A-Za-z0-9](?:[A-Za-z0-9/._-]*[A-Za-z" +
           @"0-9])?\z") )
           add(numberBox, "Numero da 1 a 20 caratteri autoconsistenti"); }
      else if ( message.StartsWith("L’identificativo SDI") )
        add(originalSdiId, "L’identificativo SDI");
      else if ( message.StartsWith("Date dell’integrazione") )
      { var original = originalDate.Value;
        if ( original.Date > DateTime.Today ) add(originalDate, "Data futura");
        var received = receivedDate.Value;
        if ( received.Date < originalDate.Value.Date || received.Date > DateTime.Today )
           add(receivedDate, "Data di ricezione incoerente");
        var execution = operationDate.Value;
        if ( execution.Date > DateTime.Today ) add(operationDate, "Data futura"); }
      else if ( message.StartsWith("La data è futura") )
        add(documentDate, "Data esclusa: l’integrazione non può essere futura");
      else if ( message.StartsWith("Scegliere la valuta") ||
               message.StartsWith("Scegliere la valuta o indicarne") )
        add(currency, "Valuta obbligatoria");
      else if ( message.StartsWith("Confermare i determinanti") )
        add(conversionReviewed, "I determinanti non sono confermati");
      else if ( message.StartsWith("I cambi validi sono") ||
               message.StartsWith("Il totale originale nella valuta") )
        add(rate, "Inserire i 171 cambi BCE fissati o 1,00000000 per EUR");
      else if ( message.StartsWith("Determinare se il tasso è stato rilevato") )
         add(dateBasis, "Criterio del tasso non selezionato");
      else if ( message.StartsWith("Indicare la data di rilevazione") )
         add(rateDate, "Data del tasso obbligatoria");
      else if ( message.StartsWith("Indicare la fonte di cambio") )
         add(rateSource, "Fonte BCE obbligatoria");
      else if ( message.StartsWith("Indicare il motivo della data precedente") )
         add(previousDateReason, "Motivo obbligatorio");
      else if ( message.StartsWith("Inserire il totale originale") ||
               message.StartsWith("Il totale originale maggiorato") )
         add(originalTotal, "Totale originale assente o incoerente");
      else if ( message.StartsWith("Tipo documento È o ED") ||
               message.StartsWith(StringTable.aph(624663184)) ||
               message.StartsWith(StringTable.aph(624663161)) )
         add(variationTarget, "Tipo variazione estera obsoleto");
      else if ( message.StartsWith("Indicare il motivo della variazione estera") )
         add(originalTotal, "Motivo variazione estera mancante");
      else if ( message.Contains("Imponibile non disponibile") &&
               message.Contains("variazione ha segno") )
         add(variationReviewed, StringTable.aph(624663474));
      else if ( message.Contains("Salvare prima le linee",
                  StringComparison.OrdinalIgnoreCase) &&
               variationKind.SelectedIndex > 0 )
         add(variationReason, StringTable.aph(624663399));
      else if ( message.StartsWith("Riga ") ||
               message.StartsWith(StringTable.aph(624663365)) ||
               message.StartsWith(StringTable.aph(624663328)) ||
               message.StartsWith(StringTable.aph(624663349)) ||
               message.StartsWith(StringTable.aph(624663312)) ||
               message.StartsWith(StringTable.aph(624661744)) ||
               message.StartsWith(StringTable.aph(624661716)) ||
               message.StartsWith(StringTable.aph(624661693)) )
         markRows();
      else if ( message.Contains("PDF valido della fattura",
                  StringComparison.OrdinalIgnoreCase) && foreignCorrection is not null )
         add(correctionReviewed, StringTable.aph(624661630));
      else if ( message.StartsWith("Per tutti i documenti soggetti al") )
      { summaryLabel.Text = "Il riferimento originale non corrisponde " +
            "completamente alla correzione; nessun file è stato salvato.";
        detailsBox.Text = StringTable.aph(624661997) + message;
        return; }
      // When no control matched, the raw message is shown with a generic summary.
      if ( controls.Count == 0 )
      { summaryLabel.Text = "Integrazione non valida; verificare i " +
            "campi evidenziati prima di salvare.";
        detailsBox.Text = message;
        return; }
      // The grid itself is not recoloured, because its cells already are; every matched control
      // still gets the error icon.
      foreach ( var item in controls )
      {
         if ( item.Control != lines ) { Highlight(item.Control);
            if ( AssociatedLabel(item.Control) is Label associated ) Highlight(associated); }
         errorProvider?.SetError(item.Control, message);
      }
      // Walks up from the first control to its TabPage, opens that tab, focuses the control and
      // scrolls every scrollable ancestor to bring it into view.
      var first = controls[0].Control;
      TabPage? section = null;
      Control? current = first.Parent;
      while ( current is not null )
      { if ( current is TabPage tab ) { section = tab; break; }
        current = current.Parent; }
      var tabContainer = section?.Parent as TabControl; if ( tabContainer is not null ) tabContainer.SelectedTab = section;
      first.Select();
      for ( current = first.Parent; current is not null; current = current.Parent )
      { if ( current is ScrollableControl container ) container.
          ScrollControlIntoView(first); }
      // Makes the first bad cell current and scrolls the grid to its row.
      if ( firstCell is not null )
      { lines.CurrentCell = firstCell; lines.FirstDisplayedScrollingRowIndex = firstCell.RowIndex; }
      var sectionName = section is null ? "la sezione" : "la sezione “" + section.Text + "”";
      summaryLabel.Text = "Modulo non valido: aprire " + sectionName;
      detailsBox.Text = sectionName + ", " + string.Join
         ("; ", controls.Select(item => item.Message)) +
         StringTable.aph(624662250) + message;
   }

   /// <summary>
   /// Builds the variation tab: the kind, the target picked from archived documents, a reason and a
   /// review box, all wired to a VariationPanel.
   /// </summary>
   private void AddVariationTab(TabControl tabs)
   {
      var panel = new VariationPanel { form = this };
      var tab = new TabPage("Variazione estera") { AutoScroll = true };
      tabs.TabPages.Add(tab);
      panel.layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(16) };
      panel.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      tab.Controls.Add(panel.layout);
      panel.layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(950, 0), Text = "I documenti sempre " +
         "TD16, TD17 e TD18 possono regolarizzare estero dopo l’operazione: la variazione è una nota dedicata; " +
         "il TD16 aggiunge IVA, TD17/TD18 la riducono in segno negativo. Tipo documento è ed ed è\r\nsempre archiviato " +
         "in local_app_data/variazioni_estere." });
      // Index 0 means no variation, so BuildVariation returns null until 1 or 2 is chosen.
      variationKind.Items.AddRange(new object[] { "Nessuna", "Nota credito", "Nota debito" }); variationKind.SelectedIndex = 0;
      panel.AddField("Variazione", variationKind); panel.AddField(StringTable.aph(624660542), variationTarget);
      var reconcile = new Button
      { Name = "dcmFattureInArchivio", Text = "Documenti archiviati e mancati integrazioni", AutoSize = true };
      reconcile.Click += panel.OnListTargetsClick;
      panel.layout.Controls.Add(reconcile); panel.layout.Controls.Add(variationOutcome);
      panel.AddField("Motivo", variationReason); panel.layout.Controls.Add(variationReviewed);
      panel.layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(950, 0),
         Text = StringTable.aph(624660848) });
      variationTarget.SelectedIndexChanged += panel.OnVariationTargetChanged;
      variationKind.SelectedIndexChanged += panel.OnVariationKindChanged;
      variationReason.TextChanged += panel.OnVariationReasonChanged;
   }
   /// <summary>
   /// Links the variation to an archived integration file and copies data from that file into the
   /// inputs. The supplier is copied only when its name is blank, and then every supplier field is
   /// overwritten. The document type is always taken from the file.
   /// </summary>
   private void LinkVariation(string file)
   {
      variation = ForeignVariationLedger.Link(invoiceArchive, file, false);
      var linkedInvoice = ForeignIntegrationDocuments.Read(file);
      if ( string.IsNullOrWhiteSpace(supplierName.Text) )
      { supplierName.Text = linkedInvoice.Cedente.Denominazione; supplierCountry.Text = linkedInvoice.Cedente.Nazione;
         supplierVatId.Text = linkedInvoice.Cedente.PartitaIva; supplierAddress.Text = linkedInvoice.Cedente.Indirizzo;
         supplierCity.Text = linkedInvoice.Cedente.Comune;
         supplierPostalCode.Text = linkedInvoice.Cedente.CAP; }
     // A type other than TD17, TD18 or TD19 leaves no type selected.
     documentType.SelectedIndex = Array.IndexOf(new[] { "TD17", "TD18", "TD19" },
         linkedInvoice.Documento.TipoDocumento);
      // The file's currency is used when no source file is loaded or no currency is chosen yet.
      if ( sourcePath.Length == 0 || currency.Text.Length == 0 )
         currency.SelectedItem = linkedInvoice.ForeignIntegration.SourceCurrency;
      var c = linkedInvoice.ForeignIntegration.CurrencyConversion;
      // The linked rate is copied only for the same currency and while no rate has been entered;
      // the date basis then becomes "InvoiceDate".
      if ( c is not null && currency.Text == linkedInvoice.ForeignIntegration.SourceCurrency
         && rate.Value == 0 )
      { rate.Value = Math.Clamp(c.UnitsPerEuro, 0, rate.Maximum); if ( c.RateDate != default ) rateDate.Value = c.RateDate;
        rateSource.Text = c.RateSource; previousDateReason.Text = c.PreviousDateReason;
        dateBasis.SelectedIndex = 2; }
      // Summarises the linked variation and the original taxable amount, tax, type and supplier,
      // so the user can check them before confirming the review box.
      variationOutcome.Text = $"Variazioni estere esistenti: {variation.InvoiceNumber}/{
         variation.InvoiceDate:d}{StringTable.aph(624661295)}{
         variation.IntegrationNumber}/{variation.IntegrationDate:d}.\r\nImponibile originale: {
         linkedInvoice.TotaleImponibile:N2}; imposta originale: {
         linkedInvoice.TotaleIva:N2}. Tipo documento: {
         linkedInvoice.Documento.TipoDocumento}. Denominazione cedente: {
         linkedInvoice.Cedente.Denominazione}. Archiviazione: PDF + ID SDI " +
         variation.IntegrationSdiId;
   }

   /// <summary>
   /// Returns null when no variation is selected. Otherwise it requires a linked target, copies the
   /// variation through JSON so the stored one is untouched, and writes the kind, reason, review
   /// flag, original total and original-currency lines onto the copy.
   /// </summary>
   private ForeignVariation? BuildVariation(List<Linea> originalLines)
   {
      if ( variationKind.SelectedIndex <= 0 ) return null;
      if ( variation is null || variation.TargetPath.Length == 0 )
         throw new UserActionException("Caricare prima la fattura collegata");
      var v = JsonSerializer.Deserialize<ForeignVariation>(
         JsonSerializer.Serialize(variation))!;
      // Index 1 (credit note) gives "18.3" and index 2 gives "18.4"; LoadVariation maps them back.
      v.Kind = variationKind.SelectedIndex == 1 ? "18.3" : "18.4";
      v.Reason = variationReason.Text.Trim();
      v.Reviewed = variationReviewed.Checked;
      v.OriginalTotal = ParseOriginalTotal();
      v.OriginalLines = originalLines.Select(l => new ForeignCurrencyLine {
         Description = l.Descrizione, Quantity = l.Quantita,
         UnitPrice = l.PrezzoUnitario, VatRate = l.AliquotaIva }).ToList();
      return v;
   }
   /// <summary>
   /// Does nothing for null. Otherwise the variation controls are filled from a copy of the stored
   /// variation, and the review box is cleared so the amounts must be checked again.
   /// </summary>
   private void LoadVariation(ForeignVariation? stored)
   {
      if ( stored is null ) return;
      // Any kind other than "18.3" loads as a debit note.
      variationKind.SelectedIndex = stored.Kind == "18.3" ? 1 : 2;
      variation = JsonSerializer.Deserialize<ForeignVariation>(
         JsonSerializer.Serialize(stored))!;
      variationReason.Text = stored.Reason; originalTotal.Enabled = true;
      // Without a stored total, the field keeps the value the conversion loader put there.
      originalTotal.Text = stored.OriginalTotal?.
         ToString(CultureInfo.CurrentCulture) ?? originalTotal.Text;
      // Without a target path a fixed table message is shown instead of the link details.
      variationOutcome.Text = stored.TargetPath.Length > 0
          ? $"Collegate all’integrazione {stored.IntegrationNumber}/{
             stored.IntegrationDate:d}; importo modificato: {stored.InvoiceNumber}{
             StringTable.aph(624659957)}"
          : StringTable.aph(624659560);
      variationReviewed.Checked = false;
   }
   /// <summary>
   /// Parses with the current culture. A failure throws "Riga n: " plus the column header, with n
   /// counted from 1, which ShowError routes to markRows.
   /// </summary>
   private decimal ParseCell(DataGridViewRow row, string column)
      => decimal.TryParse(Convert.ToString(row.Cells[column].Value),
         NumberStyles.Number, CultureInfo.CurrentCulture, out var v) ? v :
            throw new UserActionException("Riga " + (row.Index + 1) + ": " +
               lines.Columns[column].HeaderText);
   /// <summary>
   /// index is the position among real rows, so Numero runs 1, 2, 3 whatever grid rows were deleted.
   /// </summary>
   private Linea ReadLine(DataGridViewRow row, int index) => new()
      { Numero = index + 1, Descrizione = Convert.ToString
         (row.Cells["Descrizione"].Value)?.Trim() ?? string.Empty,
        Quantita = ParseCell(row, "Quantita"),
        PrezzoUnitario = ParseCell(row, "Prezzo unitario"),
        AliquotaIva = ParseCell(row, "Aliquota IVA") };
   /// <summary>
   /// errorProvider is assigned before this handler is attached, so it is set whenever the handler
   /// runs.
   /// </summary>
   private void OnDisposed(object? sender, EventArgs e) => errorProvider!.Dispose();
   /// <summary>
   /// Header cells report an index of -1 and are skipped. An edited cell gets its saved style back,
   /// and the grid's error icon is cleared whatever cell changed.
   /// </summary>
   private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
   {
      if ( e.RowIndex >= 0 && e.ColumnIndex >= 0 )
      { var cell = lines.Rows[e.RowIndex].Cells[e.ColumnIndex];
        if ( highlightedCells.Remove(cell, out var original) )
        { cell.Style = original; cell.ErrorText = string.Empty; } }
      ClearError(lines);
   }

   /// <summary>
   /// Loads the source PDF into the preview panel the first time the preview tab is selected,
   /// provided the source file exists.
   /// </summary>
   private sealed class CorrectionPreview
   {
      public TabPage PreviewTab = null!;
      public bool isPreviewLoaded;
      public SplitContainer splitter = null!;
      public PecPdfPreview preview = null!;
      public LayoutHost layoutHost = null!;

      public async void OnTabChanged(object? sender, EventArgs e)
      {
         if ( layoutHost.tabs.SelectedTab != PreviewTab || isPreviewLoaded ||
            !File.Exists(layoutHost.state.Owner.sourcePath) ) return;
         // The flag is set before the await, so changing tabs again while the PDF loads does not
         // start a second load.
         isPreviewLoaded = true;
         // The split moves to half the width, with a minimum of 200 pixels: a width of 1100 gives
         // 550, a width of 300 gives 200.
         splitter.SplitterDistance = Math.Max(200, splitter.ClientSize.Width / 2);
         await preview.ShowPdfAsync(new PecAttachment(
            Path.GetFileName(layoutHost.state.Owner.sourcePath),
            File.ReadAllBytes(layoutHost.state.Owner.sourcePath)));
      }
   }

   /// <summary>
   /// Wraps an archived invoice; ToString gives the text a list control shows for it, with the
   /// number, date, customer and total to two decimals joined by a separator from the table.
   /// </summary>
   private sealed record InvoiceKey(ArchivedInvoice Invoice)
   {
      public override string ToString()
         => $"{Invoice.Number}{StringTable.aph(624608686)}{Invoice.Date:d}{
            StringTable.aph(624608686)}{Invoice.Customer}{
            StringTable.aph(624608686)}{Invoice.Total:N2}{
            StringTable.aph(624598555)}";
   }

   private sealed partial class ConversionPanel
   {
      /// <summary>
      /// The tab's single-column layout that AddField appends to, the form the handlers act on, and
      /// the notes box for the imported original.
      /// </summary>
      public TableLayoutPanel layout = null!;
      public ForeignIntegrationForm form = null!;
      public TextBox notesBox = null!;
   }

   private sealed partial class LayoutHost
   {
      /// <summary>
      /// Shared by the constructor and its handlers; nextRow tracks where the next AddField call
      /// goes in conversionLayout.
      /// </summary>
      public TableLayoutPanel conversionLayout = null!;
      public int nextRow;
      public TableLayoutPanel mainLayout = null!;
      public StyledTabControl tabs = null!;
      public FormState state = null!;
   }

   private sealed partial class VariationPanel
   {
      /// <summary>
      /// Layout of the variation tab and the form whose variation fields the handlers update.
      /// </summary>
      public TableLayoutPanel layout = null!;
      public ForeignIntegrationForm form = null!;
   }

   private sealed partial class Callbacks
   {
      /// <summary>
      /// A single shared instance whose handler serves both the grid's default values and the apply
      /// button.
      /// </summary>
      public static readonly Callbacks Shared = new();
   }

   private sealed partial class CheckBoxWatcher
   {
      /// <summary>
      /// One watcher per check box, tied to the form that receives its change.
      /// </summary>
      public CheckBox checkBox = null!;
      public ForeignIntegrationForm form = null!;
   }

   private sealed partial class RateRefreshPanel
   {
      /// <summary>
      /// Holds the rate-check button and the label for its outcome.
      /// </summary>
      public ForeignIntegrationForm form = null!;
      public Button refreshButton = null!;
      public Label noteLabel = null!;

      /// <summary>
      /// An async void event handler, as the click event requires; it awaits the rate check and
      /// passes false.
      /// </summary>
      public async void OnRefreshClick(object? sender, EventArgs e)
         => await CheckEcbRateAsync(false);
   }

   private sealed partial class ControlWatcher
   {
      /// <summary>
      /// One watcher per input, tied to the form whose error state it clears.
      /// </summary>
      public Control control = null!;
      public ForeignIntegrationForm form = null!;
   }

   private sealed partial class FormState
   {
      /// <summary>
      /// Owner lets the handlers reach the form's private fields; a non-null ReviewText is what
      /// turns on review mode in the constructor.
      /// </summary>
      public ForeignIntegrationForm Owner = null!;
      public string? ReviewText;
      public Action<FatturaData>? ApproveReview;
   }
}
