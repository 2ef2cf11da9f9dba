/*
 * Holds a proposed self-invoice built from the plain text of a foreign document, together with the
 * warnings for what could not be read. Parse does all the work. It finds the supplier's tax id and
 * name, the document number, date, currency and amounts through regular expressions, using
 * ExtractValue, ExtractLabeledValue, Amount and IsPlausibleText. It then passes the result to
 * ForeignIntegrationDocuments.Create as a TD17 document with a single line.
 */
using System.Text.RegularExpressions;
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class ForeignPdfProposal
{
    public FatturaData Data { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string Block { get; set; } = string.Empty;
    public decimal? OriginalNet { get; set; }
    public decimal? OriginalTotal { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("SuggestedDocumentType")] public string? SuggestedDocumentType { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("SuggestedVatRate")] public decimal? SuggestedVatRate { get; set; }

    /// <summary>
    /// Reads a foreign invoice's text into a self-invoice proposal for company: supplier, number,
    /// date, currency and one line with the net amount. What cannot be read is left for the review
    /// and listed in Warnings; a text with no usable content sets Block.
    /// </summary>
    public static ForeignPdfProposal Parse(string text, Company company, string sourcePath, string sourceHash)
    {
        var result = new ForeignPdfProposal();
        var supplier = new Company { RegimeFiscale = AppTexts.ForeignIntegrationRegime, CodiceDestinatario = string.Empty };
        // The supplier id is the first labelled VAT/tax id that is not the company's own.
        foreach (Match m in Regex.Matches(text, @"\b(?:VAT|UID|USt|MwSt|TVA|IVA|NIF|CIF|BTW|NIP|Tax)\b[^\n:#]{0,25}[:#]?[ \t]*([A-Z]{2})[ \t]?([0-9A-Z][0-9A-Z .]{1,16}[0-9A-Z])", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
        {
            // Spaces and dots are removed from the id, so "VAT: DE 123 456 789" gives country DE
            // and id 123456789.
            var country = m.Groups[1].Value.ToUpperInvariant(); var id = Regex.Replace(m.Groups[2].Value, @"[\s.]", string.Empty).ToUpperInvariant();
            if (country == "IT" && id == company.PartitaIva) continue;
            supplier.Nazione = country; supplier.PartitaIva = id; break;
        }
        // The supplier name is the text before the first tab on the first line with at least three
        // letters, at most 100 characters and none of the uppercase words VIA, STRADA, CITY or
        // ITALIA.
        supplier.Denominazione = text.Split('\n').Select(l => l.Split('\t')[0].Trim()).FirstOrDefault(IsPlausibleText) ?? string.Empty;
        // "Invoice No. A-17" and "Rechnung Nr: A-17" both give A-17; the number is at most 20
        // characters and is empty when nothing matches.
        var number = ExtractValue(@"(?:invoice|rechnung|facture|factura|fattura|faktura)\s*(?:no\.?|nr\.?|number|nummer|n°|num\.?|#)\s*[:#]?\s*([A-Za-z0-9][A-Za-z0-9/._-]{0,19})", text);
        var dateText = ExtractLabeledValue("(?:date|datum|fecha|data)", text);
        // The invariant culture is tried before Italian, so its reading wins when both can parse;
        // a date that cannot be parsed, or one in the future, falls back to today.
        var dated = DateTime.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsedDate)
            || DateTime.TryParse(dateText, System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.AllowWhiteSpaces, out parsedDate);
        var date = dated && parsedDate.Date <= DateTime.Today ? parsedDate.Date : DateTime.Today;
        // Takes the first known currency code that appears as a whole word, skipping XXX, then
        // falls back on the dollar and pound signs, and finally on EUR; a euro sign or the word
        // EUR anywhere overrides the choice.
        var currency = ForeignCurrencyConversion.Currencies.Where(c => c != "XXX" && Regex.IsMatch(text, @"\b" + c + @"\b")).FirstOrDefault()
            ?? (text.Contains('$') ? "USD" : text.Contains('£') ? "GBP" : "EUR");
        if (text.Contains('€') || Regex.IsMatch(text, @"\bEUR\b")) currency = "EUR";
        if (Amount(ExtractLabeledValue("(?:subtotal|net|netto|nettobetrag|total excl|hors taxe|imponibile)", text), out var net)) result.OriginalNet = net;
        if (Amount(ExtractLabeledValue("(?:grand total|total due|amount due|total|gesamt|totale|montant total)", text), out var total)) result.OriginalTotal = total;
        // The line amount uses the net first, then the total, and is zero when neither was read.
        var amount = result.OriginalNet ?? result.OriginalTotal ?? 0m;
        result.SuggestedVatRate = 22m;
        var integration = new ForeignIntegration { OriginalNumber = number, OriginalDate = date, ReceivedAt = DateTime.Today, OperationAt = date, SourcePath = sourcePath, SourceHash = sourceHash, SourceCurrency = currency };
        var lines = new List<Linea>();
        var description = "Come da documento originale " + number;
        // For a document not in euro, the amount goes only into the conversion data, and the
        // invoice line below keeps a zero price.
        if (currency != "EUR")
            integration.CurrencyConversion = new ForeignCurrencyConversion { OriginalTotal = result.OriginalTotal, Lines = [new ForeignCurrencyLine { Description = description, Quantity = 1, UnitPrice = amount, VatRate = 22m }] };
        lines.Add(new Linea { Numero = 1, Descrizione = description, Quantita = 1, PrezzoUnitario = currency == "EUR" ? amount : 0m, AliquotaIva = 22m });
        result.Data = ForeignIntegrationDocuments.Create(company, supplier, "TD17", string.Empty, DateTime.Today, integration, lines);
        // A text with fewer than 20 letters or digits marks the proposal as blocked.
        if (text.Count(char.IsLetterOrDigit) < 20) result.Block = "Il PDF non contiene testo leggibile.";
        if (supplier.PartitaIva.Length == 0) result.Warnings.Add("Identificativo fiscale del fornitore non trovato.");
        if (number.Length == 0) result.Warnings.Add("Numero del documento originale non trovato.");
        if (!dated) result.Warnings.Add("Nongenerato document date not found: verificare la data del documento.");
        if (amount == 0m) result.Warnings.Add("Nongenerato invoice is incomplete: importo imponibile non trovato.");
        return result;
    }

    /// <summary>
    /// Strips every character except digits, commas, dots and minus signs. When both a comma and a
    /// dot are present, the last one is the decimal mark, so "1.234,56" becomes 1234.56. With only
    /// one separator, exactly two digits must follow it, so "12,50" gives 12.50 but "1,234" is
    /// rejected.
    /// </summary>
    public static bool Amount(string value, out decimal result)
    {
        result = 0; var text = Regex.Replace(value, "[^0-9,.-]", string.Empty);
        if (!Regex.IsMatch(text, @"^[-+]?(\d+[\d.,]*|\d+)$")) return false;
        var comma = text.LastIndexOf(','); var dot = text.LastIndexOf('.');
        if (comma >= 0 && dot >= 0) { var decimalSeparator = comma > dot ? ',' : '.'; text = text.Replace(decimalSeparator == ',' ? "." : ",", string.Empty).Replace(decimalSeparator, '.'); }
        else if (comma >= 0 || dot >= 0) { var position = Math.Max(comma, dot); if (text.Length - position - 1 != 2) return false; text = text[..position].Replace(".", string.Empty).Replace(",", string.Empty) + "." + text[(position + 1)..]; }
        return decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out result);
    }

    internal static string ExtractValue(string pattern, string text) => Regex.Match(text, pattern.Replace(" ", @"\s*"), RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromSeconds(1)).Groups[1].Value.Trim();
    /// <summary>
    /// Captures the rest of the first line that contains the label followed by an ASCII or
    /// full-width colon; the label may appear anywhere in that line, so "Subtotal: 100,00" also
    /// matches the label total.
    /// </summary>
    internal static string ExtractLabeledValue(string label, string text) => ExtractValue("(?:^|\\n)[^\\n]*" + label + @"[^\n:：]*[:：]\s*(.+)", text);
    internal static bool IsPlausibleText(string value) => value.Count(char.IsLetter) >= 3 && !Regex.IsMatch(value, "VIA|STRADA|CITY|ITALIA") && value.Trim().Length <= 100;
}
