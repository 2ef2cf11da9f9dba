/*
 * Wraps one SmtpClient built from PecSettings, sends each message from the configured username,
 * and releases the client on dispose.
 */
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace FatturaPA.Pec
{
    public sealed class SmtpPecClient : IPecClient
    {
        private readonly SmtpClient client;
        private readonly string sender;

        public SmtpPecClient(PecSettings s)
        {
            // The login username is also the From address of every message.
            sender = s.Username;
            client = new SmtpClient(s.SmtpHost, s.SmtpPort)
            {
                EnableSsl = s.UseSsl,
                Credentials = new NetworkCredential(s.Username, s.Password)
            };
        }

        public async Task SendAsync(string to, string subject, string body, string attachmentPath)
        {
            // Disposing the message also disposes its attachments, closing any opened file.
            using var message = new MailMessage(sender, to, subject, body);

            // Null, empty or whitespace paths send without an attachment.
            if (!string.IsNullOrWhiteSpace(attachmentPath)) message.Attachments.Add(new Attachment(attachmentPath));

            await client.SendMailAsync(message);
        }

        public ValueTask DisposeAsync()
        {
            client.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
