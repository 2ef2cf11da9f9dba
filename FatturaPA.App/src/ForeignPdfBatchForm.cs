/*
 * Lets the user queue PDF invoices as local drafts, correct each one in an editor, mark drafts
 * excluded or included, and then write PA XML for every approved draft. The drafts store
 * (ForeignPdfDrafts) owns all persistence; the form reloads its list from the store after every
 * change and rebinds the grid. The cts field acts as a single busy flag: each long operation
 * returns early while it is set, creates it, disables the buttons and grid, and in a finally block
 * disposes it, clears it, re-enables the UI and reloads. Reading, importing and generating report
 * their progress and errors in the status label and the details box instead of throwing.
 */
using System.Windows.Forms;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>Workbench PDF interno: carica bozze, correggere, valutare, emettere XML PA.</summary>
public sealed partial class ForeignPdfBatchForm : Form
{
    private readonly ForeignPdfDrafts drafts; private readonly Company company; private readonly InvoiceArchive invoiceArchive;
    private readonly Func<bool> currentFormatAllowed; private readonly string output;
    /// <summary>
    /// Read-only grid with single full-row selection, so the Selected property yields at most one
    /// draft.
    /// </summary>
    private readonly DataGridView grid = new() { Name = "Base", Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false, AllowUserToAddRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, RowHeadersVisible = false };
    private readonly TextBox details = new() { Name = "qF8Xv2kH72SQrBmNyWe4QGsHEb3JOEj458oI_HlU6aw", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly Label status = new() { Name = "CVWI0IBDlNZN4xL4n7ySlHjVg_O4DMgIu93UbvmppjEjthQWqeunUBPki2QJQ5lp", Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true };
    private readonly CheckBox recursive = new() { Text = "Incluse sottocartelle", AutoSize = true };
    private readonly Button cancel = new() { Text = "Interrompi lettura", AutoSize = true, Enabled = false };
    private readonly PecPdfPreview preview;
    /// <summary>
    /// A non-null cts means an operation is running; values holds the list the grid is bound to and
    /// is replaced on every Load.
    /// </summary>
    private CancellationTokenSource? cts; private List<ForeignPdfDraft> values = new();
    private bool generatedValue;
    /// <summary>
    /// Set to true once any draft's XML is written in GenerateAllAsync, so a caller can check it
    /// after the dialog closes.
    /// </summary>
    public bool Generated { get => generatedValue; private set => generatedValue = value; }
    public ForeignPdfBatchForm(Company company, InvoiceArchive invoiceArchive, string draftRoot, string output, Func<bool> allowed)
    { drafts = new(draftRoot, company, invoiceArchive); this.company = company; this.invoiceArchive = invoiceArchive; this.output = output; currentFormatAllowed = allowed;
        Text = "Bozze PDF - copia interna"; Font = new("Segoe UI", 10F); Size = new(1400, 900); MinimumSize = new(1100, 760); StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(14), ColumnCount = 1, RowCount = 4 }; root.ColumnStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.Absolute, 78)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.Absolute, 60)); Controls.Add(root);
        root.Controls.Add(new Label { Text = $"{company.Denominazione} · Ditta {company.PartitaIva}\r\nNon cambia formato MD, anagrafiche, borse, UE, export, EDI, consegna o archivio ufficiale.", Dock = DockStyle.Fill });
        Button Action(string text, string name, Action action) { var b = new Button { Text = text, Name = name, AutoSize = true }; b.Click += (_, _) => action(); actions.Controls.Add(b); return b; }
        // The async handlers are discarded or awaited here without a catch because each of them
        // catches its own exceptions and reports them in the status label.
        Action("Aggiungi bozze PDF", "3ZbFv1K9x8ayVxOukCTcjrCf9FTHY_1snCOah94n3HM", () => _ = ImportFilesAsync()); Action("Aggiungi cartella PDF", "4lwDM0xU93UD-GCL4IAMkyoLcODAEQyrV6icIuybmJ8", async () => await BrowseAsync()); actions.Controls.Add(recursive);
        Action("Correggi e prepara XML PA", "sU9XWddWcb1EgmCyVW2ggAekX4Q7TPxkt5JcC9ICoCs", Prepare); Action("Escludi/includi", "DW3Ng5Hd4-0k3Um0oQm3OAQVg0f6D4K6-LhUza_iJHo", Exclude); Action("Prepara XML PA", "se2tYB9hKI3TaaLQPYxYQuSbFLaqN7wO1bF7sUZ38D0", () => _ = GenerateAllAsync());
        Action("Inquadra il PDF", "oyuwH7IoLUO0GbAuSI6ucOugCptrYu0d5Tf8e-N6dXI", () => _ = ReadAsync(false)); Action("Controlla e ricalcola", "Bh_hoqQqPPBhuklhQ7yoA6XSXeBvtWynixIuaYl_hdE", () => _ = ReadAsync(true));
        Action("Copia sul fornitore", "bIcWhCA408KZAteoZqfRmbWuOHnWukSyS3x9k2LQFx8", SupplierMemory); Action("Apprendimento locale", "CVsdriYiYe50KCpY-6SLP5RIfROGyYFGzuQieNZUJFg", LocalLearning);
        // Cancel is added to the actions panel, so SetBusy must re-enable it after disabling all
        // of the panel's controls.
        cancel.Click += (_, _) => cts?.Cancel(); actions.Controls.Add(cancel); root.Controls.Add(actions, 0, 1);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 740 }; root.Controls.Add(split, 0, 2);
        // Keeps about 360 px for the preview pane, e.g. a split height of 900 gives a splitter
        // distance of 540, with a floor of 360; on resize, safe swallows the exceptions the setter
        // throws for out-of-range values.
        Shown += (_, _) => split.SplitterDistance = Math.Max(360, split.Height - 360); root.SizeChanged += (_, _) => safe(() => split.SplitterDistance = Math.Max(360, split.Height - 360));
        var upper = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 }; upper.ColumnStyles.Add(new(SizeType.Percent, 100)); upper.RowStyles.Add(new(SizeType.Percent, 55)); upper.RowStyles.Add(new(SizeType.Percent, 45)); split.Panel1.Controls.Add(upper); upper.Controls.Add(grid, 0, 0); upper.Controls.Add(details, 0, 1);
        // Columns bind by property name; the FillWeight values set each column's share of the
        // width, and sorting is off so row order matches the store's list.
        foreach (var (property,header,weight) in new (string,string,int)[] { (nameof(ForeignPdfDraft.FileName),"File",140),(nameof(ForeignPdfDraft.State),"Esito",150),(nameof(ForeignPdfDraft.Number),"Documento",105),(nameof(ForeignPdfDraft.DisplayNet),"Totale",90),(nameof(ForeignPdfDraft.OriginalDate),"Data",95),(nameof(ForeignPdfDraft.Supplier),"Controparte",105),(nameof(ForeignPdfDraft.Reading),"Affidab.",90) }) grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName=property,HeaderText=header,AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=weight,SortMode=DataGridViewColumnSortMode.NotSortable });
        preview = new(Path.Combine(draftRoot, "anteprime-pdf")) { Dock = DockStyle.Fill }; split.Panel2.Controls.Add(preview);
        // Async handlers for UI events route exceptions to the status label; a double click
        // ignores the header row (RowIndex -1) and does nothing while an operation is running.
        grid.SelectionChanged += async (_, _) => { try { await ShowSelectedPdfAsync(); } catch (Exception ex) { status.Text = ex.Message; } }; grid.CellDoubleClick += (_, e) => { try { if (e.RowIndex >= 0 && cts is null) Prepare(); } catch (Exception ex) { status.Text = ex.Message; } };
        // Closing is refused while an operation runs: the close is cancelled and cancellation is
        // requested, so the user must close the form again after the operation stops.
        root.Controls.Add(status, 0, 3); FormClosing += (_, e) => { if (cts is not null) { e.Cancel = true; cts.Cancel(); status.Text = "Interruzione richiesta. I dati locali restano coerenti."; } }; Load();
        status.Text = "Selezionare una bozza per vedere il PDF.";
    }
    private ForeignPdfDraft? Selected => grid.CurrentRow?.DataBoundItem as ForeignPdfDraft;
    /// <summary>
    /// Reloads every draft from the store and, when an Id is given, moves the current cell back to
    /// that draft's row.
    /// </summary>
    private void Load(string? selected = null)
    {
        values = drafts.Load();
        // Duplicate hints are recomputed only for drafts that have no generated output yet, by
        // comparing each one against the whole freshly loaded list.
        foreach (var item in values.Where(x => x.GeneratedPath.Length == 0)) item.DuplicateHint = drafts.DuplicateReason(item, values);
        // The source is set to null before the new list is assigned, because a plain List raises
        // no change notifications and the grid would not rebind otherwise.
        grid.DataSource = null; grid.DataSource = values;
        if (selected is not null) foreach (DataGridViewRow row in grid.Rows) if ((row.DataBoundItem as ForeignPdfDraft)?.Id == selected) { grid.CurrentCell = row.Cells[0]; break; }
    }
    private async Task ShowSelectedPdfAsync()
    {
        // The preview is cleared first, so an empty selection or an unreadable file leaves no
        // stale PDF on screen.
        var item = Selected; preview.ClearPreview();
        if (item is null) { details.Clear(); return; }
        var duplicate = drafts.DuplicateReason(item, values);
        // Optional lines (block reason, duplicate, last error) appear only when they are
        // non-empty; the warnings follow, then a blank line, then the extracted text.
        details.Text = $"{item.FileName}\r\n{item.State}\r\n{(item.Proposal.Block.Length>0 ? "Motivo: "+item.Proposal.Block+"\r\n" : "")}{(duplicate.Length>0 ? "Duplicato: "+duplicate+"\r\n" : "")}{(item.LastError.Length>0 ? "Ultimo errore: "+item.LastError+"\r\n" : "")}{string.Join("\r\n", item.Proposal.Warnings.Select(x => "• "+x))}\r\n\r\n{item.Text}";
        // Files over 20,000,000 bytes, or missing files, get no preview; any exception while
        // reading or rendering becomes a status message.
        try { if (File.Exists(item.SourcePath) && new FileInfo(item.SourcePath).Length <= 20_000_000) await preview.ShowPdfAsync(new(item.FileName, File.ReadAllBytes(item.SourcePath))); } catch { status.Text = "PDF illeggibile o protetto: l'anteprima non è disponibile."; }
    }
    private void SetBusy(bool busy)
    {
        // The loop also disables Cancel, because it sits in the actions panel; cancel.Enabled is
        // set afterwards so that it ends up enabled exactly while busy.
        foreach (Control c in actions.Controls) c.Enabled = !busy; cancel.Enabled = busy; grid.Enabled = !busy;
    }
    private async Task ImportFilesAsync()
    {
        if (cts is not null) return;
        try
        {
            using var d = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Multiselect = true };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            await BatchReadAsync(d.FileNames);
        }
        catch (Exception ex) { status.Text = "Aggiunta PDF non riuscita: " + ex.Message; }
    }
    private async Task BrowseAsync()
    {
        if (cts is not null) return;
        using var d = new FolderBrowserDialog { Description = "Cartella PDF. Nessun PDF viene spostato." };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Reparse points are skipped so links and junctions are not followed; inaccessible
            // folders are not ignored, so they throw and are reported by the catch below.
            var options = new EnumerationOptions { RecurseSubdirectories = recursive.Checked, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
            // Files under any draft-pdf folder are filtered out. Taking at most 201 paths is
            // enough for BatchReadAsync to detect more than 200 without enumerating the whole
            // tree.
            var files = Directory.EnumerateFiles(d.SelectedPath, "*.pdf", options).Where(p => !p.Contains($"{Path.DirectorySeparatorChar}draft-pdf{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)).Take(201).ToArray();
            await BatchReadAsync(files);
        }
        catch (Exception ex) { status.Text = "Lettura cartella non riuscita: " + ex.Message; }
    }
    private async Task ReadAsync(bool reread)
    {
        if (cts is not null) return;
        try
        {
            var item = Selected ?? throw new UserActionException("Selezionare una bozza.");
            // Only drafts with no generated output that are not excluded can be re-read;
            // UserActionException messages reach the status label through the general catch.
            if (item.GeneratedPath.Length > 0 || item.Excluded) throw new UserActionException("Solo bozze editabili, leggibili e non escluse.");
            // The default button is No, because re-reading replaces manual corrections with values
            // recomputed from the PDF text.
            if (MessageBox.Show(this, "Rileggere il PDF evidenziato? Le correzioni manuali vengono ricalcolate dal testo.", reread ? "Verifica da PDF" : "Inquadra PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            cts = new(); SetBusy(true); status.Text = reread ? "Verifica del PDF in corso." : "Inquadramento del PDF in corso.";
            try
            {
                await drafts.RereadAsync(item.Id, reread, cts.Token); status.Text = "Bozza aggiornata. Apertura editor dati.";
            }
            finally { cts.Dispose(); cts = null; SetBusy(false); Load(item.Id); }
        }
        catch (OperationCanceledException) { status.Text = "Operazione interrotta; nessun PDF cambiato."; }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    /// <summary>
    /// Rejects empty batches, more than 200 files or more than 500,000,000 bytes in total before
    /// any import starts, so an oversized batch changes nothing.
    /// </summary>
    private async Task BatchReadAsync(string[] files)
    {
        if (cts is not null) return;
        if (files.Length == 0) { status.Text = "Nessun PDF trovato nella cartella."; return; }
        if (files.Length > 200) { status.Text = "Massimo 200 PDF per lotto: scegliere una cartella più piccola."; return; }
        if (files.Sum(p => new FileInfo(p).Length) > 500_000_000) { status.Text = "Lotto troppo grande: massimo 500 MB complessivi."; return; }
        cts = new(); SetBusy(true); int alreadyListed = 0, saved = 0; var failures = new List<string>();
        try
        {
            // Cancellation is checked before each file and rethrown to stop the whole batch; any
            // other error is recorded for that file and the loop continues. ImportAsync returning
            // false is counted as a file already listed.
            for (int i = 0; i < files.Length; i++) { cts.Token.ThrowIfCancellationRequested(); status.Text = $"Leggo {i + 1}/{files.Length}: {Path.GetFileName(files[i])}"; try { if (await drafts.ImportAsync(files[i], cts.Token)) saved++; else alreadyListed++; } catch (OperationCanceledException) { throw; } catch (Exception ex) { failures.Add(Path.GetFileName(files[i]) + ": " + ex.Message); } }
            status.Text = $"Lettura completata: {saved} nuove, {alreadyListed} già in elenco, {failures.Count} da controllare.";
        }
        catch (OperationCanceledException) { status.Text = $"Lettura interrotta: {saved} bozze salvate prima dello stop."; }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cts.Dispose(); cts = null; SetBusy(false); Load(); if (failures.Count > 0) details.Text = string.Join("\r\n", failures); }
    }
    private void Prepare()
    {
        if (cts is not null) return;
        var row = Selected ?? throw new UserActionException("Selezionare una bozza.");
        // A draft that is already generated, excluded or blocked by its proposal cannot be opened
        // in the editor.
        if (row.GeneratedPath.Length > 0 || row.Excluded || row.Proposal.Block.Length > 0) throw new UserActionException("Bozza non disponibile: chiuda l'emissione o verifichi il PDF.");
        // When Recall reports true, the draft is saved before the editor opens.
        if (drafts.Recall(row)) drafts.Save(row);
        // The JSON round trip gives the editor a deep copy of the proposal data, so the editor
        // does not share object references with the draft's proposal.
        FatturaData copy = System.Text.Json.JsonSerializer.Deserialize<FatturaData>(System.Text.Json.JsonSerializer.Serialize(row.Proposal.Data))!;
        // The callback passes the approved data, the copy and the SHA-256 of the PDF bytes to
        // LearnApproved.
        using var form = new ForeignIntegrationForm(company, invoiceArchive, output, currentFormatAllowed, copy, null, false, string.Join("\r\n", row.Proposal.Warnings)+" Testo: "+row.Text, data => drafts.LearnApproved(data, copy, FatturaPdfFingerprint.Sha256Hex(row.FileBytes)), row.Proposal.SuggestedDocumentType);
        var result = form.ShowDialog(this); Load(row.Id);
        if (result == DialogResult.OK) status.Text = row.LastError.Length > 0 ? row.LastError : "Dati della bozza salvati.";
    }
    private void Exclude()
    {
        var row = Selected ?? throw new UserActionException("Selezionare una bozza."); if (row.GeneratedPath.Length>0) throw new UserActionException("Un PDF già preparato non può essere escluso da questo elenco.");
        // Toggling exclusion also clears ApprovedHash, and the change is saved before the list
        // reloads.
        row.Excluded = !row.Excluded; row.ApprovedHash = string.Empty; drafts.Save(row); Load(row.Id);
    }
    private void SupplierMemory()
    {
        // The Id is captured before the memory form opens, so the same draft can be selected again
        // after the form may have changed the store.
        if (cts is not null) return; var current = Selected?.Id;
        using var form = new ForeignSupplierMemoryForm(drafts, Selected);
        form.ShowDialog(this); Load(current); if (form.Applied) status.Text = "Copia fornitore salvata localmente. Nessun dato viene inviato in rete.";
    }
    private async Task GenerateAllAsync()
    {
        if (cts is not null) return;
        try
        {
            // Pending drafts are loaded from the store again rather than taken from the bound
            // list, so the decision uses the saved state.
            var pending = drafts.Load().Where(IsPendingDraft).ToList();
            if (pending.Count == 0) { status.Text = "Nessuna bozza pronta per l'XML PA."; return; }
            // If the current format is not allowed, the method returns without a status message.
            if (!currentFormatAllowed()) return;
            var toCheck = pending.Count(NeedsReview);
            var message = $"Preparare l'XML PA per {pending.Count} bozze?" + (toCheck > 0 ? $"\r\n{toCheck} bozze hanno avvisi da controllare." : string.Empty);
            if (MessageBox.Show(this, message, "Prepara XML PA", MessageBoxButtons.YesNo, toCheck > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            cts = new(); SetBusy(true); int generated = 0; var failures = new List<string>();
            try
            {
                foreach (var item in pending)
                {
                    // Cancellation and format permission are checked between drafts only; a draft
                    // whose generation has already started runs to completion.
                    if (cts.IsCancellationRequested || !currentFormatAllowed()) break;
                    status.Text = "Preparo XML PA: " + item.FileName;
                    // Generation runs on the thread pool so the UI stays responsive; one
                    // successful draft is enough to set Generated.
                    try { await Task.Run(() => GenerateDraftXml(item)); generated++; Generated = true; }
                    catch (Exception ex) { item.LastError = ex.Message; drafts.Save(item); failures.Add(item.FileName + ": " + ex.Message); }
                }
                // The "not prepared" count covers failures and skipped drafts alike, e.g. 10
                // pending, 3 generated, 1 failed and then a stop gives "3" and "7".
                status.Text = $"XML PA preparati: {generated}, non preparati: {pending.Count - generated}.";
            }
            finally { cts.Dispose(); cts = null; SetBusy(false); Load(); if (failures.Count > 0) details.Text = string.Join("\r\n", failures); }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private void LocalLearning()
    {
        using var form = new ForeignPdfFormatMemoryForm(drafts); form.ShowDialog(this);
    }
    /// <summary>
    /// Approved drafts not yet generated, excluded or blocked.
    /// </summary>
    private static bool IsPendingDraft(ForeignPdfDraft d) => d.GeneratedPath.Length == 0 && !d.Excluded && d.Proposal.Block.Length == 0 && d.Approved;
    /// <summary>
    /// Only decides the wording and icon of the confirmation box; drafts that need review are still
    /// generated.
    /// </summary>
    private static bool NeedsReview(ForeignPdfDraft d) => d.Proposal.Warnings.Count > 0 || d.DuplicateHint.Length > 0;
    private string GenerateDraftXml(ForeignPdfDraft d) => drafts.Generate(d, output);
    /// <summary>
    /// Swallows only ArgumentException and InvalidOperationException; any other exception still
    /// propagates.
    /// </summary>
    private static void safe(Action a) { try { a(); } catch (ArgumentException) { } catch (InvalidOperationException) { } }
}
