namespace FatturaPA.App;

/// <summary>
/// One learned reading rule of a remembered PDF format: the value either sits between Prefix and
/// Suffix on a line, or alone on the line after PreviousLabel.
/// </summary>
public sealed class ForeignPdfFieldRule
{
    [System.Text.Json.Serialization.JsonPropertyName("Field")] public string Field { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("Prefix")] public string Prefix { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("Suffix")] public string Suffix { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("PreviousLabel")] public string PreviousLabel { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("DateFormat")] public string DateFormat { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore] public string Pattern => (PreviousLabel.Length > 0 ? PreviousLabel + " ↵ …" : Prefix + "…" + Suffix) + (DateFormat.Length > 0 ? " (" + DateFormat + ")" : string.Empty);
}
