/*
 * Shows three editable grids, filled from the invoice it is given: withholdings, pension
 * contributions, and the invoice lines with a withholding tick. On OK it rebuilds the entries from
 * the grid rows, applies them to a clone of the invoice and runs InvoiceCharges.Validate on that
 * clone. The three result lists are set, and the dialog closed, only when validation passes. A
 * rejected edit therefore leaves both the results and the passed invoice unchanged.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Edits the withholdings and pension contributions of an invoice and which lines are subject to
/// withholding (SelectedLines is index-aligned with Linee).
/// </summary>
public sealed class InvoiceChargesDialog : Form
{
    public List<Withholding> Withholdings { get; private set; } = [];
    public List<PensionContribution> Contributions { get; private set; } = [];
    public List<bool> SelectedLines { get; private set; } = [];

    public InvoiceChargesDialog(FatturaData invoice)
    {
        var layout = DisplayClosure.CreateDialogLayout(this, "Ritenute e casse previdenziali", 960, 680);
        layout.RowCount = 4;
        foreach (var percent in new[] { 30, 30, 40 }) layout.RowStyles.Add(new RowStyle(SizeType.Percent, percent));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var withholdings = DisplayClosure.Grid(("type", "Tipo ritenuta (RT01-RT06)"), ("reason", "Causale pagamento"), ("rate", "Aliquota %"), ("taxable", "Imponibile %"));
        var contributions = DisplayClosure.Grid(("type", "Tipo cassa (TC01-TC22)"), ("rate", "Aliquota %"), ("vat", "IVA %"), ("nature", "Natura"));
        contributions.Columns.Add(new DataGridViewCheckBoxColumn { Name = "withholding", HeaderText = "Soggetta a ritenuta" });
        var lines = DisplayClosure.Grid(("description", "Riga"));
        lines.Columns.Add(new DataGridViewCheckBoxColumn { Name = "withholding", HeaderText = "Soggetta a ritenuta" });
        lines.Columns["description"].ReadOnly = true;
        // Only the two charge grids are switched to allow adding and deleting rows. The lines grid
        // is filled below with one row per Linea, so its row i stands for Linee[i].
        foreach (var (grid, name) in new[] { (withholdings, "withholdings"), (contributions, "contributions") }) { grid.Name = name; grid.AllowUserToAddRows = true; grid.AllowUserToDeleteRows = true; }
        lines.Name = "lines";
        layout.Add("Ritenute", withholdings, 0, 0).Dock = DockStyle.Fill;
        layout.Add("Casse previdenziali", contributions, 0, 1).Dock = DockStyle.Fill;
        layout.Add("Righe", lines, 0, 2).Dock = DockStyle.Fill;
        foreach (var grid in new[] { withholdings, contributions, lines }) grid.Dock = DockStyle.Fill;
        foreach (var w in invoice.Withholdings) withholdings.Rows.Add(w.Type, w.Reason, w.Rate, w.TaxablePercent);
        foreach (var c in invoice.Contributions) contributions.Rows.Add(c.Type, c.Rate, c.VatRate, c.Nature, c.SubjectToWithholding);
        foreach (var line in invoice.Linee) lines.Rows.Add(line.Descrizione, line.Withholding);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        layout.Controls.Add(buttons, 0, 3);
        // Reads a cell as trimmed text, with a null value read as empty.
        static string Text(DataGridViewRow row, string column) => (Convert.ToString(row.Cells[column].Value) ?? string.Empty).Trim();
        buttons.Button("OK", () =>
        {
            // Ends edits in all three grids so that a value still being typed is included.
            foreach (var grid in new[] { withholdings, contributions, lines }) grid.EndEdit();
            // Blank rows are skipped; existing entries keep the members this dialog does not show.
            var w = withholdings.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow && Text(row, "type").Length > 0).Select(row =>
            {
                // The row at position i starts from a copy of the invoice's entry at position i,
                // if there is one; any further row starts from a new entry. Type and reason are
                // upper-cased, so "rt01" passes the RT01-RT06 check.
                var item = row.Index < invoice.Withholdings.Count ? invoice.Withholdings[row.Index].Copy() : new Withholding();
                item.Type = Text(row, "type").ToUpperInvariant(); item.Reason = Text(row, "reason").ToUpperInvariant();
                item.Rate = DisplayClosure.Dec(row, "rate"); item.TaxablePercent = DisplayClosure.Dec(row, "taxable");
                return item;
            }).ToList();
            var c = contributions.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow && Text(row, "type").Length > 0).Select(row =>
            {
                var item = row.Index < invoice.Contributions.Count ? invoice.Contributions[row.Index].Copy() : new PensionContribution();
                item.Type = Text(row, "type").ToUpperInvariant(); item.Rate = DisplayClosure.Dec(row, "rate"); item.VatRate = DisplayClosure.Dec(row, "vat");
                // Nature is only trimmed, not upper-cased. The tick counts only when the cell
                // holds true, so an unset cell means not subject to withholding.
                item.Nature = Text(row, "nature"); item.SubjectToWithholding = row.Cells["withholding"].Value is true;
                return item;
            }).ToList();
            var selected = lines.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["withholding"].Value is true).ToList();
            // Validation runs on a clone, so a failing check changes neither the invoice nor this
            // dialog's results. The exception leaves the handler before DialogResult is set.
            var test = invoice.Clone();
            test.Withholdings = w; test.Contributions = c;
            for (var i = 0; i < test.Linee.Count; i++) test.Linee[i].Withholding = selected[i];
            InvoiceCharges.Validate(test);
            Withholdings = w; Contributions = c; SelectedLines = selected;
            DialogResult = DialogResult.OK;
        }).Name = "ok";
        CancelButton = new Button { Text = Strings.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add((Button)CancelButton);
    }
}
