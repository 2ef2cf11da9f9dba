/*
 * Validates cumulative settlement (TD08) and variation (TD04) notes that group earlier settlement
 * credits, and checks the component ledger of allocation notes. ValidateNoteSeries checks the
 * cumulative note, expands its credits, checks each credit, then checks the shared ledger.
 * ValidateAllocationNote rebuilds the expected note with BuildCumulativeInvoice and compares it
 * field by field. ReadNoteErrorMessage checks the XML body's DatiVeicoli entries against the note.
 * BuildComponents produces the "HF…" and "Advance…" component ids that FillRowOptions,
 * SelectComponentsForRows, SumComponentAmounts and CheckAllocationBalance rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FatturaPA.Core;
using System.Xml.Linq;

namespace FatturaPA.App;
/// <summary>Validation and component ledger of cumulative allocation notes</summary>
public static partial class AllocationNoteLedger
{
  /// <summary>Validates a cumulative credit or variation note against the credits it groups</summary>
  private static void ValidateAllocationNote(InvoiceArchive archive, FatturaData invoice, bool requireReviewed)
  {
    // General fiscal rules run before any note-specific check, so the note checks below can assume
    // a fiscally valid invoice.
    InvoiceFiscalRules.Validate(invoice);
    AllocationNote note = invoice.AllocationNote;
    // A variation must be TD04 and a settlement TD08. Only a variation may carry SourceHash and
    // SourceNumber. The trimmed reason must be 1 to 120 characters, and the review date must fall
    // on the document date.
    bool isVariation = note.Kind == NoteCreditVariation;
    bool isCumulative = note.Kind is NoteCreditSettlement or NoteCreditVariation;
    bool isValidShape = isCumulative && invoice.Documento.TipoDocumento == (isVariation ? "TD04" : "TD08") &&
      invoice.Documento.Divisa == "EUR" && (isVariation || (note.SourceHash == string.Empty && note.SourceNumber == string.Empty)) &&
      note.BaseHash == string.Empty && note.Work.Count == 0 && note.Advances.Count == 0 && note.Rows == null &&
      note.RowDescriptions == null && note.Components == null && !note.WorkSource.HasValue &&
      note.Reason.Trim().Length is > 0 and <= 120 && note.ReviewedDate.Date == invoice.Documento.Data.Date &&
      (!requireReviewed || note.Reviewed);
    Require(isValidShape, "cumulative note");
    var stamp = note.NoteStamp;
    // The note's own stamp must exist and have a defined mode. It must not be charged to the
    // customer, added to the contribution base or subject to withholding.
    Require(stamp is not null && Enum.IsDefined(stamp.Mode) &&
      !stamp.ChargeCustomer && !stamp.IncludeInContributionBase && !stamp.SubjectToWithholding, "note stamp");
    // Every grouped credit is shape-checked before the expected note is rebuilt from the same
    // list.
    var credits = ExpandCumulativeCredits(archive, invoice);
    foreach (var credit in credits) CheckShape(archive, credit, true);
    if (isVariation)
    {
      // The source is the earlier cumulative settlement found by SourceHash. It must be issued and
      // match the stored number and date, and every credit the variation groups must be a
      // settlement.
      var source = EditableInvoice.ReadForVariation(FindByHash(archive, note.SourceHash).XmlPath);
      Require(
        IsCumulative(source) && source.AllocationNote.Kind == NoteCreditSettlement &&
        Issued(archive, FindByHash(archive, note.SourceHash)) && source.Documento.Numero == note.SourceNumber && source.Documento.Data.Date == note.SourceDate.Date &&
        note.Credits.All(creditNote => creditNote.Kind == NoteCreditSettlement), "variation source");
      // The originals must equal the credits' references in the same order. Comparing a null
      // result with true makes a missing list fail.
      var references = note.Credits.Select(creditNote => creditNote.Reference);
      Require(note.CumulativeOriginals?.SequenceEqual(references) == true, "variation originals");
    }
    else Require(note.CumulativeOriginals == null, "settlement originals");
    // Rebuilds the note from the credits and requires the four per-credit ledger lists to match in
    // order. A list missing on the note fails, because null is not equal to true.
    var expected = BuildCumulativeInvoice(credits, note, invoice.Documento.Numero, invoice.Documento.Data);
    Require(note.CreditLineCounts?.SequenceEqual(expected.AllocationNote.CreditLineCounts) == true &&
      note.CreditLineReferences?.SequenceEqual(expected.AllocationNote.CreditLineReferences) == true &&
      note.CreditContributionReferences?.SequenceEqual(expected.AllocationNote.CreditContributionReferences) == true &&
      note.CreditTotals?.SequenceEqual(expected.AllocationNote.CreditTotals) == true, "credit totals");
    // The stored invoice must match the rebuilt one on parties, payment, stamp, rounding,
    // references, phases and line keys. A null PEC and an empty PEC count as equal.
    Require(invoice.RelatedInvoice == null && invoice.WorkAllocations == null &&
      invoice.InvoicedAdvances.Count == 0 && invoice.DeliveryAllocations == null && invoice.DeliveryNotes.Count == 0 &&
      invoice.ServiceEvidence.Count == 0 && invoice.DocumentAdjustments.Count == 0 && !invoice.Stamp.SubjectToWithholding &&
      !invoice.Stamp.IncludeInContributionBase && SameCompany(invoice.Cedente, expected.Cedente) &&
      invoice.Cedente.RegimeFiscale == expected.Cedente.RegimeFiscale &&
      invoice.Cessionario.MatchesTaxIdentity(expected.Cessionario) && invoice.Cessionario.CodiceDestinatario == expected.Cessionario.CodiceDestinatario &&
      ((invoice.Cessionario.Pec ?? string.Empty) == (expected.Cessionario.Pec ?? string.Empty)) &&
      invoice.Cessionario.IsPublicAdministration == expected.Cessionario.IsPublicAdministration &&
      invoice.VatPayment.Code == expected.VatPayment.Code && invoice.VatPayment.DeferredReference == expected.VatPayment.DeferredReference &&
      SameWithholdingsAndContributions(invoice, expected) && HaveSameStamp(invoice, expected) && invoice.EffectiveRounding == expected.EffectiveRounding &&
      SameDocumentReferences(invoice, expected) && invoice.WorkProgressPhases.SequenceEqual(expected.WorkProgressPhases) &&
      invoice.Linee.Select(BuildLineKey).SequenceEqual(expected.Linee.Select(BuildLineKey)), "cumulative compatibility");
  }

  /// <summary>Validates a cumulative note, each grouped credit and the resulting ledger</summary>
  private static void ValidateNoteSeries(InvoiceArchive archive, FatturaData invoice, string exclude)
  {
    // The cumulative note itself must be reviewed. Each grouped credit is then validated through
    // the overload that takes exclude, and the ledger is checked over that same credit list.
    ValidateAllocationNote(archive, invoice, true);
    var credits = ExpandCumulativeCredits(archive, invoice);
    foreach (var credit in credits) ValidateAllocationNote(archive, credit, exclude, true);
    ValidateAllocationLedger(archive, credits, exclude);
  }

  /// <summary>Restores line and contribution references of a cumulative note from its credit ledger</summary>
  internal static void ReadCumulativeFields(FatturaData invoice)
  {
    // Only notes carrying a Credits list are cumulative; any other invoice is left untouched.
    if (invoice.AllocationNote?.Credits is not { }) return;
    var note = invoice.AllocationNote;
    // Clears RelatedInvoice, and requires exactly one stored reference per line and per
    // contribution before the index-based loops below.
    invoice.RelatedInvoice = null;
    Require(
      note.CreditLineReferences?.Count == invoice.Linee.Count &&
      note.CreditContributionReferences?.Count == invoice.Contributions.Count, "credit references");
    // Each line is replaced by a clone that keeps its number and description but takes the
    // reference at the same index.
    for (int lineIndex = 0; lineIndex < invoice.Linee.Count; lineIndex++)
      invoice.Linee[lineIndex] = CloneLineWithReference(invoice.Linee[lineIndex], invoice.Linee[lineIndex].Numero,
        invoice.Linee[lineIndex].Descrizione, note.CreditLineReferences[lineIndex]);
    // Contributions are updated in place rather than cloned.
    for (int contributionIndex = 0; contributionIndex < invoice.Contributions.Count; contributionIndex++)
      invoice.Contributions[contributionIndex].Reference = note.CreditContributionReferences[contributionIndex];
  }

  /// <summary>Returns the first mismatch between a cumulative note and its XML body, or null when they agree</summary>
  private static string ReadNoteErrorMessage(XElement body, AllocationNote note)
  {
    // Returns a short error key, so callers get the first failing group rather than a full report.
    var credits = note.Credits; var isVariation = note.Kind == NoteCreditVariation;
    var document = body.Element("FatturaElettronicaBody").Element("DatiGeneraliDocumento");
    bool isCumulative = note.Kind is NoteCreditSettlement or NoteCreditVariation;
    // A settlement needs at least two credits and a variation at least one, up to 50. Each credit
    // is wrapped alone to get its identity, so duplicate credits fail. The XML Data is compared as
    // a yyyy-MM-dd string with the review date. Any failure here returns "allocation note".
    if (isCumulative && credits.Count >= (isVariation ? 1 : 2) && credits.Count <= 50 && !credits.Any(j => j.Kind != NoteCreditSettlement) &&
      credits.Select(j => new AllocationNote { Credits = [j], Reviewed = true }.NoteIdentity()).Distinct().Count() == credits.Count &&
      note.Reviewed && ReadElementText(document, "TipoDocumento") == (isVariation ? "TD04" : "TD08") &&
      ReadElementText(document, "Data") == note.ReviewedDate.ToString("yyyy-MM-dd") &&
      !string.IsNullOrWhiteSpace(note.Reason) && note.Reason.Trim().Length <= 120 && note.BaseHash == string.Empty &&
      (isVariation ? IsValidCode(note.SourceHash) && !string.IsNullOrWhiteSpace(note.SourceNumber) && note.CumulativeOriginals?.Count == credits.Count :
        note.SourceHash == string.Empty && note.SourceNumber == string.Empty && note.CumulativeOriginals == null) &&
      note.Work.Count == 0 && note.Advances.Count == 0 && note.Rows == null && note.RowDescriptions == null && note.Components == null &&
      !note.WorkSource.HasValue && note.NoteStamp is StampDuty stamp && Enum.IsDefined(stamp.Mode) &&
      !stamp.ChargeCustomer && !stamp.SubjectToWithholding && !stamp.IncludeInContributionBase)
    {
      // A variation uses its stored originals, and a settlement uses the references of its own
      // credits.
      var originals = (isVariation ? note.CumulativeOriginals : credits.Select(j => j.Reference).ToList())!;
      // Originals with nature N2.1 or N2.2, or repeated originals, are rejected.
      if (originals.Any(j => j.Natura is "N2.1" or "N2.2") || originals.Distinct().Count() != credits.Count) return "variation guard";
      // Needs one positive line count per credit, summing to the number of DatiBeniServizi
      // elements and to the number of line references. It also needs one total per credit and one
      // contribution reference per DatiCassaPrevidenziale element.
      if (note.CreditLineCounts?.Count == credits.Count && !note.CreditLineCounts.Any(j => j <= 0) &&
        note.CreditLineCounts.Sum() == body.Descendants("DatiBeniServizi").Count() && note.CreditLineReferences?.Count == note.CreditLineCounts.Sum() &&
        note.CreditTotals?.Count == credits.Count && note.CreditContributionReferences?.Count == document.Elements("DatiCassaPrevidenziale").Count())
      {
        // Ledger entries are stored in DatiVeicoli elements: one per credit, plus a leading base
        // entry for a variation.
        var ledgers = body.Element("FatturaElettronicaBody").Elements("DatiVeicoli").ToList();
        if (ledgers.Count != credits.Count + (isVariation ? 1 : 0)) return "credit entries";
        // The base entry holds the source number and date, and lists every line number. For
        // example, counts [2,3] require Chilometri values 1 to 5.
        if (isVariation && (ReadElementText(ledgers[0], "DataImmatricolazione") != note.SourceNumber ||
          ReadElementText(ledgers[0], "Data") != note.SourceDate.ToString("yyyy-MM-dd") ||
          !ledgers[0].Elements("Chilometri").Select(element => element.Value).SequenceEqual(Enumerable.Range(1, note.CreditLineCounts.Sum()).Select(number => number.ToString()))))
          return "base ledger";
        // Each credit's entry lists its own consecutive line numbers, starting after the previous
        // credits' lines. With counts [2,3], the first lists 1,2 and the second lists 3,4,5. A
        // variation's entries are shifted past the base entry.
        for (int creditIndex = 0, offset = 0; creditIndex < credits.Count; offset += note.CreditLineCounts[creditIndex], creditIndex++)
        {
          var ledger = ledgers[creditIndex + (isVariation ? 1 : 0)];
          if (ReadElementText(ledger, "DataImmatricolazione") != originals[creditIndex].Number ||
            ReadElementText(ledger, "Data") != originals[creditIndex].Date.ToString("yyyy-MM-dd") ||
            !ledger.Elements("Chilometri").Select(element => element.Value).SequenceEqual(Enumerable.Range(offset + 1, note.CreditLineCounts[creditIndex]).Select(number => number.ToString()))) return "credit ledger";
        }
        // Every check passed, so null signals agreement.
        return null;
      }
      return "credit ledger";
    }
    return "allocation note";
  }

  /// <summary>True when the invoice carries document adjustments, rounding, a charged stamp or rounded advances</summary>
  private static bool HasAdjustmentsOrAdvances(FatturaData invoice) =>
    invoice.DocumentAdjustments.Count > 0 || invoice.DocumentRounding != 0 || invoice.StampCharged > 0 || invoice.InvoicedAdvances.Any(j => j.Rounding != 0);

  /// <summary>Recognises the component identifiers that carry a source reference</summary>
  private static bool IsSourceHashPrefixed(string id) => id.StartsWith("Advance") || id.StartsWith("HF") ||
    id.StartsWith("VR") && id.Split(':').Length == 3;

  /// <summary>Original components of an invoice: adjustment lines, roundings and the charged stamp</summary>
  private static List<AllocationNoteComponent> BuildComponents(FatturaData invoice, string baseHash)
  {
    // With work allocations, each adjustment line becomes "HF"+index, followed by the document
    // rounding and each advance rounding keyed by its source hash. Without them, a single
    // "Advance"+baseHash carries the effective rounding. The stamp charge is added in both cases.
    var components = new List<AllocationNoteComponent>();
    if (invoice.WorkAllocations?.Count > 0)
    {
      var lines = invoice.DocumentAdjustmentLines();
      for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++) AddComponent("HF" + lineIndex, lines[lineIndex].NetAmount, components);
      AddComponent("HFDocumentRounding", invoice.DocumentRounding, components);
      foreach (var advance in invoice.InvoicedAdvances) AddComponent("Advance" + advance.SourceHash, advance.Rounding, components);
    }
    else AddComponent("Advance" + baseHash, invoice.EffectiveRounding, components);
    AddComponent("HFStampCharge", invoice.StampCharged, components);
    return components;
  }

  /// <summary>Presents the original components as selectable rows</summary>
  private static void FillRowOptions(FatturaData invoice, string baseHash, List<RowOption> options)
  {
    // Adjustment lines are shown as positive amounts, and their sign is kept separately in
    // FiscalSign.
    if (invoice.WorkAllocations?.Count > 0)
    {
      var lines = invoice.DocumentAdjustmentLines();
      for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
      {
        var line = lines[lineIndex];
        options.Add(new RowOption { Id = "HF" + lineIndex, Description = line.Descrizione + " resource", Unit = "EUR", Rate = line.AliquotaIva, Nature = line.Natura ?? string.Empty, Reference = line.Riferimento ?? string.Empty,
          Withholding = line.Withholding, FiscalSign = Math.Sign(line.NetAmount), FullNet = Math.Abs(line.NetAmount), Net = Math.Abs(line.NetAmount), FullQuantity = 1, Quantity = 1 });
      }
    }
    // A charged stamp row has a fixed net of 2. It takes the small-business reference when the
    // invoice is small-business exempt with nature N2.2.
    if (invoice.StampCharged > 0) options.Add(new()
    {
      Id = "HFStampCharge", Description = "Stamp duty charged", Unit = "EUR",
      Rate = invoice.Stamp.ChargeVatRate, Nature = invoice.Stamp.ChargeNature,
      Reference = invoice.IsSmallBusinessExempt && invoice.Stamp.ChargeNature == "N2.2" ? invoice.SmallBusinessReference : invoice.Stamp.ChargeReference,
      Withholding = invoice.Stamp.SubjectToWithholding, FullNet = 2, Net = 2, FullQuantity = 1, Quantity = 1
    });
    // Only non-zero rounding components get a row. Their sign is re-read from the invoice, and
    // Single throws unless exactly one advance matches the id's source hash.
    foreach (var component in BuildComponents(invoice, baseHash).Where(j => j.Amount != 0 && (j.Id == "HFDocumentRounding" || j.Id.StartsWith("Advance"))))
    {
      decimal rounding = component.Id == "HFDocumentRounding" ? invoice.DocumentRounding :
        component.Id == "Advance" + baseHash ? invoice.EffectiveRounding : invoice.InvoicedAdvances.Single(j => j.SourceHash == component.Id["Advance".Length..]).Rounding;
      // Tax data comes from the first line, so an invoice without lines throws here. The label
      // shows the signed rounding, for example 0.03 as "+0.03" and -0.02 as "-0.02".
      var firstLine = invoice.Linee.First();
      options.Add(new() { Id = component.Id, Description = "Rounding" + (component.Id != "HFDocumentRounding" && invoice.WorkAllocations?.Count > 0 ?
        " for this tax group" : " allocated to this source component") + $" ({rounding:+0.00;-0.00;0.00})",
        Unit = "EUR", Rate = firstLine.AliquotaIva, Nature = firstLine.Natura ?? string.Empty, Reference = firstLine.Riferimento ?? string.Empty,
        FiscalSign = Math.Sign(rounding), FullNet = component.Amount, Net = component.Amount, FullQuantity = 1, Quantity = 1 });
    }
  }

  /// <summary>Components chosen through the included rows, or null when the invoice has none</summary>
  private static List<AllocationNoteComponent> SelectComponentsForRows(FatturaData invoice, string baseHash, IReadOnlyList<AllocationNoteRow> rows)
  {
    // Returns null when the invoice has no components; otherwise returns the components of the
    // included rows in row order.
    var selected = new List<AllocationNoteComponent>();
    var components = BuildComponents(invoice, baseHash);
    if (components.Count == 0) return null;
    foreach (var row in rows.Where(j => j.Included))
    {
      selected.Add(row.Component);
    }
    return selected.ToList();
  }

  /// <summary>Signed effect of the note's rounding components</summary>
  private static decimal SumComponentAmounts(FatturaData invoice, AllocationNote note)
  {
    // Only rounding components count. Each adds the sign of the invoice's rounding times its
    // amount, and advance components are negated when the note uses a work source. Example: a
    // rounding of -0.02 with an amount of 0.02 gives -0.02, or +0.02 for an advance under a work
    // source.
    decimal total = 0;
    foreach (var component in note.Components ?? [])
    {
      if (component.Id.StartsWith("Advance") || component.Id == "HFDocumentRounding")
      {
        decimal rounding = component.Id == "HFDocumentRounding" ? invoice.DocumentRounding : component.Id == "Advance" + note.BaseHash ? invoice.EffectiveRounding :
          invoice.InvoicedAdvances.Single(j => j.SourceHash == component.Id["Advance".Length..]).Rounding;
        total += (UsesWorkSource(note) && component.Id != "HFDocumentRounding" ? -1 : 1) * Math.Sign(rounding) * component.Amount;
      }
    }
    return total;
  }

  /// <summary>Both invoices carry the same stamp exemption and the first does not charge it</summary>
  private static bool HaveSameStamp(FatturaData first, FatturaData second) => first.HasStamp == second.HasStamp &&
    first.Stamp.ExemptionCode == second.Stamp.ExemptionCode && first.Stamp.ExemptionReason == second.Stamp.ExemptionReason &&
    !first.Stamp.ChargeCustomer;

  /// <summary>Allocated amounts, net of reversals, must stay within each original component</summary>
  private static void CheckAllocationBalance(FatturaData invoice, List<FatturaData> notes, List<FatturaData> reversals)
  {
    // Applies only to original invoices. The base hash comes from the first note, or is empty when
    // there are no notes.
    if (invoice.AllocationNote != null) return;
    foreach (var component in BuildComponents(invoice, notes.FirstOrDefault()?.AllocationNote?.BaseHash ?? string.Empty))
    {
      // For each component, the capacity claimed by notes minus the capacity returned by reversals
      // must not exceed the component's amount.
      var allocated = notes.Sum(j => j.NoteCapacitySigned(component, true)); var reversed = reversals.Sum(j => j.NoteCapacitySigned(component, true));
      Require(allocated - reversed <= component.Amount, "NoCoverage");
    }
  }

  /// <summary>
  /// Projects a withholding into a value tuple, which compares by type, reason and rate.
  /// </summary>
  private static (string Type, string Reason, decimal Rate) ToWithholdingTuple(AdvanceWithholding withholding) => (withholding.Type, withholding.Reason, withholding.Rate);

  /// <summary>
  /// Delegates to WorkCoverageLedger.Source with its flag set to true.
  /// </summary>
  private static InvoicedAdvance ResolveInvoicedAdvance(InvoiceArchive archive, InvoicedAdvance advance) => WorkCoverageLedger.Source(archive, advance, true);

  /// <summary>
  /// An explicit WorkSource wins; otherwise, a note with any work entries counts as using a work
  /// source.
  /// </summary>
  private static bool UsesWorkSource(AllocationNote note) => note.WorkSource ?? note.Work.Count > 0;
}
