/*
 * Checks portal URLs, response ids and file names, parses a summary request XML into an
 * AdeDownloadPlan, and stores tracked responses as JSON files under root/responses. A file's name
 * comes from a SHA-256 hash of "vat:id", so Load and Save always resolve the same file for the
 * same pair. Load then confirms that the content really belongs to that pair. All scans the folder
 * and keeps entries for one VAT, newest first. Everything works on local data only, with no
 * network access.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace FatturaPA.App;

/// <summary>File elencato in una risposta ADE.</summary>
public sealed record AdeResponseFile(string Name);
/// <summary>Voce dell'elenco pubblico delle risposte.</summary>
public sealed record AdeResponseItem(string Id, string Status);
/// <summary>Dettaglio interpretato di una risposta ADE.</summary>
public sealed record AdeResponseDetail(string Id, string? Status, string? Type,
    string? RequestFile, List<AdeResponseFile> Files);

/// <summary>Tracciamento puro e testabile delle risposte, senza accessi alla rete.</summary>
public static partial class AdeResponseTracking
{
    public const string ResponsesPortal = "https://ivaservizi.agenziaentrate.gov.it/cons/mass-web/#/risposte/elenco";
    /// <summary>
    /// The host comparison here is case-sensitive and the fragment is ignored, so any route inside
    /// /cons/mass-web/ is accepted.
    /// </summary>
    public static bool MassPage(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? u) &&
        u.Scheme == Uri.UriSchemeHttps && u.Host == "ivaservizi.agenziaentrate.gov.it" && u.IsDefaultPort &&
        u.UserInfo.Length == 0 && u.AbsolutePath == "/cons/mass-web/";
    /// <summary>
    /// Accepts 1 to 128 characters: the first must be a letter or digit, and the rest may also be
    /// '.', '_' or '-'. For example, "ab.1" passes and ".ab" fails. \A and \z also rule out a
    /// trailing newline.
    /// </summary>
    public static bool SafeId(string? id) => id is not null &&
        Regex.IsMatch(id, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z");
    /// <summary>
    /// Accepts 1 to 200 characters with no path separators, no "..", no control characters and none
    /// of : ? # % " &lt; &gt;.
    /// </summary>
    public static bool SafeFile(string file) => file.Length is > 0 and <= 200 && !file.Contains('/') &&
        !file.Contains('\\') && !file.Contains("..") && !file.Any(char.IsControl) && file.IndexOfAny(":?#%\"<>".ToCharArray()) < 0;
    /// <summary>Interpreta solo il riepilogo file della richiesta corrente in modo difensivo.</summary>
    public static AdeDownloadPlan ParseRequest(string xml, string vat)
    {
        using StringReader reader = new(xml.TrimStart('\ufeff'));
        using XmlReader raw = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null, MaxCharactersInDocument = 1000000 });
        // The leading BOM is trimmed before loading. DTDs are prohibited, no resolver is set and
        // input is capped at 1,000,000 characters, so external entities and oversized input are
        // rejected.
        XDocument document = XDocument.Load(raw);
        XNamespace ns = "http://www.fatturapa.gov.it/eqi/abilitazione_ricezione_file/request/15";
        XElement? package = document.Root?.Element(ns + "DatiFornitore")?.Element(ns + "FileDaConsegnare");
        // The root must be Datiabilitazioneric with exactly one child, DatiFornitore must hold
        // only FileDaConsegnare, there must be exactly one RiepilogoRicevuti, and the consent flag
        // must read exactly "true".
        if (document.Root?.Name != ns + "Datiabilitazioneric" || document.Root.Elements().Count() != 1 ||
            document.Root.Element(ns + "DatiFornitore")?.Elements().Count() != 1 || package is null ||
            package.Elements(ns + "RiepilogoRicevuti").Count() != 1 ||
            package.Element(ns + "AbilitazioneTrattamentoDati")?.Value != "true")
        { throw new InvalidDataException("Formato della richiesta non supportato."); }
        string[]? ids = package.Element(ns + "ElencoIdFiscali")?.Elements(ns + "IdFiscale").Select(e => e.Value).ToArray();
        // Exactly one IdFiscale is allowed, and it must equal the active VAT with an exact
        // comparison.
        if (ids is not { Length: 1 } || ids[0] != vat) { throw new InvalidDataException("La richiesta non riguarda la partita IVA attiva."); }
        XElement? summary = package.Element(ns + "RiepilogoRicevuti");
        if (summary is null || package.Elements().Any(IsUnexpectedPackageElement) ||
            summary.Element(ns + "Tipo")?.Value != "DELLE_FATTURE_RICEVUTE") { throw new InvalidDataException("Il tipo del riepilogo non è supportato."); }
        // Exactly one date criterion is allowed. Its element name later decides whether the plan
        // filters by receipt date.
        List<XElement> dates = summary.Elements().Where(e => e.Name == ns + "Periodo" || e.Name == ns + "FiltraPerDataRicezione").ToList();
        if (dates.Count != 1) { throw new InvalidDataException("La richiesta deve specificare un solo criterio data."); }
        // A missing Ini or Fin parses an empty string and throws FormatException rather than
        // InvalidDataException.
        DateTime Date(string name) =>
            DateTime.ParseExact(dates[0].Element(ns + name)?.Value ?? "", "yyyyMMdd", CultureInfo.InvariantCulture);
        AdeDownloadPlan plan = new(vat, Date("Ini"), Date("Fin"),
            dates[0].Name.LocalName == "FiltraPerDataRicezione");
        plan.Validate(DateTime.Today);
        return plan;
    }
    /// <summary>Only the id list, the summary and the consent flag may stand in the package.</summary>
    private static bool IsUnexpectedPackageElement(XElement element) =>
        element.Name.NamespaceName != "http://www.fatturapa.gov.it/eqi/abilitazione_ricezione_file/request/15" ||
        element.Name.LocalName is not ("ElencoIdFiscali" or "RiepilogoRicevuti" or "AbilitazioneTrattamentoDati");
    /// <summary>
    /// The VAT and id are hashed into a 64-character uppercase hex name, which keeps the name a
    /// fixed length. SafeId is checked first, so an invalid id never reaches the file system.
    /// </summary>
    private static string Path(string root, string vat, string id)
    {
        if (!SafeId(id)) { throw new InvalidDataException("Identificativo non valido."); }
        return System.IO.Path.Combine(root, "responses", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(vat + ":" + id))) + ".json");
    }
    public static AdeTrackedResponse? Load(string root, string vat, string id)
    {
        string file = Path(root, vat, id);
        if (!File.Exists(file)) { return null; }
        AdeTrackedResponse? item = JsonSerializer.Deserialize<AdeTrackedResponse>(File.ReadAllText(file));
        // A hash match with a different id or VAT inside the file is rejected. JSON parse errors
        // are not caught here.
        if (item?.Id != id || item.Plan?.Vat != vat) { throw new InvalidDataException("File risposta non pertinente."); }
        return item;
    }
    public static void Save(string root, AdeTrackedResponse item)
    {
        // The plan is validated before any write, so an invalid plan leaves the existing file
        // untouched.
        item.Plan.Validate(DateTime.Today);
        string file = Path(root, item.Plan.Vat, item.Id);
        _ = Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        // Writing to a unique temp file and then moving it over the target replaces the file in
        // one step. The finally block removes the temp file if the write or the move failed.
        string temp = file + ".tmp-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(item)); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) { File.Delete(temp); } }
    }
    public static List<AdeTrackedResponse> All(string root, string vat)
    {
        string folder = System.IO.Path.Combine(root, "responses");
        if (!Directory.Exists(folder)) { return []; }
        List<AdeTrackedResponse> items = [];
        // At most 1,000 files are read, in file-system order. Only JsonException is swallowed, so
        // I/O errors still propagate.
        foreach (string file in Directory.EnumerateFiles(folder, "*.json").Take(1000))
        {
            try
            {
                AdeTrackedResponse? item = JsonSerializer.Deserialize<AdeTrackedResponse>(File.ReadAllText(file));
                if (item?.Plan?.Vat == vat && SafeId(item.Id)) { items.Add(item); }
            }
            catch (JsonException)
            {
                // I file non leggibili vengono ignorati.
            }
        }
        // Newest first, by CreatedAt.
        return items.OrderByDescending(i => i.CreatedAt).ToList();
    }
}
