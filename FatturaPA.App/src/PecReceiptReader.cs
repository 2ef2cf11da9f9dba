/*
 * Turns PEC receipt messages into archived SDI transport events. Import finds the certification
 * XML part, maps its receipt type, matches it to exactly one submitted transmission by original
 * Message-ID, and stores the raw message as hash-named evidence. Messages it cannot handle go to
 * SdiRejectionReader. RouteAndArchive separately records the SDI routing that PecRouting detects.
 * ReadMailboxAsync fetches messages over IMAP, sends each through routing and import, and counts
 * the outcomes. A static gate lets only one mailbox read run at a time.
 */
using FatturaPA.Core;
using MailKit;
using System.Xml;
using System.Xml.Linq;

namespace FatturaPA.App;

/// <summary>Reads PEC receipts from MimeKit messages and records SDI transport evidence.</summary>
public sealed class PecReceiptReader
{
    private readonly InvoiceArchive archive;
    public PecReceiptReader(InvoiceArchive archive)
    {
        this.archive = archive;
    }
    /// <summary>
    /// The gate is static, so it is shared by every reader instance in the process, and its count
    /// of one lets only one mailbox read hold it.
    /// </summary>
    internal static readonly SemaphoreSlim MailboxGate = new(1, 1);

    public string ImportWithRouting(MimeKit.MimeMessage message, SdiConfig config)
    {
        var imported = Import(message);
        // The local current time stands in for the receipt time here, while mailbox reads pass the
        // server's internal date instead.
        var route = RouteAndArchive(message, config, DateTimeOffset.Now);
        var detected = route == null
            ? string.Empty
            : "\nInstradamento SDI rilevato: " + route.Address + " (" + (PecRouting.IsTest(config) ? "prova)." : "produzione).");
        return imported + detected;
    }

    private SdiRoute? RouteAndArchive(MimeKit.MimeMessage message, SdiConfig config, DateTimeOffset receivedAt)
    {
        var route = PecRouting.Detect(message, PecRouting.Sender(config), receivedAt);
        if (route is null) return null;
        using (var copy = new MemoryStream())
        {
            message.WriteTo(copy);
            var bytes = copy.ToArray();
            var dir = Path.Combine(archive.Root, "SdiPec");
            Directory.CreateDirectory(dir);
            // The file name is the content hash, so identical message bytes map to one file, and
            // that file is written only the first time.
            var path = Path.Combine(dir, InvoiceArchive.Hash(bytes) + ".eml");
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            PecRouting.Default.Remember(route with { EvidencePath = path });
        }
        // This returns the latest remembered route for the configured sender, which need not be
        // the route just detected.
        return PecRouting.Default.Latest(PecRouting.Sender(config));
    }

    public string Import(MimeKit.MimeMessage message)
    {
        // A part qualifies if its Content-ID ends in daticert.xml, or if it is application/xml
        // with a file or type name containing daticert or postacert. The first match in
        // depth-first order wins.
        var part = EnumerateParts(message.Body).FirstOrDefault(candidate =>
        {
            if (candidate.ContentId is not null && candidate.ContentId.EndsWith("daticert.xml", StringComparison.OrdinalIgnoreCase)) return true;
            var name = (candidate.FileName ?? candidate.ContentType.Name ?? string.Empty).ToLowerInvariant();
            return candidate.ContentType.MimeType.Equals("application/xml", StringComparison.OrdinalIgnoreCase)
                && (name.Contains("daticert") || name.Contains("postacert"));
        });
        if (part is null)
            return new SdiRejectionReader(archive).ImportMessage(message)
                ?? "Nessun allegato postacert.xml/daticert.xml trovato nella PEC.";
        using var memory = new MemoryStream();
        part.Content.DecodeTo(memory);
        memory.Position = 0;
        // DTDs are prohibited, no external resolver is used, and documents are capped at 1,000,000
        // characters, so oversized input throws XmlException.
        using var reader = System.Xml.XmlReader.Create(memory, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 });
        var document = XDocument.Load(reader);
        if (document.Root?.Name.LocalName != "postacert") return "L'allegato non è una PEC strutturata.";
        // Only four tipo values map to an event kind; for example avvenuta-consegna becomes
        // RicevutaPec.Consegna, and any other value leaves the kind empty.
        var kind = document.Root.Attribute("tipo")?.Value switch
        {
            "accettazione" => "RicevutaPec.Accettazione",
            "avvenuta-consegna" => "RicevutaPec.Consegna",
            "presa-in-carico" => "RicevutaPec.PresaInCarico",
            "non-accettazione" => "RicevutaPec.Rifiuto",
            _ => string.Empty,
        };
        // An unmapped errore-consegna is still offered to the rejection reader, while every other
        // unknown type is reported as unhandled.
        if (kind.Length == 0)
            return document.Root.Attribute("tipo")?.Value == "errore-consegna"
                ? new SdiRejectionReader(archive).ImportMessage(message) ?? "Tipo PEC SDI non gestito."
                : "Tipo PEC SDI non gestito.";
        var originalId = TrimAngleBrackets(Text("msgid"));
        if (originalId.Length == 0) return "Ricevuta PEC priva di Message-ID originale.";
        // The query is lazy and only runs at the ToList below. Message-IDs are compared with
        // brackets stripped and case ignored.
        var events = archive.Events().Where(pecEvent => pecEvent.Kind == PecProtocol.Submitted && string.Equals(TrimAngleBrackets(pecEvent.MessageId), originalId, StringComparison.OrdinalIgnoreCase));
        // The raw message is hashed and saved before the match check, so an unmatched receipt
        // still leaves its .eml on disk.
        using var raw = new MemoryStream(); message.WriteTo(raw); var bytes = raw.ToArray();
        var id = InvoiceArchive.Hash(bytes);
        var dir = Path.Combine(archive.Root, "SdiPec");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, id + ".eml");
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        var targets = events.ToList();
        // Zero matches and several matches are both refused, so a receipt never gets attached to
        // an ambiguous transmission.
        if (targets.Count != 1) return "Ricevuta PEC senza trasmissione protocollata corrispondente.";
        var target = targets[0];
        // The event id is the content hash, so re-importing the same bytes adds no second event.
        if (archive.Events().Any(pecEvent => string.Equals(pecEvent.Id, id, StringComparison.OrdinalIgnoreCase))) return "Ricevuta PEC già acquisita: evidenza identica, nessun evento duplicato.";
        // The event copies its identity fields from the matched submission. When the message has
        // no date, the import time is used.
        archive.AddEvent(new PecEvent { Id = id, InvoiceId = target.InvoiceId, Kind = kind, MessageId = target.MessageId, XmlHash = target.XmlHash, Sender = target.Sender, Recipient = target.Recipient, At = message.Date == default ? DateTimeOffset.Now : message.Date, EvidencePath = path, Detail = "SPC/SIdI." } );
        return "Ricevuta PEC " + kind;

        string Text(string name) =>
            document.Descendants().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim() ?? string.Empty;
    }

    public async Task<string> ReadMailboxAsync(ReceiptMailbox options, SdiConfig config, DateTime since, CancellationToken cancellationToken)
    {
        // A zero timeout means a second caller gets a message at once rather than waiting in a
        // queue.
        if (!await MailboxGate.WaitAsync(0, cancellationToken))
            return "Altra lettura ricevute PEC SDI già in corso: attesa terminata.";
        try { return await FetchAndImportAsync(options, config, since, cancellationToken); }
        finally { MailboxGate.Release(); }
    }

    private async Task<string> FetchAndImportAsync(ReceiptMailbox options, SdiConfig config, DateTime since, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(options.Host)) throw new InvalidOperationException("Casella RICEVUTE SDI non configurata.");
        using var client = new MailKit.Net.Imap.ImapClient { Timeout = 30000 };
        await client.ConnectAsync(options.Host, options.Port, options.StartTls ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.SslOnConnect, cancellationToken);
        await client.AuthenticateAsync(config.User, config.GetPassword(), cancellationToken);
        var folder = options.Folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? client.Inbox : await client.GetFolderAsync(options.Folder, cancellationToken);
        await folder.OpenAsync(MailKit.FolderAccess.ReadOnly, cancellationToken);
        // DateTime.MinValue means search everything; otherwise only the date part of since is
        // used.
        var ids = await folder.SearchAsync(since == DateTime.MinValue ? MailKit.Search.SearchQuery.All : MailKit.Search.SearchQuery.DeliveredAfter(since.Date), cancellationToken);
        // At most 500 ids are kept, taken from the end of the search result in reverse order.
        var toFetch = ids.Reverse().Take(500).ToList();
        int accepted = 0, waiting = 0, failed = 0, skippedOversized = 0;
        if (toFetch.Count > 0)
        {
            var summaries = await folder.FetchAsync(toFetch, MailKit.MessageSummaryItems.InternalDate | MailKit.MessageSummaryItems.Size, cancellationToken);
            foreach (var it in summaries)
            {
                // A null size fails the pattern, so messages of unknown size are still downloaded.
                if (it.Size is > 10_000_000) { skippedOversized++; continue; }
                var message = await folder.GetMessageAsync(it.UniqueId, cancellationToken);
                try
                {
                    // Routing is recorded only when the server supplies an internal date, which
                    // then serves as the receipt time.
                    if (it.InternalDate is { } received) RouteAndArchive(message, config, received);
                    var outcome = Import(message);
                    // Outcomes are classified by their text. Accepted receipts carry the prefix
                    // built from Import's return value, and other texts count toward no total.
                    if (outcome.StartsWith("Ricevuta PEC RicevutaPec.", StringComparison.Ordinal)) accepted++;
                    else if (outcome.Contains("non ancora acquisibile")) waiting++;
                }
                catch (System.Xml.XmlException) { failed++; }
                catch (FormatException) { failed++; }
            }
        }
        await client.DisconnectAsync(true, cancellationToken);
        var latest = PecRouting.Default.Latest(PecRouting.Sender(config));
        var summary = $"Lettura completata: {toFetch.Count} messaggi esaminati su {ids.Count}, {accepted} evidenze PEC accettate, {waiting} in attesa della trasmissione SDI, {failed} rifiuti, {skippedOversized} messaggi oltre 10 MB ignorati.";
        var routing = latest == null ? string.Empty : $"\nInstradamento SDI rilevato: {latest.Address} alle {latest.At.LocalDateTime:G}.";
        return summary + routing + (PecRouting.IsTest(config) ? "; trasmissione di prova." : string.Empty);
    }

    /// <summary>
    /// Leaves are yielded depth-first, so nested multiparts are flattened, and entities that are
    /// neither MimePart nor Multipart yield nothing.
    /// </summary>
    internal static IEnumerable<MimeKit.MimePart> EnumerateParts(MimeKit.MimeEntity entity)
    {
        if (entity is MimeKit.MimePart part) yield return part;
        if (entity is MimeKit.Multipart multi) foreach (var child in multi) foreach (var nested in EnumerateParts(child)) yield return nested;
    }
    /// <summary>
    /// Whitespace is trimmed first, then every leading and trailing angle bracket, so "
    /// &lt;&lt;a@b&gt;&gt; " becomes a@b.
    /// </summary>
    internal static string TrimAngleBrackets(string value) => value.Trim().Trim('<', '>');
}
