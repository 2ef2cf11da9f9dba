/*
 * Carries the result of a send-deadline check: an optional due date, the user-facing message, and
 * whether it concerns an integration document.
 */
namespace FatturaPA.App;

public sealed record InvoiceDeadlineNotice(
    DateTime? Deadline,
    string Message,
    bool Integration = false);
