/*
 * Shows the given contract rows with an editable rate and nature, and records them as a fiscal
 * variation of the contract. The contract's WorkProgressStore head is read when the dialog opens
 * and is passed to SaveVariant along with the new variant. After saving, the variant's PDF is
 * generated and the dialog closes with OK.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Records the fiscal states of a contract variation's rows (WorkHistoryForm, "Registra stati
/// fiscali").
/// </summary>
public sealed class InvoiceEditor : Form
{
    public InvoiceEditor(InvoiceArchive archive, WorkContract job, List<WorkContractRow> rows, bool licensed)
    {
        // Rate and nature are the fiscal state; the amounts stay as the variation left them. The
        // result is a fiscal variation appended to the contract's journal, with its PDF.
        var store = new WorkProgressStore(archive);
        var head = store.VariantHead(job.Id);
        var grid = DisplayClosure.Grid((nameof(WorkContractRow.Description), "Lavoro"), (nameof(WorkContractRow.Net), "Importo"), (nameof(WorkContractRow.Rate), "Percentuale"), (nameof(WorkContractRow.Nature), "Natura"));
        var reason = new TextBox { Name = "fiscalReason", MaxLength = 500 };
        var reviewed = new CheckBox { Name = "fiscalReviewed", AutoSize = true, Dock = DockStyle.Fill, Text = "Ho verificato aliquote e nature" };
        var layout = DisplayClosure.ConfigureDialog(this, "Stati fiscali", 900, 600);
        layout.RowCount = 4;
        foreach (var style in new RowStyle[] { new(SizeType.Absolute, 65), new(SizeType.Percent, 100), new(), new() })
            layout.RowStyles.Add(style);
        layout.Add("Motivo obbligatorio", reason, 0, 0);
        grid.Name = "fiscalRows";
        // Description and amount are read-only. Each row's Tag keeps its source WorkContractRow,
        // from which id, description, net and reference are copied into the variant unchanged.
        grid.Columns[nameof(WorkContractRow.Description)].ReadOnly = grid.Columns[nameof(WorkContractRow.Net)].ReadOnly = true;
        foreach (var row in rows) grid.Rows[grid.Rows.Add(row.Description, row.Net, row.Rate, row.Nature)].Tag = row;
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(reviewed, 0, 2);
        reviewed.MaximumSize = new(ClientSize.Width - 40, 0);
        // Keeps the checkbox 40 pixels narrower than the dialog's client area, both at start and
        // after every resize.
        SizeChanged += (_, _) => reviewed.MaximumSize = new(ClientSize.Width - 40, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Button("Registra", () =>
        {
            // Without a license the button does nothing and the dialog stays open.
            if (!licensed) return;
            grid.EndEdit();
            var variant = new WorkVariant { JobId = job.Id, JobHash = store.JobHash(job.Id), Reason = reason.Text.Trim(), Reviewed = reviewed.Checked, Tax = true };
            foreach (DataGridViewRow row in grid.Rows)
            {
                var source = (WorkContractRow)row.Tag!;
                // Nature is trimmed and upper-cased, and a null cell becomes empty text. The rate
                // is read from its grid cell as a decimal.
                variant.Rows.Add(new WorkContractRow { Id = source.Id, Description = source.Description, Net = source.Net, Rate = DisplayClosure.Cell<decimal>(row, nameof(WorkContractRow.Rate)), Nature = Convert.ToString(row.Cells[nameof(WorkContractRow.Nature)].Value)?.Trim().ToUpperInvariant() ?? string.Empty, Reference = source.Reference });
            }
            store.SaveVariant(job, variant, head);
            // Runs after SaveVariant, so variant.Sequence is read only once the save has
            // completed.
            store.GenerateVariantPdf(job, variant.Sequence);
            DialogResult = DialogResult.OK;
        });
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        layout.Controls.Add(buttons, 0, 3);
    }
}
