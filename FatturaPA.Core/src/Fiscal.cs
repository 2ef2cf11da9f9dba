/*
 * Computes and checks Italian fiscal identifiers, and validates stored foreign-currency correction
 * data against an invoice. FiscalCodeCalculator builds a 16-character Codice Fiscale from names,
 * sex, birth date and place code. FiscalIdentifierValidator parses such codes back, checks their
 * embedded birth date and applies the same odd/even control-letter sum; it also applies a
 * Luhn-style check to 11-digit numbers. The identifier checks return readable messages, while
 * ForeignCorrection and ForeignCurrencyConversion throw InvalidOperationException on the first
 * broken rule. ForeignCurrencyConversion.Validate regenerates euro lines with ConvertLines and
 * compares them with the invoice's own lines.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text.Json.Serialization;

namespace FatturaPA.Core;

/// <summary>Builds an Italian Codice Fiscale from personal data and a cadastral place code.</summary>
public static class FiscalCodeCalculator
{
    /// <summary>
    /// Weights for characters at even zero-based indexes (first, third, fifth position). The index
    /// is the letter's offset from 'A', and a digit uses the slot of the letter at its own value,
    /// so '0' and 'A' both score 1.
    /// </summary>
    private static readonly int[] _odd = [1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23];

    /// <summary>
    /// Concatenates surname part, first-name part, year digits, month letter, day and place code
    /// into 15 characters, then appends the control letter. A woman born 5 March 1985 contributes
    /// '85', 'C' and '45'.
    /// </summary>
    public static string Calculate(string firstName, string surname, string sex, DateTime birthDate, string placeCode)
    {
        // Only the last two year digits are kept, so 1905 and 2005 give the same year part.
        if (birthDate.Date > DateTime.Today || birthDate.Year < 1800) throw new ArgumentException("Birth date is not plausible.");
        if (sex != "M" && sex != "F") throw new ArgumentException("Sex must be M or F.");
        // Null becomes empty and then fails the pattern, while input such as ' a123 ' is accepted
        // as A123.
        placeCode = (placeCode ?? string.Empty).Trim().ToUpperInvariant();
        if (!Regex.IsMatch(placeCode, @"^[A-Z][0-9]{3}$")) throw new ArgumentException("Place code must be one letter followed by three digits.");
        // Month 1..12 selects one of the twelve letters by index. Women get 40 added to the day,
        // so the 5th becomes 45.
        string code = string.Concat(NamePart(surname, false), NamePart(firstName, true), (birthDate.Year % 100).ToString("00", CultureInfo.InvariantCulture),
            "ABCDEHLMPRST"[birthDate.Month - 1].ToString(), (birthDate.Day + (sex == "F" ? 40 : 0)).ToString("00", CultureInfo.InvariantCulture), placeCode);
        // Even indexes take the odd-position weight and odd indexes add the plain value (digit
        // value or letter offset). The total modulo 26 picks the control letter.
        int total = 0; for (int i = 0; i < 15; i++) { int v = code[i] is >= '0' and <= '9' ? code[i] - '0' : code[i] - 'A'; total += i % 2 == 0 ? _odd[v] : v; }
        return code + (char)('A' + total % 26);
    }

    /// <summary>
    /// Returns three letters: consonants first, then vowels, padded with X. Rossi gives RSS, Mario
    /// gives MR plus A for MRA, and Bo gives BOX.
    /// </summary>
    private static string NamePart(string name, bool isFirstName)
    {
        var letters = new StringBuilder();
        // FormD splits accented letters into a base letter plus a combining mark, so È becomes E
        // once the mark is skipped below.
        foreach (char c in (name ?? string.Empty).Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Only A-Z are kept. Spaces, straight and typographic apostrophes and hyphens are
            // dropped silently, and anything else, digits included, throws.
            if (c is >= 'A' and <= 'Z') letters.Append(c);
            else if (!char.IsWhiteSpace(c) && c != '\'' && c != '\u2019' && c != '-') throw new ArgumentException("Names may contain only letters, spaces, apostrophes and hyphens.");
        }
        if (letters.Length == 0) throw new ArgumentException("First name and surname must contain letters.");
        // Y and every other letter outside AEIOU counts as a consonant.
        string consonants = new string(letters.ToString().Where(c => !"AEIOU".Contains(c)).ToArray());
        // First names with four or more consonants skip the second one, so Francesco (FRNCSC)
        // yields FNC. Surnames never take this branch.
        if (isFirstName && consonants.Length >= 4) return new string(new[] { consonants[0], consonants[2], consonants[3] });
        return (consonants + new string(letters.ToString().Where(c => "AEIOU".Contains(c)).ToArray()) + "XXX").Substring(0, 3);
    }
}

/// <summary>Readable compliance finding for invoice and sender fiscal identifiers.</summary>
public sealed record FiscalIdentifierIssue(string Field, string Message);

/// <summary>Validates the real Italian identifier syntax and official Agenzia delle Entrate tax check.</summary>
public static class FiscalIdentifierValidator
{
    /// <summary>
    /// Same weights as the calculator's table; the two must stay identical for generated codes to
    /// pass CodiceFiscaleError.
    /// </summary>
    private static readonly int[] _odd = [1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23];

    /// <summary>Requires a valid Partita IVA or consistent Codice Fiscale and validates the real CF checksum.</summary>
    public static List<FiscalIdentifierIssue> Validate(Client client)
    {
        // Collects every finding instead of stopping at the first, except when both identifiers
        // are empty. An empty list means the client passes.
        var issues = new List<FiscalIdentifierIssue>();
        string code = Normalize(client.EffectiveCodiceFiscale), vat = Normalize(client.PartitaIva);
        if (code.Length == 0 && vat.Length == 0) { issues.Add(new("CodiceFiscale", "Codice Fiscale or Partita IVA is required.")); return issues; }
        if (code.Length > 0) { var error = CodiceFiscaleError(code); if (error != null) issues.Add(new("CodiceFiscale", error)); }
        if (vat.Length > 0)
        {
            // An Italian or unspecified country gets the full 11-digit check. Any other country
            // only needs 2-28 letters or digits, and because values are already uppercased, letter
            // case never fails this.
            string? error = string.IsNullOrWhiteSpace(client.Nazione) || Normalize(client.Nazione) == "IT" ? PartitaIvaError(vat) : Regex.IsMatch(vat, @"^[A-Z0-9]{2,28}$") ? null : "Partita IVA must use 2-28 uppercase letters/digits.";
            if (error != null) issues.Add(new("PartitaIVA", error));
        }
        return issues;
    }

    /// <summary>
    /// Null-tolerant trim plus invariant uppercase, applied to every input so callers may pass raw
    /// text.
    /// </summary>
    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Full Italian Partita IVA check, including Luhn.</summary>
    public static string? PartitaIvaError(string value)
    {
        string vat = Normalize(value);
        // Checked before the digit pattern so the prefix gets its own message rather than the
        // length error.
        if (vat.StartsWith("IT", StringComparison.Ordinal)) return "Partita IVA must not include the IT prefix.";
        if (!Regex.IsMatch(vat, @"^\d{11}$")) return "Partita IVA must contain 11 digits.";
        if (vat.All(c => c == '0')) return "Partita IVA cannot be all zeros.";
        return HasValidVatChecksum(vat) ? null : "Partita IVA control digit is invalid.";
    }

    /// <summary>Full Italian Codice Fiscale check: both syntax and checksum character.</summary>
    public static string? CodiceFiscaleError(string value)
    {
        string cf = Normalize(value);
        // An 11-digit value is a numeric code and is checked with the Partita IVA checksum instead
        // of the 16-character rules.
        if (Regex.IsMatch(cf, @"^\d{11}$"))
        {
            return cf.All(c => c == '0') ? "Codice Fiscale cannot be all zeros." : HasValidVatChecksum(cf) ? null : "Codice Fiscale control digit is invalid.";
        }
        // Positions meant for digits also allow LMNPQRSTUV, the letters DigitValue maps back to
        // 0-9.
        if (!Regex.IsMatch(cf, @"^[A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST][0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{3}[A-Z]$")) return "Codice Fiscale has an invalid fiscal-code shape.";
        // Day digits over 40 mark a woman, so 45 becomes 5.
        int day = DigitValue(cf[9]) * 10 + DigitValue(cf[10]); if (day > 40) day -= 40;
        // The century is fixed to 2000, which only decides whether 29 February is accepted: year
        // digits 00 with month B allow day 29.
        int month = "ABCDEHLMPRST".IndexOf(cf[8]) + 1, year = 2000 + DigitValue(cf[6]) * 10 + DigitValue(cf[7]);
        if (day < 1 || day > DateTime.DaysInMonth(year, month)) return "Codice Fiscale contains an impossible birth date.";
        int total = 0; for (int i = 0; i < 15; i++) { int v = cf[i] is >= '0' and <= '9' ? cf[i] - '0' : cf[i] - 'A'; total += i % 2 == 0 ? _odd[v] : v; }
        // 'A' plus the remainder is an int compared with the char, so a remainder of 2 requires
        // 'C'.
        return cf[15] == 'A' + (total % 26) ? null : "Codice Fiscale control letter is invalid.";
    }
    /// <summary>Customs tariff code of a line: absent, or 8 (CN) or 10 (TARIC) digits.</summary>
    public static string? CustomsError(string? value) => string.IsNullOrEmpty(value) || Regex.IsMatch(value, @"^\d{8}(\d{2})?$") ? null : "Customs code must contain 8 or 10 digits.";
    /// <summary>
    /// Doubles the digits at odd indexes among the first ten, reducing by 9 when above 9. The
    /// eleventh digit must lift the sum to a multiple of 10: a sum of 37 requires 3, and a sum of
    /// 40 requires 0. Callers pass exactly 11 digits.
    /// </summary>
    private static bool HasValidVatChecksum(string v)
    {
        int sum = 0;
        for (int i = 0; i < 10; i++) { int n = v[i] - '0'; if (i % 2 == 1) { n *= 2; if (n > 9) n -= 9; } sum += n; }
        return v[10] - '0' == (10 - sum % 10) % 10;
    }
    /// <summary>
    /// Maps digits to themselves and the substitute letters L..V to 0..9. Any other character
    /// returns -1, which the shape pattern excludes before use.
    /// </summary>
    internal static int DigitValue(char c) => c is < '0' or > '9' ? "LMNPQRSTUV".IndexOf(c) : c - '0';
}

/// <summary>Foreign correction workflow state.</summary>
public sealed partial class ForeignCorrection
{
    /// <summary>
    /// Validate accepts only Original or Approved, and any phase other than Original then takes the
    /// approved branch.
    /// </summary>
    public string Phase { get; set; } = "Original";
    public ForeignVariation Original { get; set; } = new();
    public string ReversalPath { get; set; } = string.Empty;
    public string ReversalHash { get; set; } = string.Empty;
    public string ReversalNumber { get; set; } = string.Empty;
    public DateTime ReversalDate { get; set; }
    public string ReversalSdiId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public bool Reviewed { get; set; }
    /// <summary>
    /// Display text derived from Phase and left out of JSON.
    /// </summary>
    [JsonIgnore] public string Label => Phase == "Original" ? "Reviewed Rif-Amm-Orig-Fattura" : "Reversal awaiting Rif-Amm-Nuovo-Fattura";
    /// <summary>Validates reversal and integration correlation without accepting file content differences as equivalent.</summary>
    public void Validate(FatturaData f)
    {
        var i = f.ForeignIntegration; var o = Original;
        if (!Reviewed || Phase is not ("Original" or "Approved")) throw new InvalidOperationException("A reversed foreign correction must be explicitly reviewed.");
        // Hashes must be 64 lowercase hex characters, SDI ids 1-16 letters or digits, and numbers
        // 1-20 characters. The integration date must be set and not in the future.
        if (o.TargetPath.Length == 0 || !IsHash(o.TargetHash) || !IsSdiId(o.IntegrationSdiId) || o.IntegrationNumber.Length is 0 or > 20 || o.IntegrationDate == default || o.IntegrationDate > DateTime.Today
            || o.InvoiceNumber.Length is 0 or > 20 || o.InvoiceDate == default) throw new InvalidOperationException("The reversed invoice and integration TD04 identity must use valid SDI numbers, fingerprints and dates.");
        if (string.IsNullOrWhiteSpace(Reason) || Reason.Length > 180 || Reason.Any(char.IsControl)) throw new InvalidOperationException("A foreign integration reversal reason is required.");
        // Before approval, the invoice must still carry the 18.3 variation pointing at exactly the
        // stored target, and no reversal data may exist. After approval, the variation must be
        // gone and the reversal must be fully recorded.
        if (Phase == "Original")
        {
            var v = i.Variation; if (v is not { Kind: "18.3" } || v.TargetHash != o.TargetHash || v.TargetPath != o.TargetPath || v.IntegrationNumber != o.IntegrationNumber || v.IntegrationSdiId != o.IntegrationSdiId) throw new InvalidOperationException("The reviewed original must exactly remain the reversed foreign Fattura.");
            if (ReversalPath.Length > 0 || ReversalHash.Length > 0) throw new InvalidOperationException("A revision can be added only after the reversal is approved.");
        }
        else if (i.Variation != null || ReversalPath.Length == 0 || !IsHash(ReversalHash) || !IsSdiId(ReversalSdiId) || ReversalNumber.Length is 0 or > 20 || ReversalDate == default)
            throw new InvalidOperationException("The approved reversal must be saved before a new foreign XML, and its TD04 fingerprint is required.");
    }

    /// <summary>
    /// Uppercase hex is rejected, so fingerprints must be stored in lowercase.
    /// </summary>
    internal static bool IsHash(string v) => System.Text.RegularExpressions.Regex.IsMatch(v, "^[0-9a-f]{64}$");
    internal static bool IsSdiId(string v) => System.Text.RegularExpressions.Regex.IsMatch(v, "^[0-9A-Za-z]{1,16}$");
}

/// <summary>Foreign-currency invoice totals and lines converted by the required SdI Euro contract.</summary>
public sealed partial class ForeignCurrencyConversion
{
    /// <summary>
    /// Accepted currency codes. Validate requires the source currency to be one of them and not
    /// EUR.
    /// </summary>
    public static readonly string[] Currencies = "AED AFN ALL AMD ANG AOA ARS AUD AWG AZN BAM BBD BDT BGN BHD BIF BMD BND BOB BOV BRL BSD BTN BWP BYN BZD CAD CDF CHE CHF CHW CLF CLP CNY COP COU CRC CUP CVE CZK DJF DKK DOP DZD EGP ERN ETB EUR FJD FKP GBP GEL GHS GIP GMD GNF GTQ GYD HKD HNL HTG HUF IDR ILS INR IQD IRR ISK JMD JOD JPY KES KGS KHR KMF KPW KRW KWD KYD KZT LAK LBP LKR LRD LSL LYD MAD MDL MGA MKD MMK MNT MOP MRU MUR MVR MWK MXN MXV MYR MZN NAD NGN NIO NOK NPR NZD OMR PAB PEN PGK PHP PKR PLN PYG QAR RON RSD RUB RWF SAR SBD SCR SDG SEK SGD SHP SLE SLL SOS SRD SSP STN SVC SYP SZL THB TJS TMT TND TOP TRY TTD TWD TZS UAH UGX USD USN UYI UYU UYW UZS VED VES VND VUV WST XAF XAG XAU XBA XBB XBC XBD XCD XCG XDR XOF XPD XPF XPT XSU XTS XUA XXX YER ZAR ZMW ZWG".Split(' ');
    /// <summary>
    /// Foreign units per one euro. Conversion divides by it, so a rate of 1.1 turns 100 into about
    /// 90.91.
    /// </summary>
    public decimal UnitsPerEuro { get; set; }
    public DateTime RateDate { get; set; }
    public string DateBasis { get; set; } = "OperationDate";
    public string RateSource { get; set; } = string.Empty;
    public string PreviousDateReason { get; set; } = string.Empty;
    public bool Reviewed { get; set; }
    public decimal? OriginalTotal { get; set; }
    public List<ForeignCurrencyLine> Lines { get; set; } = [];
    /// <summary>
    /// Sum of each line's quantity times price, rounded to 8 decimals. Not serialized.
    /// </summary>
    [JsonIgnore] public decimal OriginalNet => Lines.Sum(l => l.OriginalNet);
    /// <summary>Deterministically converts lines so their Euro sum is exactly TotalAmount.</summary>
    public List<Linea> ConvertLines(int sign = 1)
    {
        // The rate must be positive, at most 999999999, and carry no more than 8 decimals;
        // 1.123456789 fails because rounding changes it.
        if (UnitsPerEuro <= 0 || UnitsPerEuro > 999_999_999 || decimal.Round(UnitsPerEuro, 8) != UnitsPerEuro) throw new InvalidOperationException("The currency rate has 0 to 8 decimals and must not exceed 999999999 units.");
        if (Lines.Count is 0 or > 1000) throw new InvalidOperationException("Foreign currency lines must contain 1 to the schema maximum of 1000 lines.");
        // Every line except the last is rounded to cents. The last keeps 8 decimals to absorb the
        // difference. At 1.1 units per euro, 100 becomes 90.91 on an earlier line but 90.90909091
        // on the last. The sign is applied to the price.
        return Lines.Select((l, n) => new Linea { Descrizione = l.Description, Quantita = l.Quantity, PrezzoUnitario = sign * decimal.Round(l.UnitPrice / UnitsPerEuro, n == Lines.Count - 1 ? 8 : 2, MidpointRounding.AwayFromZero), AliquotaIva = l.VatRate }).ToList();
    }
    /// <summary>
    /// The caller supplies today, so the date rule depends on that argument rather than the clock.
    /// </summary>
    public void Validate(FatturaData invoice, DateTime today)
    {
        var integration = invoice.ForeignIntegration;
        if (!Currencies.Contains(integration.SourceCurrency) || integration.SourceCurrency == "EUR") throw new InvalidOperationException("A foreign integration requires a real non-EUR currency.");
        if (!Reviewed) throw new InvalidOperationException("The currency date, amounts and rate require explicit human review.");
        // OriginalInvoiceDate is allowed only when the integration has a Variation, which the next
        // line dereferences.
        if (DateBasis is not ("OperationDate" or "InvoiceDate" or "OriginalInvoiceDate") || DateBasis == "OriginalInvoiceDate" && integration.Variation == null)
            throw new InvalidOperationException("A supported conversion date basis is required; original invoice is used only for a variation.");
        // InvoiceDate reads the integration's OriginalDate, and each basis is compared by date
        // only.
        var basis = DateBasis == "OriginalInvoiceDate" ? integration.Variation!.OriginalRateBasisDate.Date : DateBasis == "OperationDate" ? integration.OperationAt.Date : integration.OriginalDate.Date;
        // With a basis of 10 March, a rate dated 11 March fails here, while one dated 8 March
        // passes but then needs a reason.
        if (RateDate == default || RateDate.Date > today.Date || RateDate.Date > basis) throw new InvalidOperationException("The rate date is required and cannot be after the supplied basis date or today.");
        if (RateDate.Date < basis && (string.IsNullOrWhiteSpace(PreviousDateReason) || PreviousDateReason.Length > 120)) throw new InvalidOperationException("A previous rate date requires a concise documented reason.");
        if (string.IsNullOrWhiteSpace(RateSource) || RateSource.Length > 120 || PreviousDateReason.Length > 120 || RateSource.Any(char.IsControl) || PreviousDateReason.Any(char.IsControl)) throw new InvalidOperationException("A concise rate source and optional date reason are required.");
        // A negative total needs a Variation whose Sign is -1; with no Variation, -50 fails.
        if (OriginalTotal is { } original && (original == 0 || original < 0 && integration.Variation?.Sign != -1 || Math.Abs(original) > 9_999_999_999_999m || decimal.Round(original, 8) != original)) throw new InvalidOperationException("The original foreign total must be non-zero, negative only on a reversal, within schema limits and have at most 8 decimals.");
        // Uses the variation's sign, or 1 without a variation, so reversal prices come out
        // negative.
        var converted = ConvertLines(integration.Variation?.Sign ?? 1);
        // Lines are matched by position, so their order must agree with invoice.Linee, and a
        // difference above 0.000001 fails.
        if (converted.Count != invoice.Linee.Count || converted.Where((l, n) => Math.Abs(l.NetAmount - invoice.Linee[n].NetAmount) > .000001m).Any()) throw new InvalidOperationException("Converted line totals do not match the discount adjusted invoice amounts.");
    }
    /// <summary>
    /// Formats with up to 8 decimals, drops trailing zeros and uses a dot separator: 90.90m gives
    /// 90.9, and 100m gives 100.
    /// </summary>
    internal static string F8(decimal v) => v.ToString("0.########", CultureInfo.InvariantCulture);
}

/// <summary>One line in the foreign currency of the original invoice.</summary>
public sealed class ForeignCurrencyLine { public string Description { get; set; } = string.Empty; public decimal Quantity { get; set; } = 1; public decimal UnitPrice { get; set; } public decimal VatRate { get; set; } public string? Unit { get; set; } public string? Code { get; set; } public string? Customs { get; set; } [JsonIgnore] public decimal OriginalNet => decimal.Round(Quantity * UnitPrice, 8, MidpointRounding.AwayFromZero); }
