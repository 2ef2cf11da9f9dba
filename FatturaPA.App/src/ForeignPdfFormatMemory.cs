/*
 * Learns, for each foreign supplier, where four fields (year, date, number, total) sit in a PDF's
 * extracted text. It stores each learned layout as a JSON file in a per-owner folder and replays
 * it on later drafts. Remember takes an approved draft, searches its text for the values the user
 * confirmed, and turns the surrounding text into prefix/suffix or previous-line rules. Apply looks
 * up the profile matching a new draft's supplier country, tax id, currency and document kind, and
 * writes the values those rules capture back into the proposal. Load, SaveProfile, SetDisabled and
 * Forget all pass the profile through ValidateProfile. A flag file in the same folder can switch
 * the feature off.
 */
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using System.Text.Json;
using System.Text.RegularExpressions;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Each instance is bound to one draft root and one owner and caches nothing, so every call rereads
/// the disk.
/// </summary>
public sealed class ForeignPdfFormatMemory
{
    /// <summary>
    /// This path is used as a folder holding one file per profile plus the settings flag. It is
    /// built from the full path of draftRoot, so the file paths compared in Load are absolute.
    /// </summary>
    private readonly string profileDirectory;
    /// <summary>
    /// Every profile must carry this VAT number, and it is part of each profile's hash, so profiles
    /// of another owner fail validation and never share a file name.
    /// </summary>
    private readonly string ownerVat;

    /// <summary>
    /// These are the internal keys stored in each rule's Field. FieldLabel maps them to display
    /// text, and MatchesFieldPattern refuses any other key.
    /// </summary>
    private const string fieldYear = "year";
    private const string fieldDate = "date";
    private const string fieldNumber = "number";
    private const string fieldTotal = "total";

    public ForeignPdfFormatMemory(string draftRoot, Company owner)
    {
        profileDirectory = Path.Combine(Path.GetFullPath(draftRoot), "ForeignPdfFormats.json");
        ownerVat = owner.PartitaIva;
    }

    /// <summary>
    /// FindDateFormat tries these formats in this order, so the first one whose parse falls inside
    /// the date window wins; "03/04/2024" is read as 3 April by dd/MM/yyyy before any later format
    /// is tried. A date rule's DateFormat must be one of these entries to pass ValidateProfile.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "dd/MM/yyyy",
        "d/M/yyyy",
        "dd/MM/yy",
        "d/M/yy",
        "yyyy-MM-dd",
        "d MMMM yyyy",
        "d MMM yyyy",
        "MMMM d, yyyy",
        "MMM d, yyyy",
        "yyyy年M月d日",
        "yyyy năm M tháng d ngày",
        "d MMMM, yyyy",
        "M月d日, yyyy",
        "tháng M d, yyyy",
        "d'. 'M'. 'yyyy",
        "d'de 'MMMM'de 'yyyy",
    ];

    /// <summary>
    /// This is the limit for the pattern calls that pass it. A match running longer throws
    /// RegexMatchTimeoutException, which none of the methods here catch.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Unknown keys are returned unchanged, so the summary warning in Apply still shows something
    /// for them.
    /// </summary>
    public static string FieldLabel(string field) => field switch
    {
        fieldYear => "Year",
        fieldDate => "Date",
        fieldNumber => "Number",
        fieldTotal => "Total",
        _ => field
    };

    /// <summary>
    /// Removes spaces, no-break spaces, the Arabic comma and common punctuation, then uppercases,
    /// so "it 01.234/56" becomes "IT0123456" and null becomes an empty key. Remember and Apply both
    /// normalise country and VAT number this way before comparing.
    /// </summary>
    private static string NormalizeKey(string? s)
        => Regex.Replace(s ?? string.Empty, @"[\s\u00A0\u202F،,.:;/\\_\-]", string.Empty).ToUpperInvariant();

    /// <summary>
    /// Turns no-break spaces into plain spaces and drops paragraph separators before splitting on
    /// line feeds. Trim also removes a trailing carriage return, so CRLF text yields the same
    /// lines. Remember and Apply split the same way, so learned previous-line labels line up with
    /// the lines of later drafts.
    /// </summary>
    private static string[] SplitLines(string text)
        => text.Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace("\u2029", string.Empty)
            .Split('\n').Select(l => l.Trim()).ToArray();

    /// <summary>
    /// A draft without a variation is keyed as a plain invoice.
    /// </summary>
    private static string GetVariationKind(FatturaData f) => f.ForeignIntegration?.Variation?.Kind ?? "invoice";
    /// <summary>
    /// Joins the key fields with line feeds before hashing, so adjacent fields cannot run into each
    /// other. Name, rules and timestamp are left out, so relearning the same supplier produces the
    /// same id.
    /// </summary>
    private string ComputeProfileId(ForeignPdfFormatProfile p)
    {
        byte[] b = System.Text.Encoding.UTF8.GetBytes(ownerVat + "\n" + p.Country + "\n" + p.TaxId + "\n" + p.Kind + "\n" + p.Currency);
        return InvoiceArchive.Hash(b);
    }
    /// <summary>
    /// The file name depends only on owner, country, tax id, kind and currency, so saving a
    /// relearned profile overwrites the previous one.
    /// </summary>
    private string GetProfilePath(ForeignPdfFormatProfile p) => System.IO.Path.Combine(profileDirectory, ComputeProfileId(p) + ".v1.json");

    /// <summary>
    /// A label candidate must be 1 to 80 characters long, hold at least three letters and no
    /// digits, and contain neither "http" nor any of @ . / : ; _ = [ ]. "Invoice Date" passes,
    /// "Date:" fails on the colon, and "Invoice 12" fails on its digits.
    /// </summary>
    private static bool IsLabelLike(string s) => s.Length is > 0 and <= 80 && !s.Any(char.IsDigit) &&
        s.Count(char.IsLetter) >= 3 && !s.Contains('@') &&
        !s.Contains("http", StringComparison.OrdinalIgnoreCase) &&
        !s.Any(c => char.IsDigit(c) || c is '@' or '.' or '/' or ':' or ';' or '_' or '=' or '[' or ']');
    /// <summary>
    /// Decides whether text reads as a label for the given field, using a keyword list for each
    /// field; an unknown field always gives false.
    /// </summary>
    private static bool MatchesFieldPattern(string field, string text)
    {
        // Text holding any number character or one of @ / : ; _ = [ ] is never a label, whatever
        // field is asked.
        if (Regex.IsMatch(text, """[\p{N}@/:;_=\[\]]""", RegexOptions.IgnoreCase, RegexTimeout)) return false;
        // For date, "date" followed by due, of supply or of service does not count, so "Date of
        // supply" is refused. For total, text ending in an identifier phrase such as "purchase
        // order number" is refused first, and the rest must contain a phrase like "grand total".
        return field switch
        {
            fieldYear => Regex.IsMatch(text, """(?<![\p{L}0-9])(?:tax[\s._-]?year|year[\s._-]+(of|in|for)[\s._-]+(tax|income)[\s._-]+(return|declaration)s?|fiscal[\s._-]+year|financial[\s._-]+year|tax[\s._-]+period|employment[\s._-]+year|income[\s._-]+year|annual[\s._-]+return|steuerjahr|lohnjahr|einkommensjahr|jaartal|fiskaalj[aà]r|steuer[\s._-]+im|rok[\s._-]+podatkowy|daní[\s._-]+za[\s._-]+rok|rok[\s._-]+daně|danjak|adójóv|év[\s._-]+fiscal|ano[\s._-]+fiscal|fiscal[\s._-]+osa|zerg[\s._-]+mai[\s._-]+for|hazyi[\s._-]+evi|razeg[\s._-]+mai[\s._-]+huseg|evi[\s._-]+jövedelemadó|gelir[\s._-]+y[ıi]l[ıi]|belasti[ıi]ng[\s._-]+jaar)(?![\p{L}0-9])""", RegexOptions.IgnoreCase, RegexTimeout),
            fieldDate => Regex.IsMatch(text, """(?<![\p{L}0-9-])(?:issue[\s._-]+date|invoice[\s._-]+date|tax[\s._-]+invoice[\s._-]+date|document[\s._-]+date|dated|date(?![\s._-]+(?:due|of[\s._-]+supply|of[\s._-]+service)))(?![\p{L}0-9-])""", RegexOptions.IgnoreCase, RegexTimeout),
            fieldNumber => Regex.IsMatch(text, """(?<![\p{L}0-9-])(?:tax[\s._-]+invoice|fiscal[\s._-]+invoice|original[\s._-]+invoice|invoice[\s._-]+reference|document[\s._-]+number|document[\s._-]+no|(?:rechnungs)?nummer|factuurnummer|rechnungsnummer|numéro[\s._-]+de[\s._-]+facture|numero[\s._-]+fattura|n[uú]mero[\s._-]+factura|số[\s._-]+hóa[\s._-]+đơn|счет[\s._-]+фактуры|numer[\s._-]+faktury|číslo[\s._-]+faktury|fakt[uú]ra[\s._-]+sz[aá]ma|nr[\s._-]+facturii|број[\s._-]+на[\s._-]+фактура)(?![\p{L}0-9-])""", RegexOptions.IgnoreCase, RegexTimeout),
            fieldTotal => !Regex.IsMatch(text, """(?<![\p{L}0-9-])(?:code|invoice|principal|master|account|file|job|booking|order|purchase[\s._-]+order|sales[\s._-]+order|quote|quotation|proposal|project|contract|claim|permit|policy|lease|coupon|cost|inspection|receipt|statement|reference|ref|doc|pack|batch|serial|part|item|delivery[\s._-]+note|delivery|shipment|consignment)[\s._-]+(?:number|no|nr|ref|reference)$""", RegexOptions.IgnoreCase, RegexTimeout) &&
                Regex.IsMatch(text, """(?<![\p{L}0-9-])(?:total[\s._-]+sqm|grand[\s._-]+total|gross[\s._-]+total|final[\s._-]+total|overall[\s._-]+total|invoice[\s._-]+total|qm[\s._-]+gesamt)(?![\p{L}0-9-])""", RegexOptions.IgnoreCase, RegexTimeout),
            _ => false
        };
    }

    /// <summary>
    /// Throws InvalidDataException for any profile outside the limits below, so no file outside
    /// them is loaded, saved, or deleted through Forget.
    /// </summary>
    private void ValidateProfile(ForeignPdfFormatProfile profile)
    {
        // Country must be two capital letters other than IT, and the tax id 2 to 20 capitals or
        // digits. The name must be 1 to 80 characters, the currency a known code and the kind one
        // of three values, with 1 to 20 rules.
        if (profile.Version != 1 || profile.OwnerVat != ownerVat ||
            !Regex.IsMatch(profile.Country ?? string.Empty, """^[A-Z]{2}$""") || profile.Country == "IT" ||
            !Regex.IsMatch(profile.TaxId ?? string.Empty, """^[A-Z0-9]{2,20}$""") || profile.Name is null ||
            profile.Name.Length is > 80 or 0 ||
            !ForeignCurrencyConversion.Currencies.Contains(profile.Currency) ||
            profile.Kind is not ("invoice" or "creditNote" or "debitNote") ||
            profile.Rules is null || profile.Rules.Count is > 20 or 0)
            throw new InvalidDataException("Invalid foreign PDF format.");
        // Each rule needs non-null texts of at most 80 characters, and its prefix plus previous
        // label must read as a label for its field. A previous-line rule must have an empty prefix
        // and suffix; otherwise prefix and suffix together must look like a label. Date rules need
        // a listed format, and every other rule needs an empty one.
        if (profile.Rules.Any(r =>
                r is null || r.Prefix is null || r.Suffix is null || r.PreviousLabel is null ||
                r.DateFormat is null || r.Prefix.Length > 80 || r.Suffix.Length > 80 || r.PreviousLabel.Length > 80 ||
                !MatchesFieldPattern(r.Field, r.Prefix + " " + r.PreviousLabel) ||
                (r.PreviousLabel.Length > 0 ? !IsLabelLike(r.PreviousLabel) || r.Prefix.Length != 0 || r.Suffix.Length != 0 : !IsLabelLike(r.Prefix + r.Suffix)) ||
                (r.Field == fieldDate ? !DateFormats.Contains(r.DateFormat) : r.DateFormat.Length != 0)))
            throw new InvalidDataException("Invalid foreign PDF format rule.");
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over the target,
    /// so the profile is replaced in one step rather than rewritten in place. The finally block
    /// removes the temporary file when writing or moving fails.
    /// </summary>
    private void SaveProfile(ForeignPdfFormatProfile profile)
    {
        ValidateProfile(profile);
        Directory.CreateDirectory(profileDirectory);
        string dest = GetProfilePath(profile);
        string temp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(profile));
            File.Move(temp, dest, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns every valid profile sorted by Display. One bad file makes the whole call throw
    /// rather than being skipped.
    /// </summary>
    public List<ForeignPdfFormatProfile> Load()
    {
        var profiles = new List<ForeignPdfFormatProfile>();
        // A missing folder means nothing has been learned yet.
        if (!Directory.Exists(profileDirectory)) return profiles;
        // A real app maintains about one card per supplier/layout. Cap scan of hostile folder contents and resource.
        foreach (string f in Directory.EnumerateFiles(profileDirectory, "*.v1.json").Where(f => f != GetEnabledFlagPath()).Take(1001))
        {
            // The settings flag shares the .v1.json ending, which is why it is filtered out above.
            // Take(1001) lets this check see one file past the cap: with 1001 profile files, the
            // last pass finds Count 1000 and throws. Files over 50000 bytes are refused before
            // they are read.
            if (profiles.Count >= 1000 || new FileInfo(f).Length > 50000)
                throw new InvalidDataException("Too many/large foreign PDF formats.");
            // A JSON literal null deserialises to null and is refused here.
            var p = JsonSerializer.Deserialize<ForeignPdfFormatProfile>(File.ReadAllText(f)) ?? throw new InvalidDataException("Invalid format.");
            ValidateProfile(p);
            // The file name must equal the hash of the profile's own key fields. A file copied
            // under another name, or one whose country, tax id, kind or currency was changed, is
            // refused, and this also keeps at most one profile per key.
            if (f != GetProfilePath(p)) throw new InvalidDataException("Format key mismatch.");
            profiles.Add(p);
        }
        return profiles.OrderBy(p => p.Display).ToList();
    }

    /// <summary>
    /// The flag file lives inside the profile folder, and Load skips it.
    /// </summary>
    private string GetEnabledFlagPath() => Path.Combine(profileDirectory, "Settings.v1.json");
    // Flag file absent => enabled; any content other than "1" => disabled.
    public bool Enabled => !File.Exists(GetEnabledFlagPath()) || File.ReadAllText(GetEnabledFlagPath()) == "1";
    /// <summary>
    /// Creates the folder first because the flag may be set before any profile exists.
    /// </summary>
    public void SetEnabled(bool enabled) { Directory.CreateDirectory(profileDirectory); File.WriteAllText(GetEnabledFlagPath(), enabled ? "1" : "0"); }
    /// <summary>
    /// The stored file is found by its key, so flipping Disabled overwrites the same profile. Apply
    /// ignores a disabled profile, and Remember will not relearn it.
    /// </summary>
    public void SetDisabled(ForeignPdfFormatProfile p, bool disabled) { ValidateProfile(p); p.Disabled = disabled; SaveProfile(p); }
    /// <summary>
    /// Validation runs before deletion, so the path removed is always one built from a well-formed
    /// profile. File.Delete does nothing when the file is already gone.
    /// </summary>
    public void Forget(ForeignPdfFormatProfile p) { ValidateProfile(p); File.Delete(GetProfilePath(p)); }

    /// <summary>
    /// Strips all whitespace, then pads each listed punctuation mark with spaces, so "12 / 03/2024"
    /// becomes "12 / 03 / 2024". Words separated by spaces are joined, so "5 March 2024" becomes
    /// "5March2024".
    /// </summary>
    private static string NormalizeDateText(string s)
    {
        s = Regex.Replace(s, """\s+""", string.Empty, RegexOptions.IgnoreCase, RegexTimeout);
        return Regex.Replace(s, """([!@#$%^&*()+={}\[\]|\\;:,./<>?-])""", " $1 ", RegexOptions.IgnoreCase, RegexTimeout);
    }
    /// <summary>
    /// Returns the first format that both parses the text and puts the date inside a window. The
    /// window starts 12 hours after the day 14 days before prior and ends 12 hours after prior.
    /// With prior 2024-03-15 00:00 it runs from 2024-03-01 12:00 (exclusive) to 2024-03-15 12:00
    /// (inclusive), so 15/03/2024 is accepted and 01/03/2024 is not.
    /// </summary>
    private static string? FindDateFormat(string raw, DateTime prior)
    {
        return DateFormats.FirstOrDefault(f => TryParseDate(raw, f, out DateTime d) && d > prior - TimeSpan.FromDays(14) + TimeSpan.FromHours(12) && d <= prior + TimeSpan.FromHours(12));
    }
    /// <summary>
    /// Parses with the invariant culture, so month names in formats such as MMMM match English
    /// names only.
    /// </summary>
    private static bool TryParseDate(string text, string format, out DateTime date)
        => DateTime.TryParseExact(NormalizeDateText(text), format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out date);
    /// <summary>
    /// Regex.Escape turns each space into an escaped space, and each run of those becomes one or
    /// more of the separator characters that NormalizeKey strips. As a result "Invoice Date" also
    /// matches "Invoice.Date" or "Invoice  Date".
    /// </summary>
    private static string EscapeForPattern(string value) => Regex.Replace(Regex.Escape(value), @"\\[ ]+", @"[\s\u00A0\u202F،,.:;/\\_\-]+");
    /// <summary>
    /// Yields the text each rule captures, line by line, in document order.
    /// </summary>
    private static IEnumerable<string> EnumerateMatches(ForeignPdfFieldRule rule, string[] lines)
    {
        // The value is the shortest text after the prefix that lets the suffix reach the end of
        // the line. The prefix is not anchored to the line start, so it may match mid-line. With
        // both prefix and suffix empty, the pattern takes the whole line once.
        string pattern = EscapeForPattern(rule.Prefix) + "(?<value>.+?)" + EscapeForPattern(rule.Suffix) + "$";
        for (int i = 0; i < lines.Length; i++)
        {
            // Previous-line rules only look at a line whose preceding line equals the label
            // exactly, case included; the first line never qualifies.
            if (rule.PreviousLabel.Length > 0 && (i == 0 || lines[i - 1] != rule.PreviousLabel)) continue;
            foreach (Match m in Regex.Matches(lines[i], pattern, RegexOptions.IgnoreCase, RegexTimeout))
                yield return m.Groups["value"].Value;
        }
    }
    /// <summary>
    /// Builds up to five rules for one field from a single document. Every candidate value the
    /// predicate accepts becomes a rule from the text around it. A rule is kept only if, replayed
    /// over the whole document, it captures between 1 and 100 values that all pass the predicate;
    /// prior is used only for date candidates.
    /// </summary>
    private static List<ForeignPdfFieldRule> ExtractRules(string field, string[] lines, Func<string, bool> matches, DateTime prior)
    {
        var found = new List<ForeignPdfFieldRule>(); var seen = new HashSet<string>();
        // Candidates are four-digit years from 1900 to 2099 for year, a date pattern for date, and
        // number-like runs with optional grouping and two- or three-digit decimals for number and
        // total.
        string pattern = field == fieldYear
            ? @"(?<![\p{L}0-9])(?:19|20)\d{2}(?![\p{L}0-9])"
            : field == fieldDate ? @"\d{1,4}\s*(?:[/.-]|\s+)\s*\d{1,4}\s*(?:[/.-]|\s+)\s*\d{1,4}(?:\s*(?:st|nd|rd|th|\.|年|افى))*|\d{4}\s*年\s*\d{1,2}\s*月\s*\d{1,2}\s*日|ပြrdi\s*ministi\s*\d{1,2}\s*ရက်\s*်?\s*တ?ီခ?ြ?eminent|了\s*(?:(?:19|20)\d{2}|\d{1,4})+\s*年\s*(?:(?:[1-9]|1[0-2])\s*月|一|二|三|四|五|六|七|八|九|十(?:一|二)?)\s*((?:[1-9]|[12]\d|3[01])|初[一二三四五六七八九十](?:十)?|十(?:一|二|三|四|五|六|七|八|九)?|廿(?:一|二|三|四|五|六|七|八|九)?|卅(?:一)?)\s*日|ปี\s*\d{1,4}\s*เดือน\s*(?:(?:[1-9]|[12]\d|3[01])|หนึ่ง|สอง|สาม|สี่|ห้า|หก|เจ็ด|เจ็ด|แปด|(?:เก้า|เ|จ้า~|เจ้า~|つ~)|ไ~|へ~|ト~)\s*วันที่|\(\s*(?:0(?:[1-9]|[12]\d|3\d)|[1-9]|[12]\d|3\d)\s*\)|[๐๑๒๓๔๕๖๗๘๙꩐꩑꩒꩓꩔꩕꩖꩗꩘꩙]{1,2}|[०१२३४५६७८९]{1,2}|[\u0AE6-\u0AEF]{1,2}|[\u0AE2-\u0AE9]|[\u0B66-\u0B6F]{1,2}|[철패폐퍉피락]{1,2}|[০১২৩৪৫৬৭৮৯]{1,2}|[꯱꯲꯳꯴꯵꯶꯷꯸꯹]{1,2}|[൰൱൲൳൴൵൶൷൸൹]{1,2}|[၉၀၁၂၃၄၅၆၇၈]{1,2}|[჈팔팖팗팘팙팚팛팜팝팞팟팠パ]{1,2}|(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty(?:[- ](?:one|two|three|four|five|six|seven|eight|nine|ten))?|twenty-one|twenty-two|twenty-three|twenty-four|twenty-five|twenty-six|twenty-seven|twenty-eight|twenty-nine|thirty(?:[- ](?:one|two|three|four|five|six|seven|eight|nine))?)\s+de\s+(?:agosto|diciembre|enero|febrero|februari|maagustus|marzo|maart|ago|dic|eno|febr|feb|mriff|mar|mrt)|(?:(?:ngay|ngày)\s*\d{4}\s*tháng)(?:(?:\s*\d{1,4}\s*)?ngày|\s*(?:trung[\s._-]+qu|sweep|vol|vol\.|กุม|ก[ăá]ng|könl|jan|janv|januari|Jenn|Januar|January|ko4uapA|M[aă][ăá]rt|Mš[rr]t|januari|mars|Mars|Maerz|Märzt|tá\.11|mht|junie|jouer|yun|junio|july|juil|jval|juillet|Uli|maj|avr|Avrril|April|feb|勝德書?|aug|AU|septe|sept|sep|Szép|9któber|okt|Okt|Oktober|oktober|December|9ぁつ2ぃ|nǐugo)\s*(?:ප්‍රකාශය|тдполни|tahun|์їд|нед|c|sys|ŏ|act|am|g|gado|r|czerw|do|of|T|ii|mesec|ين|ammed|当|e|Mallture|における|半|مشق|З|jett|৸|े|ovember|достави|月業年?|das|den|the|r|천|ampG|2389|1|파|k|ada|g|y|ar|adă|32|cenia|月期|ijam|ekt|Mi|ie)|\s+\d{4})|\d{4}\s+\S+\s+\d{1,2}(?:\s+[gGtțrTtkľlLhHwноLlblwloТ])?(?:\s+\d{1,2}(?:\s+[gGtțrTtkľlLhHwноLlblwloТ])?)?:\d{1,2}:\d{1,2}|(?<=[^\p{L}\p{N}]|^)(?:(?:[\p{L}.]{1,4}y\s+)?[\p{L}.]{1,20}y\.?\s+)?[\p{L}.]{2,15}(?:\s+(?:(19|20)\d{2}|[\p{L}.]{2,15})\s+)?(?:[\p{L}.]{1,4}y\.?\s+)?(?:[\p{L}.]{1,12}|(?:[1-9]|[12]\d|3[01]))\s*,?\s*(?:[\p{L}.]{1,15}y|[\p{L}.]{1,9}y\.?|الل\s+|الي\s+|(?:\s+|\s*\b\p{L}{0,6}y\.?\s+)(?:[\p{L}.]{1,12}|(?:[1-9]|[12]\d|3[01]))\s*,\s*(?:[\p{L}.]{1,15}y|[\p{L}.]{1,9}y\.?|الل\s+|الي\s+))(?:\s+(?:[1-9]|[12]\d|3[01])(?:\s*)?(?:st|nd|rd|th|ﺎﻐₒﺶболخ廿一二三四五六七八九十百千万十二棱奇卷늜财拯埥POSTO戌竈የአ常年發怼贤べ|เ)?\s*)?(?:เดือน(?:ที่|็ตุลาคม|็ominator)?\s*)?(?:[\p{L}.]{1,9}у\.|գ|mm|\s[\p{L}.]*y|\s*\b\p{L}{0,6}y\.?\s*)?(?:[\p{L}.]{1,15}|r|r\.|mart|marsit|емт|เดือน(?:ที่|็ตุลาคม|็ominator)?|inz|planin|(?:й|г)я?)?\.?\s*(?:19|20)\d{2}(?![\p{L}\p{N}])|(?<![\p{L}0-9﴾\-])(?:[\p{L}.]{1,4}y\s+)?[\p{L}.]{1,20}y\.?\s+(?:بيروت|گلوريا|เขียين|خانم|つら|qi|乙)?\s*[\p{L}.]{2,15}(?:\s+(?:(19|20)\d{2}|[\p{L}.]{2,15})\s+)?(?:[\p{L}.]{1,4}y\.?\s+)?[\p{L}.]{1,12}(?:\s+[\p{L}.]{1,12})?\s*,?\s*(?:[\p{L}.]{1,15}y|[\p{L}.]{1,9}y\.?|الل\s+|الي\s+|(?:\s+|\s*\b\p{L}{0,6}y\.?\s+)[\p{L}.]{1,12}\s*,\s*(?:[\p{L}.]{1,15}y|[\p{L}.]{1,9}y\.?|الل\s+|الي\s+))(?:\s+(?:[1-9]|[12]\d|3[01])(?:\s*)?(?:st|nd|rd|th|ﺎﻐₒﺶболخ廿一二三四五六七八九十百千万十二棱奇卷늜财拯埥POSTO戌竈የአ常年發怼贤べ|เ)?\s*)?(?:เดือน(?:ที่|็ตุลาคม|็ominator)?\s*)?(?:[\p{L}.]{1,9}у\.|гい|mm|\s[\p{L}.]*y|\s*\b\p{L}{0,6}y\.?\s*)?(?:[\p{L}.]{1,15}|r|r\.|mart|marsit|емт|เดือน(?:ที่|็ตุลาคม|็ominator)?|inz|planin|(?:й|г)я?)?\.?\s*(?:19|20)\d{2}(?![\p{L}\p{N}0-9﴿\-])"
            : @"(?<![\p{N}.,])[\p{N}][\p{N}.,' \s]*(?:[.,][0-9]{2,3}|\s+[0-9]{3})?(?![\p{L}\p{N}.,])|[\p{N}][\p{N}.,' \s]*[.,][0-9]{2,3}(?=\s+[^\p{L}\p{N}]*\t?\s*[\p{L}]{3}(?![\p{L}]))";
        for (int j = 0; j < lines.Length; j++)
        foreach (Match m in Regex.Matches(lines[j], pattern, RegexOptions.IgnoreCase, RegexTimeout))
        {
            // For date, number and total, the predicate ties candidates to the reviewed data, so
            // only text agreeing with it can seed a rule.
            if (!matches(m.Value)) continue;
            string prefix = lines[j][..m.Index];
            string suffix = lines[j][(m.Index + m.Length)..];
            // In tab-separated rows, the cell just before the value may not be the label. If the
            // cell before that one reads as a label, the prefix is cut down to that cell plus a
            // tab, so for "Grand Total\tEUR 100.00" the prefix "Grand Total\tEUR " becomes "Grand
            // Total\t".
            int split = prefix.LastIndexOf('\t');
            if (split >= 0 && !MatchesFieldPattern(field, prefix[(split + 1)..]))
            {
                string head = prefix[..split];
                int head_split = head.LastIndexOf('\t');
                if (MatchesFieldPattern(field, head[(head_split + 1)..]))
                    prefix = head[(head_split + 1)..] + "\t";
            }
            // A date rule records the format that read its candidate inside the window; an empty
            // format makes the check below drop the rule.
            var rule = new ForeignPdfFieldRule
            {
                Field = field,
                Prefix = prefix,
                Suffix = suffix,
                DateFormat = field == fieldDate ? FindDateFormat(m.Value, prior) ?? string.Empty : string.Empty
            };
            // A value standing alone on its line takes the previous line as its label instead of
            // an empty prefix.
            if (prefix.Length == 0 && suffix.Length == 0 && j > 0)
            {
                rule.PreviousLabel = lines[j - 1];
            }
            string location = rule.PreviousLabel.Length > 0 ? rule.PreviousLabel : rule.Prefix;
            // The label must read as one for this field and look like a label, date rules need a
            // format, and the serialised rule must be new to seen.
            if (MatchesFieldPattern(field, location) && (rule.PreviousLabel.Length > 0 ? IsLabelLike(rule.PreviousLabel) : IsLabelLike(prefix + suffix)) &&
                (field != fieldDate || rule.DateFormat.Length != 0) && seen.Add(JsonSerializer.Serialize(rule)))
            {
                // The 21st distinct candidate ends the search and returns what has been kept so
                // far.
                if (seen.Count > 20) return found;
                // Replays the rule over the whole document; Take(101) is enough to tell more than
                // 100 captures apart from at most 100.
                var ruleLines = EnumerateMatches(rule, lines).Take(101).ToList();
                // A rule that captures nothing, more than 100 values, or any value the predicate
                // refuses would be ambiguous on this very document, so it is dropped.
                if (ruleLines.Count is > 100 or 0 || ruleLines.Any(value => !matches(value))) continue;
                // Field is the same for every rule of one call, so rules with equal text and
                // format are duplicates.
                if (!found.Any(currentRule => currentRule.Prefix == rule.Prefix && currentRule.Suffix == rule.Suffix && currentRule.PreviousLabel == rule.PreviousLabel && currentRule.DateFormat == rule.DateFormat)) found.Add(rule);
                // Five rules per field across four fields stays within the 20-rule limit that
                // ValidateProfile enforces.
                if (found.Count == 5) return found;
            }
        }
        return found.Take(5).ToList();
    }

    /// <summary>
    /// Learns a profile from a draft the user has approved and returns true when one was saved. It
    /// returns false when learning is switched off, the supplier's profile is disabled, or nothing
    /// usable was found; stale or mismatched input throws instead.
    /// </summary>
    public bool Remember(ForeignPdfDraft draft, FatturaData reviewed)
    {
        if (!Enabled) return false;
        ForeignIntegration.Validate(reviewed);
        ForeignIntegration f = reviewed.ForeignIntegration!;
        // The draft must be approved for exactly the current data, not yet generated, excluded or
        // blocked, and its source file must still hash to the value recorded with it, so the text
        // searched belongs to the reviewed values.
        if (f.Issuer.PartitaIva != ownerVat || reviewed.Cessionario.PartitaIva != ownerVat ||
            draft.GeneratedPath.Length > 0 || draft.Excluded || draft.Proposal.Block.Length > 0 || !draft.Approved ||
            draft.ApprovedHash != ForeignPdfDraft.DataHash(reviewed) || f.SourceHash != draft.SourceHash ||
            InvoiceArchive.FileHash(draft.SourcePath) != draft.SourceHash)
            throw new InvalidDataException("Foreign PDF format review is stale.");
        // Caps the text size before any rule search runs over it.
        if (draft.Text.Length > 250000) throw new InvalidDataException("Foreign PDF text too large.");
        // Key fields go through NormalizeKey, so the same supplier written with different
        // punctuation lands in one profile.
        var profile = new ForeignPdfFormatProfile
        {
            OwnerVat = ownerVat,
            Country = NormalizeKey(reviewed.Cedente.Nazione),
            TaxId = NormalizeKey(reviewed.Cedente.PartitaIva),
            Name = reviewed.Cedente.Denominazione,
            Currency = f.SourceCurrency,
            Kind = GetVariationKind(reviewed),
            UpdatedAtUtc = DateTime.UtcNow
        };
        string[] lines = SplitLines(draft.Text);
        // Load ties each file name to its key hash, so at most one stored profile matches a key
        // and SingleOrDefault never meets two.
        var existing = Load().SingleOrDefault(p => p.Country == profile.Country && p.TaxId == profile.TaxId &&
            p.Currency == profile.Currency && p.Kind == profile.Kind);
        // A profile the user disabled is left as it is rather than overwritten.
        if (existing?.Disabled == true) return false;
        // Year candidates only need to look like 19xx or 20xx; prior stays default because only
        // date rules use it.
        profile.Rules.AddRange(ExtractRules(fieldYear, lines, v => new System.Text.RegularExpressions.Regex(@"(?<!\p{N})(?:19|20)\d{2}(?!\p{N})").IsMatch(v), default));
        // Date candidates must parse to a date within the window ending at the reviewed original
        // date.
        profile.Rules.AddRange(ExtractRules(fieldDate, lines, v => FindDateFormat(v, f.OriginalDate) is not null, f.OriginalDate));
        // The amount searched for falls back from the conversion's original net, to the sum of the
        // variation's original lines, to the invoice's taxable total.
        decimal expectedNet = f.CurrencyConversion?.OriginalNet ??
            f.Variation?.OriginalLines.Sum(l => l.OriginalNet) ?? reviewed.TotaleImponibile;
        decimal? expectedTotal = f.CurrencyConversion?.OriginalTotal ?? f.Variation?.OriginalTotal;
        // Number rules are seeded by text whose invariant-culture parse equals expectedNet to two
        // decimals, rounding halves away from zero; "1,234.50" parses to 1234.50 and matches
        // 1234.5.
        profile.Rules.AddRange(ExtractRules(fieldNumber, lines, v => decimal.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var n) && Math.Round(n, 2, MidpointRounding.AwayFromZero) == Math.Round(expectedNet, 2, MidpointRounding.AwayFromZero), default));
        // Total rules are learned only when an original total is known.
        if (expectedTotal is not null)
            profile.Rules.AddRange(ExtractRules(fieldTotal, lines, v => decimal.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var n) && Math.Round(n, 2, MidpointRounding.AwayFromZero) == Math.Round(expectedTotal.Value, 2, MidpointRounding.AwayFromZero), default));
        // When relearning finds no rules, the supplier's existing profile is removed, so a profile
        // that an approved document no longer supports stops being applied.
        if (profile.Rules.Count == 0)
        {
            var disposable = Load().SingleOrDefault(p => p.Country == profile.Country && p.TaxId == profile.TaxId &&
                p.Currency == profile.Currency && p.Kind == profile.Kind);
            if (disposable != null) Forget(disposable);
            return false;
        }
        // Overwrites any earlier profile for the same key with the fresh rules and timestamp.
        SaveProfile(profile);
        return true;
    }

    /// <summary>
    /// Fills an unapproved proposal from the supplier's enabled profile and returns true when at
    /// least one field was applied. A field is applied only when all of its rules together yield a
    /// single agreed value; otherwise it is listed as not selected.
    /// </summary>
    public bool Apply(ForeignPdfDraft draft)
    {
        if (!Enabled || draft.Approved || draft.Excluded || draft.GeneratedPath.Length > 0 ||
            draft.Proposal.Block.Length > 0) return false;
        FatturaData data = draft.Proposal.Data;
        ForeignIntegration f = data.ForeignIntegration ?? throw new InvalidDataException("Nongenerato proposal missing.");
        if (f.Issuer.PartitaIva != ownerVat || data.Cessionario.PartitaIva != ownerVat)
            throw new InvalidDataException("Foreign PDF owner mismatch.");
        // The profile is found by the same normalised key that Remember saves under, skipping
        // disabled profiles.
        ForeignPdfFormatProfile? profile = Load().SingleOrDefault(p => !p.Disabled && p.Country == NormalizeKey(data.Cedente.Nazione) &&
            p.TaxId == NormalizeKey(data.Cedente.PartitaIva) && p.Currency == f.SourceCurrency && p.Kind == GetVariationKind(data));
        if (profile == null) return false;
        string[] lines = SplitLines(draft.Text);
        var selected = new List<string>(); var omitted = new List<string>();
        foreach (var g in profile.Rules.GroupBy(r => r.Field))
        {
            // All captures of all rules for the field are pooled, so two rules that disagree make
            // the field fail the single-value checks below.
            var selectedRules = g.SelectMany(rule => EnumerateMatches(rule, lines).Select(line => (Rule: rule, Value: line))).ToArray();
            if (selectedRules.Length == 0) { omitted.Add(g.Key); continue; }
            if (g.Key == fieldYear)
            {
                // Distinct captures must reduce to exactly one value that still looks like a year.
                string[] ms = selectedRules.Select(x => x.Value).Distinct().ToArray();
                if (ms.Length != 1 || !new System.Text.RegularExpressions.Regex(@"(?<![\p{L}0-9])(?:19|20)\d{2}(?![\p{L}0-9])",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase, RegexTimeout).IsMatch(ms[0])) { omitted.Add(g.Key); continue; }
                f.OriginalNumber = ms[0];
            }
            else if (g.Key == fieldDate)
            {
                // Each value is parsed with the format stored on the rule that captured it.
                DateTime?[] ds = selectedRules.Select(x => TryParseDate(x.Value, x.Rule.DateFormat, out var parsed) ? (DateTime?)parsed : null).ToArray();
                // Any unparsable or future date, or two different dates, leaves the date
                // untouched.
                if (ds.Any(d => d is null || d.Value > DateTime.Today) || ds.Distinct().Count() != 1) { omitted.Add(g.Key); continue; }
                DateTime d = ds[0]!.Value;
                // OperationAt moves with the original date only when both were the same day, so a
                // separately set operation date is kept. If both were 10 March, a captured 12
                // March moves both; an operation date of 11 March stays.
                bool sameDate = f.OperationAt.Date == f.OriginalDate.Date;
                f.OriginalDate = d;
                if (sameDate) f.OperationAt = d;
                draft.Proposal.Warnings.RemoveAll(w => w.StartsWith("Nongenerato document date", StringComparison.Ordinal));
            }
            else
            {
                // Amounts parse as in Remember. Zero, magnitudes above 9999999999999, disagreeing
                // values, or a negative amount on a credit note leave the field unapplied.
                decimal?[] vs = selectedRules.Select(x => decimal.TryParse(x.Value, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : (decimal?)null).ToArray();
                if (vs.Any(v => v is null or 0m || Math.Abs(v.Value) > 9999999999999m) || vs.Distinct().Count() != 1 || (profile.Kind == "creditNote" && vs[0] < 0m)) { omitted.Add(g.Key); continue; }
                decimal v = vs[0]!.Value;
                if (g.Key == fieldNumber)
                {
                    // The amount is placed only on a document with one line and, when converted,
                    // one conversion line. That line must be plain, with no adjustments, stamp
                    // charge or document adjustment.
                    if (data.Linee.Count != 1 || f.CurrencyConversion is not null &&
                        f.CurrencyConversion.Lines.Count != 1) { omitted.Add(g.Key); continue; }
                    Linea source = data.Linee[0];
                    if (source.Adjustments.Count > 0 || source.IsStampCharge || source.IsDocumentAdjustment) { omitted.Add(g.Key); continue; }
                    // The line is rebuilt as one unit at the found amount, carrying over number,
                    // description, VAT rate, unit, nature, reference and withholding; other
                    // properties of the old line are not carried over.
                    data.Linee[0] = new Linea
                    {
                        Numero = source.Numero, Descrizione = source.Descrizione, Quantita = 1, PrezzoUnitario = v,
                        AliquotaIva = source.AliquotaIva, UnitaMisura = source.UnitaMisura, Natura = source.Natura,
                        Riferimento = source.Riferimento, Withholding = source.Withholding
                    };
                    draft.Proposal.OriginalNet = v;
                    if (f.CurrencyConversion is { } conversion)
                    {
                        if (conversion.Lines.Count != 1)
                        {
                            omitted.Add(g.Key); continue;
                        }
                        conversion.Lines[0].Quantity = 1;
                        conversion.Lines[0].UnitPrice = v;
                        // Rate, rate date, source and previous-date reason are cleared and the
                        // conversion is marked unreviewed, so it must be reviewed again for the
                        // new amount.
                        conversion.UnitsPerEuro = 0m;
                        conversion.RateDate = default;
                        conversion.RateSource = string.Empty;
                        conversion.PreviousDateReason = string.Empty;
                        conversion.Reviewed = false;
                    }
                    if (f.Variation is { } variation)
                    {
                        // Only a single original line is rewritten; the variation is marked
                        // unreviewed either way.
                        if (variation.OriginalLines.Count == 1)
                        {
                            variation.OriginalLines[0].Quantity = 1;
                            variation.OriginalLines[0].UnitPrice = v;
                        }
                        variation.Reviewed = false;
                    }
                    draft.Proposal.Warnings.RemoveAll(w => w.StartsWith("Nongenerato invoice is incomplete", StringComparison.Ordinal));
                    draft.Proposal.Warnings.RemoveAll(w => w.StartsWith("Nongenerato note must", StringComparison.Ordinal));
                }
                else
                {
                    // The total is written to the proposal and mirrored to the conversion and
                    // variation where present.
                    draft.Proposal.OriginalTotal = v;
                    if (f.CurrencyConversion is { } conversion) conversion.OriginalTotal = v;
                    if (f.Variation is { } variation) variation.OriginalTotal = v;
                }
            }
            selected.Add(g.Key);
        }
        draft.Proposal.Warnings.RemoveAll(w => w.StartsWith("Foreign PDF format not selected", StringComparison.Ordinal));
        // The summary goes first among the warnings, replacing any earlier not-selected notice,
        // and lists applied and skipped fields by their display labels.
        draft.Proposal.Warnings.Insert(0, $"Foreign PDF format selected: {profile.Display} ({profile.UpdatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}). Applied: {string.Join(", ", selected.Select(FieldLabel))}. Format not selected: {string.Join(", ", omitted.Select(FieldLabel))}. Source text shown below.");
        if (selected.Count > 0)
        {
            // Clearing the approved hash and review flags forces a fresh review. Remember refuses
            // this draft until it is approved again for the changed data.
            draft.ApprovedHash = string.Empty;
            f.ScopeConfirmed = false;
            if (f.CurrencyConversion is { } conversion) conversion.Reviewed = false;
            if (f.Variation is { } variation) variation.Reviewed = false;
        }
        return selected.Count > 0;
    }

    /// <summary>
    /// Yields one value per matching word. With a previous label, it yields the word after a word
    /// equal to that label, ignoring case; otherwise it yields the trimmed capture from each word.
    /// </summary>
    private static IEnumerable<string> Values(ForeignPdfFieldRule profile, string[] words)
    {
        for (var index = 0; index < words.Length; index++)
        {
            if (profile.PreviousLabel.Length > 0)
            {
                if (index > 0 && words[index - 1].Equals(profile.PreviousLabel, StringComparison.OrdinalIgnoreCase))
                {
                    yield return words[index];
                }
                continue;
            }
            // The pattern joins three pieces from Cfg.__S with the escaped prefix and suffix, and
            // group 1 of the match is taken as the value.
            var match = System.Text.RegularExpressions.Regex.Match(words[index],
                Cfg.__S(624653777) + EscapeForPattern(profile.Prefix) + Cfg.__S(624653728) +
                EscapeForPattern(profile.Suffix) + Cfg.__S(624674512),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                RegexTimeout);
            if (match.Success)
            {
                yield return match.Groups[1].Value.Trim();
            }
        }
    }
}
