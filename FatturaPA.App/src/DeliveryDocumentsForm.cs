/*
 * Lists the owner's delivery notes in a grid filtered by a search box, and shows the rows of the
 * selected note with the quantity still to be invoiced. Every toolbar button runs through Run, so
 * an exception becomes a warning box instead of closing the window. New, opened and duplicated
 * notes go through the editor, and the list reloads afterwards. Annulla cancels through the store
 * using the file's current hash. Fattura selezionate opens the billing form for the selected
 * notes. On OK it keeps that form's result in Prepared and closes this form with OK.
 */
namespace FatturaPA.App;

using FatturaPA.Core;

public sealed class DeliveryDocumentsForm : Form
{
    private readonly InvoiceArchive _archive;
    private readonly Company _owner;
    private readonly List<Client> _clients;
    private readonly DeliveryDocumentStore _store;
    private readonly Func<bool> _license;
    /// <summary>
    /// MultiSelect lets FatturaDaBolle bill several notes at once, while single-note actions use
    /// CurrentRow.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _search = new() { Width = 320, AccessibleDescription = "Cerca bolla o cessionaria" };
    private readonly TextBox _details = new() { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Notes last read from disk for the owner; Rows filters this list without reloading it.
    /// </summary>
    private List<DeliveryDocument> _documents = [];
    public DeliveryDocumentsForm(InvoiceArchive archive, Company owner, List<Client> clients, Func<bool> license)
    {
        _archive = archive; _owner = owner; _clients = clients; _license = license; _store = new DeliveryDocumentStore(archive);
        Text = "Bolle di consegna"; Size = new(1180, 800); MinimumSize = new(900, 650); StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 10); BackColor = Color.FromArgb(243, 246, 250);
        // Five rows: header label, toolbar, grid filling the rest, a fixed-height details box, and
        // the close button.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 1, RowCount = 5 }; root.ColumnStyles.Add(new(SizeType.Percent, 100)); foreach (var style in new[] { new RowStyle(SizeType.Absolute, 75), new RowStyle(), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 125), new RowStyle() }) root.RowStyles.Add(style); Controls.Add(root);
        root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Emittente: " + owner.Denominazione + " - P.IVA " + owner.PartitaIva + " - Documento di trasporto non IVA" });
        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        void Add(string text, Action action) { var button = new Button { Text = text, AutoSize = true }; button.Click += (_, _) => Run(action); tools.Controls.Add(button); }
        Add("Nuova bolla", () => OpenEditor());
        Add("Apri selezionata", () => OpenEditor(Selected()));
        // Passes a copy with an empty Id, so OpenEditor never checks whether it is invoiced, and
        // skips the license check as for any non-null source.
        Add("Duplica", () => OpenEditor(Selected() with { Id = "" }));
        // The hash is read just before Cancel, so it matches the file on disk at that moment.
        Add("Annulla", () => { var document = Selected(); if (MessageBox.Show(this, "Annullare la bolla selezionata? Il PDF del documento di trasporto non regolare conserva i dati annullati.", "Conferma annullo", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK) { _store.Cancel(document.Id, _store.Hash(document.Id)); Reload(); } });
        Add("Fattura selezionate", FatturaDaBolle);
        Add("Aggiorna", Reload);
        // Every keystroke reloads all notes from disk before filtering.
        tools.Controls.Add(_search); _search.TextChanged += (_, _) => Reload(); root.Controls.Add(tools);
        // Columns are not sortable, so the grid keeps the store's order with the newest date
        // first.
        foreach (var (name, title) in new[] { ("Data", "Data"), ("Numero", "Numero"), ("Cliente", "Cliente"), ("Stato", "Stato") }) _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = title, DataPropertyName = name, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns["Data"].DefaultCellStyle.Format = "d"; _grid.Columns["Cliente"].FillWeight = 210; GridStyler.StyleGrid(_grid);
        root.Controls.Add(_grid); root.Controls.Add(_details); _grid.SelectionChanged += (_, _) => Details();
        var close = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel }; root.Controls.Add(close); CancelButton = close; Reload();
    }
    /// <summary>
    /// Invoice data prepared from the selected notes; null until the billing form returns OK.
    /// </summary>
    public FatturaData? Prepared { get; private set; }
    private void Run(Action action)
    {
        try { action(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Bolle di consegna", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    private DeliveryDocument Selected() => (_grid.CurrentRow?.Tag as DeliveryDocument) ?? throw new UserActionException("Seleziona una bolla.");
    private void Reload() { _documents = _store.Load(_owner); Rows(); }
    private void Rows()
    {
        _grid.Rows.Clear();
        // Matches the search text anywhere in "number customer", ignoring case; an empty box shows
        // every note.
        foreach (var document in _documents.Where(document => (document.Number + " " + document.Customer.DisplayName).Contains(_search.Text, StringComparison.OrdinalIgnoreCase)))
        {
            // Each row keeps its note in Tag, which Selected, Details and FatturaDaBolle read
            // back.
            var row = _grid.Rows.Add(document.Date, document.Number, document.Customer.DisplayName, document.Cancelled ? "Annullata" : "Valida"); _grid.Rows[row].Tag = document;
        }
        Details();
    }
    private void Details()
    {
        if (_grid.CurrentRow?.Tag is not DeliveryDocument document) { _details.Text = "Seleziona una bolla per vedere righe, riferimenti e residuo fatturabile."; return; }
        try
        {
            // Remaining is looked up by row Id; any failure, a missing key included, shows in the
            // details box instead of a dialog.
            var remaining = DeliveryBillingLedger.Remaining(_archive, document);
            _details.Text = string.Join(Environment.NewLine, document.Rows.Select(row => $"{row.Description} - {row.Quantity:N2} {row.Unit}  ord. {row.Reference}  resid. {remaining[row.Id]:N2}"));
        }
        catch (Exception exception) { _details.Text = "Residuo non disponibile: " + exception.Message; }
    }
    private void OpenEditor(DeliveryDocument? source = null)
    {
        // Only a brand-new note requires the license; opening or duplicating an existing one does
        // not.
        if (source == null && !_license()) return;
        // The editor receives a flag when an invoice already references the note; notes without an
        // Id are never flagged.
        using var editor = new DeliveryDocumentEditor(_store, _owner, _clients, source, source is { Id.Length: > 0 } && DeliveryBillingLedger.IsReferenced(_archive, source), _license);
        editor.ShowDialog(this); Reload();
    }
    private void FatturaDaBolle()
    {
        if (!_license()) return;
        // Bills in date order, then by number with the default comparer, whatever order the rows
        // were selected in.
        var selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => (DeliveryDocument)row.Tag!).OrderBy(document => document.Date).ThenBy(document => document.Number).ToList();
        if (selected.Count == 0) throw new UserActionException("Seleziona almeno una bolla.");
        using var form = new DeliveryBillingForm(_archive, _owner, selected);
        if (form.ShowDialog(this) == DialogResult.OK) { Prepared = form.Result; DialogResult = DialogResult.OK; }
    }
}
