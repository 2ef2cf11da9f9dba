/*
 * Result of a purchase call: activation flag, user message, optional checkout link.
 */
namespace FatturaPA.App;

internal sealed record LicensePurchaseResult(
    bool Activated,
    string Message,
    System.Uri? Checkout = null);
