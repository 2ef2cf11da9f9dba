using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using FatturaPA.Core;

#nullable disable
namespace FatturaPA.App;

/// <summary>An event of the chain of proof for a sent invoice.</summary>
public sealed class PecEvent
{
	/// <summary>Identifier of the event; a new GUID by default.</summary>
	public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

	/// <summary>InvoiceId.</summary>
	public string InvoiceId { get; set; } = string.Empty;

	/// <summary>Time of the event, with its offset.</summary>
	public System.DateTimeOffset At { get; set; } = System.DateTimeOffset.Now;

	/// <summary>Kind of event.</summary>
	public string Kind { get; set; } = string.Empty;

	/// <summary>MessageId.</summary>
	public string MessageId { get; set; } = string.Empty;

	/// <summary>Recipient.</summary>
	public string Recipient { get; set; } = string.Empty;

	/// <summary>Sender.</summary>
	public string Sender { get; set; } = string.Empty;

	/// <summary>XmlHash.</summary>
	public string XmlHash { get; set; } = string.Empty;

	/// <summary>PayloadHash.</summary>
	public string PayloadHash { get; set; } = string.Empty;

	/// <summary>Name of the payload.</summary>
	public string PayloadName { get; set; } = string.Empty;

	/// <summary>Path of the payload.</summary>
	public string PayloadPath { get; set; } = string.Empty;

	/// <summary>Path of the evidence.</summary>
	public string EvidencePath { get; set; } = string.Empty;

	/// <summary>Detail.</summary>
	public string Detail { get; set; } = string.Empty;

	/// <summary>SdiId.</summary>
	public string SdiId { get; set; } = string.Empty;

	/// <summary>SdiErrors.</summary>
	public List<SdiError> SdiErrors { get; set; } = new();
}
