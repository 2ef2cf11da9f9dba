/// <summary>
/// Positional record that groups four strings and compares them by value.
/// </summary>
internal sealed record PendingPurchase(string Id, string Secret, string Hwid, string OldToken);
