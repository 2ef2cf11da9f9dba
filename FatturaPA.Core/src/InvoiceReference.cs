using System;
namespace FatturaPA.Core { public sealed record InvoiceReference(string Number, DateTime Date, string Hash = "") { public string? Natura { get; init; } } }
