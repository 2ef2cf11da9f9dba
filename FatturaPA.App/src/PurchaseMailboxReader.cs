/*
 * Reads purchase invoices from an IMAP mailbox or from a single MIME message and imports them into
 * the purchases archive. ReadAsync holds a shared gate, searches a delivery-date range and
 * downloads up to 500 messages, checking each one's size first, then passes each message to
 * ImportMessage. ImportMessage walks the MIME tree and picks attachments by file name or
 * octet-stream type. It decodes each under a 20,000,000-byte cap, extracts payloads through
 * PurchaseFiles and imports those whose XML root is FatturaElettronica, counting the outcomes in
 * the report. Each imported message is also stored under evidence and linked to its invoice keys,
 * which Evidence later looks up.
 */
using FatturaPA.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
namespace FatturaPA.App;

public sealed class PurchaseMailboxReader(PurchasesArchive archive, Company company)
{
    private readonly PurchasesArchive archive = archive;
    private readonly Company company = company;
    /// <summary>
    /// Yields the entity and then its descendants depth-first, following multipart children and the
    /// bodies of nested messages. Any entity whose depth is above 64 is dropped with its whole
    /// subtree, which bounds recursion on deeply nested mail.
    /// </summary>
    private static IEnumerable<MimeEntity> EnumerateEntities(MimeEntity entity, int depth)
    {
        if (depth <= 64)
        {
            yield return entity;
            if (entity is Multipart multipart)
                foreach (var part in multipart)
                    foreach (var child in EnumerateEntities(part, depth + 1)) yield return child;
            if (entity is MessagePart { Message: { } nested })
                foreach (var child in EnumerateEntities(nested.Body, depth + 1)) yield return child;
        }
    }
    /// <summary>
    /// Decodes the transfer encoding into a capped stream. Content over 20,000,000 decoded bytes
    /// throws InvalidDataException, which ImportMessage turns into a rejection of this attachment
    /// alone.
    /// </summary>
    internal static byte[] Decode(MimePart part)
    {
        using LimitedMemoryStream destination = new();
        part.Content.DecodeTo(destination);
        return destination.ToArray();
    }
    /// <summary>
    /// Parses with DTDs prohibited, no resolver and a 20,000,000-character limit. The result is
    /// used only to read the root element name.
    /// </summary>
    private static System.Xml.Linq.XDocument LoadDocument(byte[] xml)
    { using MemoryStream source = new(xml); using var r = System.Xml.XmlReader.Create(source, new() { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 }); return System.Xml.Linq.XDocument.Load(r); }
    /// <summary>
    /// Candidates are parts whose file name PurchaseFiles accepts, plus any octet-stream or
    /// binary-octet-stream part even if it has no name. A message with no body yields nothing.
    /// </summary>
    internal static IEnumerable<MimePart> InvoiceParts(MimeMessage message, int depth = 0)
    {
        foreach (var part in message.Body is null ? [] : EnumerateEntities(message.Body, depth)
            .OfType<MimePart>()
            .Where(part =>
                (part.FileName is { } name &&
                 (PurchaseFiles.Supported(name) || PurchaseFiles.SupportedName(name))) ||
                part.ContentType.MimeType.EndsWith("/octet-stream", StringComparison.OrdinalIgnoreCase) ||
                part.ContentType.MimeType.EndsWith("/binary-octet-stream", StringComparison.OrdinalIgnoreCase)))
        {
            yield return part;
        }
    }
    /// <summary>
    /// Imports every invoice in one message and counts the outcomes in report. handled turns true
    /// once a payload is rejected or recognised as an invoice; a message with neither counts as
    /// Ignored. Cancellation and exceptions outside the catch lists propagate to the caller.
    /// </summary>
    public void ImportMessage(MimeMessage message, PurchaseMailReport report, CancellationToken token = default)
    {
        var handled = false;
        // Batch per-mail: a ogni messaggio il cache e l'indice separato del meta
        // vengono persistiti una volta sola.
        var sdiBatch = new PurchaseSdiMetadata.Batch(archive, company);
        foreach (var part in InvoiceParts(message, 0))
        {
            token.ThrowIfCancellationRequested();
            // An unnamed part gets a synthetic name, and a type with no mapping gives null and is
            // skipped. Example: an unnamed application/octet-stream part becomes "allegato.p7m".
            var source = part.FileName ?? part.ContentType.MimeType.ToLowerInvariant() switch
            {
                "application/pdf" => "allegato.pdf",
                "application/pkcs7-mime" or "application/x-pkcs7-mime" => "allegato.p7m",
                _ => part.ContentType.MimeType.EndsWith("/octet-stream", StringComparison.OrdinalIgnoreCase)
                    || part.ContentType.MimeType.EndsWith("/binary-octet-stream", StringComparison.OrdinalIgnoreCase)
                        ? "allegato.p7m" : null
            };
            if (source is null) continue;
            // A part is kept only if its name passes Supported or its type is octet-stream. A part
            // accepted only by SupportedName, with any other type, stops here.
            if (!PurchaseFiles.Supported(source) &&
                !part.ContentType.MimeType.EndsWith("/octet-stream", StringComparison.OrdinalIgnoreCase) &&
                !part.ContentType.MimeType.EndsWith("/binary-octet-stream", StringComparison.OrdinalIgnoreCase))
                continue;
            byte[] decoded;
            try
            {
                decoded = Decode(part);
            }
            catch (InvalidDataException error)
            {
                // Allegato malato: rifiuto e basta, gli altri allegati valgono.
                report.Rejected++;
                report.Details.Add(source + ": " + error.Message);
                handled = true; continue;
            }
            // One decoded attachment may yield several payloads, each holding either XML or an
            // Error.
            foreach (var payload in PurchaseFiles.Extract(source, decoded, token))
            {
                token.ThrowIfCancellationRequested();
                if (payload.Error is not null)
                {
                    handled = true;
                    report.Rejected++;
                    report.Details.Add(payload.Name + ": " + payload.Error);
                    continue;
                }
                try
                {
                    var xml = payload.Xml;
                    var document = LoadDocument(xml);
                    // Metadata is observed for every payload that parses, including those whose
                    // root is not FatturaElettronica. Those payloads are then skipped without
                    // setting handled.
                    sdiBatch.Observe(payload);
                    if (document.Root?.Name.LocalName is not "FatturaElettronica") continue;
                    handled = true;
                    // The parse result is discarded; running it before ImportBytes means a
                    // malformed invoice throws into the catch below before anything is imported.
                    PurchasesArchive.Parse(xml, company, true);
                    var imported = archive.ImportBytes(xml, company);
                    // Zero new invoices counts the payload as a duplicate. Otherwise the count is
                    // added, so two new invoices add 2 to Imported.
                    if (imported == 0) report.Duplicates++;
                    else report.Imported += imported;
                    // A failure to store evidence only adds a detail line; the import already
                    // counted stands.
                    try { ArchiveMessage(message, xml); PurchaseFiles.PreserveContainer(archive, source, decoded); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    { report.Details.Add(source + ": evidenza MIME non archiviata — " + error.Message + "."); }
                    report.Details.Add(payload.Name + ": " +
                        (imported == 0 ? "già presente" : imported + " nuove"));
                }
                catch (Exception error) when (error is InvalidDataException or IOException or
                    System.Xml.XmlException or FormatException or InvalidOperationException or
                    UnauthorizedAccessException)
                {
                    // Only this payload is rejected; the remaining payloads and attachments still
                    // run.
                    handled = true;
                    report.Rejected++;
                    report.Details.Add(payload.Name + ": " + error.Message);
                }
            }
        }
        // Persists the metadata gathered by Observe once per message. If this fails, the imports
        // stay and only a detail line is added.
        try { sdiBatch.Commit(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        { report.Details.Add("Metadati SDI non aggiornati — " + error.Message); }
        if (!handled) report.Ignored++;
    }
    /// <summary>
    /// Stores the full message once as evidence/&lt;hash&gt;.eml, named by InvoiceArchive.Hash of
    /// its bytes, so the same message is written only once. Writing to a temporary file and then
    /// moving it avoids a partial .eml; the finally removes the temporary file if the move did not
    /// happen. An empty &lt;hash&gt;.txt marker in each invoice-key folder then links that invoice
    /// to the mail.
    /// </summary>
    private void ArchiveMessage(MimeMessage message, byte[] xml)
    {
        using MemoryStream ms = new(); message.WriteTo(ms);
        var messageBytes = ms.ToArray(); var key = InvoiceArchive.Hash(messageBytes);
        var dir = Path.Combine(archive.Root, "evidence"); Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, key + ".eml");
        if (!File.Exists(file))
        { var temp = file + ".tmp-" + Guid.NewGuid().ToString("N"); try { File.WriteAllBytes(temp, messageBytes); File.Move(temp, file); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        // Segnaposto: associa la mail a ogni chiave presente nell'XML appena letto.
        foreach (var invoice in PurchasesArchive.Parse(xml, company))
        {
            var folder = Path.Combine(archive.Root, "evidence", invoice.Key);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, key + ".txt"), string.Empty);
        }
    }
    /// <summary>
    /// Reads marker names in the invoice's key folder and returns the first existing .eml, in
    /// directory enumeration order. Returns null if the folder or every .eml is missing.
    /// </summary>
    public static string? Evidence(PurchasesArchive archive, PurchaseInvoice invoice)
    {
        var folder = Path.Combine(archive.Root, "evidence", invoice.Key);
        if (!Directory.Exists(folder)) return null;
        return Directory.EnumerateFiles(folder, "*.txt")
            .Select(file => Path.Combine(archive.Root, "evidence",
                Path.GetFileNameWithoutExtension(file) + ".eml"))
            .FirstOrDefault(File.Exists);
    }
    /// <summary>
    /// The gate is tried without waiting, so a second concurrent read fails at once. The finally is
    /// entered only after the gate was acquired, so it releases only a slot this call holds.
    /// </summary>
    public async Task ReadAsync(ReceiptMailbox options, SdiConfig credentials, DateTime since,
        DateTime until, PurchaseMailReport report, CancellationToken token)
    {
        if (since.Date > until.Date)
            throw new InvalidOperationException("La data iniziale è successiva a quella finale.");
        if (string.IsNullOrWhiteSpace(options.Host) || string.IsNullOrWhiteSpace(credentials.User))
            throw new InvalidOperationException("Configura il server IMAP della casella di ricezione.");
        if (!await PecReceiptReader.MailboxGate.WaitAsync(0, token))
            throw new InvalidOperationException("Un'altra lettura PEC è già in corso.");
        try
        {
            using ImapClient client = new() { Timeout = 30_000 };
            await client.ConnectAsync(options.Host, options.Port,
                options.StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, token);
            await client.AuthenticateAsync(credentials.User, credentials.GetPassword(), token);
            var mailbox = options.Folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? client.Inbox : await client.GetFolderAsync(options.Folder, token);
            await mailbox.OpenAsync(FolderAccess.ReadOnly, token);
            // The upper bound is moved one day on so that mail delivered on the until date itself
            // is included. Example: until day D searches before D+1.
            var found = await mailbox.SearchAsync(SearchQuery.DeliveredAfter(since.Date)
                .And(SearchQuery.DeliveredBefore(until.Date.AddDays(1))), token);
            report.Available = found.Count;
            // Available keeps the full match count, but only the last 500 UIDs in search order are
            // fetched.
            var uids = found.Reverse().Take(500).ToList();
            if (uids.Count > 0)
            {
                var summaries = await mailbox.FetchAsync(uids, MessageSummaryItems.Size, token);
                foreach (var summary in summaries)
                {
                    token.ThrowIfCancellationRequested();
                    report.Messages++;
                    // A message of unknown size or over 20,000,000 bytes is rejected without being
                    // downloaded.
                    if (summary.Size is null or > 20_000_000)
                    { report.Rejected++; report.Details.Add($"UID {summary.UniqueId}: messaggio troppo grande"); continue; }
                    using var message = await mailbox.GetMessageAsync(summary.UniqueId, token);
                    // Only XML, data and format errors are contained per message; any other
                    // exception ends the whole read.
                    try { ImportMessage(message, report, token); }
                    catch (Exception error) when (error is System.Xml.XmlException or InvalidDataException or FormatException)
                    { report.Rejected++; report.Details.Add($"UID {summary.UniqueId}: {error.Message}"); }
                }
            }
            // Skipped when an exception escapes; the client is still disposed by the using
            // declaration.
            await client.DisconnectAsync(true, token);
        }
        finally { PecReceiptReader.MailboxGate.Release(); }
    }
    /// <summary>
    /// Throws InvalidDataException before any write would make Length exceed 20,000,000 bytes.
    /// Every check compares against Length, so it assumes writes are appended.
    /// </summary>
    private sealed class LimitedMemoryStream : MemoryStream
    {
        private const long Limit = 20_000_000;
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Length + count > Limit) throw new InvalidDataException("Allegato oltre il limite consentito.");
            base.Write(buffer, offset, count);
        }
        public void Write(ReadOnlySpan<byte> buffer)
        {
            if (Length + buffer.Length > Limit) throw new InvalidDataException("Allegato oltre il limite consentito.");
            base.Write(buffer.ToArray(), 0, buffer.Length);
        }
        public override void WriteByte(byte value)
        {
            if (Length >= Limit) throw new InvalidDataException("Allegato oltre il limite consentito.");
            base.WriteByte(value);
        }
    }
}
