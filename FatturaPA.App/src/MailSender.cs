/*
 * Builds a MIME message carrying one invoice attachment and sends it over SMTP with MailKit. It
 * logs each stage to the diagnostic log and the full protocol exchange to a timestamped file under
 * Logs. SendAsync checks the configuration and the attachment source first, throwing
 * InvalidOperationException before any network activity. It then connects, authenticates, sends
 * and disconnects in that order. Errors from connect, authenticate or send propagate to the
 * caller, while a failed disconnect is only logged. SendMessageAsync reuses the same path for a
 * file on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FatturaPA.App;
using FatturaPA.Storage;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

internal static class MailSender {
    /// <summary>
    /// Sends the invoice attachment through the configured SMTP server using MailKit.
    /// </summary>
    /// <param name="xmlInvoice">Buffer XML fattura da allegare; se null usa il percorso file.</param>
    /// <param name="xmlFilePath">Percorso del file XML da allegare.</param>
    /// <param name="xmlName">Nome file dell'allegato SDI.</param>
    public static async Task SendAsync(SdiConfig cfg, byte[]? xmlInvoice, string? xmlFilePath, string senderEmail, string recipientEmail, string subject, string? messageId, string? bodyText, string xmlName) {
        if(string.IsNullOrWhiteSpace(cfg?.Host)) {
            throw new InvalidOperationException("Finestra invio fattura - Host SMTP vuoto: impossibile inviare.");
        }
        if(cfg.Port <= 0 || cfg.Port > 65535) {
            throw new InvalidOperationException("Finestra invio fattura - Porta SMTP non valida.");
        }
        if(string.IsNullOrWhiteSpace(cfg.User)) {
            throw new InvalidOperationException("Finestra invio fattura - Utente SMTP/mailbox vuoto: impossibile inviare.");
        }
        if(!cfg.HasPassword) {
            throw new InvalidOperationException("Finestra invio fattura - Password SMTP/mailbox non impostata: impossibile inviare.");
        }
        // The in-memory bytes take priority. The path is only required to exist when xmlInvoice is
        // null.
        if(xmlInvoice is null && (string.IsNullOrWhiteSpace(xmlFilePath) || !File.Exists(xmlFilePath))) {
            throw new InvalidOperationException("Finestra invio fattura - XML fattura da inviare non trovato.");
        }
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(senderEmail));
        message.To.Add(MailboxAddress.Parse(recipientEmail));
        message.Subject = subject;
        // A supplied message id is kept as is, so callers can match replies to it. Otherwise
        // MimeKit generates one.
        message.MessageId = messageId ?? MimeUtils.GenerateMessageId();
        var body = new BodyBuilder { TextBody = bodyText };
        if(xmlInvoice is null) {
            body.Attachments.Add(xmlFilePath!);
        }
        else {
            // The content type comes from the extension, checked case-insensitively. For example,
            // "X.xml.p7m" gets application/pkcs7-mime and "X.xml" gets application/xml.
            body.Attachments.Add(xmlName, xmlInvoice, ContentType.Parse(xmlName.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ? "application/pkcs7-mime" : "application/xml"));
        }
        message.Body = body.ToMessageBody();
        // Ssl wins over StartTls. When neither is set, the connection falls back to
        // StartTlsWhenAvailable.
        var socketOptions = cfg.Ssl ? SecureSocketOptions.SslOnConnect : (cfg.StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.StartTlsWhenAvailable);
        var logDir = Path.Combine(Paths.BaseDir, "Logs");
        Directory.CreateDirectory(logDir);
        // The name has one-second resolution. Two sends in the same second share one file, which
        // the append flag below keeps intact.
        var logFile = Path.Combine(logDir, $"smtp-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        // This sets a process-wide static, so it also affects other network code in the
        // application.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        DiagnosticLogger.Append($"SMTP log file: {logFile}");
        try {
            // This resolution is only for the log. A failure is swallowed and the connect below
            // still runs.
            var addresses = Dns.GetHostAddresses(cfg.Host);
            DiagnosticLogger.Append($"SMTP DNS {cfg.Host}: {string.Join(",", addresses.Select(a => a.ToString()))}");
        }
        catch {
            DiagnosticLogger.Append("SMTP DNS lookup failed before connect");
        }
        var optionsText = socketOptions switch {
            SecureSocketOptions.StartTls => "StartTls",
            SecureSocketOptions.SslOnConnect => "SslOnConnect",
            _ => "StartTlsWhenAvailable"
        };
        DiagnosticLogger.Append($"SMTP connect {cfg.Host}:{cfg.Port} options=" + optionsText);
        using var protocolLogger = new ProtocolLogger(logFile, true);
        using var client = new SmtpClient(protocolLogger);
        // The value is in milliseconds, so each SMTP operation may take up to 90 seconds.
        client.Timeout = 90_000;
        await client.ConnectAsync(cfg.Host, cfg.Port, socketOptions);
        // The mechanisms are known only after connecting. Removing these two leaves password-based
        // mechanisms for the user/password call below.
        client.AuthenticationMechanisms.Remove("NTLM");
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        DiagnosticLogger.Append($"SMTP connected: IsSecure={client.IsSecure} protocol={client.SslProtocol}");
        await client.AuthenticateAsync(cfg.User, cfg.GetPassword());
        DiagnosticLogger.Append("SMTP authenticated");
        await client.SendAsync(message);
        DiagnosticLogger.Append("SMTP sent");
        // The message is already sent at this point, so a disconnect failure must not surface as a
        // send failure.
        try {
            await client.DisconnectAsync(true);
            DiagnosticLogger.Append("SMTP disconnected");
        }
        catch(Exception ex) {
            DiagnosticLogger.Append("SMTP disconnect warning: " + ex.Message);
        }
    }

    /// <summary>Sends a file as attachment through the same SMTP channel.</summary>
    public static Task SendMessageAsync(SdiConfig cfg, string filePath, string senderEmail, string recipientEmail, string subject, string bodyText, string messageId) =>
        SendAsync(cfg, null, filePath, senderEmail, recipientEmail, subject, messageId, bodyText, Path.GetFileName(filePath));
}
