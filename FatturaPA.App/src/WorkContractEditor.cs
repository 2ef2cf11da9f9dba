/*
 * Edits a work contract's header fields, customer and a grid of rows with net amount, rate, nature
 * and legal reference, then saves it through WorkProgressStore. The form works on a copy of an
 * existing contract made by a JSON round trip, so the caller's object is not touched. Build copies
 * that again, overwrites the edited fields, rebuilds the rows from the grid and validates the
 * result. Save hands the built contract to the store together with the hash read when the form
 * opened. With locked set, the form only displays data.
 */
using FatturaPA.Core;
using FatturaPA.Storage;
using System.Text.Json;

namespace FatturaPA.App;

public sealed partial class WorkContractEditor : Form
{
    readonly WorkProgressStore store;
    readonly WorkContract original;
    /// <summary>
    /// Null for a new contract; otherwise it holds the stored hash of the contract when the form
    /// opened.
    /// </summary>
    readonly string? originalHash;
    readonly DataGridView grid = DisplayClosure.Grid(("Descrizione", "Dettaglio forniture"),
        ("Netto", "Quota esente"), ("Aliquota", "Aliquota 0,00 / 4,00 / 10,00 / 22,00"),
        ("Nature", "Natura art. 10"), ("Riferimento", "Riferimento normativo"));
    readonly TextBox number = new(), title = new(), cig = new(), cup = new();
    readonly DateTimePicker date = new() { Format = DateTimePickerFormat.Short };
    readonly ComboBox customer = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(Client.DisplayName) };
    public WorkContractEditor(WorkProgressStore store, Company owner,
        List<Client> clients, WorkContract? existing, bool locked = false,
        Func<bool>? canSave = null)
    {
        this.store = store;
        // A new contract is numbered from the count of the owner's contracts: with three stored,
        // it becomes A4- followed by the current year. An existing contract is deep-copied through
        // JSON.
        original = existing is null ? new WorkContract { Seller = owner,
            Number = "A" + (store.Jobs(owner).Count + 1) + "-" + DateTime.Today.Year }
            : JsonSerializer.Deserialize<WorkContract>(JsonSerializer.Serialize(existing))!;
        originalHash = existing is null ? null : store.JobHash(existing.Id);
        var panel = DisplayClosure.Form(this, locked ? "Visualizza appalto" : "Appalto bidirezionale", 1120, 780);
        panel.RowCount = 4; panel.RowStyles.Add(new(SizeType.Absolute, 50));
        panel.RowStyles.Add(new(SizeType.Absolute, 185)); panel.RowStyles.Add(new(SizeType.Percent, 100)); panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "La quota esente fattura senza IVA e scomputa l’intera base; la quota imponibile fattura l’IVA dell’aliquota indicata." });
        var hero = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        for (int i = 0; i < 2; i++) hero.ColumnStyles.Add(new(SizeType.Percent, 50));
        for (int i = 0; i < 3; i++) hero.RowStyles.Add(new(SizeType.Percent, 100));
        panel.Controls.Add(hero);
        hero.Add("Numero appalto", number, 0, 0); hero.Add("Data stipula", date, 1, 0);
        hero.Add("Titolo opera", title, 0, 1); hero.Add("Cliente fatturabile", customer, 1, 1);
        hero.Add("CIG", cig, 0, 2); hero.Add("CUP", cup, 1, 2);
        var clientList = clients.ToList();
        if (existing != null) clientList.Insert(0, existing.Customer);   // può essere non in rubrica
        customer.DataSource = clientList;
        // An existing contract selects its own customer at index 0. A new one starts with no
        // selection, and Build throws until a customer is picked.
        customer.SelectedIndex = existing == null ? -1 : 0;
        number.Text = this.original.Number;
        // The number and the signing date can only be set on a new contract.
        number.ReadOnly = existing != null;
        title.Text = this.original.Title;
        date.Value = this.original.Date;
        date.Enabled = existing == null;
        cig.Text = this.original.Cig; cup.Text = this.original.Cup;
        grid.Name = "WorkRows"; grid.AllowUserToAddRows = true; grid.AllowUserToDeleteRows = true;
        grid.Columns["Descrizione"].FillWeight = 230;
        foreach (var row in this.original.Rows)
        {
            int i = grid.Rows.Add(row.Description, row.Net, row.Rate, row.Nature, row.Reference);
            // The row id is kept in Tag so that Build reuses it. Rows added by the user have no
            // Tag and get a new GUID.
            grid.Rows[i].Tag = row.Id;
        }
        // New grid rows start with net 0, rate 22, and empty nature and reference.
        grid.DefaultValuesNeeded += (_, e) => { e.Row.Cells["Netto"].Value = 0m; e.Row.Cells["Aliquota"].Value = 22m; e.Row.Cells["Nature"].Value = ""; e.Row.Cells["Riferimento"].Value = ""; };
        panel.Controls.Add(grid);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        {
            buttons.Button("Salva appalto", () => Save(canSave));
            buttons.Controls.Add(new Button { Text = "Chiudi senza salvare", AutoSize = true, DialogResult = DialogResult.Cancel });
            panel.Controls.Add(buttons); CancelButton = (Button)buttons.Controls[1];
            if (locked)
            {
                // Locked mode disables the header fields, grid editing and the save button, while
                // closing stays available.
                hero.Enabled = false;
                grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
                buttons.Controls[0].Enabled = false;
            }
        }
    }

    public WorkContract Build()
    {
        grid.EndEdit();
        // Starts from a fresh copy of the original, so fields not shown on the form carry over
        // unchanged.
        var result = JsonSerializer.Deserialize<WorkContract>(JsonSerializer.Serialize(original))!;
        result.Number = number.Text.Trim(); result.Title = title.Text.Trim(); result.Date = date.Value.Date;
        result.Customer = customer.SelectedItem as Client ?? throw new UserActionException("Selezionare il cliente.");
        // CIG and CUP are stored trimmed and in upper case, and the nature is upper-cased too.
        result.Cig = cig.Text.Trim().ToUpperInvariant(); result.Cup = cup.Text.Trim().ToUpperInvariant();
        result.Rows.Clear();
        foreach (DataGridViewRow r in grid.Rows)
        {
            // Skips the placeholder row the grid shows for adding a new entry.
            if (r.IsNewRow) continue;
            result.Rows.Add(new() { Id = r.Tag as string ?? Guid.NewGuid().ToString(),
                Description = CellText(r, "Descrizione"), Net = DisplayClosure.Dec(r, "Netto"),
                Rate = DisplayClosure.Dec(r, "Aliquota"), Nature = CellText(r, "Nature").ToUpperInvariant(),
                Reference = CellText(r, "Riferimento") });
        }
        // Validate runs on the finished contract before it is returned, so an exception from it
        // reaches Save and its caller.
        result.Validate();
        return result;
    }

    /// <summary>
    /// Stores the contract against the hash read when the form opened, then closes with OK.
    /// </summary>
    void Save(Func<bool>? canSave)
    {
        // A false answer from canSave leaves the form open without saving.
        if (canSave != null && !canSave()) return;
        store.SaveJob(Build(), originalHash);
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// A null cell becomes an empty string; any other value is converted to text and trimmed.
    /// </summary>
    static string CellText(DataGridViewRow row, string column) =>
        Convert.ToString(row.Cells[column].Value)?.Trim() ?? "";
}
