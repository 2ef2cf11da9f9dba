/*
 * Shows the period being requested together with earlier searches that match it, and lets the user
 * either confirm new summary requests or reopen one of the matches. Each grid row stores its
 * AdePreparedRequestMatch in Tag, so the button handlers can hand the chosen match back without
 * mapping rows to indexes. After ShowDialog returns OK, the caller reads Choice, and reads
 * Selection when Choice is OpenExisting. On cancel, Choice stays None and Selection stays null.
 * The broker button opens its own modal dialog and leaves this one open.
 */
namespace FatturaPA.App;

/// <summary>Dialog di conferma della richiesta (data grid) e scelta del risultato della ricerca corrispondente.</summary>
internal sealed class AdeRequestHistoryDialog : Form
{
    internal AdeRequestHistoryDialog(AdeDownloadPlan plan,
        IReadOnlyList<AdePreparedRequestMatch> matches)
    {
        Text = "Ricerche abilitate (broker)";
        Name = "AdeRequestHistoryDialog";
        Size = new Size(900, 600);
        MinimumSize = new Size(760, 510);
        Font = new Font("Segoe UI", 10.0F);
        StartPosition = FormStartPosition.CenterParent;

        // Row heights in order: 130 px for the header text, all remaining space for the grid, 74
        // px for the detail box and 88 px for the buttons.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        root.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Nuovi file\r\n\r\nPeriodo: " + plan.From.ToString("dd/MM/yyyy") + " - " +
                plan.To.ToString("dd/MM/yyyy") + (plan.ByReceipt ? " (data ricezione)" : " (data emissione)") +
                "\r\nSono create tre richieste riepilogo distinte; le persistenti non vengono cancellate. Sono disponibili solo le ricerche eseguite dal proprio utente Windows su questo computer."
        }, 0, 0);

        DataGridView origini = new()
        {
            Name = "AdeRequestHistoryGrid",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        origini.Columns.Add("Period", "Periodo");
        origini.Columns.Add("Kind", "Tipo richiesta");
        origini.Columns.Add("Files", "File");
        foreach (AdePreparedRequestMatch match in matches)
        {
            // Rows.Add returns the new row's index, which is used right away to attach the match
            // as Tag. The first column is the match's period in dd/MM/yyyy form, and the second
            // reads "Periodo identico" only when Exact is true.
            origini.Rows[origini.Rows.Add(match.Plan.From.ToString("dd/MM/yyyy") + " - " +
                match.Plan.To.ToString("dd/MM/yyyy"), match.Exact ? "Periodo identico" : "Intervallo compatibile",
                match.AvailableFiles)].Tag = match;
        }
        root.Controls.Add(origini, 0, 1);

        TextBox dettaglio = new() { Name = "AdeRequestHistoryDetail", ReadOnly = true, Multiline = true,
            Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        root.Controls.Add(dettaglio, 0, 2);

        FlowLayoutPanel comandi = new() { Dock = DockStyle.Fill, WrapContents = true };
        Button conferma = new() { Name = "AdeRequestHistoryConfirm", Text = "Crea nuove richieste",
            Width = 155, Height = 36 };
        Button apri = new() { Name = "AdeRequestHistoryOpen", Text = "Mostra file ricevuti", Width = 170, Height = 36 };
        Button vedi = new() { Text = "Vedi richieste e pulisci...", Width = 205, Height = 36 };
        Button chiudi = new() { Name = "AdeRequestHistoryCancel", Text = "Annulla", Width = 95, Height = 36,
            DialogResult = DialogResult.Cancel };
        // The detail box shows the same fixed text whatever row is selected. Setting it on Shown
        // as well fills the box even when no selection change ever fires.
        origini.SelectionChanged += (_, _) => dettaglio.Text =
            "Salvataggio: estratto nella cartella configurata e, se presente, importato automaticamente.";
        Shown += (_, _) => dettaglio.Text =
            "Salvataggio: estratto nella cartella configurata e, se presente, importato automaticamente.";
        // If the user cancels the message box, Choice returns to None and the dialog stays open,
        // so the user can still pick another action.
        conferma.Click += (_, _) => { Choice = MessageBox.Show(this, "Richiedere ad AdE i nuovi riepiloghi per questo periodo? Le ricerche precedenti non vengono cancellate.",
            "Conferma nuove richieste", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK
            ? HistoryChoice.Create : HistoryChoice.None; if (Choice != HistoryChoice.None) { DialogResult = DialogResult.OK; Close(); } };
        // With no matches the click does nothing. Otherwise the match of the selected row (or the
        // first match if no row is selected) becomes the Selection.
        apri.Click += (_, _) => { if (matches.Count > 0) { Selection = origini.CurrentRow is { Tag: AdePreparedRequestMatch scelta } ? scelta : matches[0]; Choice = HistoryChoice.OpenExisting;
            DialogResult = DialogResult.OK; Close(); } };
        // The broker dialog's result is discarded. Nothing in this dialog's state changes after it
        // closes.
        vedi.Click += (_, _) =>
        {
            using AdeRequestBrokerDialog finestra = new();
            _ = finestra.ShowDialog(this);
        };
        comandi.Controls.AddRange(new Control[] { conferma, apri, vedi, chiudi });
        root.Controls.Add(comandi, 0, 3);
        // Both Esc and Enter map to Annulla, so dismissing the dialog from the keyboard never
        // creates or opens requests.
        Controls.Add(root); CancelButton = chiudi; AcceptButton = chiudi;
    }
    /// <summary>
    /// Stays None unless one of the two OK paths sets it before closing.
    /// </summary>
    internal HistoryChoice Choice { get; private set; } = HistoryChoice.None;
    internal AdePreparedRequestMatch? Selection { get; private set; }

}
