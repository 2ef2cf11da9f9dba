namespace FatturaPA.App;

/// <summary>Name and content hash of one original wire container stored in the purchases
/// archive.</summary>
public sealed record PurchaseWireFile(string Name, string Hash);
