/*
 * Models a delivery document with its seller, customer, transport details and rows, serialized to
 * JSON under fixed property names. Validate runs its checks in order and stops at the first
 * failure, because each Ensure call throws InvalidOperationException with its message. Only the
 * seller and customer checks gather all their errors first and report them joined by newlines. The
 * rows are checked as a set before each row's own fields are checked.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FatturaPA.Core;

public sealed record DeliveryDocument
{
    [JsonPropertyName("Id")] public string Id { get; set; } = Guid.NewGuid().ToString("D");
    [JsonPropertyName("Number")] public string Number { get; set; } = string.Empty;
    [JsonPropertyName("Date")] public DateTime Date { get; set; } = DateTime.Today;
    [JsonPropertyName("Seller")] public Company Seller { get; set; } = new();
    [JsonPropertyName("Customer")] public Client Customer { get; set; } = new();
    [JsonPropertyName("Destination")] public string Destination { get; set; } = string.Empty;
    [JsonPropertyName("Carrier")] public string Carrier { get; set; } = string.Empty;
    [JsonPropertyName("Departure")] public DateTime Departure { get; set; } = DateTime.Now;
    [JsonPropertyName("Packages")] public string Packages { get; set; } = string.Empty;
    [JsonPropertyName("Notes")] public string Notes { get; set; } = string.Empty;
    [JsonPropertyName("Cancelled")] public bool Cancelled { get; set; }
    [JsonPropertyName("Rows")] public List<DeliveryDocumentRow> Rows { get; set; } = new();

    public void Validate()
    {
        Ensure(Regex.IsMatch(Id, "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$") && Number.Length is > 0 and <= 20 && !Number.Any(char.IsControl), "Numero documento non valido.");
        // The date must be set, must not be in the future, and must fall on the same calendar day
        // as Departure; the time of day of either is ignored.
        Ensure(Date != default && Date.Date <= DateTime.Today && Departure.Date == Date.Date, "Data o ora di partenza non coerenti.");
        var errors = new CompanyValidator().Validate(Seller).Concat(new ClientValidator().Validate(Customer)).ToList();
        Ensure(errors.Count == 0, "Soggetto non valido: " + string.Join("\n", errors));
        Ensure(FiscalIdentifierValidator.PartitaIvaError(Seller.PartitaIva) == null, "Partita IVA mittente non valida.");
        // Seller and customer count as the same party only when both are in IT and share a Partita
        // IVA.
        Ensure(!(Seller.Nazione == "IT" && Customer.Nazione == "IT" && Seller.PartitaIva == Customer.PartitaIva), "Mittente e destinatario non possono essere lo stesso soggetto.");
        // A null text fails the property pattern, so each of these four must be non-null, at most
        // 500 characters long, and free of control characters.
        foreach (var value in new[] { Destination, Carrier, Packages, Notes }) Ensure(value is { Length: <= 500 } && !value.Any(char.IsControl), "Testo documento troppo lungo o non valido.");
        // Example: Destination "Milano" with an empty Carrier fails, and both blank passes.
        Ensure(string.IsNullOrWhiteSpace(Destination) == string.IsNullOrWhiteSpace(Carrier), "Destinazione e vettore devono essere entrambi indicati oppure entrambi assenti.");
        // There must be between 1 and 500 rows, and no two rows may share an Id.
        Ensure(Rows is { Count: > 0 and <= 500 } && Rows.Select(x => x.Id).Distinct().Count() == Rows.Count, "Righe documento non valide.");
        foreach (var row in Rows)
        {
            Ensure(Regex.IsMatch(row.Id, "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$") && !string.IsNullOrWhiteSpace(row.Description) && row.Description.Length <= 500 && !row.Description.Any(char.IsControl), "Descrizione riga non valida.");
            // Rounding to 8 places equals the value only when it has at most 8 decimals, so 2.5
            // passes and 0.123456789 fails.
            Ensure(row.Unit.Length is > 0 and <= 10 && row.Quantity > 0 && row.Quantity <= 100_000_000m && decimal.Round(row.Quantity, 8) == row.Quantity, "Unità o quantità riga non valida.");
            Ensure(row.UnitPrice >= 0 && row.UnitPrice <= 100_000_000m && decimal.Round(row.UnitPrice, 8) == row.UnitPrice && row.VatRate is >= 0m and <= 100m && decimal.Round(row.VatRate, 2) == row.VatRate, "Valori riga non validi.");
            // A zero rate needs a Nature such as N3 or N2.1, and any other rate needs an empty
            // Nature.
            Ensure(row.VatRate == 0 ? Regex.IsMatch(row.Nature, "^N[1-7](?:\\.[1-6])?$") : row.Nature.Length == 0, "Natura IVA della riga non coerente.");
        }
    }
    internal static void Ensure(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
