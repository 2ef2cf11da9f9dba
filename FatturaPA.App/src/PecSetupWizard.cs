/*
 * Runs a single-form dialog that collects a PEC mailbox's address, password, login and SMTP/IMAP
 * settings, checks them, and hands a confirmed PecSetup to a save callback. Values load from
 * SdiConfig and ReceiptMailbox before any change handlers are attached. From then on, every edit
 * goes through ResetConnectionState, which invalidates pecSetup and disables the save button.
 * RunVerificationAsync picks a server profile (auto-detected, taken from PecProviders.All, or
 * typed in) and calls pecSetup.VerifyAsync under a 90-second token. It enables saving only when
 * pecSetup.Verified is true. The close button and FormClosing share the verifying flag and the
 * token source, so closing during a check cancels that check instead of closing the form.
 */
namespace FatturaPA.App;

/// <summary>
/// Flusso guidato, in un’unica finestra, per attivare la ricezione delle ricevute SdI via PEC: l’utente
/// indica indirizzo e password, contatto tecnico SdI e profilo server; il wizard rileva le impostazioni
/// del provider, applica le opzioni sicure SMTP/IMAP, verifica credenziali e canali, riconosce una
/// conferma SdI già presente e salva soltanto una configurazione confermata.
/// </summary>
public sealed class PecSetupWizard : Form
{
    /// <summary>
    /// sdiConfig is the source of the initial SMTP values and is passed on to VerifyAsync. pecSetup
    /// is the object that is verified, invalidated on each edit, and finally handed to saveSetup.
    /// </summary>
    private readonly SdiConfig sdiConfig; private readonly PecSetup pecSetup;
    /// <summary>
    /// Takes an address and a cancellation token and yields a server profile. A null result is
    /// treated as "provider not recognised" and sends the user to manual entry.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<PecServerProfile>> detectProfile;
    private readonly Action<PecSetup> saveSetup;
    private readonly TextBox addressBox, passwordBox, accountBox, smtpHostBox, imapHostBox, folderBox;
    private readonly NumericUpDown smtpPortBox, imapPortBox;
    private readonly ComboBox smtpSecurityBox, imapSecurityBox, providerBox;
    private readonly CheckBox autoCheckBox, readReceiptsBox;
    private readonly Label statusLabel;
    private readonly Button verifyButton, saveButton, closeButton;
    private readonly TableLayoutPanel layout, connectionLayout;
    /// <summary>
    /// Non-null only while RunVerificationAsync is running. The finally block disposes it and sets
    /// it back to null, so the null-conditional Cancel calls are harmless outside a run.
    /// </summary>
    private CancellationTokenSource? verification;
    /// <summary>
    /// verifying blocks re-entry and keeps the form open during a check. loading suppresses
    /// ResetConnectionState and account tracking during programmatic text changes. accountEdited
    /// stops the login from mirroring the address once the user has typed their own.
    /// </summary>
    private bool verifying, loading, accountEdited;

    /// <param name="service">Iniezione per i test; se assente si crea un nuovo <see cref="PecSetup"/>.</param>
    public PecSetupWizard(SdiConfig config, ReceiptMailbox mailbox, PecSetup? service = null,
        Func<string, CancellationToken, Task<PecServerProfile>>? detector = null, Action<PecSetup>? persistence = null)
    {
        sdiConfig = config; pecSetup = service ?? new PecSetup(null);
        // Both defaults can be replaced through the constructor, so tests can run the flow without
        // network detection or disk writes.
        detectProfile = detector ?? ((provider, cancellation) => PecProviders.DetectAsync(provider, cancellation));
        saveSetup = persistence ?? (setup => setup.Save());
        addressBox = new() { Name = "PecSetupWizard.AddressTextBox" };
        passwordBox = new() { Name = "PecSetupWizard.PasswordTextBox", UseSystemPasswordChar = true };
        accountBox = new() { Name = "PecSetupWizard.UsernameTextBox" };
        smtpHostBox = new() { Name = "PecSetupWizard.HostTextBox" };
        imapHostBox = new() { Name = "PecSetupWizard.ReceiptHostTextBox" };
        folderBox = new() { Name = "PecSetupWizard.FolderTextBox", Text = "INBOX" };
        smtpPortBox = new() { Minimum = 1, Maximum = 65535, Value = 465 };
        imapPortBox = new() { Minimum = 1, Maximum = 65535, Value = 993 };
        smtpSecurityBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        imapSecurityBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        providerBox = new() { Name = "PecSetupWizard.ProviderComboBox", DropDownStyle = ComboBoxStyle.DropDownList };
        autoCheckBox = new() { Text = "Tenta automaticamente l’accesso alla ricezione dopo il salvataggio", AutoSize = true };
        readReceiptsBox = new() { Name = "PecSetupWizard.ReadReceiptsCheckBox", Text = "Avvisa quando arriva la ricevuta di consegna al destinatario", Checked = true, AutoSize = true };
        statusLabel = new() { Name = "PecSetupWizard.StatusLabel", Dock = DockStyle.Fill, Text = "Compila indirizzo, password e contatto tecnico SdI, poi premi “Verifica e salva”." };
        verifyButton = new() { Name = "PecSetupWizard.VerifyButton", Text = "Verifica e salva", AutoSize = true };
        saveButton = new() { Name = "PecSetupWizard.ConnectButton", Text = "Apri la ricezione", AutoSize = true, Enabled = false };
        closeButton = new() { Text = "Chiudi", AutoSize = true };
        layout = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        connectionLayout = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Visible = false };

        Text = "Ricevute PEC e conferma SdI";
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(244, 247, 251);
        ClientSize = new(760, 740);
        MinimumSize = new(680, 600);
        StartPosition = FormStartPosition.CenterParent;
        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(24) };
        page.Controls.Add(layout); Controls.Add(page);
        var title = new Label { Text = "Attiva la ricezione delle ricevute SdI", Font = new("Segoe UI", 20F, FontStyle.Bold), ForeColor = Color.FromArgb(26, 46, 70) };
        AddRow(title, 48);
        var subtitle = new Label { Text = "L’invio usa SMTP; la conferma SdI arriva nella stessa casella. Indica l’indirizzo PEC e la password di Impresa.gov, il contatto tecnico SdI e verifica la configurazione prima del salvataggio." };
        AddRow(subtitle, 52);
        AddRow("Indirizzo PEC aziendale", addressBox);
        AddRow("Password PEC", passwordBox);
        providerBox.Items.Add("Provider non in elenco");
        providerBox.Items.AddRange(PecProviders.All.Select(provider => (object)provider).ToArray());
        providerBox.Items.Add("Personalizzato");
        AddRow("Casella PEC", providerBox);
        var pecChecks = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var officialHelp = new LinkLabel { Text = "Come accedere al servizio PEC", AutoSize = true };
        officialHelp.LinkClicked += OnProviderHelpClick;
        pecChecks.Controls.Add(officialHelp);
        var provisioningHelp = new LinkLabel { Text = "Guida: come ottenere un indirizzo fino a 50 MB (Pec4Me)", AutoSize = true, Margin = new(24, 3, 3, 3) };
        provisioningHelp.LinkClicked += OpenProvisioningHelp;
        pecChecks.Controls.Add(provisioningHelp);
        AddRow(pecChecks, 30);
        connectionLayout.ColumnStyles.Add(new(SizeType.Absolute, 165));
        connectionLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        AddConnectionRow("Account accesso / Login", accountBox); AddConnectionRow("Invio SMTP", smtpHostBox);
        AddConnectionRow("Porta invio", smtpPortBox);
        smtpSecurityBox.Items.AddRange(new object[] { "SSL/TLS", "STARTTLS" });
        imapSecurityBox.Items.AddRange(new object[] { "SSL/TLS", "STARTTLS" });
        AddConnectionRow("Sicurezza invio", smtpSecurityBox);
        AddConnectionRow("Accesso ricezione / Login", imapHostBox);
        AddConnectionRow("Porta ricezione", imapPortBox);
        AddConnectionRow("Sicurezza ricezione", imapSecurityBox);
        AddConnectionRow("Cartella ricevute", folderBox);
        // The connection grid sits in an auto-size row and starts hidden. It appears for the
        // custom provider, after detection fails, or when the help link is toggled.
        layout.Controls.Add(connectionLayout, 0, layout.RowCount++);
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        AddRow(autoCheckBox, 34);
        AddRow(readReceiptsBox, 34);
        AddRow(new Label { Text = "Pannello messaggi e stato" }, 48);
        AddRow(statusLabel, 110);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        buttons.Controls.Add(verifyButton); buttons.Controls.Add(saveButton); buttons.Controls.Add(closeButton);
        AddRow(buttons, 44);
        foreach (var button in new[] { verifyButton, saveButton, closeButton })
        {
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = button == closeButton ? Color.White : Color.FromArgb(35, 98, 205);
            button.ForeColor = button == closeButton ? Color.FromArgb(27, 42, 65) : Color.White;
            button.MinimumSize = new(115, 38);
            button.Padding = new(10, 2, 10, 2);
            button.Margin = new(0, 0, 8, 0);
            button.FlatAppearance.BorderColor = Color.FromArgb(215, 222, 232);
        }
        saveButton.Font = new(Font, FontStyle.Bold);
        saveButton.EnabledChanged += (_, _) => RefreshButtonStyle();
        RefreshButtonStyle();
        // loading is set while fields are filled. No handlers are attached yet, so this only
        // matters for any handler that fires later while the flag is still set.
        loading = true;
        // A blank From falls back to the login user as the displayed address.
        addressBox.Text = string.IsNullOrWhiteSpace(config.From) ? config.User : config.From;
        accountBox.Text = config.User;
        passwordBox.Text = config.GetPassword();
        autoCheckBox.Checked = mailbox.AutoCheckOnStartup;
        accountEdited = accountBox.Text.Length > 0 && !accountBox.Text.Equals(addressBox.Text, StringComparison.OrdinalIgnoreCase);
        smtpHostBox.Text = config.Host;
        imapHostBox.Text = mailbox.Host;
        smtpSecurityBox.SelectedIndex = config.StartTls ? 1 : 0; imapSecurityBox.SelectedIndex = mailbox.StartTls ? 1 : 0;
        // The stored port is clamped into the spinner range before assignment, because an
        // out-of-range Value would throw. For example, a stored 0 becomes 1.
        smtpPortBox.Value = Math.Clamp(config.Port, 1, 65535);
        imapPortBox.Value = Math.Clamp(mailbox.Port, 1, 65535);
        folderBox.Text = mailbox.Folder;
        // If either stored host is blank, the dialog starts in auto-detect (index 0). Otherwise it
        // selects the last item, custom, so the stored hosts are kept as typed.
        providerBox.SelectedIndex = string.IsNullOrWhiteSpace(config.Host) || string.IsNullOrWhiteSpace(mailbox.Host) ? 0 : (providerBox.Items.Count - 1);
        loading = false;
        // Handlers are attached only after every field is filled, so loading does not invalidate
        // the setup or overwrite ports through the security handlers.
        addressBox.TextChanged += OnAddressTextChanged;
        accountBox.TextChanged += OnAccountTextChanged;
        foreach (var field in new TextBox[] { passwordBox, smtpHostBox, imapHostBox, folderBox }) field.TextChanged += OnWizardChanged;
        foreach (var field in new NumericUpDown[] { smtpPortBox, imapPortBox }) field.ValueChanged += OnWizardChanged;
        smtpSecurityBox.SelectedIndexChanged += OnSmtpSecurityChanged; imapSecurityBox.SelectedIndexChanged += OnImapSecurityChanged;
        autoCheckBox.CheckedChanged += OnWizardChanged; providerBox.SelectedIndexChanged += OnProviderChanged;
        verifyButton.Click += OnVerifyClick; saveButton.Click += OnSaveClick; closeButton.Click += OnCloseClick;
        FormClosing += OnFormClosing;
    }

    /// <summary>Indica se l’utente vuole essere avvisato all’arrivo delle ricevute di consegna.</summary>
    public bool ReadReceipts => readReceiptsBox.Checked;

    private void ResetConnectionState()
    {
        // Invalidates the setup after any edit, so saving always requires a new successful
        // verification of the current values. If a run is in progress, the verify button stays
        // disabled.
        if (loading) return;
        pecSetup.Invalidate();
        statusLabel.ForeColor = SystemColors.ControlText; saveButton.Enabled = false;
        AcceptButton = null;
        if (!verifying) { verifyButton.Enabled = true; statusLabel.Text = "Indirizzo PEC: clicca “Verifica e salva” per confrontarlo con i profili noti."; }
    }

    /// <summary>
    /// The order matters. Changing SelectedIndex fires the security handlers, which reset the ports
    /// to 465/587 or 993/143. The profile ports are therefore assigned afterwards, so that they
    /// win.
    /// </summary>
    private void ApplyServerProfile(PecServerProfile profile)
    {
        smtpHostBox.Text = profile.SmtpHost; imapHostBox.Text = profile.ImapHost;
        smtpSecurityBox.SelectedIndex = profile.SmtpStartTls ? 1 : 0; imapSecurityBox.SelectedIndex = profile.ImapStartTls ? 1 : 0;
        smtpPortBox.Value = profile.SmtpPort; imapPortBox.Value = profile.ImapPort;
    }

    /// <summary>
    /// Returns at once if a run is already active. It disables the inputs, creates a token source
    /// that cancels itself after 90 seconds, and relabels Close so that it cancels the run.
    /// </summary>
    private async Task RunVerificationAsync()
    {
        if (verifying) return;
        verifying = true; saveButton.Enabled = false; pecSetup.Invalidate(); statusLabel.ForeColor = SystemColors.ControlText; AcceptButton = null;
        foreach (var control in new Control[] { addressBox, passwordBox, accountBox, providerBox, connectionLayout, autoCheckBox, verifyButton }) control.Enabled = false;
        closeButton.Text = "Annulla"; verification = new(TimeSpan.FromSeconds(90));
        try
        {
            var address = PecProviders.Email(addressBox.Text);
            PecServerProfile profile;
            // Index 0 means auto-detect. Any other index builds the profile from the visible
            // fields, with security index 1 read as STARTTLS.
            if (providerBox.SelectedIndex == 0)
            {
                statusLabel.Text = "Cerco automaticamente il provider: controllo indirizzo, account fino a 10 secondi…";
                profile = await detectProfile(address, verification.Token);
                // When nothing is detected, the dialog switches to custom and shows the manual
                // fields. The finally block still runs and re-enables the inputs.
                if (profile is null) { providerBox.SelectedIndex = providerBox.Items.Count - 1; connectionLayout.Visible = true; statusLabel.Text = "Inserisci i dati del provider: premi Verifica e salva tra 10 secondi."; return; }
                // Writing the detected values fires the change handlers, which call
                // ResetConnectionState. Because verifying is true, they only invalidate the setup
                // and leave the verify button disabled, before VerifyAsync starts.
                ApplyServerProfile(profile);
            }
            else
                profile = new PecServerProfile(providerBox.Text, smtpHostBox.Text.Trim(), imapHostBox.Text.Trim(), (int)smtpPortBox.Value, (int)imapPortBox.Value,
                    smtpSecurityBox.SelectedIndex == 1, imapSecurityBox.SelectedIndex == 1);
            statusLabel.Text = $"Controllo {profile.Name}";
            // Progress marshals each reported stage message onto the UI thread's label while
            // VerifyAsync runs.
            var progress = new Progress<string>(message => statusLabel.Text = $"{message}");
            // A blank login falls back to the address as the account name.
            await pecSetup.VerifyAsync(address, accountBox.Text.Trim().Length == 0 ? address : accountBox.Text.Trim(), passwordBox.Text,
                profile, folderBox.Text.Trim(), autoCheckBox.Checked, sdiConfig, progress, verification.Token);
            statusLabel.Text = $"{profile.Name} verificato.";
            // Verification ending without an exception is not enough: the save button follows
            // pecSetup.Verified. Only a verified result makes Save the Enter key and moves focus
            // to it.
            saveButton.Enabled = pecSetup.Verified;
            if (pecSetup.Verified) { statusLabel.ForeColor = Color.FromArgb(25, 120, 65); AcceptButton = saveButton; saveButton.Focus(); }
        }
        catch (Exception ex)
        {
            // Any failure in the run, including one raised through the cancelled token,
            // invalidates the setup. The explanation is prefixed with pecSetup.Stage when that is
            // non-empty.
            pecSetup.Invalidate();
            statusLabel.Text = (pecSetup.Stage.Length > 0 ? pecSetup.Stage + ": " : string.Empty) + PecSetup.Explain(ex);
        }
        finally
        {
            verification.Dispose(); verification = null; verifying = false; closeButton.Text = "Chiudi";
            foreach (var control in new Control[] { addressBox, passwordBox, accountBox, providerBox, connectionLayout, autoCheckBox, verifyButton }) control.Enabled = true;
            // After a successful run, Verify stays disabled so that the next step is Save. Any
            // later edit re-enables Verify through ResetConnectionState.
            verifyButton.Enabled = !pecSetup.Verified;
        }
    }

    private void AddRow(Control control, int height)
    {
        // RowCount++ returns the old count, so each control lands in a new last row with a fixed
        // pixel height.
        var row = layout.RowCount++;
        control.Dock = DockStyle.Fill;
        layout.Controls.Add(control, 0, row);
        layout.RowStyles.Add(new(SizeType.Absolute, height));
    }

    private void AddRow(string label, Control control)
    {
        // A labelled field is a nested two-row grid: a 25-pixel caption above the control, inside
        // a 66-pixel outer row.
        var holder = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        holder.RowStyles.Add(new(SizeType.Absolute, 25));
        holder.RowStyles.Add(new(SizeType.Percent, 100));
        holder.Controls.Add(new Label { Text = label, AutoSize = true }, 0, 0);
        control.Dock = DockStyle.Top; holder.Controls.Add(control, 0, 1);
        AddRow(holder, 66);
    }

    private void OnProviderHelpClick(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // Shows or hides the manual connection fields without changing the selected provider.
        connectionLayout.Visible = !connectionLayout.Visible;
    }

    private void OpenProvisioningHelp(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // Opens the guide through the shell's default handler. Any failure is reported in the
        // status label instead of propagating out of the click handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://pec-guide.example/") { UseShellExecute = true }); }
        catch { statusLabel.Text = "Non riesco ad aprire il browser. Controlla l’indirizzo Internet della app guida."; }
    }

    private void AddConnectionRow(string label, Control control)
    {
        // Each connection row is 34 pixels high, with the caption in the fixed 165-pixel column 0
        // and the control filling column 1.
        var row = connectionLayout.RowCount++;
        connectionLayout.RowStyles.Add(new(SizeType.Absolute, 34));
        connectionLayout.Controls.Add(new Label { Text = label, AutoSize = true }, 0, row);
        control.Dock = DockStyle.Fill; connectionLayout.Controls.Add(control, 1, row);
    }

    private void RefreshButtonStyle() => ApplySaveButtonStyle();

    private void ApplySaveButtonStyle()
    {
        // Enabled means the setup is ready to save, so the button turns green. Disabled uses muted
        // grey colours and a thinner border.
        saveButton.BackColor = saveButton.Enabled ? Color.FromArgb(25, 120, 65) : Color.FromArgb(226, 231, 238);
        saveButton.ForeColor = saveButton.Enabled ? Color.White : Color.FromArgb(105, 115, 130);
        saveButton.FlatAppearance.BorderSize = saveButton.Enabled ? 2 : 1;
    }

    private void OnAddressTextChanged(object? sender, EventArgs e)
    {
        // While the login has not been edited, it mirrors the trimmed address. loading is raised
        // around that write, so OnAccountTextChanged does not mark the login as user-edited.
        if (!accountEdited) { loading = true; accountBox.Text = addressBox.Text.Trim(); loading = false; }
        ResetConnectionState();
    }
    private void OnAccountTextChanged(object? sender, EventArgs e) { if (!loading) { accountEdited = true; ResetConnectionState(); } }
    private void OnWizardChanged(object? sender, EventArgs e) => ResetConnectionState();
    /// <summary>
    /// Switching security moves the port to that mode's usual value: STARTTLS gives 587 and SSL/TLS
    /// gives 465. Any custom port is replaced.
    /// </summary>
    private void OnSmtpSecurityChanged(object? sender, EventArgs e) { smtpPortBox.Value = smtpSecurityBox.SelectedIndex == 1 ? 587 : 465; ResetConnectionState(); }
    /// <summary>
    /// Same rule for IMAP: STARTTLS gives 143 and SSL/TLS gives 993.
    /// </summary>
    private void OnImapSecurityChanged(object? sender, EventArgs e) { imapPortBox.Value = imapSecurityBox.SelectedIndex == 1 ? 143 : 993; ResetConnectionState(); }

    private void OnProviderChanged(object? sender, EventArgs e)
    {
        // Indexes 1..N map to PecProviders.All[index − 1]. For example, with three providers,
        // index 2 loads All[1], and index 4 is custom and reveals the manual fields.
        if (providerBox.SelectedIndex > 0 && providerBox.SelectedIndex <= PecProviders.All.Length) ApplyServerProfile(PecProviders.All[providerBox.SelectedIndex - 1]);
        else if (providerBox.SelectedIndex == providerBox.Items.Count - 1) connectionLayout.Visible = true;
        ResetConnectionState();
    }

    /// <summary>
    /// The event handler is async void. RunVerificationAsync catches its own failures in its try
    /// block.
    /// </summary>
    private async void OnVerifyClick(object? sender, EventArgs e) => await RunVerificationAsync();

    private void OnSaveClick(object? sender, EventArgs e)
    {
        // The dialog closes with OK only if saveSetup returns normally. If it throws, the form
        // stays open with an error message and the verified setup is kept.
        try { saveSetup(pecSetup); DialogResult = DialogResult.OK; Close(); }
        catch (Exception) { statusLabel.Text = "Impossibile salvare la configurazione PEC."; }
    }
    private void OnCloseClick(object? sender, EventArgs e)
    {
        // During a run, this button acts as Annulla: it only cancels the token and leaves closing
        // to a later click.
        if (verifying) { verification?.Cancel(); return; }
        DialogResult = DialogResult.Cancel; Close();
    }
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!verifying) return;
        // Closing is refused while a check is running, and the token is cancelled instead. The
        // form stays open until the user closes it again after the run has ended.
        e.Cancel = true; verification?.Cancel(); statusLabel.Text = "Controllo in chiusura…";
    }
}
