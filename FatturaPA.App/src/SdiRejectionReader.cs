/*
 * Turns signed SdI notifications, taken from a saved file or from the .p7m attachments of a PEC
 * message, into archive events for the one archived invoice they name. ProcessNotification unwraps
 * the CMS envelope and parses the XML, then maps the root element to a PecProtocol kind. It saves
 * the raw input as evidence, then checks the notification against that invoice's single Submitted
 * event: the file hash, the XML hash and the message reference. Only then does it add one event.
 * The returned strings act as status codes that callers compare, so their wording matters.
 */
using MimeKit;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace FatturaPA.App;

/// <summary>Reads PEC messages from SdI and records acceptance or rejection events.</summary>
public sealed class SdiRejectionReader
{
    private readonly InvoiceArchive archive;

    public SdiRejectionReader(InvoiceArchive archive) => this.archive = archive;

    /// <summary>
    /// The same bytes serve as both signed content and saved evidence, which is stored under the
    /// extension "_00001.xml.p7m".
    /// </summary>
    public string ImportFile(string path) => this.ProcessNotification(File.ReadAllBytes(path), File.ReadAllBytes(path), "_00001.xml.p7m");

    public string ImportMessage(MimeKit.MimeMessage message)
    {
        // The whole message is serialized once, so every notification found in it keeps the
        // complete .eml as its evidence.
        using var original = new MemoryStream();
        message.WriteTo(original);
        var results = new List<string>();
        // EnumerateParts also descends into attached messages, so a notification forwarded inside
        // another message is still found.
        foreach (var part in EnumerateParts(message.Body).Where(p => p.FileName?.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            using var signed = new MemoryStream();
            part.Content.DecodeTo(signed);
            var result = this.ProcessNotification(signed.ToArray(), original.ToArray(), ".eml");
            // Non-notification attachments are dropped quietly, but mismatches and duplicates are
            // still reported. The sentinel must match the text returned by ProcessNotification
            // exactly.
            if (result != "Not an SdI notification") results.Add(result);
        }
        // Returns null when no attachment was a notification; otherwise one status per line.
        return results.Count == 0 ? null : string.Join("\n", results);
    }

    private string ProcessNotification(byte[] signed, byte[] original, string originalExtension)
    {
        using var stream = new MemoryStream(SignedContent(signed));
        // With DTDs prohibited, a document that declares one fails to load. No external resource
        // is resolved, and input longer than 1,000,000 characters is refused.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 });
        var root = XDocument.Load(reader).Root;
        var isNotification = root?.Name.NamespaceName == WebServiceSubmitter.SdiNamespace;
        // isEsito also accepts the committente namespace, so RicevutaScarto, NotificaEsito and
        // AttestazioneTrasmissioneFattura are recognised under either namespace. The other kinds
        // need the SdI namespace.
        var isEsito = root?.Name.NamespaceName is WebServiceSubmitter.SdiNamespace or WebServiceSubmitter.EsitoCommittenteNamespace;
        var kind = root?.Name.LocalName switch
        {
            "NotificaScarto" when isNotification => PecProtocol.Scarto,
            "RicevutaScarto" when isEsito => PecProtocol.Scarto,
            "NotificaEsito" when isNotification || isEsito => PecProtocol.Esito,
            "NotificaDecorrenzaTermini" when isNotification => PecProtocol.Decorrenza,
            "RicevutaConsegna" when isNotification => PecProtocol.Recapito,
            "NotificaMancataConsegna" when isNotification => PecProtocol.MancataConsegna,
            "AttestazioneTrasmissioneFattura" when isEsito => PecProtocol.Trasmissione,
            _ => string.Empty
        };
        if (root == null || kind.Length == 0) return "Not an SdI notification";
        var fileName = GetChildValue(root, "NomeFile");
        var sdiId = GetChildValue(root, "IdentificativoSdI");
        // A missing ListaErrori gives an empty list, while a repeated one makes SingleOrDefault
        // throw.
        var errors = root.Elements().SingleOrDefault(n => n.Name.LocalName == "ListaErrori")?.Elements().Where(n => n.Name.LocalName == "Errore").Select(n => new SdiError(GetChildValue(n, "Codice"), GetChildValue(n, "Descrizione"), GetChildValue(n, "Suggerimento"))).ToList() ?? new List<SdiError>();
        // NomeFile must be a bare name: "../a.xml" fails because Path.GetFileName gives "a.xml". A
        // rejection must list at least one error, and each error needs a code. These cases throw
        // instead of returning a status.
        if (fileName.Length == 0 || fileName != Path.GetFileName(fileName) || sdiId.Length == 0 || (kind == PecProtocol.Scarto && (errors.Count == 0 || errors.Any(error => error.Code.Length == 0)))) throw new FormatException("Invalid SdI notification");
        // The hash of the signed bytes becomes the event Id, so identical notifications map to the
        // same Id.
        var signedHash = InvoiceArchive.Hash(signed);
        var xmlDirectory = Path.Combine(archive.Root, "sdi-xml");
        Directory.CreateDirectory(xmlDirectory);
        // Evidence is named by the content hash and written only once. It is written before any
        // matching, so unmatched notifications are kept on disk too.
        var savedPath = Path.Combine(xmlDirectory, InvoiceArchive.Hash(original) + originalExtension);
        if (!File.Exists(savedPath)) File.WriteAllBytes(savedPath, original);
        var events = archive.Events();
        // The match is by file name alone, and exactly one archived invoice must carry it.
        var matchingInvoices = archive.Load(false).Where(item => Path.GetFileName(item.XmlPath) == fileName).ToList();
        if (matchingInvoices.Count != 1) return "Rejection did not match the archive";
        // One event per invoice, kind and SdI identifier; a repeat is reported, not added.
        if (events.Any(item => item.InvoiceId == matchingInvoices[0].Id && item.Kind == kind && item.SdiId == sdiId)) return "SdI notification already archived";
        var matchingEvents = events.Where(item => item.InvoiceId == matchingInvoices[0].Id && item.Kind == PecProtocol.Submitted).ToList();
        // The invoice XML must still exist unchanged since submission, with its current hash equal
        // to the recorded XmlHash.
        if (matchingEvents.Count != 1 || !File.Exists(matchingInvoices[0].XmlPath) || matchingEvents[0].XmlHash != InvoiceArchive.FileHash(matchingInvoices[0].XmlPath)) return "Rejection did not match the archive";
        var envelopeHash = GetChildValue(root, "HashFile");
        var messageId = GetChildValue(root, "Riferimento").Trim('<', '>');
        // PayloadHash, when recorded, takes precedence over XmlHash as the hash SdI should echo.
        var expected = matchingEvents[0].PayloadHash.Length > 0 ? matchingEvents[0].PayloadHash : matchingEvents[0].XmlHash;
        // Since && binds tighter than ||, the three tests are: an SdI-namespace notification must
        // carry a HashFile equal to the expected hash (an empty one fails); any HashFile present
        // must match, ignoring case; and any non-empty Riferimento must pass MatchesEvidence.
        if (isNotification && !envelopeHash.Equals(expected, StringComparison.OrdinalIgnoreCase) || envelopeHash.Length > 0 && !envelopeHash.Equals(expected, StringComparison.OrdinalIgnoreCase) || messageId.Length > 0 && !MatchesEvidence(messageId, matchingEvents[0], events)) return "Rejection did not match the archive";
        if (kind != PecProtocol.Scarto)
        {
            // NotificaEsito carries its time as DataOraConsegna, and the other non-rejection kinds
            // use DataOraRicezione. An unparseable time throws.
            if (!DateTimeOffset.TryParse(GetChildValue(root, kind == PecProtocol.Esito ? "DataOraConsegna" : "DataOraRicezione"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) throw new FormatException("Invalid SdI notification");
            // Recapito, MancataConsegna and Trasmissione all fall through to "acknowledged".
            var label = kind == PecProtocol.Esito ? "accepted" : kind == PecProtocol.Decorrenza ? "expired" : "acknowledged";
            // Message id, hash, sender and recipient are copied from the submission event, so the
            // new event links to the sent message.
            archive.AddEvent(new PecEvent { Id = signedHash, InvoiceId = matchingInvoices[0].Id, Kind = kind, MessageId = matchingEvents[0].MessageId, XmlHash = matchingEvents[0].XmlHash, SdiId = sdiId, At = at, EvidencePath = savedPath, Sender = matchingEvents[0].Sender, Recipient = matchingEvents[0].Recipient, Detail = $"{label} by SdI {sdiId} at {at:yyyy-MM-dd HH:mm:ss zzz}." });
            return "Archived SdI " + label;
        }
        archive.AddEvent(new PecEvent { Id = signedHash, InvoiceId = matchingInvoices[0].Id, Kind = PecProtocol.Scarto, MessageId = matchingEvents[0].MessageId, XmlHash = matchingEvents[0].XmlHash, SdiId = sdiId, SdiErrors = errors, EvidencePath = savedPath, Detail = "Rejected by SdI " + sdiId + " with " + string.Join(", ", errors.Select(error => error.Code)) + "." });
        // SdiSimulation checks this prefix, e.g. "Archived SdI rejection 00404".
        return "Archived SdI rejection " + string.Join(", ", errors.Select(error => error.Code));
    }

    /// <summary>
    /// Succeeds at once when the reference equals the submitted message id. Otherwise it opens the
    /// saved .eml of each Submitted or Recovered event for the same invoice. It unwraps the .p7m
    /// there and accepts when the transmission id, the SdI id and CodiceDestinatario all agree.
    /// </summary>
    private static bool MatchesEvidence(string messageId, PecEvent submitted, List<PecEvent> events)
    {
        if (messageId == NormalizeMessageId(submitted.MessageId)) return true;
        foreach (var evidence in events.Where(item => item.InvoiceId == submitted.InvoiceId && item.Kind is PecProtocol.Submitted or PecProtocol.Recovered))
        {
            if (!File.Exists(evidence.EvidencePath)) continue;
            using MimeKit.MimeMessage sentMessage = MimeKit.MimeMessage.Load(evidence.EvidencePath);
            // SingleOrDefault throws when a sent message holds more than one .p7m part.
            var envelope = EnumerateLeafParts(sentMessage.Body).SingleOrDefault(part => part.FileName?.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ?? false);
            if (envelope == null) continue;
            using var bytes = new MemoryStream();
            envelope.Content.DecodeTo(bytes);
            using var content = new MemoryStream(SignedContent(bytes.ToArray()));
            using XmlReader reader = XmlReader.Create(content, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 });
            XDocument body = XDocument.Load(reader);
            // Searches the whole tree, ignoring namespaces, and takes the first match.
            string FirstValue(string name) => body.Descendants().FirstOrDefault(node => node.Name.LocalName == name)?.Value.Trim() ?? string.Empty;
            if (NormalizeMessageId(FirstValue("IdentificativoTrasmissione")) == NormalizeMessageId(submitted.MessageId) && NormalizeMessageId(FirstValue("IdentificativoSdI")) == messageId && FirstValue("CodiceDestinatario").Equals(submitted.Sender, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The content of a CMS-signed envelope (DER, first byte 0x30); other bytes, such as plain XML
    /// or an envelope that does not decode, as they are, so the XML reader refuses them as before.
    /// </summary>
    internal static byte[] SignedContent(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes[0] != 0x30) return bytes;
        var cms = new System.Security.Cryptography.Pkcs.SignedCms();
        // Input that is not valid CMS is returned unchanged.
        try { cms.Decode(bytes); } catch (System.Security.Cryptography.CryptographicException) { return bytes; }
        return cms.ContentInfo.Content;
    }

    internal static IEnumerable<MimePart> EnumerateParts(MimeEntity? entity, int depth = 0)
    {
        // Levels 0 through 8 are walked; anything nested deeper is skipped without error.
        if (depth > 8) yield break;
        if (entity is Multipart parts)
            foreach (var child in parts)
                foreach (var part in EnumerateParts(child, depth + 1))
                    yield return part;
        else if (entity is MessagePart message && message.Message?.Body is not null)
            foreach (var part in EnumerateParts(message.Message.Body, depth + 1))
                yield return part;
        else if (entity is MimePart part) yield return part;
    }
    /// <summary>
    /// Looks only at direct children, by local name in any namespace. A missing child gives "", and
    /// a repeated one throws.
    /// </summary>
    internal static string GetChildValue(XElement parent, string name) => parent.Elements().SingleOrDefault(node => node.Name.LocalName == name)?.Value.Trim() ?? string.Empty;
    /// <summary>
    /// "  &lt;a@b&gt;  " becomes "a@b".
    /// </summary>
    internal static string NormalizeMessageId(string value) => value.Trim().Trim('<', '>');
    internal static IEnumerable<MimeKit.MimePart> EnumerateLeafParts(MimeKit.MimeEntity entity)
    {
        if (entity is MimeKit.MimePart part && (part.FileName?.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ?? false)) yield return part;
        // Unlike EnumerateParts, this neither enters attached messages nor limits depth.
        if (entity is MimeKit.Multipart multipart) for (var child = 0; child < multipart.Count; child++) foreach (var signed in EnumerateLeafParts(multipart[child])) yield return signed;
    }
}
