/*
 * Decides whether an archived invoice has missed its transmission deadline and returns a notice,
 * or null when there is nothing to report. Test mode, simulations and documents dated today or
 * later return early. TD19 and foreign-integration types are handled separately, the latter
 * through their stored data. Other types get a fixed deadline, and the notice text then depends on
 * correction status and on prior PEC events.
 */
namespace FatturaPA.App;

// Deadline to send an archived invoice to SdI: twelve days from the document
// date, or the 15th of the following month for TD04.
public static class InvoiceSendDeadline
{
    public static InvoiceDeadlineNotice? Evaluate(ArchivedInvoice invoice, IEnumerable<PecEvent> prior, DateTime today, bool testMode)
    {
        if (testMode || invoice.IsSimulation) return null;
        today = today.Date;
        var date = invoice.Date.Date;
        if (today <= date) return null;
        if (invoice.DocumentType == DocumentTypes.TD19)
            return new InvoiceDeadlineNotice(null,
                "TD19 è un autofattura di integrazione: va trasmessa mensilmente entro il giorno 15 del mese successivo al documento ricevuto nel mese di riferimento.",
                Integration: true);
        // Foreign-integration types read their data from the XML path. A read or parse failure
        // yields an undated notice instead of an exception.
        if (FatturaPA.Core.ForeignIntegration.Supported(invoice.DocumentType))
            try
            {
                var d = ForeignIntegrationDocuments.Read(invoice.XmlPath);
                var foreignDue = d.ForeignIntegration.DueDate(d);
                return today <= foreignDue ? null : new InvoiceDeadlineNotice(foreignDue,
                    $"{invoice.Number} è una {invoice.DocumentType}: scadenza {foreignDue:dd/MM/yyyy}, oggi {today:dd/MM/yyyy}.",
                    Integration: true);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Text.Json.JsonException)
            {
                return new InvoiceDeadlineNotice(null,
                    "Sidecar di integrazione estera non disponibile: Fattura PA non riesce a dimostrare il mese di riferimento rispetto ai giorni 15 o 16.",
                    Integration: true);
            }
        // TD01, TD02, TD03 and TD06 are due twelve days after the date, so a document dated the
        // 3rd is due on the 15th. TD04 is due on the 15th of the next month: a date on the 20th
        // gives the 1st of the month, then one month later, plus 14 days. Other types get no due
        // date.
        DateTime? due = invoice.DocumentType is DocumentTypes.TD01 or DocumentTypes.TD02 or DocumentTypes.TD03 or DocumentTypes.TD06
                ? date.AddDays(12)
                : invoice.DocumentType == DocumentTypes.TD04
                    ? new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(14)
                    : null;
        // The due day itself still counts as on time.
        if (due.HasValue && today <= due.Value) return null;
        // Without a due date, an allowance of twelve days from the document date applies before
        // any notice.
        if (!due.HasValue && (today - date).Days <= 12) return null;
        var baseMessage = $"{invoice.Number} è una {invoice.DocumentType} del {date:dd/MM/yyyy}, oggi {today:dd/MM/yyyy}.";
        // A correction returns without a due date, before the PEC events are looked at.
        if (!string.IsNullOrEmpty(invoice.CorrectionOfId))
            return new InvoiceDeadlineNotice(null, $"{baseMessage} È una correzione.");
        // An invoice that already reached SdI is not re-sent.
        if (prior.Any(e => e.Kind is PecEventType.Accettazione or PecEventType.SdiOk))
            return new InvoiceDeadlineNotice(due, $"{baseMessage} È agli atti (confermato da Sdi).");
        if (!due.HasValue)
            return new InvoiceDeadlineNotice(null, $"{baseMessage} Non risultano consegnate al Sistema di Interscambio.");
        var deadlineText = due.Value.ToString("dd/MM/yyyy");
        // Days late counts from the due date: due on the 15th and checked on the 20th gives 5.
        var daysLate = (today - due.Value).Days;
        var advice = invoice.DocumentType == DocumentTypes.TD04 ? "Emetta una TD04" : "Emetta una TD16 (IVA) o una TD18 (senza IVA)";
        return new InvoiceDeadlineNotice(due,
            baseMessage + $" Scadenza di trasmissione {deadlineText}, superata di {daysLate} giorni. " + advice
            + " con la dicitura «fattura corretta», indicando la fattura sostituita, precedentemente trasmessa al Sistema di Interscambio.");
    }
}
