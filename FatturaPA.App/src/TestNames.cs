/*
 * Control names whose values equal their own identifiers through nameof, so renaming a constant
 * also renames the string tests look up.
 */
namespace FatturaPA.App;

/// <summary>Control names the tests look up.</summary>
public static class TestNames
{
    public const string ReceiptMailboxPort = nameof(ReceiptMailboxPort);
    public const string ReceiptMailboxSecurity = nameof(ReceiptMailboxSecurity);
    public const string ReceiptMailboxAutoCheck = nameof(ReceiptMailboxAutoCheck);
    public const string ReceiptPreview = nameof(ReceiptPreview);
}
