/*
 * Shows the client registry in a searchable grid and lets the user pick one client, or add, edit
 * and delete entries through ClientDirectory. Each grid row keeps in its Tag the client's index in
 * directory.Clients, so filtering never breaks the link between a visible row and its entry. Every
 * action reads that index back through Selected. The registry is loaded when the form loads. The
 * grid is rebuilt from the directory after every search keystroke, edit or deletion.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Client registry dialog: search, pick, add, edit and delete clients of data/clients.json.</summary>
public sealed class ClientSearchForm : Form
{
    /// <summary>
    /// A caller may pass a shared directory, otherwise a new one is created. In both cases Load is
    /// called on it when the form loads.
    /// </summary>
    private readonly ClientDirectory directory;
    private readonly TextBox searchBox = new() { Name = "txtClientSearch", Dock = DockStyle.Fill };
    private readonly DataGridView grid = new() { Name = "clientGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };

    /// <summary>True once the registry was changed from this dialog, even if it is then cancelled.</summary>
    public bool DataChanged { get; private set; }

    /// <summary>The client picked with OK.</summary>
    public Client? SelectedClient { get; private set; }

    public ClientSearchForm(ClientDirectory? clients = null)
    {
        directory = clients ?? new ClientDirectory();
        Text = "Rubrica clienti";
        Font = new Font("Segoe UI", 10);
        Size = new Size(900, 600); MinimumSize = new Size(700, 450); StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 3 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        root.Controls.Add(searchBox, 0, 0);
        grid.Columns.Add("colName", "Cliente"); grid.Columns.Add("colFiscal", "Dati fiscali"); grid.Columns.Add("colCity", "Comune"); grid.Columns.Add("colPec", "PEC");
        root.Controls.Add(grid, 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        Button choose = CreateButton("Seleziona", true), add = CreateButton("Nuovo", false), edit = CreateButton("Modifica", false), remove = CreateButton("Elimina", false), cancel = CreateButton("Annulla", false);
        choose.Name = "btnSelectClient"; add.Name = "btnNewClient"; edit.Name = "btnEditClient"; remove.Name = "btnDeleteClient";
        cancel.DialogResult = DialogResult.Cancel;
        choose.Click += (_, _) => Choose();
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Choose(); };
        add.Click += (_, _) => Edit(null);
        edit.Click += (_, _) => { if (Selected() is int index) Edit(index); };
        remove.Click += (_, _) => Delete();
        searchBox.TextChanged += (_, _) => Fill();
        buttons.Controls.AddRange(new Control[] { choose, add, edit, remove, cancel });
        root.Controls.Add(buttons, 0, 2);
        Controls.Add(root); AcceptButton = choose; CancelButton = cancel;
        Load += (_, _) => Reload();
    }

    /// <summary>Button in the style of the client dialogs; the primary one is coloured.</summary>
    public static Button CreateButton(string text, bool primary) => new()
    {
        Text = text, AutoSize = true, MinimumSize = new Size(110, 34), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0),
        BackColor = primary ? Color.FromArgb(31, 94, 168) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(27, 42, 65)
    };

    /// <summary>Opens a web page in the default browser.</summary>
    public static void Open(string url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// A registry that cannot be read is reported as a warning, and the grid is still filled from
    /// whatever the directory holds.
    /// </summary>
    private void Reload()
    {
        try { directory.Load(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Rubrica clienti non leggibile", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        Fill();
    }

    /// <summary>
    /// A client is shown when the trimmed filter is empty or occurs, ignoring case, in any of the
    /// four shown values; for example the filter "ros" matches a client whose Comune is
    /// "Rosignano". A missing Comune or PEC counts as empty text and never matches.
    /// </summary>
    private void Fill()
    {
        string filter = searchBox.Text.Trim();
        grid.Rows.Clear();
        for (int i = 0; i < directory.Clients.Count; i++)
        {
            var client = directory.Clients[i];
            string[] values = { client.DisplayName, client.FiscalSummary, client.Comune ?? string.Empty, client.Pec ?? string.Empty };
            if (filter.Length > 0 && !values.Any(value => value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            grid.Rows[grid.Rows.Add(values)].Tag = i;
        }
    }

    /// <summary>
    /// Null when no row is current. Otherwise the Tag holds the int index that Fill stored.
    /// </summary>
    private int? Selected() => grid.CurrentRow?.Tag as int?;

    private void Choose()
    {
        if (Selected() is not int index) return;
        SelectedClient = directory.Clients[index];
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// A null index adds a new client. The callback given to ClientEditForm saves through the
    /// directory with the same index and sets DataChanged. Fill then redraws the grid whether or
    /// not anything was saved.
    /// </summary>
    private void Edit(int? index)
    {
        using var form = new ClientEditForm(index is int i ? directory.Clients[i] : null, client => { directory.Save(index, client); DataChanged = true; });
        form.ShowDialog(this);
        Fill();
    }

    /// <summary>
    /// Deletion needs an OK in the confirmation box. If Delete throws, the error is shown and
    /// DataChanged keeps its previous value.
    /// </summary>
    private void Delete()
    {
        if (Selected() is not int index) return;
        if (MessageBox.Show(this, "Eliminare " + directory.Clients[index].DisplayName + " dalla rubrica?", "Rubrica clienti", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        try { directory.Delete(index); DataChanged = true; }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Cliente non eliminato", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        Fill();
    }
}
