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
    /// Removes every character except digits, ',', '.' and '-'. If both separators appear, the last
    /// one is the decimal point: "1.234,56" and "1,234.56" both give 1234.56. A lone separator
    /// counts only when exactly two digits follow it, so "12,50" gives 12.50 but "1.234" is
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

    /// <summary>
    /// A space in the pattern matches any whitespace or none. When nothing matches, the result is
    /// an empty string. A match that runs past one second throws.
    /// </summary>
    internal static string ExtractValue(string pattern, string text) => Regex.Match(text, pattern.Replace(" ", @"\s*"), RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromSeconds(1)).Groups[1].Value.Trim();
    /// <summary>
    /// Takes the text after the first ':' or '：' on a line that contains the label.
    /// </summary>
    internal static string ExtractLabeledValue(string label, string text) => ExtractValue("(?:^|\\n)[^\\n]*" + label + @"[^\n:：]*[:：]\s*(.+)", text);
    /// <summary>
    /// The address words are matched case-sensitively, so only uppercase forms are rejected.
    /// </summary>
    internal static bool IsPlausibleText(string value) => value.Count(char.IsLetter) >= 3 && !Regex.IsMatch(value, "VIA|STRADA|CITY|ITALIA") && value.Trim().Length <= 100;
}
