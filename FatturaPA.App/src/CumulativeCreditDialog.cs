/*
 * Lets the user tick archived documents of the same customer and turns them into a new cumulative
 * credit note, or into a variation of an existing one. The candidates are gathered once, when the
 * dialog opens. On OK the ticked documents are read again from their XML and passed to
 * AllocationNoteLedger together with the date and reason. The FatturaData returned by
 * AllocationNoteLedger becomes Result.
 */
using FatturaPA.Core;
using static DisplayClosure;

namespace FatturaPA.App;

/// <summary>
/// Cumulative credit note: create groups the ticked archived credit notes of the invoice's customer
/// (AllocationNoteLedger.PrepareCumulative); modify varies the selected cumulative credit with the
/// ticked documents (PrepareCumulativeRestore).
/// </summary>
public sealed class CumulativeCreditDialog : Form
{
    private readonly List<ArchivedInvoice> candidates;
    private readonly DataGridView grid = Grid(("Number", "Numero"), ("Date", "Data"), ("Total", "Totale"));
    private readonly TextBox reason = new() { Dock = DockStyle.Fill, MaxLength = 120 };
    private readonly DateTimePicker date = new() { Format = DateTimePickerFormat.Short, Value = DateTime.Today };

    public CumulativeCreditDialog(InvoiceArchive archive, ArchivedInvoice invoice, bool create)
    {
        var customer = EditableInvoice.ReadForVariation(invoice.XmlPath).Cessionario;
        // A candidate must not be a simulation, must not be this document, must still have its XML
        // file, and must have a customer with the same tax identity. Each candidate file is read
        // here, so opening the dialog costs one read per archived document.
        candidates = archive.Load(false).Where(i => !i.IsSimulation && i.Id != invoice.Id && File.Exists(i.XmlPath)
            && EditableInvoice.ReadForVariation(i.XmlPath).Cessionario.MatchesTaxIdentity(customer)).ToList();
        var layout = CreateDialogLayout(this, create ? "Nota di credito cumulativa" : "Variazione della nota cumulativa " + invoice.Number, 800, 560);
        layout.RowCount = 5;
        foreach (var style in new RowStyle[] { new(SizeType.Absolute, 30), new(SizeType.Percent, 100), new(SizeType.AutoSize), new(SizeType.AutoSize), new(SizeType.AutoSize) }) layout.RowStyles.Add(style);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Selezionare i documenti da comprendere:" });
        // The checkbox column goes in front, so each Rows.Add below passes the tick value first.
        // Row i stands for candidates[i], and the OK handler relies on that order.
        grid.Columns.Insert(0, new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "", FillWeight = 20 });
        foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = column.Name != "Selected";
        foreach (var item in candidates) grid.Rows.Add(false, item.Number, item.Date.ToString("dd/MM/yyyy"), item.Total);
        layout.Controls.Add(grid);
        layout.Add("Causale", reason, 0, 2);
        layout.Add("Data", date, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        Command(buttons, "OK", () =>
        {
            // Commits a checkbox that is still being edited; without this the last tick would not
            // be counted.
            grid.EndEdit();
            var chosen = candidates.Where((_, i) => Cell<bool>(grid.Rows[i], "Selected")).Select(i => EditableInvoice.ReadForVariation(i.XmlPath)).ToList();
            Result = create ? AllocationNoteLedger.PrepareCumulative(archive, chosen, string.Empty, date.Value.Date, reason.Text)
                : AllocationNoteLedger.PrepareCumulativeRestore(archive, invoice.XmlPath, chosen, string.Empty, date.Value.Date, reason.Text);
            DialogResult = DialogResult.OK;
        });
        var cancel = new Button { Text = Strings.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons);
        CancelButton = cancel;
    }

    /// <summary>
    /// Stays null until OK succeeds, so it should be read only when the dialog returns OK.
    /// </summary>
    public FatturaData Result { get; private set; } = null!;
}
