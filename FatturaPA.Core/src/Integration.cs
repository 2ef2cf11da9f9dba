/*
 * Builds the ordered note texts for foreign integration documents: a correction, a currency
 * conversion and a value variation. Fixed wording is wrapped in [t]…[/t] markers, and dates are
 * formatted d/M/yyyy. The conversion notes read the source currency and the variation sign from
 * the FatturaData passed in, and they show the gap between its TotaleImponibile and the converted
 * amount.
 */
using System;
using System.Collections.Generic;

namespace FatturaPA.Core;

public sealed partial class ForeignCorrection
{
  public IEnumerable<string> Notes()
  {
    yield return this.Label + "[t]: [/t]" + this.Reason;
    yield return "[t]Integrazione ai sensi dell'art. 6 del DL 28/06/1990 n. 167, convertito dalla L. 28/08/1990 n. 227 - Decreto ministeriale 03/04/2019: art. 1, comma 3, lettera b), punto 2) e art. 1, comma 4. Documento integrato: fattura n. [/t]" + this.Original.IntegrationNumber + "[t] del [/t]" + this.Original.IntegrationDate.ToString("d/M/yyyy") + "[t] emessa dal presente cessionario nei confronti del medesimo cedente, SDI n. [/t]" + this.Original.IntegrationSdiId + "[t]. Testata della catena di fatture relative alla medesima operazione emessa dal cedente - eventuale cedente intermedio emittente della testata: [/t]";
    // Phase is compared with the marker-wrapped text, so it must hold the [t]…[/t] markers exactly
    // for a match.
    if (this.Phase == "[t]regolarizzazione[/t]")
    {
      yield return "[t]Nota di accredito n. [/t]" + this.ReversalNumber + "[t] del [/t]" + this.ReversalDate.ToString("d/M/yyyy") + "[t] emessa dal presente cessionario nei confronti del medesimo cedente, SDI n. [/t]" + this.ReversalSdiId + "[t]. Testata della catena di note di accredito relative alla medesima operazione emessa dal cedente - eventuale cedente intermedio emittente della testata: [/t]";
    }
    // Only the intra-community phase uses the invoice wording. Any other phase, regularization
    // included, ends with the credit-note wording.
    yield return this.Phase == "[t]cessione intracomunitaria[/t]" ? "[t]non emessa ancora e pertanto indicata nella presente fattura: [/t]" : "[t]non emessa ancora e pertanto indicata nella presente nota di accredito: [/t]";
    yield return "[t]Le variazioni successive saranno registrate tramite note di variazione.[/t]";
  }
}

public sealed partial class ForeignCurrencyConversion
{
  public IEnumerable<string> Notes(FatturaData document)
  {
    string currency = document.ForeignIntegration.SourceCurrency;
    // The taxable-total part appears only when OriginalTotal has a value.
    yield return "[t]Cambio " + currency + " " + F8(this.OriginalNet) + (this.OriginalTotal.HasValue ? "[t] (imponibile), [/t]" + F8(this.OriginalTotal.Value) : string.Empty) + "[t]Pari a Eur 1 [/t]";
    // OperationDate and InvoiceDate each pick their own phrase, and any other DateBasis falls back
    // to the generic " per il ".
    yield return F8(this.UnitsPerEuro) + "[t] [/t]" + currency + "[t] per Eur 1 alla data del [/t]" + this.RateDate.ToString("d/M/yyyy") + (this.DateBasis == "OperationDate" ? "[t] di effettuazione dell'operazione [/t]" : this.DateBasis == "InvoiceDate" ? "[t] di emissione della fattura soggetta a registrazione [/t]" : "[t] per il [/t]") + "[t].[/t]";
    yield return "[t]Tasso di cambio del giorno rilevato [/t]" + this.RateSource + "[t].[/t]";
    // The note on an earlier rate date appears only when a reason is given.
    if (this.PreviousDateReason.Length > 0)
    {
      yield return "[t]Si applica il tasso in vigore [/t]" + this.PreviousDateReason + "[t].[/t]";
    }
    // The sign comes only from Variation, defaulting to +1 when there is none, because the net is
    // taken as an absolute value. For example, OriginalNet -110 at 1.1 per euro with sign -1 gives
    // -(rounded 100).
    decimal euro = (document.ForeignIntegration.Variation?.Sign ?? 1) * FatturaData.RoundAmount(Math.Abs(this.OriginalNet) / this.UnitsPerEuro);
    // The last figure is the rounding residual, so 100.02 against 100 leaves 0.02.
    yield return "[t]Imponibile della fattura in Euro: [/t]" + F8(document.TotaleImponibile) + "[t] = [/t]" + F8(euro) + "[t] [/t]" + F8(document.TotaleImponibile - euro) + "[t] in arrotondamento residuale da trattarsi come previsto dall’articolo 26 del D.P.R. n. 633 del 1972.[/t]";
  }
}

public sealed partial class ForeignVariation
{
  public IEnumerable<string> Notes(string currency)
  {
    yield return this.Label + "[t]: [/t]" + this.Reason;
    decimal? total = this.OriginalTotal;
    if (total != null)
    {
      // Invariant culture keeps the decimal point fixed whatever the thread culture is.
      yield return "[t]Importo originario: [/t]" + this.OriginalTotal.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "[t] in valuta [/t]" + currency + "[t], variazione di valore.[/t]";
    }
    yield return "[t]Fattura originale n. [/t]" + this.InvoiceNumber + "[t] del [/t]" + this.InvoiceDate.ToString("d/M/yyyy") + "[t]. [/t]";
    // An empty SDI id produces the "not yet assigned" wording in place of the number.
    yield return "[t]Documento integrato n. [/t]" + this.IntegrationNumber + "[t] del [/t]" + this.IntegrationDate.ToString("d/M/yyyy") + "[t].[/t]" + ((this.IntegrationSdiId.Length > 0) ? ("[t], SDI n. [/t]" + this.IntegrationSdiId) : "[t], SDI non ancora assegnato[/t]");
    // Only a negative Sign reads as a decrease, so a Sign of zero counts as an increase.
    yield return "[t]Variazione di imponibile e imposta. [/t]" + ((this.Sign < 0) ? "[t]In diminuzione.[/t]" : "[t]In aumento.[/t]") + "[t] Variazione non soggetta a registrazione l'operazione è gia stata registrata all'atto della trasmissione del presente documento.[/t]";
  }
}
