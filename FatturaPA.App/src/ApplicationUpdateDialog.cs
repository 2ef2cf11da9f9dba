/*
 * A Windows Forms dialog that takes the user through three steps in order: check for an update,
 * download the package, then start the installer. The update and packagePath fields carry state
 * from one step to the next, and each button is enabled only when the step before it has
 * succeeded. Check and download run through RunGuardedAsync, which locks all buttons during the
 * call, shows any error and then works out the button states again. Closing the form cancels a
 * shared token, so pending work stops and late results are ignored.
 */
namespace FatturaPA.App;

/// <summary>
/// Update description returned by UpdateService.CheckAsync and passed to
/// UpdateService.DownloadAsync and Install; the dialog itself shows only Version and Notes.
/// </summary>
internal sealed record ApplicationUpdate(
    int Schema,
    bool Available,
    string Channel,
    string Version,
    string Url,
    string Sha256,
    long SizeBytes,
    string Notes)
{
    public string Authorization { get; init; } = string.Empty;

    public string PublisherKey { get; init; } = string.Empty;
}

internal sealed class ApplicationUpdateDialog : Form
{
    private readonly Button checkButton;
    private readonly Button downloadButton;
    private readonly Button installButton;
    private readonly TextBox statusBox;
    /// <summary>
    /// One token source serves the whole dialog; it is cancelled in OnFormClosed and never reset,
    /// so every later call sees cancellation.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// A non-null update enables Scarica and a non-null packagePath enables Installa; each step
    /// clears the state of the steps after it.
    /// </summary>
    private ApplicationUpdate? update;
    private string? packagePath;

    internal ApplicationUpdateDialog()
    {
        checkButton = new() { Text = "Controlla", AutoSize = true, Name = "checkUpdates" };
        downloadButton = new() { Text = "Scarica", AutoSize = true, Enabled = false, Name = "downloadUpdate" };
        installButton = new() { Text = "Installa", AutoSize = true, Enabled = false, Name = "installUpdate" };
        statusBox = new()
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Name = "updateStatus"
        };
        Name = "updateDialog"; Text = "Aggiornamenti"; Width = 800; Height = 510;
        MinimumSize = new Size(650, 440); StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel l = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 3
        };
        // Rows: a fixed 100-pixel header for the version label, the status box filling the
        // remaining height, and the button row sized to its buttons.
        l.RowStyles.Add(new(SizeType.Absolute, 100F));
        l.RowStyles.Add(new(SizeType.Percent, 100F));
        l.RowStyles.Add(new(SizeType.AutoSize));
        l.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = $"Versione corrente {UpdatePolicy.CurrentVersion}"
        });
        l.Controls.Add(statusBox);
        FlowLayoutPanel a = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 8, 0, 0)
        };
        a.Controls.AddRange([checkButton, downloadButton, installButton]);
        l.Controls.Add(a);
        Controls.Add(l);
        statusBox.Text = "Premi Controlla per verificare un aggiornamento firmato.";
        // Errors in the async handlers are caught by RunGuardedAsync and shown in the status box.
        checkButton.Click += async (_, _) => await RunGuardedAsync(CheckAsync);
        downloadButton.Click += async (_, _) => await RunGuardedAsync(DownloadAsync);
        // Install is synchronous and bypasses RunGuardedAsync, so it catches its own errors.
        installButton.Click += OnInstallClick;
        FormClosed += OnFormClosed;
        ActiveControl = checkButton;
    }

    /// <summary>
    /// False once the form is disposing or closed, since closing cancels the token; results that
    /// arrive after that are dropped.
    /// </summary>
    private bool CanUpdateUi() => !IsDisposed && !Disposing && !cancellation.IsCancellationRequested;

    private async Task RunGuardedAsync(Func<Task> a)
    {
        // Disabling every button stops repeat clicks while an await is still pending.
        checkButton.Enabled = false; downloadButton.Enabled = false; installButton.Enabled = false;
        try { await a(); }
        catch (OperationCanceledException) { if (CanUpdateUi()) statusBox.Text = "Operazione annullata."; }
        catch (Exception ex)
        {
            // A failure clears both stages, so the finally block leaves only Controlla enabled.
            update = null; packagePath = null;
            if (CanUpdateUi()) statusBox.Text = "Aggiornamento non disponibile: " + ex.Message + ". Usa l'origine esterna ufficiale indicata in Guida.";
        }
        finally
        {
            // States are computed from the fields, not restored: after a check that finds an
            // update, Scarica is on and Installa is off.
            if (CanUpdateUi())
            {
                checkButton.Enabled = true;
                downloadButton.Enabled = update is not null;
                installButton.Enabled = packagePath is not null;
            }
        }
    }

    private async Task CheckAsync()
    {
        // Clearing both fields before the await means a failed or cancelled check leaves no older
        // package installable.
        update = null;
        packagePath = null;
        downloadButton.Enabled = false;
        installButton.Enabled = false;
        statusBox.Text = "Controllo degli aggiornamenti in corso.";
        // A null result means no update is needed.
        ApplicationUpdate? a = await UpdateService.CheckAsync(cancellation.Token);
        // The form may have closed during the await, so nothing is written to fields or controls.
        if (!CanUpdateUi()) return;
        update = a;
        downloadButton.Enabled = a is not null;
        statusBox.Text = a is null
            ? "Nessun aggiornamento richiesto."
            : $"Versione {a.Version} disponibile. Note: {a.Notes}\r\nScarica il pacchetto e verifica la pubblicazione ufficiale prima di installarlo.";
    }

    private async Task DownloadAsync()
    {
        packagePath = null;
        installButton.Enabled = false;
        // If there is no check result, the exception message appears through RunGuardedAsync.
        ApplicationUpdate a = update
            ?? throw new InvalidOperationException("There is no update to download");
        statusBox.Text = "Scaricamento e verifica degli aggiornamenti in corso.";
        // The returned path of the downloaded package is stored for Install.
        string b = await UpdateService.DownloadAsync(a, cancellation.Token);
        if (!CanUpdateUi()) return;
        packagePath = b;
        installButton.Enabled = true;
        statusBox.Text = $"Aggiornamento {a.Version} verificato. Premi Installa per avviare l'aggiornatore.";
    }

    private void OnInstallClick(object? sender, EventArgs e)
    {
        try
        {
            if (update is null || packagePath is null) throw new InvalidOperationException("Scarica un aggiornamento firmato prima di installarlo.");
            // Any answer other than OK returns with the state unchanged, so Installa stays
            // available.
            if (MessageBox.Show(this, "Il provider chiuderà FatturaPEC e rimetterà nel repository un DB. Ti ricordi di averne fatto backap?", "Install", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            UpdateService.Install(packagePath, update);
            statusBox.Text = "Aggiornatore avviato. FatturaPEC verrà riavviata se l'installazione viene completata.";
            // Installa is disabled after the start so the installer is not launched twice.
            installButton.Enabled = false;
        }
        catch (Exception ex)
        {
            // After any failure the package must be downloaded again before Installa is enabled.
            packagePath = null;
            installButton.Enabled = false;
            statusBox.Text = "Installazione non disponibile: " + ex.Message;
        }
    }

    /// <summary>
    /// Cancelling makes pending awaits stop and makes CanUpdateUi false for any handler still
    /// running.
    /// </summary>
    private void OnFormClosed(object? sender, FormClosedEventArgs e) => cancellation.Cancel();
}
