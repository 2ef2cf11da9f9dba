/*
 * Shows the fields an online lookup found in a grid, one row per field with a tick box, the
 * current value from the caller's delegate, and the found value, which stays editable. Pressing
 * Compila campi copies each ticked row's found value into SelectedFields under the client property
 * name kept in the row's Tag and closes with OK; the caller then applies those values.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Form that lets users select which empty client fields to fill.</summary>
public sealed class ClientImportForm : Form
{
    private readonly Dictionary<string,string> selectedFields = new();

    /// <summary>Values chosen for import, keyed by client property name.</summary>
    public Dictionary<string, string> SelectedFields => selectedFields;

    /// <summary>Creates the selectable import form.</summary>
    public ClientImportForm(ClientLookupResult result, Func<string,string> current)
    {
        Text = "Dati online";
        Font = new Font("Segoe UI", 10);
        Size = new Size(940, 690); MinimumSize = new Size(740, 520); StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 3, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 105)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = result.Message + "\nLa PEC è inclusa solo se verificata dal sito del cliente.\nDeseleziona solo i dati che non vuoi importare." }, 0, 0);
        var grid = new DataGridView { Name = "grid", Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, BackgroundColor = Color.White };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colSelect", HeaderText = "Seleziona", FillWeight = 40 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colField", HeaderText = "Campo", ReadOnly = true, FillWeight = 80 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colCurrentValue", HeaderText = "Attuale", ReadOnly = true });
        // Left editable, so the user can correct a found value before it is applied.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colValue", HeaderText = "Trovato online" });
        // Same mapping as GetFieldLabel: five property names get a friendly label, any other name
        // is shown as is.
        static string Label(string name) => name switch { nameof(Client.PartitaIva) => "Partita IVA", nameof(Client.CodiceFiscale) => "Codice fiscale",
            nameof(Client.Pec) => "E-mail PEC", nameof(Client.Denominazione) => "RagioneSociale", nameof(Client.CodiceDestinatario) => "Codice destinatario", _ => name };
        // Rows start ticked; the Tag keeps the property name because the shown label may differ,
        // e.g. Pec is shown as E-mail PEC.
        foreach (var item in result.Fields) { int row = grid.Rows.Add(true, Label(item.Key), current(item.Key), item.Value); grid.Rows[row].Tag = item.Key; }
        root.Controls.Add(grid, 0, 1);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0,8,0,0) };
        Button apply = ClientSearchForm.CreateButton("Compila campi", true), cancel = ClientSearchForm.CreateButton("Annulla", false);
        apply.Name = "btnApply"; apply.Click += (_,_) => {
            // Only rows whose checkbox value is a boxed true count; unticked rows are skipped.
            // Cell 3 is read at click time, so the user's edits are taken.
            foreach (DataGridViewRow row in grid.Rows)
                if (row.Cells[0].Value is true && row.Tag is string property) SelectedFields[property] = Convert.ToString(row.Cells[3].Value) ?? "";
            DialogResult = DialogResult.OK; };
        cancel.DialogResult = DialogResult.Cancel;
        panel.Controls.Add(apply); panel.Controls.Add(cancel); root.Controls.Add(panel, 0, 2);
        Controls.Add(root); CancelButton = cancel;
    }

    /// <summary>Returns the display label for a client property name.</summary>
    internal static string GetFieldLabel(string name) => name switch { nameof(Client.PartitaIva) => "Partita IVA", nameof(Client.CodiceFiscale) => "Codice fiscale",
        nameof(Client.Pec) => "E-mail PEC", nameof(Client.Denominazione) => "RagioneSociale", nameof(Client.CodiceDestinatario) => "Codice destinatario", _ => name };
}
