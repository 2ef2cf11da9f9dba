/*
 * Keeps, per sending mailbox, the latest verified SDI PEC address in a JSON list on disk, and
 * chooses the destination for each send. Detect reads an incoming delivery receipt and builds a
 * route candidate without writing anything; Remember then decides whether that candidate replaces
 * the stored one. Destination uses RealAddress in real mode and a checked calibration recipient in
 * test mode. Migrate fills in TestMode and the legacy fields before those lookups rely on them.
 * PecSendConfirmation builds the text that confirms a send.
 */
namespace FatturaPA.App;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
///     Routing PEC SDI: per ogni mittente conserva l'ultimo indirizzo SDI verificato.
/// </summary>
public sealed class PecRouting {
    /// <summary>
    ///     Indirizzo SDI iniziale, usato finche non esiste un'indicazione verificata.
    /// </summary>
    public const string InitialAddress = "sdi01@pec.fatturapa.it";

    /// <summary>
    /// Per-instance path of the routing list; Default points it at a file in the storage base
    /// directory.
    /// </summary>
    string configPath;
    /// <summary>
    /// Static, so every instance shares one lock, whatever its path; reads and read-modify-write
    /// cycles never interleave in the process.
    /// </summary>
    static readonly object syncLock = new();

    /// <summary>Imposta il percorso del file con le indicazioni di routing.</summary>
    public PecRouting(string path) => configPath = path;
    public static PecRouting Default => new(Path.Combine(FatturaPA.Storage.Paths.BaseDir, SdiRouting.AppDataFileName));

    /// <summary>Calcola il risultato richiesto da questa sezione senza modificare altri dati.</summary>
    public static string Sender(SdiConfig cfg) => (string.IsNullOrWhiteSpace(cfg.From) ? cfg.User : cfg.From).Trim().ToLowerInvariant();

    /// <summary>Indica se l'indirizzo e' una casella PEC dello SDI.</summary>
    public static bool IsSdi(string? value) => Regex.IsMatch(value ?? string.Empty, @"^sdi\d{2}@pec\.fatturapa\.it$", RegexOptions.IgnoreCase);

    /// <summary>Calcola il risultato richiesto da questa sezione senza modificare altri dati.</summary>
    public static bool IsTest(SdiConfig cfg) => cfg.TestMode ?? (!string.IsNullOrWhiteSpace(cfg.PecSdi) && !IsSdi(cfg.PecSdi));

    /// <summary>Migra una configurazione precedente: fissa la modalita di prova e conserva l'indirizzo SDI legacy.</summary>
    public static void Migrate(SdiConfig cfg) {
        // Returns early once TestMode is set, so repeated calls leave a migrated configuration
        // unchanged.
        if (cfg.TestMode != null) return;
        cfg.TestMode = IsTest(cfg);
        if (cfg.TestMode == true) {
            // In test mode, the old PecSdi becomes the calibration recipient.
            cfg.TestRecipient = cfg.PecSdi ?? string.Empty;
        }
        else {
            // In real mode, the old address and the current sender are both kept, so RealAddress
            // can use that address only while the sender is unchanged.
            cfg.LegacySdiAddress = cfg.PecSdi ?? InitialAddress;
            cfg.LegacySdiSender = Sender(cfg);
        }
    }

    /// <summary>Restituisce la piu recente indicazione verificata per il mittente configurato.</summary>
    public SdiRoute? Latest(string sender)
    {
        // Same-sender entries are matched case-insensitively, and the newest At wins.
        lock (syncLock)
            return ReadRoutes().Where(x =>
                x.Sender.Equals(sender, StringComparison.OrdinalIgnoreCase))
              .OrderByDescending(x => x.At)
              .FirstOrDefault();
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty list. Malformed JSON throws out of the
    /// deserializer.
    /// </summary>
    List<SdiRoute> ReadRoutes() =>
        File.Exists(configPath)
            ? JsonSerializer.Deserialize<List<SdiRoute>>(File.ReadAllText(configPath)) ?? new()
            : new();

    /// <summary>Salva solo prove nuove; un dato piu vecchio non puo cambiare la direzione per questo mittente.</summary>
    public bool Remember(SdiRoute route)
    {
        if (!IsSdi(route.Address) || string.IsNullOrWhiteSpace(route.Sender))
            throw new ArgumentException("Routing SDI non valido.");
        lock (syncLock)
        {
            var all = ReadRoutes();
            var last = all
                .Where(x => x.Sender.Equals(route.Sender, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.At)
                .FirstOrDefault();
            // An older route is always refused. At the same timestamp, a route is accepted only if
            // its address differs, its evidence path is non-empty and that path equals the stored
            // one. A route from Detect has an empty evidence path, so it never overrides one with
            // the same At.
            if (last != null && (last.At > route.At ||
                (last.At == route.At && (last.Address.Equals(route.Address, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(route.EvidencePath)
                    || !last.EvidencePath.Equals(route.EvidencePath, StringComparison.OrdinalIgnoreCase)))))
                return false;       // dato vecchio o ambiguo: mantiene l'ultima prova
            // Leaves at most one entry per sender: the new route replaces every earlier one.
            all.RemoveAll(x => x.Sender.Equals(route.Sender, StringComparison.OrdinalIgnoreCase));
            all.Add(route);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configPath))!);
            // The list is written to a side file and then moved over the original with overwrite,
            // so readers see either the old list or the complete new one.
            var tmp = configPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, configPath, true);
            return true;
        }
    }

    /// <summary>Restituisce l'indirizzo SDI reale: indicazione verificata, oppure bootstrap locale solo prima del primo calibro.</summary>
    public string RealAddress(SdiConfig cfg)
    {
        // Order of precedence: verified route, then the legacy address migrated for this same
        // sender, then the PecSdi of an unmigrated SDI configuration, then InitialAddress.
        var latest = Latest(Sender(cfg));
        if (latest != null) return latest.Address;
        if (cfg.LegacySdiSender.Equals(Sender(cfg), StringComparison.OrdinalIgnoreCase) && IsSdi(cfg.LegacySdiAddress))
            return cfg.LegacySdiAddress;
        // configurazioni gia distribuite prima del routing locale: usano l'indirizzo SDI gia impostato.
        if (!cfg.TestMode.HasValue && IsSdi(cfg.PecSdi)) return cfg.PecSdi!;
        return InitialAddress;
    }

    /// <summary>Seleziona la casella di destinazione in base al mittente configurato e al tipo di invio.</summary>
    public string Destination(SdiConfig cfg)
    {
        if (!IsTest(cfg)) return RealAddress(cfg);
        // Migrated configurations use TestRecipient; unmigrated ones still use PecSdi.
        var recipient = (cfg.TestMode.HasValue ? cfg.TestRecipient : cfg.PecSdi)?.Trim() ?? string.Empty;
        if (!MailboxAddress.TryParse(recipient, out var mailbox) || mailbox.Address != recipient ||
            recipient.Contains(',') || recipient.IndexOf('@') <= 0 || recipient.EndsWith('@') ||
            recipient.EndsWith(SdiRouting.Sdi0BlockDomain, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Destinatario PEC di calibrazione non valido.");
        return recipient;
    }

    /// <summary>Elenca le parti MIME finali, scendendo nei multipart; i messaggi incapsulati restano parti.</summary>
    internal static IEnumerable<MimeEntity> EnumerateEntities(MimeEntity? entity, int depth = 0)
    {
        // Branches nested deeper than 8 levels are dropped silently rather than failing.
        if (depth > 8) yield break;
        // Only multiparts are descended into. Other entities are yielded as they are, including a
        // null entity, which callers drop through OfType.
        if (entity is Multipart parts)
            foreach (var child in parts)
                foreach (var nested in EnumerateEntities(child, depth + 1))
                    yield return nested;
        else yield return entity;
    }

    /// <summary>
    /// Decodes the part and passes the bytes through SdiRejectionReader.SignedContent, then parses
    /// the result with DTDs forbidden and a 1,000,000-character cap. XmlException propagates to the
    /// caller.
    /// </summary>
    internal static XElement? ParseXmlPart(MimePart part)
    {
        using var raw = new MemoryStream();
        part.Content.DecodeTo(raw);
        using var content = new MemoryStream(SdiRejectionReader.SignedContent(raw.ToArray()));
        using var reader = System.Xml.XmlReader.Create(content, new()
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            // Nessuna risoluzione di risorse esterne: la lettura resta offline.
            XmlResolver = null,
            MaxCharactersInDocument = 1_000_000,
        });
        return XDocument.Load(reader).Root;
    }

    /// <summary>Trova la prova di consegna RT nella posta: stesso messaggio, mittente e firmatario SDI. Non tocca lo stato.</summary>
    public static SdiRoute? Detect(MimeMessage envelope, string account, DateTimeOffset receivedAt) {
        // The list is reused below to find both the signed receipt and the embedded original
        // message.
        var entities = EnumerateEntities(envelope.Body).ToList();
        var proofs = entities.OfType<MimePart>().Where(p => p.ContentType.Name?.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) == true).ToList();
        // Zero or several .p7m parts count as ambiguous, so no route is produced.
        if (proofs.Count != 1) return null;
        var payload = ParseXmlPart(proofs[0]);
        if (payload?.Name.LocalName != "RicevutaConsegna" ||
            payload.Attribute("versione")?.Value != "1.0") return null;
        var signers = payload.Descendants().Where(x => x.Name.LocalName == "MittenteFatturaOrdinaria")
            .Select(x => x.Value.Trim().ToLowerInvariant()).ToList();
        // Exactly one sender element is required, and it must be an SDI mailbox. It becomes the
        // expected From of the embedded message.
        if (signers.Count != 1 || !IsSdi(signers[0]))
            return null;
        if (!payload.Descendants().Any(x => x.Name.NamespaceName == "http://www.fatturapa.gov.it/sdi/messaggi/v1.0" || x.Name.NamespaceName == "urn:fatturapa.it:messaggi:v2.0"))
            return null;
        var ident = payload.Descendants().FirstOrDefault(x => x.Name.LocalName == "IdentificativoSdI");
        var dataOra = ident?.Elements().FirstOrDefault(x => x.Name.LocalName == "DataOraRicezione")?.Value;
        // A missing DataOraRicezione parses as failure. A time more than one day after receivedAt
        // is treated as implausible.
        if (!DateTimeOffset.TryParse(dataOra, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            || at > receivedAt.AddDays(1)) return null;
        const string relataNamespace = "http://www.digistamp.com/relataCons/v1.0/";
        var inbound = entities.OfType<MessagePart>().ToList();
        // The embedded original message must be unique.
        if (inbound.Count != 1) return null;
        var outbound = inbound[0].Message;
        if (outbound.From.Mailboxes.Count() != 1 ||
            !outbound.From.Mailboxes.Single().Address.Equals(signers[0], StringComparison.OrdinalIgnoreCase)) return null;
        // The embedded message must be addressed to the account being checked.
        if (!outbound.To.Mailboxes.Any(x => x.Address.Equals(account, StringComparison.OrdinalIgnoreCase))) return null;
        var hasRelata = false;
        // Non-attachment parts that are not XML are skipped through the XmlException catch, so one
        // bad part does not abort detection.
        foreach (var part in EnumerateEntities(outbound.Body).OfType<MimePart>().Where(x => !x.IsAttachment)) {
            XElement? xml;
            try { xml = ParseXmlPart(part); } catch (System.Xml.XmlException) { continue; }
            if (xml != null) {
                var relata = xml.Name.NamespaceName == relataNamespace &&
                    (xml.Name.LocalName == "Ricevuta" || xml.Name.LocalName == "RicevutaConsegna" || xml.Name.LocalName == "Ricevuta_Consegna");
                var sdiMessage = (xml.Name.NamespaceName == "http://www.fatturapa.gov.it/sdi/messaggi/v1.0" || xml.Name.NamespaceName == "urn:fatturapa.it:messaggi:v2.0") &&
                    (xml.Name.LocalName == "Ricevuta" || xml.Name.LocalName == "RicevutaConsegna" || xml.Name.LocalName == "Ricevuta_Consegna");
                // A part counts only if its root is a receipt in the relata or SDI namespaces and
                // has both Destinatario and NomeFile children.
                if ((relata || sdiMessage)
                    && xml.Elements().Any(x => x.Name.LocalName == "Destinatario") &&
                    xml.Elements().Any(x => x.Name.LocalName == "NomeFile")) hasRelata = true;
            }
        }
        if (!hasRelata) return null;
        var targets = Regex.Matches(
                string.Join("\n", EnumerateEntities(outbound.Body).OfType<TextPart>().Where(text => !text.IsAttachment).Select(text => text.Text ?? string.Empty)),
                @"\bSDI\d{2}\b", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value.ToLowerInvariant() + "@pec.fatturapa.it");
        var candidates = targets.Distinct().ToList();
        // Two different SDI numbers are ambiguous and give no route.
        if (candidates.Count != 1) return null;
        // The route is keyed by the lowercased account, with the receipt time and an empty
        // evidence string.
        return new(account.ToLowerInvariant(), candidates[0], at, string.Empty);
    }
}

public static class PecSendConfirmation
{
    public static string Build(ArchivedInvoice invoice, string destination, bool testMode)
    {
        // Test mode states that the calibration send carries no legal value; real mode asks for
        // this text to be kept with the SDI notice.
        var opening = testMode
            ? "CALIBRO SDI: il messaggio e' idoneo, ma non sara' preso in carico per calcolo del valore legale"
            : "Riscontro notifica di consegna SDI";
        return opening + $"""
             {invoice.Number} del {invoice.Date:dd/MM/yyyy} per {invoice.Customer}.
             {Path.GetFileName(invoice.XmlPath)} inoltrato a {destination}.
             {(testMode ? "Archivio locale aggiornato: il riscontro non vale accettazione SDI ne' valore legale." : "Conservare il presente riscontro insieme alla notifica SDI come ricevuta di invio.")}
            """;
    }
}

/// <summary>
/// Ports default to 465 for SMTP and 993 for IMAP, with STARTTLS off unless set.
/// </summary>
public sealed record PecServerProfile(
    string Name, string SmtpHost, string ImapHost, int SmtpPort = 465, int ImapPort = 993,
    bool SmtpStartTls = false, bool ImapStartTls = false);
