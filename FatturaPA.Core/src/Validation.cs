/*
 * Builds the note texts for internal reverse-charge documents. An adjustment describes its change
 * to the TD22 original, plus an optional source self-invoice and an optional credit note.
 * InternalReverseCharge puts any adjustment notes first, then its own reference lines, using empty
 * strings as blank separators.
 */
using System.Collections.Generic;

namespace FatturaPA.Core;

public sealed partial class InternalRcAdjustment
{
  public IEnumerable<string> Notes()
  {
    yield return this.Label + "[t]: [/t]" + this.Reason;
    yield return "[t]Nota di variazione al TD22 n. [/t]" + this.Original.Number + "[t] del [/t]" + this.Original.Date.ToString("d/M/yyyy") + "[t], operata ai sensi dell'art.26, comma 2 e comma 3, del DPR 633/72 e agenzia delle entrate [/t]" + this.Original.SdiId + "[t].[/t]";
    // Only note-type adjustments also cite the source self-invoice.
    if (this.IsNote)
    {
      yield return "[t]Autofattura d'acquisto al TD22 n. [/t]" + this.Original.SourceNumber + "[t] del [/t]" + this.Original.SourceDate.ToString("d/M/yyyy") + "[t], agenzia delle entrate [/t]" + this.Original.SourceSdiId + "[t].[/t]";
    }
    if (this.Reversal != null)
    {
      yield return "[t]Nota di accredito n. [/t]" + this.Reversal.Number + "[t] del [/t]" + this.Reversal.Date.ToString("d/M/yyyy") + "[t], operata ai sensi dell'art.26, comma 2 e comma 3, del DPR 633/72 e agenzia delle entrate [/t]" + this.Reversal.SdiId + "[t].[/t]";
    }
    yield return "[t]La presente nota di variazione sostituisce integralmente e annulla la nota di variazione al TD22 già emessa e le autofatture d'acquisto correlate.[/t]";
  }
}

public sealed partial class InternalReverseCharge
{
  public IEnumerable<string> Notes()
  {
    if (this.Adjustment != null)
    {
      foreach (string note in this.Adjustment.Notes())
      {
        yield return note;
      }
    }
    // This separator is emitted even when there is no adjustment.
    yield return "";
    yield return $"{this.OriginalType}{this.OriginalNumber}[t] del [/t]{this.OriginalDate:d/M/yyyy}[t], agenzia delle entrate [/t]{this.OriginalSdiId}[t].[/t]";
    yield return $"{this.ReceivedAt:d/M/yyyy}";
    // With excluded rows the notes end with two blank lines instead of one.
    if (this.HasExcludedRows)
    {
      yield return "";
    }
    yield return "";
  }
}
