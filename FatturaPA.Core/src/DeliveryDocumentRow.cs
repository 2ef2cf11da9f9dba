/*
 * Holds one delivery document row, serialized under fixed JSON names, and a reference to a
 * delivery note by its number, date and line numbers.
 */
using System.Text.Json.Serialization;

namespace FatturaPA.Core;

public sealed class DeliveryDocumentRow
{
    [JsonPropertyName("Id")] public string Id { get; set; } = Guid.NewGuid().ToString("D");
    [JsonPropertyName("Description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("Unit")] public string Unit { get; set; } = "pz";
    [JsonPropertyName("Quantity")] public decimal Quantity { get; set; } = 1;
    [JsonPropertyName("UnitPrice")] public decimal UnitPrice { get; set; }
    /// <summary>
    /// The default of 22 is not zero, so a new row passes the Nature check in Validate only while
    /// Nature stays empty.
    /// </summary>
    [JsonPropertyName("VatRate")] public decimal VatRate { get; set; } = 22;
    [JsonPropertyName("Nature")] public string Nature { get; set; } = string.Empty;
    [JsonPropertyName("Reference")] public string Reference { get; set; } = string.Empty;
}

public sealed class DeliveryNoteReference
{
    public string Number { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public List<int> LineNumbers { get; set; } = new();
    /// <summary>
    /// ToList gives the copy its own list, so adding line numbers to one does not change the other.
    /// </summary>
    public DeliveryNoteReference Copy() => new() { Number = Number, Date = Date, LineNumbers = LineNumbers.ToList() };
}
