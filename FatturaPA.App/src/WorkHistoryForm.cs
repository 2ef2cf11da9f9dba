/*
 * Shows the recorded history of one work contract in a grid: the main document, its variants, the
 * ledger coverages that allocate to this contract (each followed by its replacement children) and
 * the allocation notes that refer to it. Every row keeps its source object in Tag, and Detail
 * picks the text for the selected row by matching on that object's type. Fill builds the grid at
 * construction and again after the invoice editor returns OK. The buttons act on the selected row:
 * one writes a coverage's PDF record, the other opens the invoice editor for a non-fiscal variant.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed partial class WorkHistoryForm : Form
{
    private readonly WorkProgressStore store;
    private readonly InvoiceArchive archive;
    private readonly WorkContract job;
    private readonly Func<bool> license;
    /// <summary>
    /// Fill adds cell values by position, so they must follow this column order.
    /// </summary>
    private readonly DataGridView grid = DisplayClosure.Grid([("Registro", "Registro"), ("Data", "Data"), ("Imponibile", "Imponibile"), ("Stato", "Stato")]);
    private readonly TextBox detail = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };

    public WorkHistoryForm(InvoiceArchive archive, WorkContract job, Func<bool> license)
    {
        this.archive = archive;
        this.job = job;
        this.license = license;
        store = new(archive);
        var layout = DisplayClosure.Form(this, "Storico e stati", 1100, 760);
        layout.RowCount = 4;
        // The four rows hold the header label, the grid, the detail box and the button strip,
        // because the controls below are added in that order.
        foreach (var style in new RowStyle[] { new(SizeType.Absolute, 50), new(SizeType.Percent, 55), new(SizeType.Percent, 45), new(SizeType.AutoSize) })
            layout.RowStyles.Add(style);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Registrazioni dell'atto " + job.Number });
        grid.Name = "HistoryGrid";
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        layout.Controls.Add(grid);
        layout.Controls.Add(detail);
        grid.SelectionChanged += (_, _) => Detail();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        // license is called at click time, not when the form is built, and Selection throws unless
        // the current row holds a coverage.
        DisplayClosure.Button(buttons, "Annota allocazione", () => Add(Selection(), license()));
        DisplayClosure.Button(buttons, "Registra stati fiscali", () =>
        {
            // Fiscal variants are refused, so the editor only ever receives the rows of a
            // non-fiscal variant.
            if (grid.CurrentRow?.Tag is not WorkVariant variant || variant.Tax) throw new UserActionException("Selezionare una variante non fiscale.");
            if (new InvoiceEditor(archive, job, variant.Rows, license()).ShowDialog(this) == DialogResult.OK)
            {
                Fill();
                // Setting DialogResult on a modal form closes it, and the OK result tells the
                // caller that something was recorded.
                DialogResult = DialogResult.OK;
            }
        });
        var close = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        layout.Controls.Add(buttons);
        // Escape presses the close button, which ends the dialog with Cancel.
        CancelButton = close;
        Fill();
    }

    /// <summary>
    /// Replacement children are tagged with a WorkCoverage as well, so they can also be selected
    /// here.
    /// </summary>
    private WorkCoverage Selection() => grid.CurrentRow?.Tag as WorkCoverage ?? throw new UserActionException("Selezionare un atto o una variante contrattuale.");

    private void Fill()
    {
        grid.Rows.Clear();
        // The main document is always the first row, and its Tag is the contract itself, which
        // Detail matches.
        int row = grid.Rows.Add("Documento principale", job.Date.ToShortDateString(), job.Net.ToString("N2"), job.Title);
        grid.Rows[row].Tag = job;
        foreach (var variant in store.Variants(job))
        {
            // The amount is the sum of the variant's NetTotal values; for example, rows of 100 and
            // 50.5 show as 150.50 in N2 format.
            int index = grid.Rows.Add("Variante " + variant.Sequence, variant.Date.ToShortDateString(), variant.Rows.Sum(row => row.NetTotal).ToString("N2"), variant.Reason);
            grid.Rows[index].Tag = variant;
        }
        var history = WorkCoverageLedger.History(archive);
        // Coverages with no Data, or with no allocation for this job, are dropped here, so
        // replacement children only appear beneath their parent.
        var ledgerCoverages = history.Where(Covers).ToList();
        // A coverage shows as active when an active entry has its Id, otherwise as revoked.
        var active = WorkCoverageLedger.Active(archive);
        foreach (var coverage in ledgerCoverages)
        {
            // Covers has already required Data and WorkAllocations to be non-null, so the
            // null-forgiving operators hold for every coverage in this loop.
            int index = grid.Rows.Add("Copertura " + coverage.Sequence, coverage.Date.ToShortDateString(), coverage.Data!.WorkAllocations!.Sum(row => row.ImportoComplessivo).ToString("N2") + " del " + (active.Any(active => active.Id == coverage.Id) ? " attiva" : " revocata"), coverage.Reason);
            grid.Rows[index].Tag = coverage;
            // Children are matched against the full history, so a child is listed whenever its
            // parent covers this job.
            foreach (var child in history.Where(child => child.ParentId == coverage.Id))
            {
                int childRow = grid.Rows.Add("Copertura figlia " + coverage.Sequence, child.Date.ToShortDateString(), "Sostituzione", child.Reason);
                grid.Rows[childRow].Tag = child;
            }
        }
        // Notes are read from the whole ledger and then kept only when RefersJob matches this
        // job's Id.
        foreach (var entry in AllocationNoteLedger.Entries(archive, null).Where(RefersJob))
        {
            int index = grid.Rows.Add(entry.Data.Documento.TipoDocumento + " n. " + entry.Item.Number, entry.Item.Date.ToShortDateString(), entry.Issued ? "emesso" : "preparato", entry.Data.AllocationNote!.Reason);
            grid.Rows[index].Tag = entry;
        }
        // Refreshes the detail box so that it matches whichever row is current after the rebuild.
        Detail();
    }

    private void Detail()
    {
        var selected = grid.CurrentRow?.Tag;
        // The guarded coverage case has to come before the unguarded one; otherwise a coverage
        // with Data would be shown as a replacement.
        detail.Text = selected switch
        {
            AllocationNoteLedger.Entry entry => string.Join(Environment.NewLine, AllocationNoteLedger.Notes(entry.Data)) + Environment.NewLine + entry.Item.Status,
            WorkContract data => "Documento principale" + Environment.NewLine + string.Join(Environment.NewLine, data.Rows.Select(WorkContractStore.Format)),
            WorkVariant variant => "Variante " + variant.Sequence + " del " + variant.Date.ToString("dd/MM/yyyy") + Environment.NewLine + variant.Reason + Environment.NewLine + string.Join(Environment.NewLine, variant.Rows.Select(row => row.Description + " Valore " + row.Net + " %" + row.Rate + " Importo " + row.NetTotal)),
            WorkCoverage coverage when coverage.Data is not null => "Copertura" + Environment.NewLine + string.Join(Environment.NewLine, WorkProgressLedger.Notes(coverage.Data)) + Environment.NewLine + string.Join(Environment.NewLine, coverage.Data.InvoicedAdvances.Select(advance => advance.Number + " del " + advance.Date.ToString("dd/MM/yyyy") + " Quantità " + advance.Percent.ToString("0.##") + "% Importo " + advance.Net)),
            WorkCoverage coverage => "Sostituzione" + Environment.NewLine + coverage.Reason,
            _ => string.Empty
        };
    }

    /// <summary>
    /// A null Data or allocation list makes the comparison with true fail, so the coverage counts
    /// as not covering the job.
    /// </summary>
    private bool Covers(WorkCoverage coverage) => coverage.Data?.WorkAllocations?.Any(Covers) == true;
    private bool Covers(WorkAllocation allocation) => allocation.JobId == job.Id;
    /// <summary>
    /// Writes the coverage's PDF record beside the journal and shows where it went.
    /// </summary>
    private void Add(WorkCoverage coverage, bool licensed)
    {
        // When unlicensed, nothing is written and nothing is shown.
        if (!licensed) return;
        WorkCoverageLedger.GeneratePdf(archive, coverage);
        // The path is appended to the current detail text rather than replacing it.
        detail.AppendText(Environment.NewLine + WorkCoverageLedger.PdfPath(archive, coverage));
    }
    private bool RefersJob(AllocationNoteLedger.Entry entry) => AllocationNoteLedger.RefersJob(archive, entry, job.Id);
}
