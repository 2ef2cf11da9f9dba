/*
 * Rescales a euro document's positive unit prices so that its NetPayable equals an exact target.
 * It first scales every price by one factor, target divided by the current total. If that misses
 * by more than 0.01, it bisects on the factor. Any remaining difference goes into
 * DocumentRounding. Each trial works on a fresh deserialized copy, so the source document is never
 * modified.
 */
namespace FatturaPA.Core;

using System.Text.Json;

/// <summary>Derives positive unit prices from a precise gross target.</summary>
public static class GrossTotalCalculator
{
    public static FatturaData Calculate(FatturaData source, decimal target)
    {
        // The target must be positive, at most 999999999, and already equal to its own RoundAmount
        // value.
        if (target <= 0 || target > 999999999m || target != FatturaData.RoundAmount(target))
            throw new InvalidOperationException("Inserire una cifra numerica corretta");
        if (source.Documento.Divisa != "EUR" || source.Documento.TipoDocumento is ("TD18" or "TD27" or "TD29" or "TD28"))
            throw new InvalidOperationException("Conversione automatica disponibile solo per documenti attivi in euro");
        if (source.Linee.Count == 0 || source.Linee.Any(l => l.PrezzoUnitario <= 0))
            throw new InvalidOperationException("Inserire prima righe con prezzo unitario positivo");
        if (source.DocumentAdjustments.Count > 0 || source.Linee.Any(l => l.Withholding) || source.InvoicedAdvances.Count > 0)
            throw new InvalidOperationException("Conversione automatica non applicabile con ritenute, acconti o rettifiche");

        // Serializing once lets every Scale call deserialize an independent copy, so candidates
        // never share line lists.
        string json = JsonSerializer.Serialize(source);
        FatturaData Scale(decimal factor)
        {
            var data = JsonSerializer.Deserialize<FatturaData>(json)!;
            data.DocumentRounding = 0;
            for (int i=0;i<data.Linee.Count;i++)
            {
                // Lines are rebuilt from source by index, which relies on the copy having the same
                // line count; prices are rounded to 8 decimals, away from zero.
                var l = source.Linee[i];
                data.Linee[i] = new Linea { Numero=l.Numero, Descrizione=l.Descrizione, Quantita=l.Quantita,
                    UnitaMisura=l.UnitaMisura, PrezzoUnitario=decimal.Round(l.PrezzoUnitario*factor, 8, MidpointRounding.AwayFromZero),
                    AliquotaIva=l.AliquotaIva, Natura=l.Natura, Riferimento=l.Riferimento, Withholding=l.Withholding };
            }
            return data;
        }

        decimal baseTotal = Scale(1).NetPayable;
        if (baseTotal <= 0) throw new InvalidOperationException("Il totale base da scalare non è positivo");
        // Proportional first guess: a base total of 100 and a target of 122 scale every price by
        // 1.22.
        var best = Scale(target / baseTotal);
        decimal bestError = Math.Abs(target - best.NetPayable);
        if (bestError > 0.01m)
        {
            // The search bracket starts at zero and at the proportional factor, or 1 if that is
            // larger.
            decimal low = 0, high = Math.Max(1, target/baseTotal);
            var zero = Scale(0);
            var upper = Scale(high);
            // Doubles the upper factor up to 32 times until its total reaches the target.
            for (int i=0;i<32 && upper.NetPayable < target;i++) { high *= 2; upper = Scale(high); }
            // Bisection needs a bracket whose totals straddle the target and grow with the factor.
            if (zero.NetPayable > target || upper.NetPayable < target || upper.NetPayable <= zero.NetPayable)
                throw new InvalidOperationException("Impossibile adattare il totale obbligatorio");
            // Runs 80 halvings and keeps the closest candidate seen, not just the last one,
            // stopping early on an exact hit.
            for (int i=0;i<80;i++)
            {
                decimal mid = (low+high)/2m;
                var candidate = Scale(mid);
                decimal value = candidate.NetPayable;
                decimal err = Math.Abs(target-value);
                if (err < bestError) { best = candidate; bestError = err; }
                if (bestError == 0) break;
                if (value < target) low=mid; else high=mid;
            }
        }
        // The closest total must be within 0.01, and no scaled price may fall below 0.01.
        if (bestError > 0.01m || best.Linee.Any(l => l.PrezzoUnitario < 0.01m))
            throw new InvalidOperationException("Totale non raggiungibile nel rispetto dei prezzi unitari positivi");
        // The leftover difference, at most 0.01 in size, is absorbed as document rounding so that
        // NetPayable can equal the target exactly.
        best.DocumentRounding = target-best.NetPayable;
        best.ValidateAdjustments();
        // Checked again after ValidateAdjustments, which could change the rounding or the total.
        if (best.NetPayable != target)
            throw new InvalidOperationException("Conversione non esatta");
        return best;
    }
}
