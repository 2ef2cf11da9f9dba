/*
 * Records recent failures as a small JSON log of error type, area, HResult and method names, then
 * turns that log into a plain-text report that is either saved as an offline .eml draft or sent
 * through the mail transport. Record and Read share the static gate, so every instance in the
 * process serialises its file access. Read is called inside Record's lock, which works because C#
 * locks are re-entrant on the same thread. BuildText feeds CreateDraft and SendViaPecAsync, and
 * SendViaPecAsync creates a draft first, so each send leaves a folder with the log, the .eml and a
 * metadata file.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MimeKit;
using MimeKit.Utils;

namespace FatturaPA.App;

/// <summary>Diagnostic per chi assiste l'utente: backup locale + bozza di email</summary>
public sealed class SupportReport
{
    /// <summary>
    /// Static, so two instances pointing at the same folder still take the same lock within one
    /// process.
    /// </summary>
    private static readonly object gate = new();
    private readonly string folder;

    public static SupportReport Default { get; } = new(Path.Combine(FatturaPA.Storage.Paths.BaseDir, "support"));

    public SupportReport(string folder) => this.folder = Path.GetFullPath(folder);

    public string Folder => folder;
    private string ErrorsFile => Path.Combine(Folder, "last_errors.json");

    /// <summary>
    /// Never throws: failures while logging are swallowed so that the diagnostic path cannot raise
    /// a second error on top of the one being recorded.
    /// </summary>
    public void Record(Exception error, ErrorArea area)
    {
        // Un'attività bloccata dall'utente risponde con un avviso: non è un'anomalia, e il registro è diagnostica di errore
        if (error is UserActionException && area != ErrorArea.Global)
        {
            return;
        }

        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                // Keeps the newest 199 entries before adding one, so the file holds at most 200.
                // With 250 stored, 199 survive and the new one makes 200. If the file is
                // unreadable, Read returns an empty list and the file is rewritten with just this
                // entry.
                List<SupportError> errors = Read().TakeLast(199).ToList();
                // Passing false skips file and line details, so only method names are stored. At
                // most 20 frames are kept, and frames whose method cannot be resolved are dropped.
                StackFrame[]? frames = new StackTrace(error, false).GetFrames();
                string[] methods = frames?.Select(frame => frame.GetMethod()).Where(method => method != null).Select(method => method!.Name).Take(20).ToArray() ?? [];
                errors.Add(new SupportError(DateTimeOffset.Now, area, error.GetType().FullName ?? "Exception", error.HResult, methods));
                // The JSON goes to a temporary file and is then moved over the real one, so a
                // crash mid-write does not leave a truncated log.
                string temp = ErrorsFile + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(errors));
                File.Move(temp, ErrorsFile, true);
            }
        }
        catch
        {
            // La diagnostica non deve mai propagare un'eccezione
        }
    }

    public List<SupportError> Read()
    {
        try
        {
            lock (gate)
            {
                // A missing file, a JSON null or any read or parse error all give an empty list.
                return File.Exists(ErrorsFile) ? JsonSerializer.Deserialize<List<SupportError>>(File.ReadAllText(ErrorsFile)) ?? [] : [];
            }
        }
        catch
        {
            return [];
        }
    }

    public string BuildText()
    {
        StringBuilder build = new("Ultimi errori di FatturaPEC");
        build.AppendLine($"Applicazione {typeof(SupportReport).Assembly.GetName().Version}");
        build.AppendLine($"Modulo {typeof(SupportReport).Module.ModuleVersionId}");
        build.AppendLine($".NET {Environment.Version} su Windows {Environment.OSVersion.Version}");
        build.AppendLine("Vengono raccolti soltanto tipo di errore, area e riferimenti interni del programma: nessun contenuto di fattura, credenziale o percorso personale.");
        foreach (SupportError error in Read())
        {
            // One header line per entry, with the HResult as eight hex digits, for example
            // 0x80070005, followed by its indented method names.
            build.AppendLine($"{error.Time:yyyy-MM-dd HH:mm:ss zzz} | {error.Area} | {error.Type} | 0x{error.HResult:X8}");
            foreach (string frame in error.Frames)
            {
                build.AppendLine("    " + frame);
            }
        }

        return build.ToString();
    }

    /// <summary>Crea la bozza offline con il report anche come allegato, così l'utente verifica ogni dato prima dell'invio</summary>
    public string CreateDraft(string report)
    {
        // The timestamp plus eight GUID hex characters keeps two drafts made in the same second in
        // separate folders.
        string directory = Path.Combine(Folder, "drafts", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "error_log.txt"), report, Encoding.UTF8);
        MimeMessage message = new();
        message.To.Add(new MailboxAddress("Supporto FatturaPEC", "assistenza@supporto.example"));
        message.Subject = "Segnalazione errore FatturaPEC";
        message.Headers.Add("X-FatturaPEC-Report", "2.0");
        BodyBuilder body = new() { TextBody = "L'applicazione ha registrato un errore. Non sono incluse credenziali né contenuti di fatture; controllare questo report prima dell'invio." };
        // The report is both written beside the draft and attached to it. Nothing is sent here,
        // and the caller gets the .eml path.
        body.Attachments.Add("error_log.txt", Encoding.UTF8.GetBytes(report), new ContentType("text", "plain"));
        message.Body = body.ToMessageBody();
        string path = Path.Combine(directory, "Segnalazione.eml");
        message.WriteTo(path);
        return path;
    }

    /// <summary>Invia il report per PEC tramite lo stesso trasporto delle fatture. Il file descrittivo accanto alla bozza conserva il Message-ID e l'esito dell'invio.</summary>
    public async Task<string> SendViaPecAsync(SdiConfig config, string report, Func<SdiConfig, string, string, string, string, string, string, Task>? transport = null)
    {
        // Uses From, or User when From is blank. Parse throws on an invalid address before any
        // draft or file is created.
        string from = MimeKit.MailboxAddress.Parse(string.IsNullOrWhiteSpace(config.From) ? config.User : config.From).Address;
        string draft = CreateDraft(report);
        string directory = Path.GetDirectoryName(draft)!;
        string metadata = Path.Combine(directory, "messaggio.txt");
        string messageId = MimeUtils.GenerateMessageId();
        // The Message-ID is written before sending, so it survives even when the transport throws.
        File.WriteAllText(metadata, "Message-ID: " + messageId);
        try
        {
            await (transport ?? MailSender.SendMessageAsync)(config, Path.Combine(directory, "error_log.txt"), from, "assistenza@supporto.example", "Segnalazione errore FatturaPEC", "In allegato il report degli ultimi errori.", messageId);
        }
        catch
        {
            try
            {
                // Failures while writing this note are ignored, so the transport's exception is
                // the one rethrown.
                File.AppendAllText(metadata, "\r\nIl file va conservato e consegnato a un tecnico: questo percorso non conferma alcun invio.");
            }
            catch
            {
            }
            throw;
        }

        try
        {
            File.AppendAllText(metadata, "\r\nMessaggio inviato al server Office 365; conferma SMTP ricevuta.");
        }
        catch
        {
        }
        // Returns the draft folder, not the .eml path that CreateDraft returns.
        return directory;
    }
}
