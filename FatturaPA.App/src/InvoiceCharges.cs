/*
 * Checks an invoice's withholdings, pension contributions and payment terms, throwing a
 * UserActionException with an Italian message at the first broken rule. InvoiceCharges first
 * checks each withholding and contribution on its own, then the rules that tie them to each other
 * and to the lines. InstallmentPlan checks the instalments or the advance that the payment
 * conditions require.
 */
using System.Text.RegularExpressions;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Withholdings (DatiRitenuta) and pension contributions (DatiCassaPrevidenziale) of an invoice.
/// Throws on the first invalid entry.
/// </summary>
public static class InvoiceCharges
{
    public static void Validate(FatturaData f)
    {
        foreach (Withholding w in f.Withholdings)
        {
            if (!Regex.IsMatch(w.Type ?? string.Empty, "^RT0[1-6]$")) throw new UserActionException("Tipo ritenuta non valido: ammessi RT01-RT06.");
            // The payment reason is one capital letter, optionally followed by a capital letter or
            // a digit: "A" and "L1" pass, while "a" and "ABC" fail.
            if (!Regex.IsMatch(w.Reason ?? string.Empty, "^[A-Z][A-Z0-9]?$")) throw new UserActionException("Causale di pagamento della ritenuta non valida.");
            // At most two decimals: 4.125 rounds to 4.12, which differs from 4.125, so the rate is
            // rejected.
            if (w.Rate <= 0m || w.Rate > 100m || decimal.Round(w.Rate, 2) != w.Rate) throw new UserActionException("Aliquota ritenuta non valida: fra 0 e 100 con al massimo due decimali.");
            if (w.TaxablePercent <= 0m || w.TaxablePercent > 100m) throw new UserActionException("Percentuale imponibile della ritenuta non valida.");
        }
        // This runs after the per-entry checks, so a malformed entry is reported before a repeated
        // type.
        if (f.Withholdings.GroupBy(w => w.Type).Any(g => g.Count() > 1)) throw new UserActionException("Ogni tipo di ritenuta può comparire una sola volta.");
        if (f.Linee.Any(l => l.Withholding) && f.Withholdings.Count == 0) throw new UserActionException("Le righe soggette a ritenuta richiedono una ritenuta nel documento.");
        foreach (PensionContribution c in f.Contributions)
        {
            if (!Regex.IsMatch(c.Type ?? string.Empty, "^TC(0[1-9]|1[0-9]|2[0-2])$")) throw new UserActionException("Tipo cassa previdenziale non valido: ammessi TC01-TC22.");
            if (c.Rate < 0m || c.Rate > 100m || decimal.Round(c.Rate, 2) != c.Rate) throw new UserActionException("Aliquota del contributo non valida: fra 0 e 100 con al massimo due decimali.");
            if (c.VatRate < 0m || c.VatRate > 100m) throw new UserActionException("Aliquota IVA del contributo non valida.");
            // A zero VAT rate and a nature must come together. VAT 0 with no nature throws, and
            // VAT 22 with a nature also throws. VAT 0 with a nature passes, as does a positive
            // rate without one.
            if ((c.VatRate == 0m) == string.IsNullOrWhiteSpace(c.Nature)) throw new UserActionException("Nel contributo vanno compilate coerentemente aliquota e natura IVA.");
            if (c.SubjectToWithholding && f.Withholdings.Count == 0) throw new UserActionException("Il contributo soggetto a ritenuta richiede una ritenuta nel documento.");
        }
    }
}

/// <summary>
/// Payment terms: TP01 needs the instalments, TP03 the advance amount.
/// </summary>
public static class InstallmentPlan
{
    public static void Validate(FatturaData f)
    {
        // Foreign-integration and internal reverse-charge documents carry no payment data.
        if (f.ForeignIntegration is not null || f.InternalReverseCharge is not null) return;
        string conditions = PaymentHelpers.NormalizeConditions(f.CondizioniPagamento);
        if (conditions == "TP01")
        {
            if (f.Installments.Count == 0) throw new UserActionException("Il pagamento a rate richiede almeno una rata.");
            if (f.Installments.Any(i => i.Amount <= 0m)) throw new UserActionException("Ogni rata deve avere un importo positivo.");
            // Each instalment is paired with the next one, and any pair whose later due date is
            // not strictly after the earlier one fails. The first due date also fails if it is
            // before the document date, comparing dates only.
            if (f.Installments.Zip(f.Installments.Skip(1), (a, b) => b.DueDate <= a.DueDate).Any(x => x) || f.Installments[0].DueDate.Date < f.Documento.Data.Date)
                throw new UserActionException("Le scadenze delle rate devono essere crescenti e non precedenti alla data del documento.");
            // The sum must match exactly, with no tolerance: with a net payable of 1000.00,
            // instalments of 400.00 and 600.00 pass, while 400.00 and 599.99 fail.
            if (f.Installments.Sum(i => i.Amount) != f.NetPayable) throw new UserActionException("La somma delle rate deve essere uguale al netto a pagare.");
        }
        // Only TP01 and TP03 are checked here; any other payment condition passes unchanged.
        if (conditions == "TP03" && (f.AdvanceAmount is not decimal advance || advance <= 0m || advance > f.NetPayable))
            throw new UserActionException("L'anticipo deve essere positivo e non superiore al netto a pagare.");
    }
}
