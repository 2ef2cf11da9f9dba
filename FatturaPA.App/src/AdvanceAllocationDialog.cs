using FatturaPA.Core;
using static DisplayClosure;
namespace FatturaPA.App;
/// <summary>
/// Chooses how much of each invoiced advance the new document deducts: a net split over the rates
/// in proportion, or per rate through AdvanceComponentsDialog.
/// </summary>
public sealed class AdvanceAllocationDialog : Form
{
    private readonly List<(InvoicedAdvance Source, InvoicedAdvance Available)> candidates;
    private readonly InvoicedAdvance?[] chosen;
    private readonly Action<List<InvoicedAdvance>> changed;
    private readonly DataGridView grid = Grid(("Number", "Numero"), ("Date", "Data"), ("Available", "Disponibile"), ("Net", "Imponibile da scalare"));
    /// <summary>
    /// Each advance starts from the share already selected for it, matched by source hash, or zero.
    /// </summary>
    public AdvanceAllocationDialog(List<(InvoicedAdvance Source, InvoicedAdvance Available)> candidates, List<InvoicedAdvance> selected, Action<List<InvoicedAdvance>> changed)
    {
        this.candidates = candidates; this.changed = changed; chosen = new InvoicedAdvance?[candidates.Count];
        var p = CreateDialogLayout(this, "Anticipi fatturati", 900, 550); p.RowCount = 3;
        foreach (var r in new RowStyle[] { new(SizeType.Absolute, 40), new(SizeType.Percent, 100), new(SizeType.AutoSize) }) p.RowStyles.Add(r);
        p.Controls.Add(new System.Windows.Forms.Label { Dock = DockStyle.Fill, Text = "Indicare l'imponibile da scalare per ciascun anticipo (zero per non scalarlo):" });
        foreach (DataGridViewColumn c in grid.Columns) { c.ReadOnly = c.Name != "Net"; c.SortMode = DataGridViewColumnSortMode.NotSortable; }
        for (int i = 0; i < candidates.Count; i++)
        {
            var (source, available) = candidates[i];
            chosen[i] = selected.SingleOrDefault(x => x.SourceHash == source.SourceHash);
            grid.Rows.Add(source.Number, source.Date.ToString("dd/MM/yyyy"), available.Net, chosen[i]?.Net ?? 0m);
        }
        p.Controls.Add(grid);
        // An edited net replaces any per-rate choice of that row; the totals follow at once.
        grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) { chosen[e.RowIndex] = null; try { changed(Build()); } catch (UserActionException) { } } };
        var a = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        Command(a, "Per aliquota...", Components);
        Command(a, "OK", () => { Result = Build(); DialogResult = DialogResult.OK; });
        var cancel = new System.Windows.Forms.Button { Text = Strings.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel }; a.Controls.Add(cancel);
        p.Controls.Add(a); CancelButton = cancel;
    }
    public List<InvoicedAdvance> Result { get; private set; } = [];
    /// <summary>Opens the per-rate choice for the current row and shows its net.</summary>
    void Components()
    {
        var i = grid.CurrentCell?.RowIndex ?? throw new UserActionException("Selezionare un anticipo.");
        using var dialog = new AdvanceComponentsDialog(candidates[i].Source, candidates[i].Available, chosen[i]);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        grid.Rows[i].Cells["Net"].Value = dialog.Result.Net;
        chosen[i] = dialog.Result;
        changed(Build());
    }
    /// <summary>
    /// Rows with a per-rate choice keep it; the others split their net over the rates with
    /// PartialAdvanceLedger.Select. Rows at zero are left out.
    /// </summary>
    public List<InvoicedAdvance> Build()
    {
        grid.EndEdit();
        var result = new List<InvoicedAdvance>();
        for (int i = 0; i < candidates.Count; i++)
        {
            var net = Dec(grid.Rows[i], "Net");
            if (net == 0m) continue;
            result.Add(chosen[i] ?? PartialAdvanceLedger.Select(candidates[i].Source, candidates[i].Available, net));
        }
        return result;
    }
}
