/*
 * Implements a work registry window that lists contracts, shows the sal journal of the selected
 * contract and opens the editors and dialogs that add contracts, sals, correctives, variants,
 * invoices and coverage cancellations. Refreshing always runs in one chain: Load rereads the
 * contracts from the store, RefreshList rebuilds the contract grid, RefreshSals rebuilds the sal
 * grid for the current contract, and RefreshSelection rewrites the detail text. Grid rows carry
 * their WorkContract or WorkSal in Tag, and every action reads its selection back from there. The
 * same file defines the coverage journal entry and the dialog that collects a mandatory reason
 * before coverage is cancelled.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>The work registry: contracts with their sal journal, the sal entry and corrective flows.</summary>
public sealed class WorkContractsForm : Form
{
    readonly InvoiceArchive archive;
    readonly Company owner;
    readonly List<Client> clients;
    /// <summary>
    /// Licence check called before each creating action; editing an existing contract skips it.
    /// </summary>
    readonly Func<bool> license;
    /// <summary>
    /// Built once over the archive and shared with every editor opened here, so their writes show
    /// after a reload.
    /// </summary>
    readonly WorkProgressStore store;
    readonly DataGridView contracts;
    readonly DataGridView sals;
    readonly TextBox detail;
    readonly TextBox filter;
    /// <summary>
    /// Last snapshot from the store; the filter is applied to it when the grid is rebuilt, not when
    /// it is loaded.
    /// </summary>
    List<WorkContract> jobs = [];

    public WorkContractsForm(InvoiceArchive archive, Company owner, List<Client> clients, Func<bool> license)
    {
        this.archive = archive;
        this.owner = owner;
        this.clients = clients;
        this.license = license;
        store = new WorkProgressStore(archive);
        contracts = DisplayClosure.Grid(("Numero", "Numero"), ("Data", "Data"), ("Committente", "Committente"), ("Oggetto", "Oggetto"), ("Imponibile finale", "Importo"));
        sals = DisplayClosure.Grid(("Fase", "Fase"), ("Numero", "Numero"), ("Data", "Data"), ("Imponibile finale", "Maturato"), ("Stato", "Stato"));
        detail = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
        filter = new TextBox { Width = 260, AccessibleDescription = "Cerca per numero, oggetto o committente" };

        var layout = DisplayClosure.CreateDialogLayout(this, "Cantieri", 1200, 840);
        // The seven row styles match, in order, the seven controls added below: header, action
        // bar, contracts, sal caption, sal grid, detail box and close button.
        layout.RowCount = 7;
        foreach (var row in new[]
        {
            new RowStyle(SizeType.Absolute, 60), new RowStyle(SizeType.AutoSize),
            new RowStyle(SizeType.Percent, 42), new RowStyle(SizeType.Absolute, 25),
            new RowStyle(SizeType.Percent, 58), new RowStyle(SizeType.Absolute, 100),
            new RowStyle(SizeType.AutoSize)
        }) layout.RowStyles.Add(row);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = $"Cantieri - {owner.Denominazione} - {owner.PartitaIva} - Clienti, commesse e cantieri condividono la stessa anagrafica principale."
        });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        layout.Controls.Add(actions);
        DisplayClosure.Button(actions, "Nuovo cantiere", () => EditContract(null));
        DisplayClosure.Button(actions, "Modifica testata", () => EditContract(SelectedContract()));
        DisplayClosure.Button(actions, "Nuovo sal", () => EditSal());
        DisplayClosure.Button(actions, "Correttivo", Corrective);
        DisplayClosure.Button(actions, "Crea fattura", Bill);
        DisplayClosure.Button(actions, "Storico pagamenti", Payment);
        DisplayClosure.Button(actions, "Giustificativi", Evidence);
        DisplayClosure.Button(actions, "Compensazioni", Coverage);
        DisplayClosure.Button(actions, "Nuova variante", Variant);
        DisplayClosure.Button(actions, "Esporta", Prepare);
        DisplayClosure.Button(actions, "Aggiorna", Load);
        actions.Controls.Add(filter);
        // Every keystroke in the filter rereads the contracts from the store, not just the cached
        // list.
        filter.TextChanged += (_, _) => Load();

        contracts.ReadOnly = true;
        // The contract grid allows one row, while the sal grid allows several so that billing,
        // export and cancellation can work on a set of sals.
        contracts.MultiSelect = false;
        contracts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        contracts.Columns["Data"]!.DefaultCellStyle.Format = "d";
        contracts.Columns["Oggetto"]!.FillWeight = 180;
        layout.Controls.Add(contracts);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Registro sal", Font = new Font(Font, FontStyle.Bold) });
        sals.ReadOnly = true;
        sals.MultiSelect = true;
        sals.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        sals.Columns["Data"]!.DefaultCellStyle.Format = "d";
        layout.Controls.Add(sals);
        layout.Controls.Add(detail);
        contracts.SelectionChanged += (_, _) => RefreshSals();
        sals.SelectionChanged += (_, _) => RefreshSelection();
        var close = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel };
        layout.Controls.Add(close);
        CancelButton = close;
        // Fills both grids before the form is first shown.
        Load();

        void EditContract(WorkContract? original)
        {
            // Only a new contract needs the licence; passing an existing contract opens it for
            // editing without the check.
            if (original is null && !license()) return;
            using var form = new WorkContractEditor(store, owner, clients, original, false, license);
            if (form.ShowDialog(this) == DialogResult.OK) Load();
        }
        void Corrective()
        {
            // The licence is checked here because EditSal skips its own check when given a sal.
            if (!license()) return;
            var original = SelectedSal();
            // The copy keeps phase, amounts and ContractRevisionHash of the selected sal but gets
            // a fresh id and the next revision; for example, revision 2 yields a corrective with
            // revision 3 on the same date, with no notes and no previous hash.
            EditSal(original with
            {
                Id = Guid.NewGuid().ToString(),
                Revision = original.Revision + 1,
                Date = original.Date,
                Notes = string.Empty,
                PreviousHash = string.Empty
            });
        }
        void Payment()
        {
            // No licence is required to view the payment history, only a selected contract.
            var selected = contracts.CurrentRow?.Tag as WorkContract
                           ?? throw new UserActionException("Selezionare prima la commessa.");
            new WorkHistoryForm(archive, selected, license).ShowDialog(this);
        }
        void Coverage()
        {
            if (!license()) return;
            var selected = contracts.CurrentRow?.Tag as WorkContract;
            // Uses every highlighted sal row, not just the current one.
            var ids = sals.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => row.Tag).OfType<WorkSal>().Select(sal => sal.Id).ToList();
            var entries = WorkCoverageLedger.Active(archive)
                .Where(entry => entry.Data.WorkAllocations.Any(a => ids.Contains(a.SalId))).ToList();
            // With no coverage of the selected sals, this falls back to every active coverage of
            // the selected contract.
            if (entries.Count == 0 && selected is not null)
                entries = WorkCoverageLedger.Active(archive).Where(entry => entry.Data.WorkAllocations.Any(a => a.JobId == selected.Id)).ToList();
            if (entries.Count == 0) throw new UserActionException("Selezionare un sal con fattura collegata o un cantiere con compensazioni.");
            using var form = new WorkCoverageCancelDialog();
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // The journal hash is recomputed for each entry, so every cancellation is given the
            // hash the journal has at that moment.
            foreach (var entry in entries)
                WorkCoverageLedger.Cancel(archive, entry.Id, form.Reason, true, WorkCoverageLedger.Journal(archive).Hash());
            RefreshSals();
        }
        void Variant()
        {
            if (!license())
                return;
            var job = SelectedContract();
            // The editor stores the variation itself on Applica.
            using var dialog = new WorkVariantEditor(store, job, license);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            RefreshSals();
        }
        void Evidence()
        {
            // The sal is resolved before the licence check, so a missing selection is reported
            // even without a licence. The contract's history lists the coverages of its sals.
            var sal = SelectedSal();
            if (!license())
                return;
            using var evidence = new WorkHistoryForm(archive, SelectedContract(), license);
            evidence.ShowDialog(this);
        }
    }

    /// <summary>
    /// Stays null until Prepare succeeds; it is set together with DialogResult OK, which closes the
    /// form.
    /// </summary>
    public FatturaData? Prepared { get; private set; }

    /// <summary>
    /// Shows the exception message in the detail box instead of letting it propagate.
    /// </summary>
    void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            detail.Text = exception.Message;
        }
    }

    WorkContract SelectedContract() =>
        contracts.CurrentRow?.Tag as WorkContract
        ?? throw new UserActionException("Selezionare un cantiere.");

    WorkSal SelectedSal() =>
        sals.CurrentRow?.Tag as WorkSal ?? throw new UserActionException("Selezionare un sal.");

    void Load()
    {
        jobs = store.Jobs(owner);
        RefreshList();
    }

    void RefreshList()
    {
        // Remembered by Id because the rows are rebuilt from new objects.
        var previous = (contracts.CurrentRow?.Tag as WorkContract)?.Id;
        contracts.Rows.Clear();
        foreach (var job in jobs.Where(Match))
        {
            var effective = store.EffectiveJob(job);
            // The amount column shows the net of the effective job, with variants applied, while
            // Tag keeps the original job.
            var index = contracts.Rows.Add(job.Number, job.Date, job.Customer.DisplayName,
                job.Title, effective.Net.ToString("N2"));
            contracts.Rows[index].Tag = job;
            // Restores the previous selection only if that contract still passes the filter.
            if (job.Id == previous) contracts.CurrentCell = contracts.Rows[index].Cells[0];
        }
        RefreshSals();
    }

    void RefreshSals()
    {
        sals.Rows.Clear();
        // With no contract selected or none listed, the sal grid stays empty and the detail box
        // says so.
        if (contracts.CurrentRow?.Tag is not WorkContract job)
        {
            detail.Text = "Nessun cantiere disponibile.";
            return;
        }
        foreach (var sal in store.Sals(job.Id))
        {
            var index = sals.Rows.Add(sal.Phase, sal.Number, sal.Date, sal.Net.ToString("N2"),
                sal.Cancelled ? "ANNULLATO" : "ATTIVO");
            sals.Rows[index].Tag = sal;
        }
        RefreshSelection();
    }

    void RefreshSelection()
    {
        if (contracts.CurrentRow?.Tag is not WorkContract job) return;
        // Sum of all values returned by JobRemaining; for example, effective net 100,000 and
        // remaining 30,000 give attestabile 70,000 and da erogare 30,000.
        var remaining = store.JobRemaining(job).Values.Sum();
        var effective = store.EffectiveJob(job);
        detail.Text = $"Cantiere {job.Number}: {effective.Net:N2} EUR (originale {job.Net:N2} EUR, "
                      + $"residuo attestabile {effective.Net - remaining:N2} EUR, da erogare {remaining:N2} EUR)."
                      + Environment.NewLine;
        var sal = sals.CurrentRow?.Tag as WorkSal;
        if (sal is not null)
        {
            // Only coverage allocations of this sal are counted. For example, maturato 10,000,
            // seguente 2,000 and fatturato 3,000 give residuo 5,000.
            var saldo = WorkProgressLedger.Remaining(archive, job, sal).Values.Sum();
            var moves = WorkCoverageLedger.Active(archive).Sum(entry =>
                entry.Data.WorkAllocations.Where(allocation => allocation.SalId == sal.Id).Sum(allocation => allocation.Net));
            detail.AppendText($"Sal {sal.Number} {sal.Phase}: maturato {sal.Net:N2}, residuo {sal.Net - saldo - moves:N2}, fatturato {moves:N2}, seguente {saldo:N2}." + Environment.NewLine);
        }
    }

    void EditSal(WorkSal? original = null)
    {
        // As in EditContract, only creating a new sal is gated by the licence.
        if (original is null && !license()) return;
        var job = SelectedContract();
        // The flag is true when an existing sal is referenced in the progress ledger or its
        // contract revision hash (null counted as empty) differs from the current variant head; it
        // is always false for a new sal.
        using var form = new WorkSalEditor(store, job, original,
            original is not null && (WorkProgressLedger.IsReferenced(archive, job, original)
                                     || (original.ContractRevisionHash ?? string.Empty) != store.VariantHead(job.Id)),
            license);
        if (form.ShowDialog(this) == DialogResult.OK) RefreshSals();
    }

    void Bill()
    {
        if (!license()) return;
        var job = SelectedContract();
        // Sorted by Sequence so the billing dialog gets the sals in journal order, whatever order
        // the rows were selected in.
        var selected = sals.SelectedRows.Cast<DataGridViewRow>()
            .Select(row => (WorkSal)row.Tag!)
            .OrderBy(item => item.Sequence).ToList();
        if (selected.Count == 0) throw new UserActionException("Selezionare uno o più sal.");
        // The true argument sets this up as billing; Prepare passes false for export.
        using var form = new WorkBillingDialog(archive, owner, job, selected, true);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // After billing, the result goes straight into the coverage dialog, and the grids refresh
        // only if that dialog also returns OK.
        using var coverage = new WorkCoverageDialog(archive, form.Result, license);
        if (coverage.ShowDialog(this) == DialogResult.OK) RefreshSals();
    }

    void Prepare()
    {
        if (!license()) return;
        var job = SelectedContract();
        var selected = sals.SelectedRows.Cast<DataGridViewRow>()
            .Select(row => (WorkSal)row.Tag!)
            .OrderBy(item => item.Sequence).ToList();
        if (selected.Count == 0) throw new UserActionException("Selezionare almeno un sal.");
        // Same selection rules as Bill, but the result is handed back to the caller through
        // Prepared rather than into coverage.
        using var form = new WorkBillingDialog(archive, owner, job, selected, false);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            Prepared = form.Result;
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Number, title and customer name are joined with spaces and searched case-insensitively; an
    /// empty filter matches every contract, and a search text can span the boundary between two
    /// fields.
    /// </summary>
    bool Match(WorkContract job) => (job.Number + " " + job.Title + " " + job.Customer.DisplayName)
        .Contains(filter.Text, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A reviewed coverage entry of the work journal.</summary>
public sealed class WorkCoverage : IWorkJournalEntry
{
    public int Sequence { get; set; }
    public string PreviousHash { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a GUID in "N" format, without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Date { get; set; } = DateTime.Today;
    public string Reason { get; set; } = string.Empty;
    public bool Reviewed { get; set; }
    /// <summary>
    /// Holds the Id of the coverage this entry cancels; it stays empty for an ordinary coverage.
    /// </summary>
    public string Cancels { get; set; } = string.Empty;
    /// <summary>
    /// Not null after construction; it is assigned by whoever builds the entry, and its
    /// WorkAllocations tie the coverage to sals and contracts.
    /// </summary>
    public FatturaData Data { get; set; } = null!;
    /// <summary>
    /// The contract of the covered sals; empty for a cancellation.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string JobId => Data?.WorkAllocations?.FirstOrDefault()?.JobId ?? string.Empty;
    /// <summary>
    /// A cancellation is the child of the coverage it cancels.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string ParentId => Cancels;
}

/// <summary>Explicit, required statement for cancelling active sal coverage.</summary>
public sealed class WorkCoverageCancelDialog : Form
{
    readonly TextBox reasonBox = new() { Dock = DockStyle.Top, MaxLength = 500 };
    readonly CheckBox confirmation = new()
    {
        AutoSize = true,
        Dock = DockStyle.Top,
        Text = "Confermo la motivazione ed esamino l'originale prima della sostituzione"
    };

    /// <summary>
    /// Trimmed, so a reason made only of spaces counts as empty.
    /// </summary>
    public string Reason => reasonBox.Text.Trim();

    public WorkCoverageCancelDialog()
    {
        var layout = DisplayClosure.CreateDialogLayout(this, "Annulla copertura SAL", 900, 650);
        layout.RowCount = 4;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "L'originale non viene cancellato: viene sostituito da un annullamento collegato."
        });
        layout.Controls.Add(reasonBox);
        layout.Controls.Add(confirmation);
        // Any edit to the reason clears the confirmation, so the box must be ticked again for the
        // final text.
        reasonBox.TextChanged += (_, _) => confirmation.Checked = false;
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        DisplayClosure.Button(buttons, "Conferma annullamento", Confirm);
        buttons.Controls.Add(new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel });
        layout.Controls.Add(buttons);
        void Confirm()
        {
            // Both a ticked confirmation and a non-empty trimmed reason are required before the
            // dialog returns OK.
            if (!confirmation.Checked || Reason.Length == 0)
                throw new UserActionException("Inserire la motivazione e confermare la revisione dell'originale.");
            DialogResult = DialogResult.OK;
        }
    }
}
