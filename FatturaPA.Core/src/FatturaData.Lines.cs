/*
 * Builds a FatturaData document's line items and its free-text notes as lazy iterators, so every
 * enumeration reads the document's current state again. Lines yields the commercial lines first,
 * then one negative deduction line per tax amount of each invoiced advance, then an optional stamp
 * line. The deduction and stamp lines number on from the count of Linee plus the document
 * adjustment lines. Notes emits declarations chosen by the service evidence, the VAT payment code,
 * the tax regime and the stamp settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;


namespace FatturaPA.Core;


public partial class FatturaData
{
  public IEnumerable<Linea> Lines()
  {
    foreach (Linea line in this.CommercialLines())
    {
      yield return line;
    }
    foreach (Linea line in this.AdvanceDeductionLines())
    {
      yield return line;
    }
    // StampCharged only decides whether the line appears, since the price is fixed at 2. Its
    // number follows every earlier line, so 3 Linee, 1 adjustment and 2 advance lines give Numero
    // 7.
    if (this.StampCharged > 0m)
    {
      yield return new Linea
      {
        Numero = this.Linee.Count + this.DocumentAdjustmentLines().Count + this.AdvanceDeductionLines().Count() + 1,
        Descrizione = "[t]Imposta di bollo[/t]",
        Quantita = 1m,
        PrezzoUnitario = 2m,
        AliquotaIva = this.Stamp.ChargeVatRate,
        Natura = this.Stamp.ChargeNature,
        Riferimento = (this.IsSmallBusinessExempt && this.Stamp.ChargeNature == "N1") ? this.SmallBusinessReference : this.Stamp.ChargeReference,
        Withholding = this.Stamp.SubjectToWithholding,
        IsStampCharge = true
      };
    }
  }

  public IEnumerable<Linea> AdvanceDeductionLines()
  {
    // Numbering starts after Linee and the adjustment lines, so 3 + 1 makes the first deduction
    // line number 5.
    int number = this.Linee.Count + this.DocumentAdjustmentLines().Count;
    foreach (InvoicedAdvance invoice in this.InvoicedAdvances)
      foreach (AdvanceTaxAmount amount in invoice.Amounts)
      {
        // Null Pensions counts as 0. The sum is taken per invoice, so every amount line of one
        // invoice carries the same withholding text.
        decimal fiscal = invoice.Pensions?.Where(p => p.Applicable).Sum(p => p.Amount) ?? 0m;
        // The net is negated so that the advance already invoiced lowers the document total.
        yield return new Linea
        {
          Numero = ++number,
          Descrizione = $"[t]Fatt. {invoice.Number} del {invoice.Date:d/M/yyyy}" + (fiscal > 0 ? $"[/t][t]Rit. fiscale trattenuta dal cli.te Euro {fiscal:0.00}[/t]" : string.Empty),
          Quantita = 1m,
          PrezzoUnitario = -amount.Net,
          AliquotaIva = amount.Rate,
          Natura = amount.Nature,
          Riferimento = amount.Reference,
          Withholding = amount.Withholding
        };
      }
  }

  public IEnumerable<string> Notes()
  {
    foreach (ServiceEvidenceReference reference in this.ServiceEvidence)
    {
      yield return reference.Declaration;
    }
    if (this.VatPayment.Code == VatPayment.Split)
    {
      yield return "Contrassegno Split Payment: Scissione dei Pagamenti art.17-ter del DPR 633/72 e del decreto MEF 23 gennaio 2015";
    }
    if (this.VatPayment.Code == VatPayment.Deferred)
    {
      // The trimmed DeferredReference follows the fixed statement after a single space.
      yield return "Art.50-bis c.6 DL 331/93 - Cessione intracomunitaria effettuata dalla casa speditrice all'estero. IVA assolta dal cessionario." + " " + this.VatPayment.DeferredReference.Trim();
    }
    if (this.IsForfait)
    {
      yield return "Regime forfetario ai sensi della legge 23 dicembre 2014 n. 190";
      // The empty string gives a blank note after the regime statement, and the same is done for
      // the minimum regime below.
      yield return "";
    }
    if (this.IsMinimum)
    {
      yield return "Operazione effettuata ai sensi dell'articolo 27, commi 1 e 2, del decreto-legge 6 luglio 2011, n.98 - convertito con modificazioni dalla L. 111/2011 regime dei contribuenti minimi";
      yield return "";
    }
    if (this.HasStamp)
    {
      yield return "Imposta di bollo assolta virtualmente, ai sensi dell'articolo 6 del DM 17.06.2014. [t]Imposta assolta sulle spese di spedizione a carico del [/t]" + (this.Stamp.ChargeCustomer ? "[t]Cliente[/t]" : "[t]Cedente[/t]");
    }
    // An exemption reason made only of whitespace adds no note.
    if (this.Stamp.Mode == StampMode.Exempt && !string.IsNullOrWhiteSpace(this.Stamp.ExemptionReason))
    {
      yield return "[t]Esenzione imposta di bollo: [/t]" + this.Stamp.ExemptionReason.Trim();
    }
  }
}
