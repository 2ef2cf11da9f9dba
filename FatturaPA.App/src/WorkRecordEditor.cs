/*
 * Two Windows Forms dialogs edit a contract's work journal through a WorkProgressStore.
 * WorkSalEditor records a progress statement's amount per contract row, and WorkVariantEditor
 * rewrites the contract's rows as a variation. Both fill a grid from the store and tag each grid
 * row with its contract row id. Build turns the grid back into a model object and throws
 * UserActionException unless the review checkbox is ticked. Every edit to a field or cell clears
 * that checkbox, so the user must confirm again after the last change.
 */
using FatturaPA.Core;
using System.Text.Json;

namespace FatturaPA.App;

public sealed class WorkSalEditor : Form
{
    private readonly WorkProgressStore store;
    private readonly WorkContract job;
    private readonly WorkSal sal;
    /// <summary>
    /// Hash of the saved SAL taken when the dialog opens, passed unchanged to SaveSal. It is null
    /// for a new SAL or when the SAL's file does not exist.
    /// </summary>
    private readonly string? originalHash;
    private readonly TextBox number = new();
    private readonly TextBox notes = new();
    /// <summary>
    /// Phase is limited to 1–999; the constructor clamps a larger stored phase down to 999.
    /// </summary>
    private readonly NumericUpDown phase = new() { Minimum = 1, Maximum = 999 };
    private readonly DateTimePicker date = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox reviewed = new() { Name = "salReviewed", AutoSize = true, Dock = DockStyle.Fill, Text = "Ho verificato quantità e percentuali" };
    private readonly DataGridView rows = DisplayClosure.ConfiguredGrid(
        (nameof(WorkContractRow.Description), "Lavoro"),
        ("WorkContractNet", "Importo contratto"),
        ("WorkRemaining", "Residuo"),
        ("WorkPrevious", "Avanzamento precedente"),
        (nameof(WorkSalRow.Net), "Avanzamento"));

    public WorkSalEditor(WorkProgressStore store, WorkContract job, WorkSal? existing, bool locked = false, Func<bool>? canSave = null)
    {
        this.store = store;
        // A new SAL comes from the store. An existing one is copied through a JSON round trip, so
        // the dialog holds its own instance rather than the caller's.
        sal = existing == null ? store.NewSal(job) : JsonSerializer.Deserialize<WorkSal>(JsonSerializer.Serialize(existing))!;
        // New SALs use the store's effective contract, existing ones the contract the store links
        // to that SAL. The parameter is reassigned so the rest of the constructor reads that
        // version.
        job = existing == null ? store.EffectiveJob(job) : store.JobForSal(existing);
        this.job = job;
        originalHash = existing == null || !File.Exists(store.SalPath(existing.Id)) ? null : store.SalHash(existing.Id);
        var layout = DisplayClosure.ConfigureDialog(this, locked ? "SAL esportato" : "SAL", 1120, 760);
        layout.RowCount = 5;
        foreach (var style in new RowStyle[] { new(SizeType.Absolute, 60), new(SizeType.Absolute, 120), new(SizeType.Percent, 100), new(), new() })
            layout.RowStyles.Add(style);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = $"Contratto {job.Number} — {job.Customer.DisplayName}" });
        var meta = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        for (int i = 0; i < 2; i++)
        {
            meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            meta.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        }
        layout.Controls.Add(meta);
        DisplayClosure.FormRow(meta, "Numero SAL", number, 0, 0);
        DisplayClosure.FormRow(meta, "Data", date, 1, 0);
        DisplayClosure.FormRow(meta, "Numero d'ordine", phase, 0, 1);
        DisplayClosure.FormRow(meta, "Annotazioni", notes, 1, 1);
        number.Text = sal.Number;
        // Number, date and phase are fixed once the SAL exists; notes and amounts stay editable.
        number.ReadOnly = existing != null;
        date.Value = sal.Date;
        date.Enabled = existing == null;
        // Clamps to the control's Maximum: a stored phase of 1200 shows as 999, and Build would
        // then save 999.
        phase.Value = Math.Min(999, sal.Phase);
        phase.Enabled = existing == null;
        notes.Text = sal.Notes;
        rows.Name = "salItems";
        // Only the Net column takes input; the other four are reference figures.
        foreach (DataGridViewColumn c in rows.Columns) c.ReadOnly = c.Name != nameof(WorkSalRow.Net);
        rows.Columns[nameof(WorkContractRow.Description)].FillWeight = 230;
        rows.Columns[nameof(WorkSalRow.Net)].DefaultCellStyle.BackColor = Color.LightYellow;
        // Per contract row id, the amount the store reports as already progressed, with this SAL's
        // id passed along. The remaining column is the contract net minus that figure, e.g. net
        // 10,000 and previous 4,000 shows 6,000.
        var previous = store.JobRemaining(job, sal.Id);
        foreach (var row in job.Rows)
        {
            // The last value is this SAL's amount for the row, or 0 when the SAL has no row for
            // it.
            var i = rows.Rows.Add(row.Description, row.Net, row.Net - previous[row.Id], previous[row.Id], sal.Rows.SingleOrDefault(r => r.RowId == row.Id)?.Net ?? 0);
            // The Tag holds the contract row id that Build writes back as RowId.
            rows.Rows[i].Tag = row.Id;
        }
        layout.Controls.Add(rows);
        layout.Controls.Add(reviewed);
        // Keeps the checkbox 40 pixels narrower than the client area so its text wraps; set once
        // now and again on each resize.
        SizeChanged += (_, _) => reviewed.MaximumSize = new(ClientSize.Width - 40, 0);
        reviewed.MaximumSize = new(ClientSize.Width - 40, 0);
        rows.CellValueChanged += (_, _) => reviewed.Checked = false;
        notes.TextChanged += (_, _) => reviewed.Checked = false;
        number.TextChanged += (_, _) => reviewed.Checked = false;
        date.ValueChanged += (_, _) => reviewed.Checked = false;
        phase.ValueChanged += (_, _) => reviewed.Checked = false;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        // canSave can veto the save silently. DialogResult is set only after SaveSal returns, so a
        // throwing Build or save leaves it unset.
        DisplayClosure.Button(buttons, "Salva", () => { if (canSave != null && !canSave()) return; store.SaveSal(Build(), originalHash); DialogResult = DialogResult.OK; });
        var cancel = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        layout.Controls.Add(buttons);
        // Exported or cancelled SALs open read-only. Controls[0] is the Salva button because it
        // was added first, and Chiudi stays active.
        if (locked || sal.Cancelled)
        {
            meta.Enabled = false;
            rows.ReadOnly = true;
            reviewed.Enabled = false;
            buttons.Controls[0].Enabled = false;
        }
    }

    public WorkSal Build()
    {
        // EndEdit commits a cell still being edited so its value is read below.
        rows.EndEdit();
        if (!reviewed.Checked) throw new UserActionException("Verificare lavori e percentuali prima di salvare.");
        // Starts from a copy of the loaded SAL so fields the dialog does not show, such as Id and
        // Cancelled, carry over.
        var result = JsonSerializer.Deserialize<WorkSal>(JsonSerializer.Serialize(sal))!;
        result.Number = number.Text.Trim();
        result.Date = date.Value.Date;
        result.Phase = (int)phase.Value;
        result.Notes = notes.Text.Trim();
        result.Reviewed = true;
        // Rows are rebuilt from the grid: a negative amount throws, zero is dropped and a positive
        // amount is kept. Grid amounts 0, 2500 and 0 yield a single WorkSalRow with Net 2500.
        result.Rows.Clear();
        foreach (DataGridViewRow row in rows.Rows)
        {
            var value = DisplayClosure.Cell<decimal>(row, nameof(WorkSalRow.Net));
            if (value < 0) throw new UserActionException("L'avanzamento non può avere importi negativi.");
            if (value > 0) result.Rows.Add(new WorkSalRow { RowId = (string)row.Tag!, Net = value });
        }
        return result;
    }
}

/// <summary>
/// Variation entry in the contract journal. Build fills JobId, JobHash, Date, Reason, Reviewed and
/// Rows, and leaves Sequence, PreviousHash and Tax at their defaults.
/// </summary>
public sealed class WorkVariant : IWorkJournalEntry
{
    public int Sequence { get; set; }
    public string PreviousHash { get; set; } = string.Empty;
    public string JobId { get; set; } = string.Empty;
    public string JobHash { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Today;
    public string Reason { get; set; } = string.Empty;
    public bool Reviewed { get; set; }
    public bool Tax { get; set; }
    public List<WorkContractRow> Rows { get; set; } = new();
}

public sealed partial class WorkVariantEditor : Form
{
    private readonly WorkProgressStore store;
    private readonly WorkContract master;
    /// <summary>
    /// master is the stored contract. current is the store's effective version, which fills the
    /// grid and is the "from" side of the extract.
    /// </summary>
    private readonly WorkContract current;
    /// <summary>
    /// Variant head read when the dialog opens, passed to SaveVariant.
    /// </summary>
    private readonly string baseHash;
    private readonly TextBox reason = new() { Name = "variantReason", MaxLength = 500 };
    private readonly DateTimePicker date = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox reviewed = new() { Name = "variantReviewed", AutoSize = true, Dock = DockStyle.Fill, Text = "Ho verificato importi, detrazioni e riferimenti" };
    private readonly DataGridView rows = DisplayClosure.ConfiguredGrid((nameof(WorkContractRow.Description), "Lavoro"), ("WorkQuantity", "Quantità"), (nameof(WorkContractRow.Net), "Nuovo importo"), (nameof(WorkContractRow.Rate), "Percentuale"), (nameof(WorkContractRow.Nature), "Natura"), (nameof(WorkContractRow.Reference), "Riferimento"));

    public WorkVariantEditor(WorkProgressStore store, WorkContract job, Func<bool>? license = null)
    {
        this.store = store; master = store.Job(job.Id); current = store.EffectiveJob(master); baseHash = store.VariantHead(job.Id);
        var layout = DisplayClosure.ConfigureDialog(this, "Variazione contratto", 1150, 760);
        layout.RowCount = 5;
        foreach (var style in new RowStyle[] { new(SizeType.Absolute, 65), new(SizeType.Absolute, 70), new(SizeType.Percent, 100), new(), new() })
            layout.RowStyles.Add(style);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = $"Contratto {job.Number} — {job.Customer.DisplayName}" });
        var meta = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        meta.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
        DisplayClosure.FormRow(meta, "Data", date, 0, 0);
        DisplayClosure.FormRow(meta, "Motivo obbligatorio", reason, 1, 0);
        layout.Controls.Add(meta);
        rows.Name = "variantRows";
        rows.AllowUserToAddRows = true;
        // WorkQuantity is display-only and starts with the row's current amount, the same value
        // Nuovo importo starts with.
        rows.Columns["WorkQuantity"].ReadOnly = true;
        rows.Columns[nameof(WorkContractRow.Description)].FillWeight = 200;
        rows.Columns[nameof(WorkContractRow.Net)].DefaultCellStyle.BackColor = Color.LightYellow;
        foreach (var item in current.Rows)
        {
            var i = rows.Rows.Add(item.Description, item.Net, item.Net, item.Rate, item.Nature, item.Reference);
            rows.Rows[i].Tag = item.Id;
        }
        // The rate of the placeholder new row cannot be typed; DefaultValuesNeeded fills it from
        // the row above.
        rows.CellBeginEdit += (_, e) => { if (e.ColumnIndex == rows.Columns[nameof(WorkContractRow.Rate)].Index && rows.Rows[e.RowIndex].IsNewRow) e.Cancel = true; };
        // With rows at indexes 0–2, the new row at index 3 copies Rate and Nature from row 2. At
        // index 0 it looks at itself, which is the new row, so nothing is copied.
        rows.DefaultValuesNeeded += (_, e) => { if (rows.Rows[e.Row.Index - (e.Row.Index > 0 ? 1 : 0)] is DataGridViewRow previous && !previous.IsNewRow) { e.Row.Cells[nameof(WorkContractRow.Rate)].Value = previous.Cells[nameof(WorkContractRow.Rate)].Value; e.Row.Cells[nameof(WorkContractRow.Nature)].Value = previous.Cells[nameof(WorkContractRow.Nature)].Value; } };
        layout.Controls.Add(rows);
        layout.Controls.Add(reviewed);
        reviewed.MaximumSize = new(ClientSize.Width - 40, 0);
        SizeChanged += (_, _) => reviewed.MaximumSize = new(ClientSize.Width - 40, 0);
        rows.CellValueChanged += (_, _) => reviewed.Checked = false;
        reason.TextChanged += (_, _) => reviewed.Checked = false;
        date.ValueChanged += (_, _) => reviewed.Checked = false;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        // Order: license check, Build (which may throw), save against baseHash, then the variant
        // PDF from master and variant.Sequence.
        DisplayClosure.Button(buttons, "Applica", () => { if (license != null && !license()) return; var variant = Build(); store.SaveVariant(master, variant, baseHash); store.GenerateVariantPdf(master, variant.Sequence); DialogResult = DialogResult.OK; });
        DisplayClosure.Button(buttons, "Esporta estratto", ExportExtract);
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        layout.Controls.Add(buttons);
    }

    public WorkVariant Build()
    {
        rows.EndEdit();
        if (!reviewed.Checked) throw new UserActionException("Verificare tutte le righe della variazione.");
        // JobHash is read from the store when Build runs, not when the dialog opened.
        var result = new WorkVariant { JobId = master.Id, JobHash = store.JobHash(master.Id), Date = date.Value.Date, Reason = reason.Text.Trim(), Reviewed = true };
        // The placeholder row is skipped. Rows without a Tag are new and get a fresh hyphenated
        // GUID. Nature is upper-cased.
        foreach (DataGridViewRow row in rows.Rows)
            if (!row.IsNewRow) result.Rows.Add(new WorkContractRow { Id = row.Tag as string ?? Guid.NewGuid().ToString(), Description = Cell(row, nameof(WorkContractRow.Description)), Net = DisplayClosure.Cell<decimal>(row, nameof(WorkContractRow.Net)), Rate = DisplayClosure.Cell<decimal>(row, nameof(WorkContractRow.Rate)), Nature = Cell(row, nameof(WorkContractRow.Nature)).ToUpperInvariant(), Reference = Cell(row, nameof(WorkContractRow.Reference)) });
        return result;
    }

    /// <summary>
    /// Writes the rows as edited, against the effective contract, to a PDF the user picks.
    /// </summary>
    private void ExportExtract()
    {
        // Build applies the same review check, so exporting also needs the ticked checkbox.
        // Nothing is saved to the store.
        var variant = Build();
        using var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = "estratto-variazione.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var lines = new List<string> { "ESTRATTO VARIAZIONE CONTRATTUALE", $"Contratto {current.Number} del {current.Date:dd/MM/yyyy} - variazione del {variant.Date:dd/MM/yyyy}", "Motivo: " + variant.Reason, "" };
        // A new row has no match in current and shows 0 as its old amount. The rate prints with at
        // most two decimals, e.g. 22 as 22.
        foreach (WorkContractRow r in variant.Rows)
            lines.Add($"{r.Description}: da {current.Rows.SingleOrDefault(x => x.Id == r.Id)?.Net ?? 0m:N2} a {r.Net:N2}, IVA {r.Rate:0.##}% {r.Nature} - rif. {r.Reference}");
        WorkReportPdf.Generate(lines, dialog.FileName);
    }

    /// <summary>
    /// A null cell value becomes an empty string; other values are trimmed.
    /// </summary>
    private static string Cell(DataGridViewRow row, string column) => Convert.ToString(row.Cells[column].Value)?.Trim() ?? string.Empty;
}
