/*
 * A Windows Forms window that helps fetch purchase invoices from the ADE portal, or, when built in
 * registration mode, helps reach the SDI page for registering a telematic address. In purchase
 * mode the user picks a period and a date basis, `AdeDownloadPlan` writes the request files, and
 * an embedded WebView2 browser lets the user work on the portal. Downloads are held back until the
 * user picks a save path, and delivered XML/ZIP files are imported one at a time into the
 * `PurchasesArchive`. All browsers share one lazily created InPrivate environment, set up under
 * `browserLock`. The `downloads` list, `importing`, `pendingImports` and `importGeneration` decide
 * when new requests may be prepared, when an import may start and when the window may close.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class AdePurchasesForm :Form
{
    /// <summary>
    /// Holds a separate instance made by a JSON round trip in the constructor, so later edits to
    /// the caller's object do not reach this form or the imports.
    /// </summary>
    private readonly Company company;
    private readonly PurchasesArchive archive;
    /// <summary>
    /// Folder where `CreateRequests` writes prepared requests and where `AdePreparedRequestHistory`
    /// looks for earlier ones.
    /// </summary>
    private readonly string rootDirectory;
    /// <summary>
    /// When false, `NavigateAsync` only logs a message and both Shown handlers return early, so no
    /// web page is loaded.
    /// </summary>
    private readonly bool browserEnabled;
    /// <summary>
    /// The new-window handler consults this list to decide which pop-up URLs may open a child
    /// window; it is refreshed before the first navigation.
    /// </summary>
    private readonly SpidNavigationCatalog spidCatalog = new();
    /// <summary>
    /// The single main browser; `BuildGuidePanel` or `BuildRecipientRegistration` places it,
    /// depending on the mode.
    /// </summary>
    private readonly WebView2 browser = new WebView2 { Name = "adeBrowser", Dock = DockStyle.Fill };
    private readonly Label summaryLabel = new Label { Name = "adeSummary", Dock = DockStyle.Fill, AutoEllipsis = true };
    /// <summary>
    /// Shows the current page source, a placeholder when a navigation is stopped, or download
    /// progress in KB.
    /// </summary>
    private readonly TextBox addressBox = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
    private readonly TextBox activityLog = new TextBox { Name = "adeActivity", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    /// <summary>
    /// Starts at 1 January of the current year; `periodEnd` keeps the picker's default of the
    /// current date.
    /// </summary>
    private readonly DateTimePicker periodStart = new DateTimePicker { Name = "adePeriodStart", Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill, Value = new(DateTime.Today.Year, 1, 1) };
    private readonly DateTimePicker periodEnd = new DateTimePicker { Name = "adePeriodEnd", Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill };
    /// <summary>
    /// Index 0 means emission date and index 1 means PEC receipt date; `PrepareRequests` relies on
    /// this order.
    /// </summary>
    private readonly ComboBox reportBasis = new ComboBox { Name = "adeReportBasis", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Button prepareButton = new Button { Name = "prepareAdeRequests", Text = "Prepara richieste", AutoSize = true };
    /// <summary>
    /// Downloads the user has accepted and that are still running. A non-empty list blocks
    /// `PrepareRequests`, and an entry leaves the list once its state is no longer InProgress.
    /// </summary>
    private readonly List<CoreWebView2DownloadOperation> downloads = new List<CoreWebView2DownloadOperation>();
    /// <summary>
    /// Every browser that completed initialization, child pop-up windows included, so closing can
    /// dispose all of them.
    /// </summary>
    private readonly List<WebView2> browsers = new List<WebView2>();
    /// <summary>
    /// Created once per form and shared by the main and child browsers, so they all use the same
    /// user-data folder.
    /// </summary>
    private CoreWebView2Environment? webViewEnvironment;
    /// <summary>
    /// Set together with `preparedDirectory` only by `PrepareRequests`; imports validate against
    /// this plan and write their receipts into that directory.
    /// </summary>
    private AdeDownloadPlan? downloadPlan;
    private string? preparedDirectory;
    /// <summary>
    /// Replaced for each import. `CancelDownloadsAsync` and `OnFormClosing` cancel it so a running
    /// import can stop.
    /// </summary>
    private CancellationTokenSource? importCancellation;
    private bool importing;
    /// <summary>
    /// Counts imports that are running or still waiting on `importLock`, so closing can tell
    /// whether any are outstanding.
    /// </summary>
    private int pendingImports;
    /// <summary>
    /// Bumped on cancel or close; an import that was waiting on the lock compares its saved value
    /// with this one and drops out on mismatch.
    /// </summary>
    private int importGeneration;
    /// <summary>
    /// Serializes browser initialization, so two callers cannot both create a controller for the
    /// same WebView2.
    /// </summary>
    private readonly SemaphoreSlim browserLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Lets only one import touch the archive at a time.
    /// </summary>
    private readonly SemaphoreSlim importLock = new SemaphoreSlim(1, 1);
    private bool recipientMode;
    /// <summary>
    /// Set after a registration link was acted on; it stops the timer's silent polling until a
    /// button clears it again.
    /// </summary>
    private bool recipientNavigated;
    /// <summary>
    /// Stops the timer tick and a button press from running the page script at the same time.
    /// </summary>
    private bool recipientReading;
    /// <summary>
    /// In registration mode, calls `CheckRecipientPortalAsync(false)` every 1500 ms to look for the
    /// registration link without logging failures.
    /// </summary>
    private readonly System.Windows.Forms.Timer recipientTimer = new System.Windows.Forms.Timer { Interval = 1500 };
    /// <summary>Looks for the single visible registration link on the SDI page: returns its URL,
    /// clicks a lone navigation item that has no URL, or returns an empty string.</summary>
    public const string RecipientLinkScript = @"(() => {
    const norm = t => (t || '').toLowerCase().normalize('NFD')
        .replace(/[\u0300-\u036f]/g, '').replace(/\s+/g, ' ').trim();
    const matches = Array.from(document.querySelectorAll('a,button,[role=""link""]')).filter(a => {
        const t = norm(a.textContent);
        return a.getClientRects().length > 0 && !a.disabled &&
            (a.getAttribute('aria-disabled') || '').toLowerCase() !== 'true' &&
            t.includes('registrazione') && (t.includes('indirizzo telematico') ||
            (t.includes('modalita di ricezione') && t.includes('fattur')));
    });
    const actions = matches.filter(a => !matches.some(b => b !== a && a.contains(b))).map(a => {
        const raw = (a.getAttribute('href') || '').trim();
        if (/^(javascript|data):/i.test(raw)) return null;
        if (a.tagName === 'A' && raw && !raw.startsWith('#')) {
            try {
                const u = new URL(a.href, document.baseURI);
                if (u.protocol !== 'https:' || u.username || u.password ||
                    (u.port && u.port !== '443') || u.hostname !== 'ivaservizi.agenziaentrate.gov.it') return null;
                return { element: a, url: u.href };
            } catch { return null; }
        }
        // A SPA menu can use a named button or a router link rather than
        // a navigable URL. Activate only this registration navigation item.
        if (a.form && a.type !== 'button') return null;
        return { element: a, url: '' };
    }).filter(Boolean);
    if (!actions.length) return '';
    const unique = [...new Set(actions.map(a => a.url))];
    if (unique.length === 1 && unique[0]) return unique[0];
    if (actions.length !== 1) return '';
    actions[0].element.click();
    return '__recipient_navigation_clicked__';
})()";
    /// <summary>
    /// Toggles the guide column beside the browser; it is only added in purchase mode.
    /// </summary>
    private readonly Button guideToggle = new Button { Name = "toggleAdeGuide", Text = "Guida alle richieste", AutoSize = true };
    /// <summary>
    /// Set only by `BuildGuidePanel`, so in registration mode both stay null and `ToggleGuide` does
    /// nothing.
    /// </summary>
    private TableLayoutPanel? guideLayout;
    private Control? guidePanel;

    /// <summary>
    /// In registration mode the constructor returns early after `BuildRecipientRegistration`. In
    /// that case `OnShown`, `OnFormClosing` and `OnFormClosed` are never attached, and that layout
    /// wires its own Shown and FormClosed handlers instead.
    /// </summary>
    public AdePurchasesForm(PurchasesArchive archive, Company company, string? root = null, bool startBrowser = true, bool recipientRegistration = false)
    {
        this.archive = archive;
        this.company = JsonSerializer.Deserialize<Company>(JsonSerializer.Serialize(company))!;
        // The default sits beside the archive folder; for example, an archive root of
        // `D:\Data\Archive` gives `D:\Data\ADE_Acquisti`.
        rootDirectory = root ?? Path.Combine(Path.GetDirectoryName(archive.Root)!, "ADE_Acquisti");
        browserEnabled = startBrowser;
        Text = "Fatture ricevute dal cassetto fiscale";
        Size = new Size(1240, 900);
        MinimumSize = new Size(1000, 760);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        if (recipientRegistration)
        {
            BuildRecipientRegistration();
            return;
        }

        // The six rows are: summary (100 px), period (64), command buttons (40, adjusted later by
        // `FitActions`), address (30), guide and browser (filling the rest), and activity log
        // (125).
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 6 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var style in new[] { new RowStyle(SizeType.Absolute, 100), new RowStyle(SizeType.Absolute, 64), new RowStyle(SizeType.Absolute, 40), new RowStyle(SizeType.Absolute, 30), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 125) }) grid.RowStyles.Add(style);

        summaryLabel.Text = $"Azienda: {this.company.Denominazione}   ·   P.IVA: {this.company.PartitaIva}   ·   nei 36 mesi precedenti (limite ADE)";
        grid.Controls.Add(summaryLabel, 0, 0);
        // The three columns (30/30/40 %) hold start date, end date and basis, each with its
        // caption in a 24-px row above it.
        var period = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        foreach (var p in new[] { 30, 30, 40 }) period.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, p));
        period.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        period.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        period.Controls.Add(new Label { Text = "Dal", AutoSize = true }, 0, 0); period.Controls.Add(periodStart, 0, 1);
        period.Controls.Add(new Label { Text = "Al", AutoSize = true }, 1, 0); period.Controls.Add(periodEnd, 1, 1);
        period.Controls.Add(new Label { Text = "Documenti", AutoSize = true }, 2, 0);
        reportBasis.Items.AddRange(new object[] { "Per data emissione", "Per data ricevimento PEC (artificiale - non fiscale)" });
        reportBasis.SelectedIndex = 0;
        period.Controls.Add(reportBasis, 2, 1);
        grid.Controls.Add(period, 0, 1);
        // The buttons wrap onto more lines when the window is narrow; `FitActions` then grows row
        // 2 to fit them.
        var controls = new FlowLayoutPanel { Name = "adeControls", Dock = DockStyle.Fill, AutoSize = false, WrapContents = true };
        // `actionsAttached` stays false until Shown, so no resizing happens while the layout is
        // still being built. `resizing` stops re-entry, because changing the row height fires
        // Layout on the panel again.
        var actionsAttached = false;
        var resizing = false;
        void FitActions()
        {
            if (!actionsAttached || resizing) return;
            resizing = true;
            try
            {
                // Asks for the panel's height at its current width, with 40 px as the minimum; for
                // example, buttons wrapped onto two 35-px lines give 70, while a single line keeps
                // 40.
                var height = Math.Max(40, controls.GetPreferredSize(new Size(controls.ClientSize.Width, 0)).Height);
                // Assigns only on a real change, so an unchanged height does not trigger another
                // layout pass.
                if (grid.RowStyles[2].Height != height) grid.RowStyles[2].Height = height;
            }
            finally { resizing = false; }
        }
        controls.SizeChanged += (_, __) => FitActions(); controls.Layout += (_, __) => FitActions();
        Shown += (_, __) => { actionsAttached = true; FitActions(); };
        controls.Controls.Add(prepareButton);
        prepareButton.Click += OnPrepareClick;
        // Wraps an async action as a button. A `UserActionException` shows its own message and any
        // other exception shows one generic line, so failures are logged rather than thrown out of
        // the async click handler.
        void Command(string text, Func<Task> action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += async (_, __) =>
            {
                try { await action(); }
                catch (Exception exception)
                { if (!IsDisposed) Log(exception is UserActionException ? exception.Message : "L'operazione non è stata completata."); }
            };
            controls.Controls.Add(button);
        }
        // The buttons appear in the flow panel in the order they are added here.
        Command("Prepara ricerca", ReloadPortalAsync);
        Command("Pagina iniziale ADE", OpenHomeAsync);
        controls.Controls.Add(guideToggle);
        guideToggle.Click += OnToggleGuideClick;
        Command("Apri cartella", OpenFolderAsync);
        Command("Importa consegnati…", PickAndImportAsync);
        Command("Chiudi", () => { Close(); return Task.CompletedTask; });
        Command("Annulla download", CancelDownloadsAsync);
        grid.Controls.Add(controls, 0, 2);
        grid.Controls.Add(addressBox, 0, 3);
        grid.Controls.Add(BuildGuidePanel(), 0, 4);
        grid.Controls.Add(activityLog, 0, 5);
        Controls.Add(grid);
        var periodEdited = false;
        periodStart.ValueChanged += (_, __) => periodEdited = true;
        periodEnd.ValueChanged += (_, __) => periodEdited = true;
        reportBasis.SelectedIndexChanged += (_, __) => periodEdited = true;
        Shown += OnShown;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;
    }

    /// <summary>Directory holding the currently prepared requests.</summary>
    public string? PreparedDirectory => preparedDirectory;

    /// <summary>
    /// Does nothing once the form is disposed, since download, import and script callbacks can
    /// finish after the window has closed.
    /// </summary>
    private void Log(string message)
    {
        if (!IsDisposed) activityLog.AppendText(message + Environment.NewLine);
    }

    /// <summary>
    /// Builds an `AdeDownloadPlan` from the pickers, checks it against today, and offers earlier
    /// matching requests before writing new ones. Only a successful run changes `downloadPlan` and
    /// `preparedDirectory`; refusals and errors leave the previous values in place.
    /// </summary>
    private void PrepareRequests()
    {
        // Refuses while an import is running or any accepted download is still tracked, so the
        // plan cannot change under them.
        if (importing || downloads.Count > 0) { Log("Attendi che il download corrente torni al riposo o usa «Annulla download»."); return; }
        try
        {
            var partitaIva = company.PartitaIva.Trim();
            // SelectedIndex 1 is the receipt-date basis, so only it passes ByReceipt true.
            var plan = new AdeDownloadPlan(partitaIva, periodStart.Value.Date, periodEnd.Value.Date, reportBasis.SelectedIndex == 1);
            plan.Validate(DateTime.Today);
            var existing = AdePreparedRequestHistory.Find(rootDirectory, plan);
            // Unreadable old request folders are only reported; they do not count as matches.
            if (existing.Unreadable > 0) Log("Alcune vecchie richieste locali non sono state lette; le nuove verranno nuovamente preparate.");
            if (existing.Matches.Count > 0)
            {
                using var history = new AdeRequestHistoryDialog(plan, existing.Matches);
                // Closing the dialog or choosing Cancel writes nothing and keeps the previous
                // plan.
                if (history.ShowDialog(this) != DialogResult.OK || history.Choice == HistoryChoice.Cancel) { Log("Nessuna nuova richiesta preparata."); return; }
                // Reuse needs both the OpenExisting choice and a selection; OpenExisting with no
                // selection falls through to creating new requests.
                if (history.Choice == HistoryChoice.OpenExisting && history.Selection is not null)
                {
                    downloadPlan = plan; preparedDirectory = history.Selection.Directory; Log("Una richiesta già preparata verrà riutilizzata: nessun nuovo duplicato è stato creato."); return;
                }
                Log("Verranno preparate nuove richieste accanto a quelle già presenti.");
            }
            // Writes the request files under `rootDirectory` and returns the folder they went
            // into.
            var directory = plan.CreateRequests(rootDirectory);
            downloadPlan = plan; preparedDirectory = directory;
            Log($"Spezzate in {plan.Periods().Count} richieste; mese intero per evitare colpe. Generate con i parametri ufficiali ADE; nessun invio automatico né conferma.");
            // Warns only when the plan splits into more than three periods.
            if (plan.Periods().Count > 3) Log($"Con più invii rischi il blocco del portale per eccesso di richieste: le {plan.Periods().Count} richieste compaiono nella tabella. Procedi sapendolo, a tuo rischio.");
            if (plan.ByReceipt) Log("Ricevimento PEC: campo leggibile dalla tua ricevuta, non campo XML fiscale. Escluso dalla dichiarazione; per il fisco resta la data di emissione ADE.");
        }
        catch (UserActionException ex) { Log(ex.Message); }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException or JsonException) { Log("Non riesco a salvare le richieste in questa cartella."); }
    }

    private static void OpenPath(string target)
    {
        // With shell execution the target opens in its associated program, so a folder path opens
        // in the system file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>
    /// Initializes the main browser if needed, then navigates it; any failure becomes one log line
    /// instead of an exception.
    /// </summary>
    private async Task NavigateAsync(string page)
    {
        if (!browserEnabled) { Log("Nel collaudo l'index resta offline: nessuna pagina esterna."); return; }
        try
        {
            await EnsureBrowserAsync(browser, addressBox, null);
            // Rechecks disposal because the form can close while initialization is being awaited.
            if (!IsDisposed) browser.CoreWebView2.Navigate(page);
        }
        catch { Log("Non riesco ad avviare la guida. Riprova tra qualche istante."); }
    }

    /// <summary>
    /// Takes `browserLock` before initializing, so concurrent calls for the main browser or a child
    /// window run one after another.
    /// </summary>
    private async Task EnsureBrowserAsync(WebView2 browser, TextBox tree, string? initialUrl)
    {
        await browserLock.WaitAsync();
        try
        {
            if (IsDisposed || browser.IsDisposed) return;
            await InitializeBrowserAsync(browser, tree, initialUrl);
        }
        finally { browserLock.Release(); }
    }

    /// <summary>
    /// Returns at once when the control already has a CoreWebView2, so repeated calls are harmless.
    /// Otherwise it creates the shared environment on first use and attaches an InPrivate
    /// controller.
    /// </summary>
    private async Task InitializeBrowserAsync(WebView2 browser, TextBox tree, string? initialUrl)
    {
        if (browser.CoreWebView2 != null) return;
        if (webViewEnvironment == null)
        {
            // Each form gets a new GUID-named user-data folder under local application data, so no
            // profile carries over between windows.
            var profile = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "SolvoLio", "AdePrivateSession", Guid.NewGuid().ToString("N"));
            webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, profile, null);
        }
        // Checked again after the await, since the form or control may have been closed meanwhile.
        if (IsDisposed || browser.IsDisposed) return;
        var options = webViewEnvironment.CreateCoreWebView2ControllerOptions();
        // InPrivate is applied only at the one-time controller
        // creation. Cookies stop at this app session: the user stays
        // at SPID every time without a durable ADE browser account.
        options.IsInPrivateModeEnabled = true;
        options.ProfileName = "AdePrivateSession";
        await browser.EnsureCoreWebView2Async(webViewEnvironment, options);
        if (IsDisposed || browser.IsDisposed) return;
        browsers.Add(browser);
        var core = browser.CoreWebView2;
        // Turns off dev tools, password and form autofill, web messages and host objects, so the
        // page has no channel to host code and nothing typed is stored by autofill.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        // Every permission the page requests (camera, location, notifications and so on) is
        // denied.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        // Keeps the address box in line with the page source. If the control was created with a
        // non-null `initialUrl` that `OfficialAde` rejects, any page other than about:blank is
        // stopped and a placeholder is shown instead.
        void Refresh(object? _, object? __)
        {
            if (initialUrl is not null && !AdeDownloadPlan.OfficialAde(initialUrl)
                && core.Source != "about:blank")
            {
                // Recipient enrollment must never browse/focus before the
                // launch solicits its exact visible URL. An unsafe source
                // never persists in the visible address field.
                core.Stop();
                tree.Text = "Indirizzo telematico non compilato";
                return;
            }
            tree.Text = core.Source;
        }
        // Hooked to three events, so the address updates when a navigation starts, when the source
        // changes and when loading finishes.
        core.NavigationStarting += Refresh;
        core.SourceChanged += Refresh;
        core.NavigationCompleted += (_, _) => Refresh(null, null);
        // Passes the source at the moment the download starts, so `AllowedDownload` can compare it
        // with the current page and the download URI.
        core.DownloadStarting += (_, e) => OnDownloadStarting(browser, e, core.Source);
        core.NewWindowRequested += async (_, e) =>
        {
            // Keep device enrollment alive: never allow a same-window
            // navigation here. A segnalazione continues in a second
            // in-memory ADE window only after our native wrapper.
            using CoreWebView2Deferral deferral = e.GetDeferral();
            // Handled = true stops WebView2 from opening its own pop-up; a request that returns
            // without setting NewWindow opens nothing.
            e.Handled = true;
            // Pop-ups other than about:blank open only when `spidCatalog` allows their URI.
            if (e.Uri != "about:blank" && !spidCatalog.Allowed(e.Uri)) return;
            var child = new Form { Text = "Segnalazione discrepanza ADE", Size = new Size(1000, 760), StartPosition = FormStartPosition.CenterParent };
            var childTree = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
            var childBrowser = new WebView2 { Dock = DockStyle.Fill };
            child.Controls.Add(childBrowser); child.Controls.Add(childTree);
            try
            {
                // Shown as an owned form, so `OnFormClosing` closes it through `OwnedForms`.
                child.Show(this);
                // The child browser gets the opener's source as `initialUrl` only when that source
                // is an official ADE page; otherwise it gets null.
                await EnsureBrowserAsync(childBrowser, childTree, AdeDownloadPlan.OfficialAde(core.Source) ? core.Source : null);
                if (IsDisposed || child.IsDisposed) return;
                // Must be set before the deferral completes, so the pop-up's content loads into
                // this child browser.
                e.NewWindow = childBrowser.CoreWebView2;
                // A `window.close()` from the page closes the whole child form.
                childBrowser.CoreWebView2.WindowCloseRequested += (_, __) => child.Close();
            }
            catch { child.Dispose(); Log("Non riesco ad aprire la segnalazione: il flusso è bloccato per sicurezza."); }
        };
    }

    /// <summary>
    /// Handled = true hides WebView2's own download UI. The deferral keeps the download pending
    /// while the origin check, the size check and the save dialog run.
    /// </summary>
    private async void OnDownloadStarting(WebView2 source, CoreWebView2DownloadStartingEventArgs args, string sourceUrl)
    {
        using var deferral = args.GetDeferral();
        args.Handled = true;
        try
        {
            // Lets the event handler return before the checks and the modal dialog run.
            await Task.Yield();
            if (IsDisposed || source.IsDisposed) { args.Cancel = true; return; }
            if (!AdeDownloadPlan.AllowedDownload(source.Source?.AbsoluteUri ?? string.Empty, args.DownloadOperation.Uri, sourceUrl))
            {
                args.Cancel = true;
                Log("Download bloccato: il file non proviene dal portale ufficiale ADE.");
                return;
            }
            // Refuses a download whose declared size is above 100,000,000 bytes.
            if (args.DownloadOperation.TotalBytesToReceive > 100000000UL)
            {
                args.Cancel = true;
                Log("Download bloccato: il file supera la dimensione massima consentita.");
                return;
            }
            string fileName;
            // Falls back to a fixed ZIP name when the suggested path gives no usable file name.
            try { fileName = Path.GetFileName(args.ResultFilePath); }
            catch { fileName = "fatture-ade.zip"; }
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "fatture-ade.zip";
            using var dialog = new SaveFileDialog { Title = "Salva il file scaricato da ADE", FileName = fileName, Filter = "Tutti i file|*.*", OverwritePrompt = true };
            // Closing the save dialog cancels the download.
            if (dialog.ShowDialog(this) != DialogResult.OK) { args.Cancel = true; return; }
            args.ResultFilePath = dialog.FileName;
            var operation = args.DownloadOperation;
            downloads.Add(operation);
            operation.BytesReceivedChanged += (_, __) =>
            {
                // Shows progress in whole KB; for example, 2,560,000 bytes received shows as 2,500
                // KB.
                if (!IsDisposed) addressBox.Text = $"Download in corso: {operation.BytesReceived / 1024:N0} KB";
            };
            operation.StateChanged += (_, __) =>
            {
                // Only the end states (completed or interrupted) remove the download and write a
                // log line.
                if (operation.State == CoreWebView2DownloadState.InProgress) return;
                downloads.Remove(operation);
                Log(operation.State == CoreWebView2DownloadState.Completed ? $"Download completato: {operation.ResultFilePath}" : "Download interrotto.");
            };
        }
        catch
        {
            args.Cancel = true;
            if (!IsDisposed) Log("Download non avviato: riprova dal portale.");
        }
    }

    /// <summary>
    /// Refuses a second run while an import is active. It prepares a plan first if there is none,
    /// then imports the chosen files one after another, each awaited before the next starts.
    /// </summary>
    private async Task PickAndImportAsync()
    {
        if (importing) { Log("Importazione già in corso: il browser resta disponibile ma non parte un secondo conteggio."); return; }
        // If preparing is refused or fails, `downloadPlan` stays null and no file dialog opens.
        if (downloadPlan == null) { PrepareRequests(); if (downloadPlan == null) return; }
        using var dialog = new OpenFileDialog { Title = "Seleziona le consegne XML scaricate", Filter = "Fatture consegnate|*.xml;*.zip|XML|*.xml|ZIP|*.zip|Tutti i file|*.*", Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        foreach (var path in dialog.FileNames)
        {
            await ImportAsync(path, downloadPlan, preparedDirectory);
        }
    }

    // Imports outside the UI thread, one file at a time.
    private async Task<AdeImportResult?> ImportAsync(string path, AdeDownloadPlan requested, string? directory)
    {
        // The generation is saved before waiting on the lock. An import still waiting when cancel
        // or close bumps `importGeneration` returns null without touching the archive.
        var generation = importGeneration;
        // Counted before waiting, so `OnFormClosing` also sees imports that are only queued.
        pendingImports++;
        await importLock.WaitAsync();
        if (IsDisposed || generation != importGeneration) { pendingImports--; importLock.Release(); return null; }
        importing = true;
        // A new token source for each import; the previous one is disposed first.
        importCancellation?.Dispose(); importCancellation = new CancellationTokenSource();
        try
        {
            // Parsing and archiving run on a worker thread. The rest resumes on the UI thread, so
            // `Log` and file writing happen there.
            var result = await Task.Run(() => AdePurchaseImport.Import(path, archive, company, requested, importCancellation!.Token));
            // A GUID in the name keeps each import's verification receipt from overwriting an
            // earlier one.
            var receipt = Path.Combine(directory!, $"import-verifica-{Guid.NewGuid():N}.txt");
            File.WriteAllText(receipt, result.Describe());
            Log(result.Describe());
            if (result.Imported > 0 || result.Duplicates > 0)
                Log("L'archivio e gli acquisti di questa sessione sono stati aggiornati senza duplicati.");
            return result;
        }
        catch (Exception)
        { Log("Cartella non importata: nessuna mappa aggiornata; scegli un'esportazione completa ADE."); return null; }
        finally { importing = false; pendingImports--; importLock.Release(); }
    }

    /// <summary>
    /// Works only when the main browser is on an official ADE page; a prepared folder is created
    /// first if none exists. The script's JSON-encoded string result is decoded and saved to a file
    /// in that folder, with a null result written as an empty file.
    /// </summary>
    private async Task ExportNavigationTraceAsync()
    {
        if (browser.CoreWebView2 == null || !AdeDownloadPlan.OfficialAde(browser.Source?.AbsoluteUri ?? String.Empty))
        {
            Log("Apri l'Agenzia Entrate e registrati dal tuo percorso abituale: copio il link che hai aperto.");
            return;
        }
        if (preparedDirectory == null) { PrepareRequests(); if (preparedDirectory == null) return; }
        var raw = await browser.ExecuteScriptAsync(AdeDownloadHost.Script);
        File.WriteAllText(Path.Combine(preparedDirectory, "spid-navigation-trace.env"), JsonSerializer.Deserialize<string>(raw) ?? String.Empty);
        Log("Link copiato: tornerò automaticamente in SolvoLio per compilarlo nei parametri.");
    }

    /// <summary>
    /// True only for https on the default port, with no user info, on the ADE invoice-services
    /// host, and under one of two path prefixes; for example, `/cass/auth/x` passes, while the same
    /// host on port 8443 fails.
    /// </summary>
    public static bool IsRecipientPortal(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0
        && uri.Host.Equals("ivaservizi.agenziaentrate.gov.it", StringComparison.OrdinalIgnoreCase)
        && (uri.AbsolutePath.StartsWith("/cpf/fatturazionedigitale/", StringComparison.OrdinalIgnoreCase)
        || uri.AbsolutePath.StartsWith("/cass/auth/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Applies the same scheme, port, user-info and host checks as `IsRecipientPortal`, but accepts
    /// any path.
    /// </summary>
    public static bool IsRecipientDestination(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0
        && uri.Host.Equals("ivaservizi.agenziaentrate.gov.it", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the registration layout: action buttons, the address line, a PEC column beside the
    /// browser, and the log. It also wires a Shown handler that starts polling and loads the
    /// portal, and a FormClosed handler that disposes the browsers.
    /// </summary>
    private void BuildRecipientRegistration()
    {
        recipientMode = true;
        Text = "Invio registrazione indirizzo telematico";
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 5 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        var title = new Label { Name = "recipientSummary", Dock = DockStyle.Fill, Text = $"Azienda: {company.Denominazione}   ·   Partita IVA: {company.PartitaIva}   ·   subentro/variazione/cessazione" };
        panel.Controls.Add(title, 0, 0);
        var buttons = new FlowLayoutPanel { Name = "recipientActions", Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        // Unlike `Command`, every exception here becomes the same generic log line.
        void AddButton(string text, string name, Func<Task> action)
        {
            var button = new Button { Name = name, Text = text, AutoSize = true };
            button.Click += async (_, __) =>
            {
                try { await action(); }
                catch { Log("L'operazione non è stata completata."); }
            };
            buttons.Controls.Add(button);
        }
        // Clears `recipientNavigated` so timer polling may look for the link again after the new
        // page loads.
        AddButton("Apri area registrazione SPID SDI", "adeDownloadsLaunchBrowser", async () => { recipientNavigated = false; await NavigateAsync("https://ivaservizi.agenziaentrate.gov.it/"); });
        // Passes `explicitRead` as true, so every reason for not finding the link is logged.
        AddButton("Prepara lettura indirizzo", "recipientLoginReady", async () => { recipientNavigated = false; await CheckRecipientPortalAsync(true); });
        AddButton("Chiudi", "closeAdePurchases", () => { Close(); return Task.CompletedTask; });
        panel.Controls.Add(buttons, 0, 1);
        panel.Controls.Add(addressBox, 0, 2);
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0, 0, 10, 0) };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var beside = new TextBox { Name = "recipientPecContext", Text = company.Pec ?? String.Empty, ReadOnly = true, Dock = DockStyle.Fill, Multiline = true };
        left.Controls.Add(beside, 0, 0);
        // `Clipboard.SetText` rejects empty text, so the button is enabled only when the PEC has
        // non-blank text.
        var copyPec = new Button { Name = "recipientCopyPec", Text = "Copia PEC", AutoSize = true, Enabled = !String.IsNullOrWhiteSpace(company.Pec), Dock = DockStyle.Left };
        copyPec.Click += (_, __) => Clipboard.SetText(company.Pec!);
        left.Controls.Add(copyPec, 0, 1);
        var help = new TextBox { Name = "recipientHelp", ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, Text = "Dopo SPID resti qui. SolvoLio preleva l'indirizzo con Ctrl+Alt+L e lo incolla qui; presenti poi l'abbinamento a ADE e ti fermi.\r\nRiferimenti E1/P1 o una modalità diversa da «Ricezione fatture» esauriscono l'SDI tradizionale.\r\nAccetti tu ogni modifica ADE. Nessun «Invia» viene mai premuto." };
        left.Controls.Add(help, 0, 2);
        split.Controls.Add(left, 0, 0);
        split.Controls.Add(browser, 1, 0);
        panel.Controls.Add(split, 0, 3);
        panel.Controls.Add(activityLog, 0, 4);
        Controls.Add(panel);
        Log("Premi «Apri area registrazione SPID SDI», quindi accedi e scegli la PEC. SolvoLio seleziona l'unico link pulito, premi Ctrl+Alt+L, compila qui e avvia il preabbinamento: non lascia compilato ADE e non conferma.");
        recipientTimer.Tick += async (_, __) => await CheckRecipientPortalAsync(false);
        Shown += async (_, __) =>
        {
            if (!browserEnabled) return;
            // The timer starts before the catalog refresh, but each tick returns early until the
            // browser exists and shows a portal page.
            recipientTimer.Start();
            await spidCatalog.RefreshAsync();
            if (IsDisposed) return;
            await NavigateAsync("https://ivaservizi.agenziaentrate.gov.it/");
        };
        // Performs the same cleanup as `OnFormClosed`, which is not attached in this mode.
        FormClosed += (_, __) => { foreach (var w in browsers.ToArray()) try { w.Dispose(); } catch { } importCancellation?.Dispose(); };
    }

    /// <summary>Final SDI SPID exposes no saved recipient profile. The read-only
    /// endpoint recovery must avoid passive requests and refuse ambiguity.</summary>
    private async Task CheckRecipientPortalAsync(bool explicitRead)
    {
        // Runs the link script on the current portal page. The script either returns a URL, clicks
        // a lone navigation item and returns a marker string, or returns an empty string. Silent
        // timer checks stop after a success, while explicit reads always run.
        if (IsDisposed || recipientReading) return;
        if (!browserEnabled || browser.CoreWebView2 == null) { if (explicitRead) Log("Il browser non è attivo."); return; }
        if (recipientNavigated && !explicitRead) return;
        var core = browser.CoreWebView2;
        if (!IsRecipientPortal(core.Source)) { if (explicitRead) Log("Apri prima l'area riservata SPID SDI."); return; }
        // The starting source is remembered because the page may move while the script runs; a
        // result from an earlier page is then thrown away.
        recipientReading = true; var startupUrl = core.Source;
        try
        {
            var raw = await core.ExecuteScriptAsync(RecipientLinkScript);
            if (IsDisposed || browser.IsDisposed || core.Source != startupUrl) return;
            // `ExecuteScriptAsync` returns JSON, so the script's string result has to be decoded;
            // when nothing matches it is an empty string.
            var destination = JsonSerializer.Deserialize<string>(raw);
            // Accepts either the click marker or a URL that passes `IsRecipientDestination`. An
            // empty or relative string fails `Uri.TryCreate` and is rejected.
            if (destination != "__recipient_navigation_clicked__"
                && (destination == null || !IsRecipientDestination(destination)))
            { if (explicitRead) Log("Endpoint non valido o ambiguo: scrivilo manualmente."); return; }
            recipientNavigated = true;
            // When the script already clicked an element, the page is navigating by itself and no
            // Navigate call is needed.
            if (destination != "__recipient_navigation_clicked__") core.Navigate(destination);
            Log("ADE verrà aperto solo con un click successivo e separato.");
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or JsonException or COMException)
        { if (explicitRead && !IsDisposed) Log("Pagina non pronta: riprova quando è completa."); }
        finally { recipientReading = false; }
    }

    /// <summary>
    /// Builds a two-column row: the read-only guide text in a 310-px column and the main browser in
    /// the rest.
    /// </summary>
    private Control BuildGuidePanel()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        guideLayout = panel;
        guideLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
        guideLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        guideLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var guide = new RichTextBox
        {
            Name = "adeActionGuide", Dock = DockStyle.Fill, ReadOnly = true,
            BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Color.FromArgb(27, 42, 65),
            Font = new Font("Segoe UI", 9.5F), WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false, Margin = new Padding(0, 0, 10, 0)
        };
        // Setting SelectionFont before `AppendText` makes the appended text use that font, so each
        // title is bold and its body is regular, followed by a blank line.
        void AddSection(string title, string body)
        {
            guide.SelectionFont = new Font(guide.Font, FontStyle.Bold);
            guide.AppendText(title + Environment.NewLine);
            guide.SelectionFont = guide.Font;
            guide.AppendText(body + Environment.NewLine + Environment.NewLine);
        }
        AddSection("Cosa ti viene chiesto oggi", "Dettaglio richieste per fatture ricevute: company, periodo, aree, PEC e JSON già preparati.");
        AddSection("Dove trovarli", "Pulsante «Prepara richieste», cartella «Apri cartella» nella riga comandi.");
        AddSection("Cosa compilare nel portale", "servizio Fatture ricevute, poi «Ricerca avanzata» come ADE richiede.");
        AddSection("Parola chiave con nota credito", "Apri le note avanzate. Compila esattamente «XML Tipo Documento», relativa tipologia, Tipo operatore, operatore e comparazione.");
        AddSection("Non dimenticare", "«Indica ulteriori metadati» prima di «Stampa».");
        AddSection("Dopo la stampa", "Salva il PDF e importa le consegnate XML/ZIP con il pulsante dedicato.");
        AddSection("Se il portale non risponde", "Usa «Prepara ricerca» per ricaricare la pagina iniziale del servizio.");
        // Only the warning section is drawn in red; the normal text colour is set back right after
        // it.
        guide.SelectionColor = Color.Firebrick;
        AddSection("Attenzione", "Non inviare più richieste del necessario: il portale può bloccare temporaneamente l'accesso.");
        guide.SelectionColor = Color.FromArgb(27, 42, 65);
        AddSection("Download", "Per ogni file scaricato scegli dove salvarlo; puoi interrompere con «Annulla download».");
        // Moves the caret to the start, so the guide opens scrolled to its first section.
        guide.SelectionStart = 0;
        guide.SelectionLength = 0;
        guide.ScrollToCaret();
        guidePanel = guide;
        guideLayout.Controls.Add(guide, 0, 0);
        guideLayout.Controls.Add(browser, 1, 0);
        return guideLayout;
    }

    /// <summary>
    /// Hides the guide text and collapses its column to zero width so the browser takes the whole
    /// row; showing it again restores the 310-px column.
    /// </summary>
    private void ToggleGuide()
    {
        if (guideLayout is null || guidePanel is null) return;
        var visible = !guidePanel.Visible;
        guidePanel.Visible = visible;
        guideLayout.ColumnStyles[0].Width = visible ? 310 : 0;
        guideToggle.Text = visible ? "Guida alle richieste" : "Nascondi guida";
    }

    private void OnPrepareClick(object? sender, EventArgs e) => PrepareRequests();

    private Task ReloadPortalAsync() => NavigateAsync("https://ivaservizi.agenziaentrate.gov.it/");

    private Task OpenHomeAsync() => NavigateAsync("https://www.agenziaentrate.gov.it/");

    private void OnToggleGuideClick(object? sender, EventArgs e) => ToggleGuide();

    /// <summary>
    /// With nothing prepared it shows a message box instead of opening a folder.
    /// </summary>
    private Task OpenFolderAsync()
    {
        if (preparedDirectory == null)
        {
            MessageBox.Show(this, "Nessuna cartella preparata: usa prima «Prepara richieste».");
            return Task.CompletedTask;
        }
        OpenPath(preparedDirectory);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bumps the generation so queued imports drop out, cancels each tracked download and cancels
    /// the running import's token.
    /// </summary>
    private Task CancelDownloadsAsync()
    {
        importGeneration++;
        // Iterates over a copy, since `StateChanged` handlers remove entries from `downloads`.
        foreach (var download in downloads.ToArray()) download.Cancel();
        importCancellation?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the SPID catalog before the first navigation, so new-window checks use the
    /// refreshed list.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e)
    {
        if (!browserEnabled) return;
        await spidCatalog.RefreshAsync();
        if (IsDisposed) return;
        await NavigateAsync("https://ivaservizi.agenziaentrate.gov.it/");
    }

    /// <summary>
    /// While imports are pending, it cancels them and refuses to close, so the user has to close
    /// again once they have finished. Otherwise it cancels any downloads and closes owned child
    /// windows such as report pop-ups.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (pendingImports > 0)
        {
            importGeneration++; importCancellation?.Cancel();
            e.Cancel = true; Log("Chiusura in attesa che l'esportazione corrente torni al riposo."); return;
        }
        foreach (var download in downloads.ToArray()) download.Cancel();
        foreach (var form in OwnedForms) form.Close();
    }

    /// <summary>
    /// Disposes every initialized browser, child windows included, and ignores errors from each
    /// one; then it disposes the last import token source.
    /// </summary>
    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        foreach (var w in browsers.ToArray()) try { w.Dispose(); } catch { }
        importCancellation?.Dispose();
    }
}
