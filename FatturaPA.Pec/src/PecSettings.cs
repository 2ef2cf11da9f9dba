/*
 * Holds SMTP host, port, encryption flag, credentials and a recipient address, each behind a
 * property that reads and writes one private field.
 */
namespace FatturaPA.Pec
{
    public sealed class PecSettings
    {
        private string host = string.Empty;
        /// <summary>
        /// With the parameterless constructor, port 465 and SSL enabled are the starting values.
        /// </summary>
        private int port = 465;
        private bool useSsl = true;
        private string user = string.Empty;
        private string password = string.Empty;
        private string destination = "sdi01@pec.fatturapa.it";

        public PecSettings()
        {
        }

        public PecSettings(string smtpHost, int smtpPort, bool useSsl, string username, string password, string sdiPecAddress)
        {
            // Null arguments become empty strings, and SdiPecAddress falls back to its field's
            // default. The setters do no such replacement, so null can still be assigned later.
            SmtpHost = smtpHost ?? string.Empty;
            SmtpPort = smtpPort;
            UseSsl = useSsl;
            Username = username ?? string.Empty;
            Password = password ?? string.Empty;
            SdiPecAddress = sdiPecAddress ?? "sdi01@pec.fatturapa.it";
        }

        public string SmtpHost { get => host; set => host = value; }

        public int SmtpPort { get => port; set => port = value; }

        public bool UseSsl { get => useSsl; set => useSsl = value; }

        public string Username { get => user; set => user = value; }

        public string Password { get => password; set => password = value; }

        public string SdiPecAddress { get => destination; set => destination = value; }
    }
}
