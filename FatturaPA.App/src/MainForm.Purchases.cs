/*
 * Builds the purchases tab, loads and shows the received-invoice list, and routes the edit,
 * correction and ravvedimento actions for archived invoices. BuildLayout creates one
 * AsyncWorkflows object, stores the tab's controls in it and wires its handlers to button clicks,
 * grid events and form closing. LoadPurchases fills purchaseInvoices from purchasesArchive, and
 * RefreshPurchaseGrid filters, sorts and rebinds that list using the form fields
 * purchaseSearchTextBox, purchaseSortColumn and purchaseSortDescending. SetControlsEnabled,
 * EnterInvoiceMode, EnterStartupMode and ShowStartupDialog switch named controls on or off and set
 * autoGenerateNumber, and InitializeFormLayout sizes the lines grid around a bottom totals box.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm
{
    // Tab acquisti: barra azioni, banner informativo, griglia fatture ricevute, pulsanti e note
    private void BuildLayout()
    {
        // The workflows object keeps references to the tab's controls so its handlers can reach
        // them after this method returns; owner is set first so those handlers can call back into
        // the form.
        var workflows = new AsyncWorkflows();
        workflows.owner = this;
        // The six rows match the controls added later at rows 0 to 5: action bar, banner, count
        // label, grid, button row and notes box.
        workflows.tablePanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6
        };
        workflows.tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        workflows.tablePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        workflows.tablePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        workflows.tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        // This is the only percent row, so the grid in row 3 gets all height left after the two
        // auto-size rows and the fixed 32, 48 and 180 pixel rows.
        workflows.tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        workflows.tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        workflows.tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 180f));
        // The table is placed inside the panel found in panelsByKey under the decoded key, so that
        // panel must already exist when this runs.
        panelsByKey[StringDecoder.Get(624453343)].Controls.Add(workflows.tablePanel);

        workflows.flowPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = true,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 10)
        };
        workflows.tablePanel.SizeChanged += workflows.OnTableSizeChanged;

        // Besides the delegate handed to CreateActionButton, a second Click handler,
        // RunFolderImport, is attached to this button.
        workflows.buttonA = CreateActionButton(StringDecoder.Get(624448025), DelegateCache.Instance.InvokeActionE, true);
        workflows.buttonA.Name = StringDecoder.Get(624448506);
        workflows.buttonA.Click += workflows.RunFolderImport;
        workflows.flowPanel.Controls.Add(workflows.buttonA);

        workflows.buttonB = CreateActionButton(StringDecoder.Get(624658368), DelegateCache.Instance.InvokeActionF, false);
        workflows.buttonB.Click += workflows.OnSecondButtonClick;
        workflows.flowPanel.Controls.Add(workflows.buttonB);

        // Refresh goes through the workflows object, while the next button calls LoadPurchases
        // directly and so rereads the archive.
        workflows.flowPanel.Controls.Add(CreateActionButton(StringDecoder.Get(624448467), workflows.RunRefresh, false));

        var firstButton = CreateActionButton(StringDecoder.Get(624448442), workflows.RunFirstAction, false);
        firstButton.Name = StringDecoder.Get(624448367);
        workflows.flowPanel.Controls.Add(firstButton);

        workflows.flowPanel.Controls.Add(CreateActionButton(StringDecoder.Get(624573300), LoadPurchases, false));

        var secondButton = CreateActionButton(StringDecoder.Get(624448331), workflows.RunSecondAction, false);
        secondButton.Name = StringDecoder.Get(624448264);
        workflows.flowPanel.Controls.Add(secondButton);

        var searchButton = CreateActionButton(StringDecoder.Get(624446692), workflows.RunSearchAction, false);
        searchButton.Name = StringDecoder.Get(624446627);
        workflows.flowPanel.Controls.Add(searchButton);

        var pdfBatchButton = CreateActionButton(StringDecoder.Get(624446594), OpenForeignPdfBatch, false);
        pdfBatchButton.Name = StringDecoder.Get(624446589);
        workflows.flowPanel.Controls.Add(pdfBatchButton);

        // The search box is a form field shared with RefreshPurchaseGrid, which reads its trimmed
        // text; here it only joins the action bar and reports edits to OnSearchTextChanged.
        workflows.flowPanel.Controls.Add(purchaseSearchTextBox);
        purchaseSearchTextBox.Margin = new Padding(8, 6, 0, 0);
        purchaseSearchTextBox.TextChanged += workflows.OnSearchTextChanged;
        workflows.tablePanel.Controls.Add(workflows.flowPanel, 0, 0);

        // The banner has two columns: the label takes the percent column and the button sits in
        // the auto-size column to its right.
        workflows.innerTablePanel = new TableLayoutPanel
        {
            Name = StringDecoder.Get(624446544),
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(8),
            BackColor = Color.FromArgb(230, 239, 252)
        };
        workflows.innerTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        workflows.innerTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        workflows.infoLabel = new Label
        {
            Name = StringDecoder.Get(624446506),
            AutoSize = true,
            Dock = DockStyle.Fill,
            Text = StringDecoder.Get(624446472)
        };
        workflows.innerTablePanel.Controls.Add(workflows.infoLabel, 0, 0);
        workflows.buttonC = CreateActionButton(StringDecoder.Get(624446786), workflows.RunBannerAction, false);
        workflows.buttonC.Name = StringDecoder.Get(624446769);
        workflows.innerTablePanel.Controls.Add(workflows.buttonC, 1, 0);
        // A second SizeChanged handler on the same table; both subscribed handlers run on each
        // resize, in subscription order.
        workflows.tablePanel.SizeChanged += workflows.OnBannerSizeChanged;
        // UpdateBanner runs once before the banner joins the table, so the banner has its first
        // state before the tab is shown.
        workflows.UpdateBanner();
        workflows.tablePanel.Controls.Add(workflows.innerTablePanel, 0, 1);
        workflows.tablePanel.Controls.Add(countLabel, 0, 2);

        // The grid is read-only with single full-row selection, and with AutoGenerateColumns off
        // only the six columns built below appear.
        purchasesGrid.Name = StringDecoder.Get(624446729);
        purchasesGrid.Dock = DockStyle.Fill;
        purchasesGrid.ReadOnly = true;
        purchasesGrid.AllowUserToAddRows = false;
        purchasesGrid.AllowUserToDeleteRows = false;
        purchasesGrid.AutoGenerateColumns = false;
        purchasesGrid.MultiSelect = false;
        purchasesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        StyleGrid(purchasesGrid);
        // Each tuple is a bound property, a header and a fill weight; under Fill sizing the
        // weights are relative, so the 180 column gets 180 of 695, about 26 percent of the width.
        foreach (var (property, header, weight) in new (string, string, int)[]
        {
            (StringDecoder.Get(624568156), StringDecoder.Get(624595765), 80),
            (StringDecoder.Get(624449757), StringDecoder.Get(624568114), 80),
            (StringDecoder.Get(624599969), StringDecoder.Get(624685028), 100),
            (StringDecoder.Get(624656858), StringDecoder.Get(624446747), 180),
            (StringDecoder.Get(624449671), StringDecoder.Get(624447211), 100),
            (StringDecoder.Get(624447170), StringDecoder.Get(624447193), 155)
        })
        {
            // Programmatic sort mode stops the grid from sorting on header clicks by itself;
            // OnColumnHeaderClick handles the click, and RefreshPurchaseGrid sorts the list and
            // draws the glyph.
            var column = new DataGridViewTextBoxColumn
            {
                DataPropertyName = property,
                HeaderText = header,
                FillWeight = weight,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            // Only the column bound to the first tuple's property gets a display format string.
            if (property == StringDecoder.Get(624568156))
                column.DefaultCellStyle.Format = StringDecoder.Get(624608723);
            purchasesGrid.Columns.Add(column);
        }
        purchasesGrid.ColumnHeaderMouseClick += workflows.OnColumnHeaderClick;
        // CurrentCellChanged gets three subscribers in this method (here and two below), and they
        // run in that order each time the current cell moves.
        purchasesGrid.CurrentCellChanged += workflows.OnCurrentCellChanged;
        workflows.tablePanel.Controls.Add(purchasesGrid, 0, 3);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 5, 0, 0)
        };
        // The open and detail buttons start disabled; a handler on the grid's current-cell changes
        // is subscribed right after each one.
        workflows.buttonD = CreateActionButton(StringDecoder.Get(624447145), workflows.RunOpenAction, false);
        workflows.buttonD.Enabled = false;
        purchasesGrid.CurrentCellChanged += workflows.OnOpenSelectionChanged;
        buttons.Controls.Add(workflows.buttonD);
        workflows.buttonE = CreateActionButton(StringDecoder.Get(624447106), workflows.RunDetailAction, false);
        workflows.buttonE.Enabled = false;
        purchasesGrid.CurrentCellChanged += workflows.OnDetailSelectionChanged;
        buttons.Controls.Add(workflows.buttonE);
        // Same pattern as buttonA: a cached delegate through CreateActionButton plus an extra
        // Click handler, RunSignatureRefresh.
        workflows.buttonF = CreateActionButton(StringDecoder.Get(624447132), DelegateCache.Instance.InvokeActionG, false);
        workflows.buttonF.Click += workflows.RunSignatureRefresh;
        buttons.Controls.Add(workflows.buttonF);
        workflows.tablePanel.Controls.Add(buttons, 0, 4);
        workflows.tablePanel.Controls.Add(notesBox, 0, 5);
        // Each call to BuildLayout adds a new table to the panel and another FormClosing
        // subscription.
        FormClosing += workflows.OnFormClosing;
    }

    /// <summary>
    /// Replaces the whole purchaseInvoices list with what the archive returns for the stored
    /// company, then redraws the grid from it.
    /// </summary>
    private void LoadPurchases()
    {
        purchaseInvoices = purchasesArchive.Load(appStorage.LoadCompany());
        RefreshPurchaseGrid();
    }

    private void RefreshPurchaseGrid()
    {
        // The capture object holds the search text, the working list and the remembered key, so
        // the delegates MatchesSearch, Order and IsSelected can read them.
        var capture = new InvoiceListCapture();
        capture.Owner = this;
        capture.SearchText = purchaseSearchTextBox.Text.Trim();
        capture.Invoices = purchaseInvoices.Where(capture.MatchesSearch).ToList();
        // The current row's key is saved before DataSource is replaced; it is null when there is
        // no current row or its bound item is not a PurchaseInvoice.
        capture.SelectedKey = (purchasesGrid.CurrentRow?.DataBoundItem as PurchaseInvoice)?.Key;

        IOrderedEnumerable<PurchaseInvoice> ordered;
        // purchaseSortColumn is compared with the column property names, so it holds the sort
        // column; any other value, including an unknown one, sorts by date.
        if (purchaseSortColumn == StringDecoder.Get(624656858))
            ordered = capture.Order<string>(DelegateCache.Instance.SelectTextA, StringComparer.CurrentCultureIgnoreCase);
        else if (purchaseSortColumn == StringDecoder.Get(624599969))
            ordered = capture.Order<string>(DelegateCache.Instance.SelectTextB, StringComparer.CurrentCultureIgnoreCase);
        else if (purchaseSortColumn == StringDecoder.Get(624449757))
            ordered = capture.Order<string>(DelegateCache.Instance.SelectTextC, StringComparer.CurrentCultureIgnoreCase);
        else if (purchaseSortColumn == StringDecoder.Get(624449671))
            ordered = capture.Order<decimal?>(DelegateCache.Instance.SelectAmount, null);
        else if (purchaseSortColumn == StringDecoder.Get(624447170))
            ordered = capture.Order<string>(DelegateCache.Instance.SelectTextD, StringComparer.CurrentCultureIgnoreCase);
        else
            ordered = capture.Order<DateTime>(DelegateCache.Instance.SelectDateA, null);

        // Tie-breakers apply after the primary key: a date descending, then one text
        // case-insensitively, then another text ordinally. Two rows equal on the primary key and
        // date are ordered by the case-insensitive text, and the ordinal text then keeps the order
        // fixed.
        capture.Invoices = ordered
            .ThenByDescending<PurchaseInvoice, DateTime>(DelegateCache.Instance.SelectDateB)
            .ThenBy<PurchaseInvoice, string>(DelegateCache.Instance.SelectTextE, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy<PurchaseInvoice, string>(DelegateCache.Instance.SelectTextF, StringComparer.Ordinal)
            .ToList();
        // Binding the new list rebuilds the rows, which is why the selection is restored
        // afterwards from the saved key.
        purchasesGrid.DataSource = capture.Invoices;
        // The grid does not draw glyphs for programmatic columns, so every column's glyph is reset
        // here after each refresh.
        foreach (DataGridViewColumn column in purchasesGrid.Columns)
        {
            // Only the column whose property matches purchaseSortColumn shows a glyph;
            // purchaseSortDescending picks descending over ascending.
            column.HeaderCell.SortGlyphDirection = column.DataPropertyName == purchaseSortColumn
                ? purchaseSortDescending ? SortOrder.Descending : SortOrder.Ascending
                : SortOrder.None;
        }

        // If the saved key is null or its invoice no longer passes the filter, FindIndex gives -1
        // and the first row is chosen; with an empty list the index stays -1 and nothing is
        // selected.
        var index = capture.SelectedKey == null ? -1 : capture.Invoices.FindIndex(capture.IsSelected);
        if (index < 0 && capture.Invoices.Count > 0)
            index = 0;
        if (index >= 0)
        {
            // Clearing first leaves only the restored row highlighted; setting CurrentCell moves
            // the current row and raises CurrentCellChanged for the three handlers.
            purchasesGrid.ClearSelection();
            purchasesGrid.CurrentCell = purchasesGrid.Rows[index].Cells[0];
            purchasesGrid.Rows[index].Selected = true;
        }
        // The count is taken after filtering, so it shows the rows in view, not the size of
        // purchaseInvoices.
        countLabel.Text = $"{capture.Invoices.Count}{StringDecoder.Get(624447041)}";
    }

    /// <summary>
    /// A null argument falls back to SelectedInvoice. The checks run in order: no invoice, a
    /// document type that matches the decoded value or that ForeignIntegration supports, then a
    /// simulation; each shows a message and returns before the dialog opens.
    /// </summary>
    private void ShowRavvedimentoDialog(ArchivedInvoice invoice)
    {
        if (invoice == null)
            invoice = SelectedInvoice;
        if (invoice == null)
        {
            MessageBox.Show(this, StringDecoder.Get(624463579), StringDecoder.Get(624490723));
            return;
        }
        if (invoice.DocumentType == StringDecoder.Get(624686288) || ForeignIntegration.Supported(invoice.DocumentType))
        {
            MessageBox.Show(this, StringDecoder.Get(624447033), StringDecoder.Get(624447357));
            return;
        }
        if (invoice.IsSimulation)
        {
            MessageBox.Show(this, StringDecoder.Get(624447270), StringDecoder.Get(624490723));
            return;
        }
        // The company check runs only when requiresCompanyCheck is set, and always before the
        // dialog is created.
        if (requiresCompanyCheck)
            RequireInvoiceCompany(invoice.XmlPath, appStorage.LoadCompany());
        // The dialog is modal and is disposed by the using declaration when the method ends.
        using var dialog = new RavvedimentoDialog(invoice, archive);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// With no selected invoice this throws UserActionException. The name-collision test on the
    /// last matching archive event comes before the document-type routing, so a collision goes to
    /// OverwriteDuplicate whatever the invoice type.
    /// </summary>
    private void CorrectRejectedInvoice()
    {
        var capture = new ArchivedInvoiceCapture();
        capture.Invoice = SelectedInvoice ?? throw new UserActionException(StringDecoder.Get(624447256));
        var lastEvent = archive.Events().LastOrDefault(capture.MatchesInvoice);
        if (lastEvent != null && DuplicateFileCorrection.IsNameCollision(lastEvent))
        {
            OverwriteDuplicate(capture.Invoice);
            return;
        }
        if (capture.Invoice.DocumentType == StringDecoder.Get(624686288))
        {
            // The second argument is true here and false in EditSelectedInvoice, which marks the
            // correction path apart from plain editing.
            OpenInternalReverseCharge(true, true);
            return;
        }
        if (ForeignIntegration.Supported(capture.Invoice.DocumentType))
        {
            OpenInvoiceEditor(true, true);
            return;
        }
        // The rejected invoice is loaded before the question is asked, so a load failure surfaces
        // before the user is prompted.
        var editable = EditableInvoice.LoadRejected(archive, capture.Invoice.XmlPath);
        // Button2, No, is the default, so pressing Enter cancels and leaves the form unchanged.
        if (MessageBox.Show(this,
                StringDecoder.Get(624445694) + capture.Invoice.Number + StringDecoder.Get(624445604),
                StringDecoder.Get(624463282),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        EnterEditMode(editable);
    }

    /// <summary>
    /// After loading, it sets editingInvoice, disables the issue date picker and changes the action
    /// button and status text; the correction path reaches this only after the user answers Yes.
    /// </summary>
    private void EnterEditMode(EditableInvoice invoice)
    {
        LoadEditableInvoice(invoice);
        editingInvoice = true;
        issueDatePicker.Enabled = false;
        actionButton.Text = StringDecoder.Get(624457648);
        statusLabel2.Text = StringDecoder.Get(624445909);
    }

    /// <summary>
    /// Same routing as CorrectRejectedInvoice for the two special document types, but with no
    /// duplicate-event check.
    /// </summary>
    private void EditSelectedInvoice()
    {
        var invoice = SelectedInvoice ?? throw new UserActionException(StringDecoder.Get(624445821));
        if (invoice.DocumentType == StringDecoder.Get(624686288))
        {
            OpenInternalReverseCharge(true, false);
            return;
        }
        if (ForeignIntegration.Supported(invoice.DocumentType))
        {
            OpenInvoiceEditor(true, false);
            return;
        }
        EditableInvoice editable;
        try
        {
            // A UserActionException is rethrown with throw, keeping its stack; any other failure
            // is wrapped in InvalidOperationException with the decoded prefix and its message, and
            // the original is kept as the inner exception.
            editable = EditableInvoice.Load(archive, invoice.XmlPath);
        }
        catch (UserActionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(StringDecoder.Get(624445736) + ex.Message, ex);
        }
        if (MessageBox.Show(this,
                StringDecoder.Get(624445716) + invoice.Number + StringDecoder.Get(624446191),
                StringDecoder.Get(624450001),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Unlike the correction path, this does not call EnterEditMode, so editingInvoice and the
        // issue date picker are left as they were.
        LoadEditableInvoice(editable);
    }

    /// <summary>
    /// Controls are disabled first and stay disabled if the dialog is cancelled or returns
    /// ConfigurePec, OpenRubrica or any other value; only NewInvoice re-enables them and clears
    /// autoGenerateNumber, as EnterInvoiceMode does.
    /// </summary>
    private void ShowStartupDialog()
    {
        SetControlsEnabled(false);
        using var dialog = new StartupDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        switch (dialog.Result)
        {
            case StartupDialog.StartupResult.ConfigurePec:
                ShowSdiConfig();
                return;
            case StartupDialog.StartupResult.OpenRubrica:
                SearchClients();
                return;
            case StartupDialog.StartupResult.NewInvoice:
                break;
            default:
                return;
        }
        SetControlsEnabled(true);
        autoGenerateNumber = false;
    }

    /// <summary>
    /// Both name lists are set to the requested state, and names with no matching control are
    /// skipped. Distinct removes the two names repeated in the first list. The three controls
    /// handled last end up enabled whatever the argument.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        foreach (var name in new[]
        {
            StringDecoder.Get(624460538), StringDecoder.Get(624460524), StringDecoder.Get(624461030),
            StringDecoder.Get(624459577), StringDecoder.Get(624462716), StringDecoder.Get(624462670),
            StringDecoder.Get(624462624), StringDecoder.Get(624462641), StringDecoder.Get(624462594),
            StringDecoder.Get(624464713), StringDecoder.Get(624462641), StringDecoder.Get(624462716)
        }.Distinct())
        {
            var control = FindControl(this, name);
            if (control != null)
                control.Enabled = enabled;
        }
        foreach (var name in new[]
        {
            StringDecoder.Get(624464532), StringDecoder.Get(624462743), StringDecoder.Get(624464485),
            StringDecoder.Get(624464508), StringDecoder.Get(624464461), StringDecoder.Get(624464417),
            StringDecoder.Get(624464443), StringDecoder.Get(624464401), StringDecoder.Get(624464871),
            StringDecoder.Get(624464887), StringDecoder.Get(624464842), StringDecoder.Get(624464800),
            StringDecoder.Get(624464820), StringDecoder.Get(624464772), StringDecoder.Get(624464793),
            StringDecoder.Get(624464746)
        })
        {
            var control = FindControl(this, name);
            if (control != null)
                control.Enabled = enabled;
        }
        var alwaysFirst = FindControl(this, StringDecoder.Get(624462699));
        if (alwaysFirst != null)
            alwaysFirst.Enabled = true;
        var alwaysSecond = FindControl(this, StringDecoder.Get(624462764));
        if (alwaysSecond != null)
            alwaysSecond.Enabled = true;
        var alwaysThird = FindControl(this, StringDecoder.Get(624462611));
        if (alwaysThird != null)
            alwaysThird.Enabled = true;
    }

    /// <summary>
    /// Invoice mode enables the named controls and clears autoGenerateNumber; EnterStartupMode
    /// below does the reverse for both.
    /// </summary>
    public void EnterInvoiceMode()
    {
        SetControlsEnabled(true);
        autoGenerateNumber = false;
    }

    public void EnterStartupMode()
    {
        SetControlsEnabled(false);
        autoGenerateNumber = true;
    }

    /// <summary>
    /// The hint box is anchored to the bottom, 74 pixels up with height 62, which leaves a 12 pixel
    /// margin. The lines grid is then sized to end 10 pixels above it but never below 100: with the
    /// box at 687 and the grid top at 200, the height is 477.
    /// </summary>
    private void InitializeFormLayout()
    {
        MinimumSize = new Size(1220, 800);
        var hintGroup = new GroupBox
        {
            Name = StringDecoder.Get(624452983),
            Text = StringDecoder.Get(624446415),
            Height = 62,
            Left = linesGrid.Left,
            Width = linesGrid.Width,
            Top = ClientSize.Height - 74,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Padding = new Padding(12, 4, 12, 8)
        };
        hintGroup.Controls.Add(totalsLabel);
        Controls.Add(hintGroup);
        linesGrid.Height = Math.Max(100, hintGroup.Top - linesGrid.Top - 10);
        linesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        linesGrid.Columns[StringDecoder.Get(624474632)].FillWeight = 300f;
        linesGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 247, 250);
        linesGrid.CellValueChanged += OnLinesCellRefresh;
        linesGrid.RowsAdded += OnLinesGridRowsAdded;
        linesGrid.RowsRemoved += OnLinesRowsRemoved;
        linesGrid.CellEndEdit += OnLinesCellValueChanged;
        linesGrid.DataBindingComplete += OnLinesBindingComplete;

        var installmentLabel = new Label
        {
            Text = StringDecoder.Get(624446377),
            AutoSize = true,
            Left = paymentComboBox.Left,
            Top = 350
        };
        // The conditions combo sits at top 370, just under its label at 350, with the same left
        // edge and width as paymentComboBox.
        paymentConditionsComboBox.SetBounds(paymentComboBox.Left, 370, paymentComboBox.Width, 26);
        paymentConditionsComboBox.DisplayMember = StringDecoder.Get(624596669);
        paymentConditionsComboBox.ValueMember = StringDecoder.Get(624687165);
        // DisplayMember and ValueMember are set before DataSource, so the three options show their
        // Description and SelectedValue yields their Code.
        paymentConditionsComboBox.DataSource = new[]
        {
            new PaymentHelpers.PaymentOption { Code = StringDecoder.Get(624591579), Description = StringDecoder.Get(624446343) },
            new PaymentHelpers.PaymentOption { Code = StringDecoder.Get(624683379), Description = StringDecoder.Get(624446311) },
            new PaymentHelpers.PaymentOption { Code = StringDecoder.Get(624683390), Description = StringDecoder.Get(624446277) }
        };
        Controls.Add(installmentLabel);
        Controls.Add(paymentConditionsComboBox);
        // Totals are computed once here so the totals label inside the hint box starts with
        // current values.
        UpdateTotals();
    }
}
