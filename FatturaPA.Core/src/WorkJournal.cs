/*
 * Defines the JSON records for a work contract, its rows, WorkSal entries and their allocations,
 * plus the checks a contract must pass. WorkSal and WorkAllocation refer to a contract and its
 * rows only through string ids and hashes. Each plain JsonIgnore member is an alias or a computed
 * sum, except the contract's variant fields. WorkContract.Validate runs its checks in order and
 * throws InvalidOperationException through Check at the first one that fails.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FatturaPA.Core;

/// <summary>
/// Holds one net amount tied to a job, a WorkSal, a row, a phase and an invoice line, with the
/// job's and WorkSal's numbers and dates stored beside their ids.
/// </summary>
public sealed class WorkAllocation
{
    public WorkAllocation() { }
    string jobId = string.Empty; string jobHash = string.Empty;
    string salId = string.Empty; string salHash = string.Empty;
    string rowId = string.Empty;
    string jobNumber = string.Empty; DateTime jobDate;
    string salNumber = string.Empty; DateTime salDate;
    int phase; int invoiceLine;
    decimal net;
    int variantNumber;
    DateTime? variantDate;

    /// <summary>
    /// A variant number of 0 and a null variant date are left out of the JSON, so allocations
    /// without a variant carry neither key.
    /// </summary>
    [JsonPropertyName("VariantNumber"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int VariantNumber { get => variantNumber; set => variantNumber = value; }
    [JsonPropertyName("VariantDate"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? VariantDate { get => variantDate; set => variantDate = value; }
    [JsonPropertyName("JobId")] public string JobId { get => jobId; set => jobId = value; }
    [JsonPropertyName("JobHash")] public string JobHash { get => jobHash; set => jobHash = value; }
    [JsonPropertyName("SalId")] public string SalId { get => salId; set => salId = value; }
    [JsonPropertyName("SalHash")] public string SalHash { get => salHash; set => salHash = value; }
    [JsonPropertyName("RowId")] public string RowId { get => rowId; set => rowId = value; }
    [JsonPropertyName("JobNumber")] public string JobNumber { get => jobNumber; set => jobNumber = value; }
    [JsonPropertyName("JobDate")] public DateTime JobDate { get => jobDate; set => jobDate = value; }
    [JsonPropertyName("SalNumber")] public string SalNumber { get => salNumber; set => salNumber = value; }
    [JsonPropertyName("SalDate")] public DateTime SalDate { get => salDate; set => salDate = value; }
    [JsonPropertyName("Phase")] public int Phase { get => phase; set => phase = value; }
    [JsonPropertyName("InvoiceLine")] public int InvoiceLine { get => invoiceLine; set => invoiceLine = value; }
    [JsonPropertyName("Net")] public decimal Net { get => net; set => net = value; }
    /// <summary>
    /// Amount and ImportoComplessivo are unserialized aliases of Net.
    /// </summary>
    [JsonIgnore] public decimal Amount => Net;
    [JsonIgnore] public decimal ImportoComplessivo => Net;

    /// <summary>
    /// Every field is a string, a value type or a nullable DateTime, so the memberwise clone shares
    /// nothing mutable with its source.
    /// </summary>
    public WorkAllocation Copy()
    {
        return (WorkAllocation)MemberwiseClone();
    }
}

/// <summary>
/// A new contract starts with a fresh hyphenated GUID id, today's date, an empty number and no
/// rows, so Validate rejects it until those are filled in.
/// </summary>
public sealed class WorkContract
{
    public WorkContract() { }
    string id = Guid.NewGuid().ToString("D");
    string number = string.Empty;
    string title = string.Empty;
    DateTime date = DateTime.Today;
    Company seller = new();
    Client customer = new();
    string cig = string.Empty;
    string cup = string.Empty;
    List<WorkContractRow> rows = [];
    int variantNumber;
    DateTime? variantDate;

    [JsonPropertyName("Id")] public string Id { get => id; set => id = value; }
    [JsonPropertyName("Number")] public string Number { get => number; set => number = value; }
    [JsonPropertyName("Title")] public string Title { get => title; set => title = value; }
    [JsonPropertyName("Date")] public DateTime Date { get => date; set => date = value; }
    [JsonPropertyName("Seller")] public Company Seller { get => seller; set => seller = value; }
    [JsonPropertyName("Customer")] public Client Customer { get => customer; set => customer = value; }
    [JsonPropertyName("Cig")] public string Cig { get => cig; set => cig = value; }
    [JsonPropertyName("Cup")] public string Cup { get => cup; set => cup = value; }
    [JsonPropertyName("Rows")] public List<WorkContractRow> Rows { get => rows; set => rows = value; }
    [JsonPropertyName("EndDate")] public DateTime? EndDate { get; set; }
    /// <summary>
    /// Unlike on WorkAllocation, these variant fields are never read or written as JSON, so a round
    /// trip loses them.
    /// </summary>
    [JsonIgnore] public int VariantNumber { get => variantNumber; set => variantNumber = value; }
    [JsonIgnore] public DateTime? VariantDate { get => variantDate; set => variantDate = value; }
    [JsonIgnore] public decimal Net => Rows.Sum(row => row.Net);

    /// <summary>
    /// Returns normally only when every check passes. Only the seller and customer check carries a
    /// message; the others throw with none.
    /// </summary>
    public void Validate()
    {
        // The Id must match the 8-4-4-4-12 hex form of Guid "D" strings. Number must be 1 to 20
        // characters without control characters, and Title must be 1 to 200 characters.
        Check(Regex.IsMatch(Id, @"^[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$")
            && Number.Length is > 0 and <= 20
            && !Number.Any(char.IsControl)
            && Title.Length is > 0 and <= 200);
        // Comparing Date.Date ignores time of day, so any time today passes and tomorrow fails.
        Check(Date != default && Date.Date <= DateTime.Today);
        // Both validators run before the check, so every seller and customer error is joined with
        // "; " into one message.
        var errors = new CompanyValidator().Validate(Seller).Concat(new ClientValidator().Validate(Customer)).ToList();
        Check(errors.Count == 0, "La commessa non è valida: " + string.Join("; ", errors));
        // Both parties must be Italian, the seller's PartitaIva must pass
        // FiscalIdentifierValidator, and the two must differ.
        Check(Seller.Nazione == "IT" && Customer.Nazione == "IT"
            && FiscalIdentifierValidator.PartitaIvaError(Seller.PartitaIva) is null
            && Seller.PartitaIva != Customer.PartitaIva);
        // Cig and Cup are optional, but when set they must be exactly 10 and 15 ASCII letters or
        // digits.
        Check(Cig.Length == 0 || Regex.IsMatch(Cig, @"^[0-9A-Za-z]{10}$"));
        Check(Cup.Length == 0 || Regex.IsMatch(Cup, @"^[A-Za-z0-9]{15}$"));
        var rowCount = Rows.Count;
        // Allows 1 to 500 rows. A repeated Id makes the Distinct count smaller than Rows.Count and
        // fails.
        Check(rowCount is > 0 and <= 500 && Rows.Select(row => row.Id).Distinct().Count() == Rows.Count);
        foreach (var row in Rows)
        {
            Check(Regex.IsMatch(row.Id, @"^[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$")
                && row.Description.Length is > 0 and <= 500
                && !row.Description.Any(char.IsControl)
                && row.Net > 0 && row.Net <= 999999999m && row.Net == FatturaData.RoundAmount(row.Net));
            // Rate allows at most two decimals, so 10.555 rounds to 10.56 and fails. A rate of 0
            // needs a Nature such as N2 or N2.1, and N8 fails; any other rate needs an empty
            // Nature.
            Check(row.Rate is >= 0 and <= 100 && decimal.Round(row.Rate, 2) == row.Rate
                && (row.Rate == 0 ? Regex.IsMatch(row.Nature, @"^N[1-7](?:\.[1-6])?$") : row.Nature.Length == 0)
                && row.Reference.Length <= 100);
        }
    }

    /// <summary>
    /// A null message leaves the exception with its default text.
    /// </summary>
    internal static void Check(bool condition, string? message = null)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}

public sealed class WorkContractRow
{
    public WorkContractRow() { }
    string id = Guid.NewGuid().ToString("D");
    string description = string.Empty;
    decimal net;
    /// <summary>
    /// With the default rate of 22, a new row passes the Nature rule only while Nature stays empty.
    /// </summary>
    decimal rate = 22;
    string nature = string.Empty;
    string reference = string.Empty;

    [JsonPropertyName("Id")] public string Id { get => id; set => id = value; }
    [JsonPropertyName("Description")] public string Description { get => description; set => description = value; }
    [JsonPropertyName("Net")] public decimal Net { get => net; set => net = value; }
    [JsonPropertyName("Rate")] public decimal Rate { get => rate; set => rate = value; }
    [JsonPropertyName("Nature")] public string Nature { get => nature; set => nature = value; }
    [JsonPropertyName("Reference")] public string Reference { get => reference; set => reference = value; }
    [JsonIgnore] public string Code => Id;
    [JsonIgnore] public decimal NetTotal => Net;
}

/// <summary>
/// Being a record, its generated equality compares every field, and it compares Rows by list
/// reference, not by content.
/// </summary>
public sealed record WorkSal
{
    public WorkSal() { }
    string? contractRevisionHash;
    string id = Guid.NewGuid().ToString("D");
    string jobId = string.Empty;
    string jobHash = string.Empty;
    string number = string.Empty;
    DateTime date = DateTime.Today;
    int phase = 1;
    string notes = string.Empty;
    List<WorkSalRow> rows = [];
    bool reviewed;
    bool cancelled;

    /// <summary>
    /// A null ContractRevisionHash is left out of the JSON.
    /// </summary>
    [JsonPropertyName("ContractRevisionHash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContractRevisionHash { get => contractRevisionHash; set => contractRevisionHash = value; }
    [JsonPropertyName("Id")] public string Id { get => id; set => id = value; }
    [JsonPropertyName("JobId")] public string JobId { get => jobId; set => jobId = value; }
    [JsonPropertyName("JobHash")] public string JobHash { get => jobHash; set => jobHash = value; }
    [JsonPropertyName("Number")] public string Number { get => number; set => number = value; }
    [JsonPropertyName("Date")] public DateTime Date { get => date; set => date = value; }
    [JsonPropertyName("Phase")] public int Phase { get => phase; set => phase = value; }
    [JsonPropertyName("Notes")] public string Notes { get => notes; set => notes = value; }
    [JsonPropertyName("Reviewed")] public bool Reviewed { get => reviewed; set => reviewed = value; }
    [JsonPropertyName("Cancelled")] public bool Cancelled { get => cancelled; set => cancelled = value; }
    [JsonPropertyName("Rows")] public List<WorkSalRow> Rows { get => rows; set => rows = value; }
    [JsonPropertyName("Revision")] public int Revision { get; set; }
    [JsonPropertyName("PreviousHash")] public string PreviousHash { get; set; } = string.Empty;
    [JsonPropertyName("EndDate")] public DateTime? EndDate { get; set; }
    [JsonIgnore] public int Sequence => Phase;
    [JsonIgnore] public decimal Net => Rows.Sum(row => row.Net);
}

public sealed class WorkSalRow
{
    public WorkSalRow() { }
    string rowId = string.Empty;
    decimal net;

    [JsonPropertyName("RowId")] public string RowId { get => rowId; set => rowId = value; }
    [JsonPropertyName("Net")] public decimal Net { get => net; set => net = value; }
    [JsonIgnore] public string Id => RowId;
    [JsonIgnore] public string WorkContractRowId => RowId;
    [JsonIgnore] public string Code => RowId;
}
