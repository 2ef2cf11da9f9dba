/*
 * Shows the rows of the selected work-progress reports of one contract and lets the user enter the
 * amount to bill on each row. It then turns those amounts into a draft invoice. The constructor
 * fills the grid and the parallel sourceRows list in the same order. Build reads the grid back by
 * index, pairs each positive amount with its SAL and row id, and hands them to
 * WorkProgressLedger.Prepare. With the coverage flag set, the same dialog serves a financial
 * coverage request with different captions.
 */
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public sealed class WorkBillingDialog : Form
{
    public FatturaData Result { get; private set; } = null!;
    readonly InvoiceArchive archive;
    readonly Company seller;
    /// <summary>
    /// Entry i holds the SAL and row id for grid row i, and Build depends on this pairing.
    /// </summary>
    readonly List<(string SalId, string RowId)> sourceRows = new();
    readonly DataGridView grid = DisplayClosure.Grid(("#", "#"), ("Descrizione", "Descrizione"),
        ("NettoProgressivo", "Netto progressivo"), ("Precedente", "Precedente"),
        ("Residuo", "Residuo"), ("Fatturare", "Fatturare"));
    readonly CheckBox confirm = new() { Name = "Confirm", Dock = DockStyle.Fill, AutoSize = true, Text = "Ho verificato che i dati tecnici non sono generati automaticamente." };
    public WorkBillingDialog(InvoiceArchive archive, Company owner, WorkContract job,
        List<WorkSal> selected, bool coverage = false)
    {
        this.archive = archive; seller = owner;
        if (coverage) confirm.Text = "Ho verificato gli estremi della copertura finanziaria.";
        var panel = DisplayClosure.Form(this, coverage ? "Richiesta copertura finanziaria" : "Prepara fattura SAL",
            1140, 720);
        panel.RowCount = 4; foreach (var style in new RowStyle[] {
            new(SizeType.Absolute, 60), new(SizeType.Percent, 100), new(SizeType.AutoSize), new(SizeType.AutoSize)})
            panel.RowStyles.Add(style);
        panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Appalto " + job.Number + " · " + job.Customer.DisplayName + ". Non è fiscalmente binding il solo consumo di un SAL: il totale imponibile dei SAL deve coprire gli imponibili addebitati." });
        grid.Name = "SalRows";
        // Only the Fatturare column can be edited.
        foreach (DataGridViewColumn column in grid.Columns)
            column.ReadOnly = column.Name != "Fatturare";
        grid.Columns["Descrizione"].FillWeight = 240;
        grid.Columns["Fatturare"].DefaultCellStyle.BackColor = Color.LightYellow;
        foreach (var sal in selected)
        {
            // A SAL from another contract, or a cancelled one, aborts the whole dialog.
            if (sal.JobId != job.Id || sal.Cancelled)
                throw new UserActionException("Fattura SAL richiesta non valida: come errore l'appalto risulta cambiato dopo la selezione dei SAL.");
            var remaining = WorkProgressLedger.Remaining(archive, job, sal);
            foreach (var row in sal.Rows)
            {
                sourceRows.Add((sal.Id, row.RowId));
                // The columns show the net so far, the amount already billed (net minus
                // remaining), the remaining amount, and a proposed amount equal to the remaining
                // one. For example, a net of 1000 with 300 remaining shows 700 previous, 300
                // residual and 300 to bill.
                grid.Rows.Add(sal.Number + "-" + sal.Phase, new WorkProgressStore(archive).JobForSal(sal)
                    .Rows.Single(x => x.Id == row.RowId).Description, row.Net,
                    row.Net - remaining[row.RowId], remaining[row.RowId], remaining[row.RowId]);
            }
        }
        panel.Controls.Add(grid); panel.Controls.Add(confirm);
        // On resize the checkbox text wraps to the client width less 40, but never narrower than
        // 400.
        SizeChanged += (_, _) => confirm.MaximumSize = new Size(Math.Max(400, ClientSize.Width - 40), 0);
        confirm.MaximumSize = new Size(ClientSize.Width - 40, 0);
        // Any cell edit clears the confirmation, so the user must confirm again after changing
        // amounts.
        grid.CellValueChanged += (_, _) => confirm.Checked = false;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        {
            buttons.Button(coverage ? "Richiede copertura" : "Crea bozza", Save);
            buttons.Controls.Add(new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel });
            panel.Controls.Add(buttons); CancelButton = (Button)buttons.Controls[1];
        }
    }

    public FatturaData Build(string number)
    {
        // Commits a cell still being edited so that its value is read.
        grid.EndEdit();
        if (!confirm.Checked) throw new UserActionException("La verifica tecnica automatica non è stata confermata.");
        var lines = new List<(string SalId, string RowId, decimal Amount)>();
        for (int i = 0; i < grid.Rows.Count; i++)
        {
            // Rows set to zero are left out, and a negative amount stops the build.
            decimal amount = DisplayClosure.Dec(grid.Rows[i], "Fatturare");
            if (amount < 0) throw new UserActionException("Importo fatturato negativo.");
            if (amount > 0) lines.Add((sourceRows[i].SalId, sourceRows[i].RowId, amount));
        }
        return WorkProgressLedger.Prepare(archive, seller, lines, number);
    }

    void Save()
    {
        // PROVVISORIO serves as the draft number. If Build throws, DialogResult is never set here.
        Result = Build("PROVVISORIO");
        DialogResult = DialogResult.OK;
    }
}
