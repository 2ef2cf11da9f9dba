/*
 * Checks an invoice's VAT payment choice before issue and throws InvalidOperationException with an
 * Italian message at the first broken rule. Immediate payment passes once its code is recognised.
 * Cash and deferred payment must first pass shared checks on the regime, document type, customer
 * country and VAT total, and then checks specific to each code.
 */
using FatturaPA.Core;
using System.Linq;

namespace FatturaPA.App;

public static class VatPaymentRules
{
    /// <summary>
    /// Each check assumes the earlier ones passed, so only the first failure is reported.
    /// </summary>
    public static void Validate(FatturaData invoice)
    {
        VatPayment p = invoice.VatPayment;
        if (p.Code != VatPayment.Immediate && p.Code != VatPayment.Cash && p.Code != VatPayment.Deferred)
            throw new InvalidOperationException(
                $"Codice esigibilità IVA «{p.Code}» non supportato in questa fase: gestire pagamento immediato, cassa ed esigibilità differita.");

        if (p.Code == VatPayment.Immediate)
            return;

        if (invoice.IsSmallBusinessExempt)
            throw new InvalidOperationException(
                "Per la startup innovativa in regime di favore fiscale occorre usare fatture prive di IVA e bollo virtuale.");
        // The document type must be one of the eight listed types; any other type is rejected for
        // cash and deferred payment.
        if (!new[]
        {
            VatPayment.DocumentTypes.Invoice,
            VatPayment.DocumentTypes.CreditNote,
            VatPayment.DocumentTypes.DebitNote,
            VatPayment.DocumentTypes.SelfPartitaInvoice,
            VatPayment.DocumentTypes.SelfReceiptDocument,
            VatPayment.DocumentTypes.SelfInvoice,
            VatPayment.DocumentTypes.ClosingInvoice,
            VatPayment.DocumentTypes.PurchaseReceipt
        }.Contains(invoice.Documento.TipoDocumento))
            throw new InvalidOperationException(
                "L'esigibilità differita/su cassa è utilizzabile solo su fatture, note di credito o note di debito.");
        // The country comparison ignores case, so "it" is accepted as well.
        if (!invoice.Cessionario.Nazione.Equals("IT", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("L'esigibilità differita/su cassa è prevista per operazioni verso clienti in Italia.");
        // A zero or negative VAT total is rejected.
        if (invoice.TotaleIva <= 0m)
            throw new InvalidOperationException("Le forme di esigibilità differita si applicano a operazioni con IVA.");

        if (p.Code == VatPayment.Deferred)
        {
            // The null-or-whitespace test runs first, so Length and Any never see null. A
            // reference of 161 characters, or one holding a tab, is rejected.
            if (string.IsNullOrWhiteSpace(p.DeferredReference) ||
                p.DeferredReference.Length > 160 ||
                p.DeferredReference.Any(char.IsControl))
                throw new InvalidOperationException(
                    "Per l'esigibilità differita indicare un richiamo univoco della specifica disposizione normativa (1-160 caratteri, senza caratteri di controllo).");
            // The reference is compared after trimming, so surrounding spaces still select the
            // reverse-charge rules.
            if (p.DeferredReference.Trim() == VatPayment.InternalReverseChargeReference)
            {
                if (invoice.Cedente.RegimeFiscale != TaxRegimes.OrdinaryVat ||
                    string.IsNullOrWhiteSpace(invoice.Cessionario.PartitaIva))
                    throw new InvalidOperationException(
                        "L'esigibilità del reverse charge italiano è disponibile solo tra cedente e cessionario soggetti IVA ordinari.");
            }
        }

        // Cash payment is refused only when a withholding of type RT01 is present; other
        // withholding types pass.
        if (p.Code == VatPayment.Cash &&
            invoice.Withholdings.Any(w => w.Type == "RT01"))
            throw new InvalidOperationException("Ritenuta e IVA su cassa non sono compatibili nello stesso documento.");
    }
}
