/*
 * Checks an invoice's stamp-duty and VAT settings before it is used and rejects any inconsistent
 * combination by throwing UserActionException with an Italian message for the user. Validate reads
 * FatturaData and its Stamp settings and keeps no state. The first failed check stops validation,
 * so the user sees one problem at a time.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public static class InvoiceFiscalRules
{
    public static void Validate(FatturaData f)
    {
        var Stamp = f.Stamp;
        if (!Enum.IsDefined(Stamp.Mode)) throw new UserActionException("Modalità bollo sconosciuta.");
        // smallSoggetta holds only when the small-business exemption is set and the document type
        // is TD01 to TD06; other types skip the nature and withholding checks below.
        var smallSoggetta = f.IsSmallBusinessExempt && f.Documento.TipoDocumento is
            DocumentTypes.TD01 or DocumentTypes.TD02 or DocumentTypes.TD03 or DocumentTypes.TD04 or DocumentTypes.TD05 or DocumentTypes.TD06;
        if (smallSoggetta && (f.Linee.Any(l => l.Natura != null) || f.Contributions.Any(c => c.Nature != null)))
            throw new UserActionException("Un piccolo produttore con esclusione art. 5 non può usare nature IVA ordinarie: dichiari l'esclusione IVA con il bollo. Per le operazioni esenti usi Riepilogo.");
        if (smallSoggetta && f.Withholdings.Any())
            throw new UserActionException("Un piccolo produttore con esclusione art. 5 non può avere ritenute.");
        // Both threshold checks fire only when StampThresholdBase is strictly above 77.47, so a
        // base of exactly 77.47 passes with any mode.
        if (Stamp.Mode == StampMode.None && f.IsSmallBusinessExempt && f.StampThresholdBase > 77.47m)
            throw new UserActionException("Questo cliente è un piccolo produttore agricolo (esclusione IVA art. 5): non ha una casella PEC per le notifiche di esazione del bollo e può perdere per sempre l'esenzione. Non si può usare il bollo PEC: scelga Register tax oppure Nessun bollo.");
        if (Stamp.Mode == StampMode.Automatic && !f.AutomaticStampSupported && f.StampThresholdBase > 77.47m)
            throw new UserActionException("Questo cliente non risulta registrato a e-IRIDE e non riceverà le notifiche di esazione all'indirizzo PEC: il bollo automatico non torna a suo favore. Scelga Register tax o Nessun bollo, oppure al garage definisca la postazione e-IRIDE su questo cliente.");
        if (Stamp.Mode == StampMode.Exempt && string.IsNullOrWhiteSpace(Stamp.ExemptionReason))
            throw new UserActionException("Per la modalità «Nessun bollo» va indicata la ragione dell'esenzione.");
        if (Stamp.ExemptionReason.Length > 170)
            throw new UserActionException("La ragione dell'esenzione può avere al massimo 170 caratteri: è il limite del campo Causale dell'XML FatturaPA.");
        // An empty ExemptionCode is accepted here; a non-empty one must be exactly "8", "9" or
        // "10", compared as strings, so " 8" is rejected.
        if (Stamp.ExemptionCode != string.Empty && !new[] { "8", "9", "10" }.Contains(Stamp.ExemptionCode))
            throw new UserActionException("Codice di esenzione bollo non previsto: ammessi 8, 9 o 10.");
        if (Stamp.ExemptionCode != string.Empty && Stamp.Mode != StampMode.Exempt)
            throw new UserActionException("Il codice di esenzione bollo (Natura N4.1/N4.2) si usa soltanto con bollo «Nessun bollo».");
        if (f.HasStamp && f.Documento.Divisa != "EUR")
            throw new UserActionException("Il bollo va assolto solo su documenti in Euro.");
        // Optional bundled stamp duty. Validate the VAT rate and the nature.
        if (f.StampCharged > 0)
        {
            // The rounding comparison rejects more than two decimals: 22.5 passes, 22.555 rounds
            // to 22.56 and fails.
            if (Stamp.ChargeVatRate < 0 || Stamp.ChargeVatRate > 100 || decimal.Round(Stamp.ChargeVatRate, 2) != Stamp.ChargeVatRate)
                throw new UserActionException("Aliquota IVA del bollo non valida: massimo due decimali fra 0 e 100.");
            // The nature must match a code in VatNatureOptions.All. A rate of zero also needs a
            // non-empty nature, and a non-zero rate needs an empty one.
            if (!VatNatureOptions.All.Any(o => o.Code == Stamp.ChargeNature) || (Stamp.ChargeVatRate == 0 && Stamp.ChargeNature == string.Empty) || (Stamp.ChargeVatRate != 0 && Stamp.ChargeNature != string.Empty))
                throw new UserActionException("Nel bollo cumulato vanno compilate coerentemente aliquota e natura IVA.");
            if (f.IsMinimum && Stamp.ChargeVatRate != 0)
                throw new UserActionException("Il bollo cumulato sul regime minimo va assolto con IVA 0 (natura N2.2).");
            if (f.IsForfait)
            {
                // The forfait regime pins both values: rate 0 and exactly the N2.2 code.
                if (Stamp.ChargeVatRate != 0 || Stamp.ChargeNature != VatNatureOptions.N22.Code)
                    throw new UserActionException("Il bollo cumulato sul regime forfettario va assolto con IVA 0 (natura N2.2).");
            }
            if (f.IsSmallBusinessExempt && Stamp.SubjectToWithholding)
                throw new UserActionException("La ritenuta non si applica ai piccoli produttori agricoli.");
            // The withholding flag on the stamp needs at least one withholding line on the
            // document.
            if (Stamp.SubjectToWithholding && !f.Withholdings.Any())
                throw new UserActionException("Il flag ritenuta sul bollo richiede una ritenuta presente nel documento.");
        }
    }
}
