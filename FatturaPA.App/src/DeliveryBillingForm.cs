using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Shows every row of the selected delivery notes with the quantity still to bill, prefilled to
/// bill all of it, and prepares the deferred invoice draft from the quantities entered.
/// </summary>
public sealed class DeliveryBillingForm : Form
{
    public FatturaData Result { get; private set; } = null!;
    readonly InvoiceArchive archive;
    readonly Company seller;
    /// <summary>
    /// Entry i matches grid row i, because both are filled in the same loop.
    /// </summary>
    readonly List<(string DocumentId, string RowId)> sourceRows = new();
    readonly DataGridView grid = DisplayClosure.Grid(("Documento", "DDT"), ("Descrizione", "Descrizione"),
        ("Quantita", "Quantità"), ("Residuo", "Residuo"), ("Fatturare", "Fatturare"));

    public DeliveryBillingForm(InvoiceArchive archive, Company owner, List<DeliveryDocument> selected)
    {
        this.archive = archive; seller = owner;
        var panel = DisplayClosure.Form(this, "Fattura differita da DDT", 1000, 650);
        panel.RowCount = 3; foreach (var style in new RowStyle[] { new(SizeType.Absolute, 50), new(SizeType.Percent, 100), new(SizeType.AutoSize) })
            panel.RowStyles.Add(style);
        panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Quantità da fatturare per ogni riga dei documenti di trasporto selezionati." });
        grid.Name = "DeliveryRows";
        foreach (DataGridViewColumn column in grid.Columns)
            column.ReadOnly = column.Name != "Fatturare";
        grid.Columns["Descrizione"].FillWeight = 240;
        grid.Columns["Fatturare"].DefaultCellStyle.BackColor = Color.LightYellow;
        foreach (var document in selected)
        {
            var remaining = DeliveryBillingLedger.Remaining(archive, document);
            foreach (var row in document.Rows)
            {
                sourceRows.Add((document.Id, row.Id));
                grid.Rows.Add(document.Number, row.Description, row.Quantity, remaining[row.Id], remaining[row.Id]);
            }
        }
        panel.Controls.Add(grid);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Button("Crea bozza", Save);
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); CancelButton = cancel;
        panel.Controls.Add(buttons);
    }

    /// <summary>
    /// Zero quantities are skipped and negative ones refused; the draft carries the placeholder
    /// number PROVVISORIO.
    /// </summary>
    void Save()
    {
        grid.EndEdit();
        var lines = new List<(string DocumentId, string RowId, decimal Quantity)>();
        for (int i = 0; i < grid.Rows.Count; i++)
        {
            decimal quantity = DisplayClosure.Dec(grid.Rows[i], "Fatturare");
            if (quantity < 0) throw new UserActionException("Quantità fatturata negativa.");
            if (quantity > 0) lines.Add((sourceRows[i].DocumentId, sourceRows[i].RowId, quantity));
        }
        Result = DeliveryBillingLedger.Prepare(archive, seller, lines, "PROVVISORIO");
        DialogResult = DialogResult.OK;
    }
}
