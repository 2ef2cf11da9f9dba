/*
 * Holds one extracted payload: its name, its XML or an error, its signatures and its source files.
 */
using FatturaPA.Core;
namespace FatturaPA.App;
public sealed record PurchasePayload(string Name, byte[] Xml, string? Error = null)
{
    public List<PurchaseSignature> Signatures { get; init; } = [];
    public List<PurchaseWireFile> SourceFiles { get; init; } = [];
}
