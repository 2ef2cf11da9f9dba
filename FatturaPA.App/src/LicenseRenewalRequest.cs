/*
 * Validates the outgoing SMTP settings and the request text, builds a plain-text MIME message, and
 * writes it as richiesta.eml, with a riepilogo.txt log, into a new folder under the output
 * directory. Save stops after that copy. SendAsync also delivers the message, through MailKit by
 * default or through an injected delegate, and appends the send status and outcome to the log. The
 * attempted flag is shared between calls and lets each instance send at most one message.
 */
using System;
using System.IO;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Utils;

namespace FatturaPA.App;

/// <summary>
/// <b>Renewal / purchase request</b>: builds and sends a plain-text e-mail to the software's
/// vendor through the operator's own SMTP account and keeps a local copy + diagnostic log.
/// </summary>
internal sealed class LicenseRenewalRequest
{
    private readonly SdiConfig config;
    private readonly string outputDirectory;
    /// <summary>
    /// Holds 0 until a send passes validation and its folder is written, then 1 for good. Nothing
    /// resets it, so even a failed send blocks a retry on the same instance.
    /// </summary>
    private int attempted;
    internal const string Subject = "Acquisto / rinnovo licenza Software Fatturazione PEC";
    public LicenseRenewalRequest(SdiConfig settings, string directory) { config = settings; outputDirectory = directory; }
    /// <summary>
    /// Volatile.Read lets a check on another thread see the value set by CompareExchange in
    /// SendAsync.
    /// </summary>
    internal bool Attempted => System.Threading.Volatile.Read(ref attempted) != 0;
    internal static string Sender(SdiConfig settings) => MailboxAddress.Parse(string.IsNullOrWhiteSpace(settings.From) ? settings.User : settings.From).Address;
    internal static void Validate(SdiConfig settings, string body)
    {
        if (string.IsNullOrWhiteSpace(settings.Host) || string.IsNullOrWhiteSpace(settings.User) || !settings.HasPassword || string.IsNullOrWhiteSpace(settings.GetPassword())) throw new UserActionException("Configura la posta in uscita (SMTP) nella scheda Impostazioni prima di inviare la richiesta.");
        // Ssl and StartTls must differ so that exactly one mode is chosen. Deliver uses
        // SslOnConnect when Ssl is true and StartTls otherwise.
        if (settings.Port is < 1 or > 65535 || settings.Ssl == settings.StartTls) throw new UserActionException("La configurazione SMTP della posta in uscita non è valida.");
        try { Sender(settings); } catch { throw new UserActionException("L'indirizzo mittente non è valido"); }
        if (string.IsNullOrWhiteSpace(body) || body.Length > 20000) throw new UserActionException("Inserisci una richiesta (massimo 20000 caratteri).");
    }
    internal static MimeMessage BuildMessage(SdiConfig settings, string body)
    {
        MimeMessage message = new() { Subject = Subject, MessageId = MimeUtils.GenerateMessageId(), Date = DateTimeOffset.Now };
        message.From.Add(MailboxAddress.Parse(Sender(settings))); message.To.Add(new MailboxAddress("Vendor", "vendor@example.invalid"));
        message.Body = new TextPart(MimeKit.Text.TextFormat.Plain) { Text = body }; return message;
    }
    // the sender is injectable; the real MailKit path is the default
    internal async System.Threading.Tasks.Task SendAsync(string body, System.Func<SdiConfig, MimeMessage, System.Threading.Tasks.Task>? send = null)
    {
        Validate(config, body);
        // This early check only avoids writing a folder on an obvious repeat. Two concurrent calls
        // can both pass it, and both then persist a copy.
        if (Attempted) throw new UserActionException("La richiesta è già stata inviata da questa sessione; per un nuovo invio riapri la schermata.");
        using MimeMessage message = BuildMessage(config, body);
        string logFile = Persist(message);
        // This atomic swap is the real guard. Only the caller that changes 0 to 1 goes on to
        // deliver.
        if (System.Threading.Interlocked.CompareExchange(ref attempted, 1, 0) != 0) throw new UserActionException("La richiesta è già stata inviata da questa sessione; per un nuovo invio riapri la schermata.");
        // The status line is written before delivery, so a crash mid-send leaves "in progress" in
        // the log rather than no status at all.
        try { System.IO.File.AppendAllText(logFile, "STATO: invio SMTP in corso (non ancora confermato dal server)\r\n"); await (send ?? Deliver)(config, message).ConfigureAwait(false); }
        catch { try { System.IO.File.AppendAllText(logFile, "ESITO: invio fallito\r\n"); } catch { } throw; }
        // An error while logging success is swallowed, so a message the server accepted is never
        // reported as failed.
        try { System.IO.File.AppendAllText(logFile, "ESITO: accettata dal server SMTP\r\n"); } catch { }
    }
    /// <summary>Writes the request without sending it: richiesta.eml and riepilogo.txt in a new folder.</summary>
    internal void Save(string body)
    {
        Validate(config, body);
        using MimeMessage message = BuildMessage(config, body);
        Persist(message);
    }
    private string Persist(MimeMessage message)
    {
        // The GUID keeps folder names unique even when two requests share the same millisecond
        // timestamp.
        string dir = Path.Combine(outputDirectory, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir); message.WriteTo(Path.Combine(dir, "richiesta.eml"));
        // WriteAllText creates or overwrites the file, and SendAsync appends status lines to it
        // afterwards.
        string logFile = Path.Combine(dir, "riepilogo.txt"); System.IO.File.WriteAllText(logFile, "Tentativo richiesta rinnovo " + message.MessageId);
        return logFile;
    }
    private static async System.Threading.Tasks.Task Deliver(SdiConfig settings, MimeMessage message)
    {
        using SmtpClient client = new(); client.Timeout = 90000; client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
        // Removing NTLM and XOAUTH2 leaves only the server's other advertised mechanisms for
        // AuthenticateAsync.
        client.AuthenticationMechanisms.Remove("NTLM"); client.AuthenticationMechanisms.Remove("XOAUTH2");
        await client.ConnectAsync(settings.Host, settings.Port, settings.Ssl ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls); await client.AuthenticateAsync(settings.User, settings.GetPassword()); await client.SendAsync(message);
        // Disconnect errors are ignored because SendAsync has already returned by this point.
        try { await client.DisconnectAsync(true); } catch { }
    }
}
