using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FatturaPA.Core;

/// <summary>
/// Allocation data of a credit or debit note (FatturaData.AllocationNote): the source it varies,
/// the work, advances, rows and components it takes, and for cumulative notes the credits it groups.
/// </summary>
public sealed class AllocationNote
{
    /// <summary>Kind of a credit note: it gives back what the source took.</summary>
    public const string CreditNote = "creditNote";
    /// <summary>Kind of a debit note: it takes more from what the source left.</summary>
    public const string DebitNote = "debitNote";

    public string Kind { get; set; } = string.Empty;
    public string BaseHash { get; set; } = string.Empty;
    public string SourceHash { get; set; } = string.Empty;
    public string SourceNumber { get; set; } = string.Empty;
    public DateTime SourceDate { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool Reviewed { get; set; }
    public DateTime ReviewedDate { get; set; }
    public List<WorkAllocation> Work { get; set; } = new List<WorkAllocation>();
    public List<InvoicedAdvance> Advances { get; set; } = new List<InvoicedAdvance>();
    public List<AllocationNoteRow>? Rows { get; set; }
    public List<AllocationNoteRowDescription>? RowDescriptions { get; set; }
    public List<AllocationNoteComponent>? Components { get; set; }
    public bool? WorkSource { get; set; }
    public StampDuty? NoteStamp { get; set; }
    public List<AllocationNote>? Credits { get; set; }
    public List<InvoiceReference>? CumulativeOriginals { get; set; }
    public List<int>? CreditLineCounts { get; set; }
    public List<string>? CreditLineReferences { get; set; }
    public List<string>? CreditContributionReferences { get; set; }
    public List<CumulativeCreditTotal>? CreditTotals { get; set; }
    public decimal PartialCashImputation { get; set; }
    [JsonIgnore] public List<WorkAllocation> Allocations => Work;
    [JsonIgnore] public InvoiceReference Reference => new(SourceNumber, SourceDate, SourceHash);

    /// <summary>
    /// Lowercase SHA-256 of the note's JSON, so two notes with the same content share one identity.
    /// </summary>
    public string NoteIdentity()
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this))).Select(b => b.ToString("x2")));
    }

    /// <summary>Texts match trimmed and case-insensitively; null counts as empty.</summary>
    public static bool Same(string? a, string? b) => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    public static bool Same(decimal a, decimal b) => a == b;
}

/// <summary>A row of the source taken by the note, by amount or by quantity.</summary>
public sealed class AllocationNoteRow
{
    public string Id { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public decimal Net { get; set; }
    public decimal Quantity { get; set; }
    [JsonIgnore] public string Target => Id;
    public bool Included { get; set; }
    public AllocationNoteComponent? Component { get; set; }
    public List<int>? RemovedLines { get; set; }
    public string Fingerprint { get; set; } = string.Empty;
    public string StateKey { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public int No { get; set; }
}

/// <summary>Printable snapshot of a source row, kept with the note.</summary>
public sealed class AllocationNoteRowDescription
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public string Nature { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public bool Withholding { get; set; }
    public int? FiscalSign { get; set; }
    [JsonIgnore] public string RowId => Id;
}

/// <summary>A rounding, adjustment or stamp component of the source: absolute amount and sign.</summary>
public sealed class AllocationNoteComponent
{
    public string Id { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int Direction { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Main { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public decimal Taxable { get; set; }
    public decimal Pretax { get; set; }
}
