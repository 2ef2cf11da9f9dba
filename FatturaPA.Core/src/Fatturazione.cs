/*
 * Validates the record that backs a TD17, TD18 or TD19 self-issued document for a foreign
 * supplier, and searches embedded geography data. ForeignIntegration.Validate first runs the
 * reverse-charge checks. It then checks parties, numbers, dates, line signs and excluded features,
 * and passes currency checks to CurrencyConversion and variation checks to ForeignVariation.
 * ForeignVariation rebuilds the expected euro lines from its OriginalLines and requires them to
 * equal the document lines position by position. GeographyCatalog loads countries when the class
 * is first used and loads birthplaces only on the first search.
 */
namespace FatturaPA.Core;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public sealed class ForeignIntegration
{
    /// <summary>
    /// Validate requires an Italian issuer with a valid partita IVA that equals the Cessionario's.
    /// </summary>
    public Company Issuer { get; set; } = new();
    public DateTime ReceivedAt { get; set; }
    public DateTime OperationAt { get; set; }
    public string OriginalNumber { get; set; } = string.Empty;
    public DateTime OriginalDate { get; set; }
    public string OriginalSdiId { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string SourceHash { get; set; } = string.Empty;
    /// <summary>
    /// When this is not "EUR", Validate requires CurrencyConversion, and ForeignVariation compares
    /// the document against ConvertLines instead of EuroLines.
    /// </summary>
    public string SourceCurrency { get; set; } = "EUR";
    public bool ScopeConfirmed { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ForeignCurrencyConversion? CurrencyConversion { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ForeignVariation? Variation { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ForeignCorrection? Correction { get; set; }

    public static class VariationKind { public const string Discount = "18.3"; }

    /// <summary>
    /// For any other type code, Validate rejects a non-null ForeignIntegration and skips every
    /// other check here.
    /// </summary>
    public static bool Supported(string type) => type is "TD17" or "TD18" or "TD19";

    /// <summary>
    /// The match is exact and case-sensitive against the fixed space-separated list, so a lowercase
    /// or empty code gives false.
    /// </summary>
    public static bool Eu(string country)
        => "AT BE BG CY CZ DE DK EE ES FI FR GR HR HU IE IT LT LU LV MT NL PL PT RO SE SI SK"
            .Split(' ', StringSplitOptions.None)
            .Contains(country);

    /// <summary>
    /// Picks whether ReceivedAt or OperationAt drives ReferenceDate, DueDate and the invoice-date
    /// rule in Validate.
    /// </summary>
    public bool UsesReceipt(FatturaData f) =>
        Eu(f.Cedente.Nazione) ||
        (f.Documento.TipoDocumento == "TD19" && f.Cedente.Nazione == "FR");

    public DateTime ReferenceDate(FatturaData f) =>
        UsesReceipt(f) ? ReceivedAt.Date : OperationAt.Date;

    /// <summary>
    /// Resets the day to 1, adds a month, then adds 14 days, so the result is always the 15th of
    /// the following month; a reference date of 31 January gives 15 February.
    /// </summary>
    public DateTime DueDate(FatturaData f)
    {
        var d = ReferenceDate(f);
        return new DateTime(d.Year, d.Month, 1).AddMonths(1).AddDays(14);
    }

    public string Declaration => "Integrazione riferita a operazione non soggetta ad Iva ai sensi dell'art. 17, comma 2, del decreto delle integrazioni e delle autofatture";

    /// <summary>
    /// Reverse-charge validation runs for every document type; only the date part of today is used,
    /// and it defaults to DateTime.Today.
    /// </summary>
    public static void Validate(FatturaData f, DateTime? today = null)
    {
        InternalReverseCharge.Validate(f, today);
        if (!Supported(f.Documento.TipoDocumento))
        {
            if (f.ForeignIntegration is not null)
                throw new InvalidOperationException("I dati di integrazione sono ammessi solo per TD17, TD18 o TD19.");
            return;
        }
        var i = f.ForeignIntegration ?? throw new InvalidOperationException("Registro TD17/TD18/TD19 obbligatorio.");
        var t = (today ?? DateTime.Today).Date;
        Require(i.ScopeConfirmed, "Confermare che non esistono fatture quietanzate");
        Require(i.Issuer.Nazione == "IT" && FiscalIdentifierValidator.PartitaIvaError(i.Issuer.PartitaIva) is null, "Cedente integratore non valido");
        Require(f.Cessionario.Nazione == "IT" && f.Cessionario.PartitaIva == i.Issuer.PartitaIva, "L'integratore deve coincidere con il Cessionario");
        Require(Regex.IsMatch(f.Cedente.Nazione, "^[A-Z]{2}$") && f.Cedente.Nazione != "IT", "Soggetto estero obbligatorio");
        Require(Regex.IsMatch(f.Cedente.PartitaIva, "^[A-Za-z0-9]{1,28}$"), "Identificativo fiscale estero obbligatorio");
        Require(!string.IsNullOrWhiteSpace(f.Cedente.Denominazione) && !string.IsNullOrWhiteSpace(f.Cedente.Indirizzo) && !string.IsNullOrWhiteSpace(f.Cedente.Comune), "Denominazione, indirizzo e comune esatti obbligatori");
        Require(f.Cedente.RegimeFiscale == "RF19", "Cedente straniero richiede RF19");
        Require(f.Documento.TipoDocumento != "TD18" || Eu(f.Cedente.Nazione), "TD18 richiede cedente EU");
        Require(f.Documento.Divisa == "EUR", "La Divisa nel percorso Euro dev'essere EUR");
        // A non-euro source must carry a conversion, which validates itself against the same day;
        // a euro source must not carry one.
        if (i.SourceCurrency != "EUR")
            (i.CurrencyConversion ?? throw new InvalidOperationException("Conversione valutaria obbligatoria")).Validate(f, t);
        else
            Require(i.CurrencyConversion is null, "EURInfo ammesso solo con valuta gemella diversa da EUR");
        // Only the trimmed original number's length is used; the document number must start and
        // end with a letter or digit, may contain / . _ - in between, and has at most 20
        // characters.
        var originalLength = i.OriginalNumber.Trim().Length;
        Require(originalLength > 0 && originalLength <= 20 && Regex.IsMatch(f.Documento.Numero, "^[A-Za-z0-9](?:[A-Za-z0-9/._-]*[A-Za-z0-9])?$") && f.Documento.Numero.Length <= 20, "Numero nativo deve avere al massimo 20 caratteri e non vuoto");
        // An empty SdI id is accepted; any other value must be exactly 16 digits.
        Require(i.OriginalSdiId.Length == 0 || Regex.IsMatch(i.OriginalSdiId, @"^\d{16}$"), "SdI TD18/TD19 deve avere 16 cifre");
        // The required order is OriginalDate ≤ ReceivedAt ≤ today, and OperationAt must be set and
        // not after today.
        Require(i.OriginalDate != default && i.OriginalDate.Date <= t && i.ReceivedAt.Date >= i.OriginalDate.Date && i.ReceivedAt.Date <= t && i.OperationAt != default && i.OperationAt.Date <= t, "Date certe non future e coerenti");
        // On the receipt path, the document date only has to fall in the same month and year as
        // ReceivedAt; otherwise it must be the same day as OperationAt.
        Require(f.Documento.Data.Date <= t && (!i.UsesReceipt(f) ? f.Documento.Data.Date == i.OperationAt.Date : (f.Documento.Data.Year == i.ReceivedAt.Year && f.Documento.Data.Month == i.ReceivedAt.Month)), "La data fattura segue operazione/ricevuta");
        // The variation is validated before its Sign is read; with no variation the sign is 1.
        if (i.Variation is not null) i.Variation.Validate(f, t);
        i.Correction?.Validate(f);
        var sign = i.Variation?.Sign ?? 1;
        // Since the price must equal sign*|price|, prices are ≤ 0 for 18.3 and ≥ 0 otherwise.
        Require(f.Linee.Count > 0 && f.Linee.All(l => decimal.Round(l.PrezzoUnitario, 8) == l.PrezzoUnitario && l.PrezzoUnitario == sign * Math.Abs(l.PrezzoUnitario)), "Percorso Euro: ogni riga deve restare 0 o avere la stessa aliquota con segno ammesso");
        // At least one line must have a non-zero price, and no document rounding is allowed.
        Require(f.Linee.Any(l => l.PrezzoUnitario != 0) && f.DocumentRounding == 0, "Percorso Euro richiede TotalePrezzi ZERO e ArrotondamentoTotaleDocumento 0.00000000");
        // All of these document features must be absent or at their defaults.
        Require(f.Withholdings.Count == 0 && f.Contributions.Count == 0 && f.DocumentAdjustments.Count == 0 &&
            f.InvoicedAdvances.Count == 0 && f.RelatedInvoice is null &&
            f.VatPayment.Code == VatPayment.Immediate && f.Stamp.Mode != StampMode.Apply && !f.HasStamp,
            "Percorso Euro: non usare ritenute, contributi, rettifiche, acconti fatturati, collegamenti documenti, esigibilità IVA o bollo da questa funzione");
    }

    /// <summary>
    /// The first failing condition throws, so callers report only one message per run.
    /// </summary>
    internal static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}

public sealed partial class ForeignVariation
{
    /// <summary>
    /// The default "18.3" gives Sign -1; Validate accepts only "18.3" and "18.4", and "18.4" gives
    /// Sign 1.
    /// </summary>
    public string Kind { get; set; } = "18.3";
    [JsonIgnore] public int Sign => Kind == "18.3" ? -1 : 1;
    [JsonIgnore] public string Label => Kind == "18.3" ? "indebita, segno negativo" : "correttiva in aumento, segno positivo";
    public string TargetPath { get; set; } = string.Empty;
    public string TargetHash { get; set; } = string.Empty;
    public string IntegrationNumber { get; set; } = string.Empty;
    public DateTime IntegrationDate { get; set; }
    public string IntegrationSdiId { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime OriginalRateBasisDate { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool Reviewed { get; set; }
    public decimal? OriginalTotal { get; set; }
    public List<ForeignCurrencyLine> OriginalLines { get; set; } = new();

    /// <summary>
    /// Numero is the 1-based position, and the sign is forced onto the price's magnitude, so with
    /// Sign -1 a price of 50 or -50 both become -50.
    /// </summary>
    public List<Linea> EuroLines() => OriginalLines.Select((l, i) => new Linea
    {
        Numero = i + 1,
        Descrizione = l.Description,
        Quantita = l.Quantity,
        PrezzoUnitario = Sign * Math.Abs(l.UnitPrice),
        AliquotaIva = l.VatRate
    }).ToList();

    public void Validate(FatturaData f, DateTime today)
    {
        // Rejected unless the kind is accepted and Reviewed has been set.
        if (Kind is not "18.3" and not "18.4" || !Reviewed)
            throw new InvalidOperationException("Integrazione/autofattura estera manuale non confermata");
        // The hash must be 64 lowercase hex characters and both numbers 1–20 characters long; the
        // dereference of ForeignIntegration relies on this being called only after it was checked
        // as non-null.
        if (TargetPath.Length == 0 || !Regex.IsMatch(TargetHash, "^[0-9a-f]{64}$")
            || IntegrationNumber.Length is > 20 or 0 || InvoiceNumber.Length is > 20 or 0
            || IntegrationDate == default || InvoiceDate == default || InvoiceDate.Date > f.ForeignIntegration!.OriginalDate.Date
            || IntegrationDate.Date > f.Documento.Data.Date || IntegrationDate.Date > today.Date)
            throw new InvalidOperationException("Documento/hash origine e date variazione obbligatori");
        if (IntegrationSdiId.Length > 0 && !Regex.IsMatch(IntegrationSdiId, @"^\d{16}$"))
            throw new InvalidOperationException("SdI variazione non valido");
        if (string.IsNullOrWhiteSpace(Reason) || Reason.Length > 180 || Reason.Any(char.IsControl))
            throw new InvalidOperationException("Motivazione obbligatoria max 180 caratteri");
        // Allows 1–1000 lines; each needs a description of 1–1000 characters, a positive quantity,
        // a rate ValidRate accepts, and a code and unit with no control characters.
        if (OriginalLines.Count == 0 || OriginalLines.Count > 1000 ||
            OriginalLines.Any(l => l.Description.Length ==0 || l.Description.Length > 1000 || l.Quantity <= 0 ||
                l.VatRate < 0 || !ValidRate(l.VatRate) || l.Code?.Any(char.IsControl) == true) ||
            OriginalLines.Any(l => l.Unit?.Any(char.IsControl) == true) || OriginalLines.Any(l => l.Code?.Length > 35))
            throw new InvalidOperationException("Righe originali in valuta non valide");
        // The total is optional; when set it must be non-zero, may be negative only for "18.3",
        // must not exceed 9999999999999 in magnitude, and may have at most 8 decimals.
        if (OriginalTotal is { } total && (total == 0 || (total < 0 && Kind != "18.3") || Math.Abs(total) > 9999999999999m || Math.Round(total, 8) != total))
            throw new InvalidOperationException("Totale originale in valuta non valido");
        var expected = f.ForeignIntegration.SourceCurrency == "EUR" ? EuroLines() : f.ForeignIntegration.CurrencyConversion!.ConvertLines(Sign);
        // Only description, quantity, price and rate are compared, position by position; any
        // difference or count mismatch throws.
        if (expected.Count != f.Linee.Count || expected.Where((l, i) => !(l.Descrizione == f.Linee[i].Descrizione &&
            l.Quantita == f.Linee[i].Quantita && l.PrezzoUnitario == f.Linee[i].PrezzoUnitario &&
            l.AliquotaIva == f.Linee[i].AliquotaIva)).Any()) throw new InvalidOperationException("Le righe in euro non coincidono esattamente con quelle convertite dalla valuta originale");
        var conversion = f.ForeignIntegration.CurrencyConversion;
        // Conversion lines must mirror OriginalLines position by position; Natura makes "N2" and
        // "N2.2" equal, a null unit equals an empty one, and customs data must pass validation on
        // both sides and match.
        if (conversion is not null && (conversion.Lines.Count != OriginalLines.Count || conversion.Lines.Where((l, i) => !(l.Description == OriginalLines[i].Description &&
            (OriginalLines[i].Quantity == 0 && l.Quantity == 0 || l.Quantity == OriginalLines[i].Quantity) &&
            l.UnitPrice == OriginalLines[i].UnitPrice && l.VatRate == OriginalLines[i].VatRate &&
            Natura(l.Code) == Natura(OriginalLines[i].Code) && (l.Unit ?? "") == (OriginalLines[i].Unit ?? "") &&
            FiscalIdentifierValidator.CustomsError(l.Customs) is null && FiscalIdentifierValidator.CustomsError(OriginalLines[i].Customs) is null &&
            l.Customs == OriginalLines[i].Customs)).Any()))
            throw new InvalidOperationException("Le righe originali in valuta non coincidono con la conversione BCE");
    }

    /// <summary>
    /// Maps "N2" to "N2.2" and null to empty; any other value is returned unchanged.
    /// </summary>
    static string Natura(string? value) => value is "N2" ? "N2.2" : value ?? "";

    static bool HasNoControlChars(string? s)=>s?.Any(char.IsControl)==false;
    /// <summary>
    /// Rates are percentages, so 22% is 22m. Decimal equality means 22.0m also matches.
    /// </summary>
    static bool ValidRate(decimal value) => value / 100m is 0 or 0.01m or 0.02m or 0.04m or 0.05m or 0.08m or 0.10m or 0.22m or 0.24m or 0.50m;
}

public static class GeographyCatalog
{
    /// <summary>
    /// Runs during type initialization, so a missing or invalid countries resource surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    public static IReadOnlyList<Country> Countries { get; } = Load<Country>("countries.json");
    /// <summary>
    /// Lazy defers reading births.json until the first search.
    /// </summary>
    static readonly Lazy<List<BirthPlace>> places = new(() => Load<BirthPlace>("births.json"));
    static List<T> Load<T>(string name)
    {
        // The resource name is "FatturaPA.Core." followed by the file name.
        using var stream = typeof(GeographyCatalog).Assembly.GetManifestResourceStream("FatturaPA.Core." + name) ?? throw new InvalidOperationException("Risorsa geografica non trovata");
        return JsonSerializer.Deserialize<List<T>>(stream) ?? throw new InvalidOperationException("Risorsa geografica non valida");
    }

    /// <summary>
    /// Decomposes to FormD, drops non-spacing marks and upper-cases invariantly, so "Forlì" becomes
    /// "FORLI".
    /// </summary>
    public static string SearchKey(string text) => new string(text.Normalize(System.Text.NormalizationForm.FormD)
        .Where(ch => char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray()).ToUpperInvariant();
    public static IReadOnlyList<BirthPlace> Search(string query, DateTime birthDate, bool foreign)
    {
        var key = SearchKey(query.Trim());
        // Keys shorter than two characters return an empty result without loading the birthplace
        // data.
        if (key.Length < 2)
            return Array.Empty<BirthPlace>();
        // Foreign results need a 5-character code and a nation other than "ITALIA". Domestic
        // results need a 4-character code, and the entry with province "EE" and code "L219" is
        // kept only from the coded cutoff date onward. Results are de-duplicated, sorted by key
        // and capped at 100.
        return places.Value.Where(p => p.Search.Contains(key) && (foreign ? p.Code.Length == 5 && p.Nation != "ITALIA"
                : p.Code.Length == 4 && (p.Province != "EE" || p.Code != "L219" || birthDate >= new DateTime(2017, 8, 31))))
            .DistinctBy(p => (p.Name, p.Province, p.Code)).OrderBy(p => p.Search).Take(100).ToList();
    }
}
