/*
 * Checks a technician's PEC credentials by logging in over SMTP and then over IMAP. Only after
 * both logins succeed does it keep a copy of the saved configuration, updated with the new sending
 * details, together with a new receipt mailbox. Save writes both objects as indented JSON through
 * temporary files, and if a step fails it puts any file it already replaced back to its original
 * bytes. VerifyAsync must succeed before Save is called, and each new verification first clears
 * the previous result. The network checks go through IPecSetupConnection, so the constructor can
 * take another connection in place of the MailKit one.
 */
using MailKit.Security;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace FatturaPA.App;
// Configura il canale PEC del tecnico con credenziali verificate: non espone né lascia
// una configurazione dichiarata valida che l'app potrebbe poi scegliere per errore.
public sealed class PecSetup
{
    /// <summary>
    /// Used by VerifyAsync; when the constructor gets null, the MailKit-based PecSetupConnection is
    /// used.
    /// </summary>
    private readonly IPecSetupConnection pecConnection;
    /// <summary>
    /// This field and verifiedMailbox are filled together only at the end of a successful
    /// VerifyAsync.
    /// </summary>
    private SdiConfig verifiedConfig;
    private ReceiptMailbox verifiedMailbox;
    /// <summary>
    /// Takes the values "idle", "smtp", "imap" and "verified"; after an exception it still names
    /// the check that failed.
    /// </summary>
    private string stage = string.Empty;
    public PecSetup(IPecSetupConnection connection = null)
    {
        pecConnection = connection ?? new PecSetupConnection();
    }
    // il salvataggio richiede entrambe le prove riuscite con lo stesso input
    public bool Verified => verifiedConfig != null && verifiedMailbox != null;
    public string Stage { get => stage; private set => stage = value; }
    /// <summary>
    /// Called at the start of VerifyAsync, so a failed or cancelled attempt never leaves earlier
    /// input saveable.
    /// </summary>
    public void Invalidate()
    {
        verifiedConfig = null;
        verifiedMailbox = null;
    }
    /// <summary>
    /// Returns true if any of SMTP host, user, password or mailbox host is empty or whitespace.
    /// </summary>
    public static bool Needed(SdiConfig config, ReceiptMailbox mailbox)
    {
        return string.IsNullOrWhiteSpace(config.Host)
            || string.IsNullOrWhiteSpace(config.User)
            || string.IsNullOrWhiteSpace(config.GetPassword())
            || string.IsNullOrWhiteSpace(mailbox.Host);
    }
    // Prova il login SMTP e il login IMAP di questo input prima di renderlo salvabile.
    // previous è la configurazione già salvata: viene copiata, non modificata.
    public async Task VerifyAsync(
        string email, string user, string password, PecServerProfile profile,
        string folder, bool automatic, SdiConfig previous,
        IProgress<string> progress, CancellationToken token)
    {
        Invalidate();
        Stage = "idle";
        email = PecProviders.Email(email);
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Inserisci utente e password del canale PEC.");
        foreach (string host in new[] { profile.SmtpHost, profile.ImapHost })
            if (Uri.CheckHostName(host) != UriHostNameType.Dns)
                throw new ArgumentException("L'indirizzo del server non è valido.");
        // A port of 0 or 70000 fails here, before any network call is made.
        if (profile.SmtpPort is < 1 or > 65535 || profile.ImapPort is < 1 or > 65535
            || string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Porta del server o cartella PEC non validi.");
        // Stage is set before each check, so Stage tells which server rejected the input.
        Stage = "smtp";
        progress?.Report("Verifica il canale di invio…");
        // senza STARTTLS il login SMTP usa il TLS implicito
        await pecConnection.CheckSmtpAsync(profile, user, password, token);
        // A cancellation arriving just as a check completes still stops the method before the next
        // step or before any state is stored.
        token.ThrowIfCancellationRequested();
        Stage = "imap";
        progress?.Report("Verifica il canale di ricezione…");
        await pecConnection.CheckImapAsync(profile, user, password, folder, token);
        token.ThrowIfCancellationRequested();
        // il canale email e le altre impostazioni non si confondono con i dati nuovi
        SdiConfig config = JsonSerializer.Deserialize<SdiConfig>(JsonSerializer.Serialize(previous));
        PecRouting.Migrate(config);
        config.User = user;
        config.From = email;
        config.Host = profile.SmtpHost;
        config.Port = profile.SmtpPort;
        config.StartTls = profile.SmtpStartTls;
        // This is the opposite of StartTls, which matches the SslOnConnect mode that the SMTP
        // check uses when STARTTLS is off.
        config.Ssl = !profile.SmtpStartTls;
        config.SetPassword(password);
        verifiedConfig = config;
        verifiedMailbox = new ReceiptMailbox
        {
            Host = profile.ImapHost, Port = profile.ImapPort, StartTls = profile.ImapStartTls,
            Folder = folder, AutoCheckOnStartup = automatic
        };
        Stage = "verified";
        progress?.Report("Connessioni verificate.");
    }
    // Scrive insieme canale tecnico e caselle di ricezione; o restano i precedenti o la versione nuova.
    public void Save(string smtpPath = null, string mailboxPath = null)
    {
        if (!Verified) throw new InvalidOperationException("Prima verifica le connessioni.");
        smtpPath ??= SdiConfigManager.GetConfigPath();
        mailboxPath ??= ReceiptMailbox.ConfigPath;
        // byte grezzi: si ripristinano così come erano
        var smtpPrevious = File.Exists(smtpPath) ? File.ReadAllBytes(smtpPath) : null;
        var mailboxPrevious = File.Exists(mailboxPath) ? File.ReadAllBytes(mailboxPath) : null;
        string smtpJson = JsonSerializer.Serialize(verifiedConfig, new JsonSerializerOptions { WriteIndented = true });
        string mailboxJson = JsonSerializer.Serialize(verifiedMailbox, new JsonSerializerOptions { WriteIndented = true });
        string smtpTemp = smtpPath + ".tmp";
        string mailboxTemp = mailboxPath + ".tmp";
        bool smtpWritten = false, mailboxWritten = false;
        try
        {
            // le cartelle possono ancora mancare
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(smtpPath)));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(mailboxPath)));
            // Both temporary files are written before either move, so a write failure leaves both
            // targets untouched.
            File.WriteAllText(smtpTemp, smtpJson);
            File.WriteAllText(mailboxTemp, mailboxJson);
            File.Move(smtpTemp, smtpPath, true);
            smtpWritten = true;
            File.Move(mailboxTemp, mailboxPath, true);
            mailboxWritten = true;
        }
        catch
        {
            // se la seconda fallisce la prima torna ai byte originali: meglio di lasciare due file mescolati
            if (smtpWritten) { if (smtpPrevious == null) File.Delete(smtpPath); else File.WriteAllBytes(smtpPath, smtpPrevious); }
            if (mailboxWritten) { if (mailboxPrevious == null) File.Delete(mailboxPath); else File.WriteAllBytes(mailboxPath, mailboxPrevious); }
            throw;
        }
        finally
        {
            // This removes temporary files left behind when the failure happened before or during
            // the moves.
            if (File.Exists(smtpTemp)) File.Delete(smtpTemp);
            if (File.Exists(mailboxTemp)) File.Delete(mailboxTemp);
        }
    }
    // rimanda il tecnico all'azione giusta: password per il login, cartella scelta, server giusto
    public static string Explain(Exception exception)
    {
        // The first matching case wins. The validation messages from VerifyAsync arrive as
        // ArgumentException and are shown unchanged, and TaskCanceledException falls into the
        // cancellation case.
        return exception switch
        {
            OperationCanceledException => "Connessione interrotta.",
            MailKit.Security.AuthenticationException =>
                "Account o password rifiutati dal server: controlla.",
            SslHandshakeException =>
                "Il certificato del server non è accettato (host sbagliato nella configurazione?).",
            ArgumentException => exception.Message,
            _ => "Il server non risponde come previsto. Controlla il server e la cifratura."
        };
    }
}
/// <summary>
/// Each check signals failure by throwing; returning normally counts as success in VerifyAsync.
/// </summary>
public interface IPecSetupConnection
{
    Task CheckSmtpAsync(PecServerProfile profile, string user, string password, CancellationToken token);
    Task CheckImapAsync(PecServerProfile profile, string user, string password, string folder, CancellationToken token);
}
public sealed class PecSetupConnection : IPecSetupConnection
{
    public async Task CheckSmtpAsync(PecServerProfile profile, string user, string password, CancellationToken token)
    {
        // A Timeout of 20000 ms means each network operation is limited to 20 seconds.
        using var client = new MailKit.Net.Smtp.SmtpClient { Timeout = 20000 };
        await client.ConnectAsync(profile.SmtpHost, profile.SmtpPort,
            profile.SmtpStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, token);
        // With the OAuth mechanisms removed, AuthenticateAsync uses a password-based mechanism for
        // these credentials.
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        client.AuthenticationMechanisms.Remove("XOAUTH");
        await client.AuthenticateAsync(user, password, token);
        await client.DisconnectAsync(true, token);
    }
    public async Task CheckImapAsync(PecServerProfile profile, string user, string password, string folder, CancellationToken token)
    {
        using var client = new MailKit.Net.Imap.ImapClient { Timeout = 20000 };
        await client.ConnectAsync(profile.ImapHost, profile.ImapPort,
            profile.ImapStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, token);
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        client.AuthenticationMechanisms.Remove("XOAUTH");
        await client.AuthenticateAsync(user, password, token);
        // INBOX in any letter case maps to client.Inbox; any other name must exist on the server,
        // or GetFolderAsync throws.
        var store = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
            ? client.Inbox : await client.GetFolderAsync(folder, token);
        // Opening the folder read-only proves it is reachable without changing its messages.
        await store.OpenAsync(MailKit.FolderAccess.ReadOnly, token);
        await client.DisconnectAsync(true, token);
    }
}
