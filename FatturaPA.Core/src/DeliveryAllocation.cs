/*
 * Records the quantity of a document row assigned to a delivery, together with the delivery
 * number, date and invoice line, under fixed JSON property names. Copy makes a separate instance
 * through a JSON round trip, so only the serialized properties carry over.
 */
using System.Text.Json.Serialization;

namespace FatturaPA.Core;

public sealed class DeliveryAllocation
{
    [JsonPropertyName("DocumentId")]
    public string DocumentId { get; set; } = string.Empty;

    [JsonPropertyName("RowId")]
    public string RowId { get; set; } = string.Empty;

    [JsonPropertyName("SourceHash")]
    public string SourceHash { get; set; } = string.Empty;

    [JsonPropertyName("Number")]
    public string Number { get; set; } = string.Empty;

    [JsonPropertyName("Date")]
    public DateTime Date { get; set; }

    [JsonPropertyName("InvoiceLine")]
    public int InvoiceLine { get; set; }

    [JsonPropertyName("Quantity")]
    public decimal Quantity { get; set; }

    public DeliveryAllocation Copy()
        => System.Text.Json.JsonSerializer.Deserialize<DeliveryAllocation>(
            System.Text.Json.JsonSerializer.Serialize(this))!;
}
