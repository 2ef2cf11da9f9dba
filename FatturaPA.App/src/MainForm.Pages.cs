/*
 * Builds and drives the main form's pages: a two-column field panel with its action buttons, the
 * archive page with its filter bar, grid and button strip, and the switching between views.
 * ShowPage shows one panel from panelsByKey, recolours the navigation buttons, sets the title and
 * status text, then reloads data for some views. The archive page is added to the panel under the
 * key StringDecoder.Decode(624627011), and ShowPage calls ReloadInvoices when that same key is
 * shown. ReloadInvoices filters and sorts archivedInvoices through an ExportContext, rebinds the
 * grid, and restores the previous selection by Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    /// <summary>
    /// Lays out the given header/control pairs two per row inside the container and adds a row of
    /// action buttons beneath them. The wide flag picks between two different button sets: the wide
    /// set uses auto-sized rows, and the other wires a client lookup state into the form.
    /// </summary>
    private void BuildSectionPanel(Panel container, (string Header, Control Control)[] fields, Button saveButton, bool wide)
    {
        container.AutoScroll = true;
        var host = CreateColumnLayout(2);
        host.Dock = DockStyle.Top;
        // A fixed height comes first: rows are ceil(fields/2) at 78 pixels each, plus room for the
        // actions. For example, 5 fields give (5+1)/2 = 3 rows, so 3*78 + 170 = 404 when not wide.
        host.Height = ((fields.Length + 1) / 2) * 78 + (wide ? 150 : 170);
        // Adds one row beyond the field rows, because the actions panel is placed in the last row
        // (RowCount - 1) further down.
        host.RowCount = ((fields.Length + 1) / 2) + 1;

        var i = 0;
        foreach (var (Header, Control) in fields)
        {
            // Even indexes go to column 0 and odd ones to column 1, filling rows left to right.
            // For example, field 3 lands at column 1, row 1.
            AddLabeledField(host, Header, Control, i % 2, i / 2);
            i++;
        }

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        StyleButton(saveButton, true);
        actions.Controls.Add(saveButton);
        if (wide)
        {
            actions.WrapContents = true;
            // In wide mode the host sizes itself to its rows, so its height follows the content
            // instead of the estimate set above.
            host.AutoSize = true;
            host.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            host.RowStyles.Clear();
            // Gives every field row a fixed 78-pixel style and leaves only the last row, which
            // holds the actions, to auto-size.
            for (var rowIndex = 0; rowIndex < host.RowCount - 1; rowIndex++)
            {
                host.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            }

            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            actions.AutoSize = true;
            actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actions.Dock = DockStyle.Top;
            var new2210Button = CreateActionButton("Aggiungi campo FatturaElettronicaHeader", ShowTermsDocuments, false);
            new2210Button.Name = "menu-campi-cur-2210-aggiungi";
            actions.Controls.Add(new2210Button);
            var careButton = CreateActionButton("Aggiungi campo Causale", ShowUpdateDialog, false);
            careButton.Name = "menu-campi-cur-care-aggiungi";
            actions.Controls.Add(careButton);
            // The action passed here does nothing; the real work comes from the OnSdiConfigClick
            // handler attached to Click just below.
            var actionButton = CreateActionButton("Applica modifiche al Paziente CUR", () => { }, false);
            actionButton.Name = "menu-campi-cur-applica";
            actionButton.Click += OnSdiConfigClick;
            actions.Controls.Add(actionButton);
            // ResetButton is a shared form member, so it is restyled and relabelled here instead
            // of being created with CreateActionButton.
            StyleButton(ResetButton, false);
            ResetButton.Text = "Ripristina XML ereditato";
            actions.Controls.Add(ResetButton);
            actions.Controls.Add(CreateActionButton("Aggiorna menu CUR", ShowReceiptMailbox, false));
            var exportButton = CreateActionButton("Copia XML CUR", ShowConservationDialog, false);
            exportButton.Name = "menu-campi-cur-esporta-xml";
            actions.Controls.Add(exportButton);
        }
        else
        {
            // The same ClientLookupState is kept in the clientLookup field and in the local
            // variable, so the GetValue/SetValue delegates handed out below work on the instance
            // the form holds.
            var lookup = clientLookup = new ClientLookupState { Owner = this };
            var importCer = CreateActionButton("Importa dati da logon.cer", OpenClientSearch, false);
            importCer.Name = "menu-logon-importa-cer";
            actions.Controls.Add(importCer);
            actions.WrapContents = true;
            actions.Controls.Add(CreateActionButton(StringDecoder.Decode(624451269), OpenHelpPage, false));
            actions.Controls.Add(CreateActionButton(StringDecoder.Decode(624574133), ShowClientOptions, false));
            actions.Controls.Add(CreateActionButton(StringDecoder.Decode(624573318), ShowInvoicePage, false));
            actions.WrapContents = true;
            // The values in this map are the same decoded keys that RefreshClientSummary passes to
            // GetFieldText, for example 624464508 and 624464485.
            lookup.Values = new Dictionary<string, string>
            {
                [StringDecoder.Decode(624601134)] = StringDecoder.Decode(624464508),
                [StringDecoder.Decode(624601145)] = StringDecoder.Decode(624464461),
                [StringDecoder.Decode(624601178)] = StringDecoder.Decode(624464417),
                [StringDecoder.Decode(624601161)] = StringDecoder.Decode(624464485),
                [StringDecoder.Decode(624588594)] = StringDecoder.Decode(624464443),
                [StringDecoder.Decode(624575761)] = StringDecoder.Decode(624464401),
                [StringDecoder.Decode(624575786)] = StringDecoder.Decode(624464871),
                [StringDecoder.Decode(624575796)] = StringDecoder.Decode(624464887),
                [StringDecoder.Decode(624575745)] = StringDecoder.Decode(624464842),
                [StringDecoder.Decode(624601095)] = StringDecoder.Decode(624464800),
                [StringDecoder.Decode(624574716)] = StringDecoder.Decode(624464820),
                [StringDecoder.Decode(624576281)] = StringDecoder.Decode(624464746),
            };
            // Hands the panel and the lookup's getter and setter to ClientLookupActions, which
            // reads and writes fields through the map above.
            ClientLookupActions.Add(actions, this, lookup.GetValue, lookup.SetValue);
        }

        // Places the actions in the extra last row and spans both columns, so the buttons sit
        // below the whole field grid.
        host.Controls.Add(actions, 0, host.RowCount - 1);
        host.SetColumnSpan(actions, 2);
        container.Controls.Add(host);
    }

    /// <summary>
    /// Switches the visible page to the given view key and loads any data that view needs.
    /// </summary>
    private void ShowPage(string view)
    {
        // The due-document scan runs before the panel is shown, so the page already holds fresh
        // data when it appears.
        if (view == "dovuto") ScanDueInvoices();
        // Hides every panel except the one whose key matches, so only one page is visible at a
        // time.
        foreach (var panel in panelsByKey) panel.Value.Visible = panel.Key == view;
        panelsByKey[view].BringToFront();
        foreach (var btn in NavButtons) btn.Value.BackColor = btn.Key == view ? accentColor : InactiveNavColor;

        // Any key not matched by the chained conditions falls through to the default title and
        // status text.
        TitleLabel.Text = view == StringDecoder.Decode(624453343) ? "Scadenzario eventi CUR" : view == StringDecoder.Decode(624627011) ? "Statistiche e analisi" : view == "dovuto" ? "Documenti da pagare" : view == "console" ? "Console operativa" : "Famiglia FatturaPA";
        statusLabel2.Text = view == StringDecoder.Decode(624453343) ? "Solo notifiche e date entro trenta giorni dalla data di pagamento associata." : view == StringDecoder.Decode(624627011) ? "Numeri, valori e grafici estratti dagli XML gia' in archivio." : view == "dovuto" ? "Lista delle fatture da pagare" : view == "console" ? "Trasmissione, anteprima, pulizia e operazioni principali." : "Menu operativo e archivio documenti locale dentro l'applicazione.";

        // Reloading happens after the panel is made visible, so the grid is rebound on the page
        // the user is looking at.
        if (view == StringDecoder.Decode(624627011)) ReloadInvoices();
        // LoadPurchases goes through RunSafely rather than being called directly.
        if (view == StringDecoder.Decode(624453343)) RunSafely(LoadPurchases);
    }

    /// <summary>
    /// Saves the form's client fields first, then rebuilds the summary label from the current form
    /// values.
    /// </summary>
    private void RefreshClientSummary()
    {
        SaveClientFromForm();
        // A throwaway Client is built only to reuse its DisplayName formatting; it is not stored
        // anywhere.
        var name = new Client { Denominazione = clientNameBox.Text, Nome = GetFieldText(StringDecoder.Decode(624464508)), Cognome = GetFieldText(StringDecoder.Decode(624464461)) }.DisplayName;
        // An empty or whitespace name shows the fixed decoded placeholder. Otherwise the label
        // reads the name, then on a new line the fiscal summary from a second throwaway Client, a
        // separator, and the city.
        ClientSummaryLabel.Text = string.IsNullOrWhiteSpace(name)
            ? StringDecoder.Decode(624451384)
            : name + Environment.NewLine + new Client { CodiceFiscale = clientTaxCodeBox.Text, PartitaIva = GetFieldText(StringDecoder.Decode(624464485)) }.FiscalSummary + StringDecoder.Decode(624608686) + clientCityBox.Text;
        // Appends one more decoded field only when the public-administration box is checked; it is
        // added after the city line.
        if (publicAdministrationCheck.Checked)
            ClientSummaryLabel.Text += StringDecoder.Decode(624451353) + GetFieldText(StringDecoder.Decode(624464746));
    }

    /// <summary>
    /// Drops the generated XML and PDF paths and disables the buttons that depend on them;
    /// EnableSelectionActions undoes this. Both refresh the status text at the end.
    /// </summary>
    private void ClearSelection()
    {
        generatedXmlPath = null;
        generatedPdfPath = null;
        sendButton.Enabled = false;
        openPdfButton.Enabled = false;
        openXmlButton.Enabled = false;
        UpdateStatusText();
    }

    private void EnableSelectionActions()
    {
        // Send stays disabled while a save or send is running; the PDF and XML can still be opened.
        sendButton.Enabled = !isSavingOrSending;
        openPdfButton.Enabled = true;
        openXmlButton.Enabled = true;
        UpdateStatusText();
    }

    /// <summary>
    /// Builds the archive page in five rows: a 52-pixel filter bar, a 38-pixel count row, the grid
    /// taking all remaining height, an auto-sized button strip, and a 142-pixel detail box. A
    /// FolderActions instance owns the layouts and receives most of the events.
    /// </summary>
    private void BuildInvoicePage()
    {
        var page = new FolderActions { Owner = this };
        page.RootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        page.RootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        page.RootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        page.RootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 142));
        panelsByKey[StringDecoder.Decode(624627011)].Controls.Add(page.RootLayout);

        var filterBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        SearchBox.Width = 255;
        SearchBox.Margin = new Padding(0, 5, 12, 0);
        archiveYearCombo.Width = 110;
        archiveYearCombo.Margin = new Padding(0, 5, 12, 0);
        archiveYearCombo.Items.Add(StringDecoder.Decode(624469530));
        // The initial selection is made before SelectedIndexChanged is subscribed, so building the
        // page does not fire the search handler.
        archiveYearCombo.SelectedIndex = 0;
        SearchBox.TextChanged += page.OnSearchTextChanged;
        archiveYearCombo.SelectedIndexChanged += page.OnSearchFieldChanged;
        filterBar.Controls.Add(SearchBox);
        filterBar.Controls.Add(archiveYearCombo);
        // Both filter buttons take an empty action; their behaviour comes from the page handlers
        // attached to Click.
        var firstFilterButton = CreateActionButton(StringDecoder.Decode(624573300), () => { }, false);
        firstFilterButton.Click += page.OnReload;
        filterBar.Controls.Add(firstFilterButton);
        var secondFilterButton = CreateActionButton(StringDecoder.Decode(624449779), () => { }, false);
        secondFilterButton.Click += page.OnBrowseFolder;
        filterBar.Controls.Add(secondFilterButton);
        filterBar.Controls.Add(CreateActionButton(StringDecoder.Decode(624463835), page.ApplySearch, true));
        page.RootLayout.Controls.Add(filterBar, 0, 0);

        CountLabel.Dock = DockStyle.Fill;
        CountLabel.ForeColor = Color.FromArgb(100, 115, 135);
        var summaryRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        summaryRow.Controls.Add(CountLabel, 0, 0);
        summaryRow.Controls.Add(receiptCheckLabel, 1, 0);
        page.RootLayout.Controls.Add(summaryRow, 0, 1);

        archiveGrid.Name = StringDecoder.Decode(624449739);
        archiveGrid.Dock = DockStyle.Fill;
        archiveGrid.ReadOnly = true;
        archiveGrid.AllowUserToAddRows = false;
        archiveGrid.AllowUserToDeleteRows = false;
        // Turning off auto-generation means only the six columns defined below appear when
        // ReloadInvoices sets DataSource.
        archiveGrid.AutoGenerateColumns = false;
        archiveGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Single-row selection keeps CurrentRow the only selection, which SelectedInvoice reads.
        archiveGrid.MultiSelect = false;
        StyleGrid(archiveGrid);
        var columns = new[]
        {
            (StringDecoder.Decode(624568156), StringDecoder.Decode(624595765), 75),
            (StringDecoder.Decode(624449757), StringDecoder.Decode(624568114), 90),
            (StringDecoder.Decode(624599969), StringDecoder.Decode(624685028), 85),
            (StringDecoder.Decode(624560135), StringDecoder.Decode(624560150), 180),
            (StringDecoder.Decode(624568125), StringDecoder.Decode(624680174), 80),
            (StringDecoder.Decode(624569188), StringDecoder.Decode(624449711), 180),
        };
        foreach (var (property, header, weight) in columns)
        {
            // Sorting is programmatic, so a header click does not reorder rows by itself.
            // OnArchiveHeaderClick handles the click, and ReloadInvoices sets the sort glyph by
            // comparing each column's DataPropertyName with SortColumn.
            var column = new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.Programmatic };
            if (property == StringDecoder.Decode(624568156))
                column.DefaultCellStyle.Format = StringDecoder.Decode(624608723);
            if (property == StringDecoder.Decode(624568125))
            {
                // This column's bound property is swapped to the key that ReloadInvoices sorts by
                // invoice.Total. That swapped name is what must match SortColumn for the glyph to
                // show.
                column.DataPropertyName = StringDecoder.Decode(624449671);
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            archiveGrid.Columns.Add(column);
        }

        archiveGrid.CellFormatting += page.OnArchiveCellFormatting;
        archiveGrid.ColumnHeaderMouseClick += page.OnArchiveHeaderClick;
        archiveGrid.CurrentCellChanged += page.OnArchiveCurrentCellChanged;
        page.RootLayout.Controls.Add(archiveGrid, 0, 2);

        page.ButtonLayout = new FlowLayoutPanel
        {
            Name = StringDecoder.Decode(624449690),
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(0, 7, 0, 7),
            AutoScroll = false,
        };
        var openButton = CreateActionButton(StringDecoder.Decode(624452462), page.OpenSelected, false);
        openButton.Name = StringDecoder.Decode(624449648);
        page.ButtonLayout.Controls.Add(openButton);
        // Reports root layout resizes to the page, which owns the wrapping button strip.
        page.RootLayout.SizeChanged += page.OnRootLayoutSizeChanged;
        var primaryButton = CreateActionButton(StringDecoder.Decode(624463244), () => { }, true);
        primaryButton.Name = StringDecoder.Decode(624449609);
        primaryButton.Click += page.OnProcessCopy;
        page.ButtonLayout.Controls.Add(primaryButton);
        var creditButton = CreateActionButton(StringDecoder.Decode(624449571), ModifyCumulativeCredit, false);
        creditButton.Name = StringDecoder.Decode(624450022);
        page.ButtonLayout.Controls.Add(creditButton);
        var variationButton = CreateActionButton(StringDecoder.Decode(624462929), CreateVariation, false);
        variationButton.Name = StringDecoder.Decode(624450046);
        page.ButtonLayout.Controls.Add(variationButton);
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624579952), page.RunFirstFilterAction, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624579910), page.RunSecondFilterAction, false));
        var editButton = CreateActionButton(StringDecoder.Decode(624450001), EditSelectedInvoice, false);
        editButton.Name = StringDecoder.Decode(624449960);
        page.ButtonLayout.Controls.Add(editButton);
        var deleteButton = CreateActionButton(StringDecoder.Decode(624449922), DeleteUnsentInvoice, false);
        deleteButton.Name = StringDecoder.Decode(624449944);
        page.ButtonLayout.Controls.Add(deleteButton);
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624463282), CorrectRejectedInvoice, false));
        var foreignButton = CreateActionButton(StringDecoder.Decode(624449912), OpenForeignIntegration, false);
        foreignButton.Name = StringDecoder.Decode(624449851);
        page.ButtonLayout.Controls.Add(foreignButton);
        var reverseButton = CreateActionButton(StringDecoder.Decode(624450275), OpenInternalReverseFromArchive, false);
        reverseButton.Name = StringDecoder.Decode(624450248);
        page.ButtonLayout.Controls.Add(reverseButton);
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624450214), page.RunSelectionAction, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624450239), ImportReceiptFiles, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624468115), StartSyncAsync, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624560255), page.RunLayoutAction, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624464655), page.RunPrimaryAction, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624451837), PickInvoiceFile, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624450194), CreateSimulatedInvoice, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624450153), page.RunExtraAction, false));
        page.ButtonLayout.Controls.Add(CreateActionButton(StringDecoder.Decode(624463170), ShowPecEvents, false));
        // Unlike the other buttons, this one is created directly and wired through OnExportClick.
        var exportArchiveButton = new Button { Text = "Esporta fatture" };
        StyleButton(exportArchiveButton, false);
        exportArchiveButton.Click += OnExportClick;
        page.ButtonLayout.Controls.Add(exportArchiveButton);
        page.RootLayout.Controls.Add(page.ButtonLayout, 0, 3);

        DetailBox.Dock = DockStyle.Fill;
        DetailBox.BorderStyle = BorderStyle.None;
        DetailBox.BackColor = Color.White;
        page.RootLayout.Controls.Add(DetailBox, 0, 4);
        // The context menu is built last, after the grid has its columns and handlers.
        BuildGridContextMenu();
    }

    /// <summary>
    /// Null when no row is current or the row is not bound to an ArchivedInvoice.
    /// </summary>
    private ArchivedInvoice? SelectedInvoice => archiveGrid.CurrentRow?.DataBoundItem as ArchivedInvoice;

    /// <summary>
    /// Rebuilds the archive grid from archivedInvoices, applying the search text, the year filter
    /// and the current sort. It keeps the selected invoice selected when it still passes the
    /// filter.
    /// </summary>
    private void ReloadInvoices()
    {
        var context = new ExportContext { owner = this };
        // Returns without doing anything while a refresh is running.
        if (IsRefreshing) return;
        // The selected Id is captured before DataSource is replaced, because rebinding changes the
        // current row.
        context.selectedId = SelectedInvoice?.Id;
        context.searchText = SearchBox.Text.Trim();
        context.yearFilter = archiveYearCombo.SelectedItem?.ToString();
        context.invoices = archivedInvoices.Where(context.Matches).ToList();

        IOrderedEnumerable<ArchivedInvoice> ordered;
        // Picks the primary sort key from SortColumn; any unmatched value sorts by Date. Total and
        // Date pass a null comparer, so their default comparison is used.
        if (SortColumn == StringDecoder.Decode(624560135))
            ordered = context.OrderInvoices(invoice => invoice.Customer, StringComparer.CurrentCultureIgnoreCase);
        else if (SortColumn == StringDecoder.Decode(624599969))
            ordered = context.OrderInvoices(invoice => invoice.Number, StringComparer.CurrentCultureIgnoreCase);
        else if (SortColumn == StringDecoder.Decode(624449757))
            ordered = context.OrderInvoices(invoice => invoice.DocumentType, StringComparer.CurrentCultureIgnoreCase);
        else if (SortColumn == StringDecoder.Decode(624449671))
            ordered = context.OrderInvoices(invoice => invoice.Total, null);
        else if (SortColumn == StringDecoder.Decode(624569188))
            ordered = context.OrderInvoices(invoice => invoice.Status, StringComparer.CurrentCultureIgnoreCase);
        else
            ordered = context.OrderInvoices(invoice => invoice.Date, null);

        // Tie-breakers give a fixed order for equal keys: newest ArchivedAt first, then Number
        // descending, then the XML file name in ordinal order.
        context.invoices = ordered
            .ThenByDescending(invoice => invoice.ArchivedAt)
            .ThenByDescending(invoice => invoice.Number, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(invoice => Path.GetFileName(invoice.XmlPath), StringComparer.Ordinal)
            .ToList();
        archiveGrid.DataSource = context.invoices;
        foreach (DataGridViewColumn column in archiveGrid.Columns)
        {
            column.HeaderCell.SortGlyphDirection = column.DataPropertyName == SortColumn
                ? SortDescending ? SortOrder.Descending : SortOrder.Ascending
                : SortOrder.None;
        }

        // Restores the earlier row by Id. When there was no earlier selection, or it was filtered
        // out, the first row is selected instead; an empty list leaves nothing selected.
        var index = context.selectedId == null ? -1 : context.invoices.FindIndex(context.IsSelected);
        if (index < 0 && context.invoices.Count > 0) index = 0;
        if (index >= 0) SelectGridRow(index);

        RefreshSummary();
        // Zero rows show "nessun record"; otherwise the count is followed by "record", for example
        // "12 record".
        CountLabel.Text = context.invoices.Count == 0 ? "nessun record" : $"{context.invoices.Count} record";
    }
}
