/*
 * Checks that an invoice carrying an internal reverse-charge record is consistent, and throws
 * InvalidOperationException with an Italian message at the first failed rule.
 * InternalReverseCharge.Validate is the entry point. It runs the optional adjustment's own
 * Validate first, then takes the adjustment's Sign and uses it to match the invoice lines' unit
 * prices against the record's positive row nets. InternalRcAdjustment.ValidateLink checks the
 * document links that the adjustment carries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FatturaPA.Core {
    public sealed partial class InternalRcAdjustment {
        /// <summary>
        /// Validate accepts only four kinds: creditNote, debitNote, cancellation and reversal.
        /// </summary>
        [JsonPropertyName("Kind")] public string Kind { get; set; } = "creditNote";
        /// <summary>Provenienza documentale del record referente della nota.</summary>
        [JsonPropertyName("Original")] public InternalRcLink Original { get; set; } = new();
        /// <summary>Collegamento al reversal; presente solo sulla rettifica di tipo reversal.</summary>
        [JsonPropertyName("Reversal")] public InternalRcLink? Reversal { get; set; }
        [JsonPropertyName("Reason")] public string Reason { get; set; } = string.Empty;
        /// <summary>Segno dei lati; non e' memorizzato in JSON.</summary>
        [JsonIgnore] public int Sign => Kind is "creditNote" or "cancellation" ? -1 : 1;
        /// <summary>
        /// Decides which OriginalType InternalReverseCharge.Validate accepts: creditNote needs TD16
        /// and debitNote needs TD17.
        /// </summary>
        [JsonIgnore] public bool IsNote => Kind is "creditNote" or "debitNote";
        /// <summary>
        /// Any other kind, reversal included, falls through to the generic label.
        /// </summary>
        [JsonIgnore] public string Label => Kind switch {
            "creditNote" => "nota contabile collegata TD04",
            "debitNote" => "nota contabile collegata TD05",
            "cancellation" => "reversal collegato del record originale",
            _ => "rettifica del record originale"
        };

        /// <summary>
        /// Reason must be non-blank, at most 180 characters and free of control characters.
        /// Original is always checked. Reversal is required only for the reversal kind and is
        /// rejected for every other kind.
        /// </summary>
        public void Validate() {
            if (Kind is not ("creditNote" or "debitNote" or "cancellation" or "reversal") || string.IsNullOrWhiteSpace(Reason) || Reason.Length > 180 || Reason.Any(char.IsControl))
                throw new System.InvalidOperationException("Rettifica RC interna non valida.");
            ValidateLink(Original);
            if (Kind == "reversal") ValidateLink(Reversal);
            else if (Reversal != null) throw new System.InvalidOperationException("Una nota senza reversal visibile non puo' avere reversal.");
        }

        /// <summary>
        /// A null link throws, so passing Reversal here also enforces that it is present. A default
        /// Date counts as unset.
        /// </summary>
        internal static void ValidateLink(InternalRcLink? link) {
            // Hash is 64 hex digits. Number is 1 to 20 characters, Date
            // is set, and SdiId is one or more digits.
            if (link == null || string.IsNullOrWhiteSpace(link.Path) || !Regex.IsMatch(link.Hash, @"^[0-9A-Fa-f]{64}$") || link.Number.Length is 0 or > 20
                || link.Date == default || !Regex.IsMatch(link.SdiId, "^[0-9]+$"))
                throw new System.InvalidOperationException("Collegamento documentale della rettifica RC non valido.");
        }
    }

    /// <summary>Provenienza documentale: path + hash + numero/data/IdentificativoSdI.</summary>
    public sealed class InternalRcLink {
        [JsonPropertyName("Path")] public string Path { get; set; } = "";
        [JsonPropertyName("Hash")] public string Hash { get; set; } = "";
        [JsonPropertyName("Number")] public string Number { get; set; } = "";
        [JsonPropertyName("Date")] public System.DateTime Date { get; set; }
        [JsonPropertyName("SdiId")] public string SdiId { get; set; } = "";
        [JsonPropertyName("SourceNumber")] public string SourceNumber { get; set; } = "";
        [JsonPropertyName("SourceDate")] public System.DateTime SourceDate { get; set; }
        [JsonPropertyName("SourceSdiId")] public string SourceSdiId { get; set; } = "";
    }
    public sealed partial class InternalReverseCharge {
        /// <summary>Rettifica opzionale; se assente il record e' solo un'acquisizione RC.</summary>
        [JsonPropertyName("Adjustment")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InternalRcAdjustment? Adjustment { get; set; }
        /// <summary>
        /// The buyer. Its partita IVA must be valid, equal the Cessionario's and differ from the
        /// Cedente's.
        /// </summary>
        public Company Issuer { get; set; } = new();
        /// <summary>Fattura Ricevuta di origine: obbligatoria per TD27.</summary>
        public string SourcePath { get; set; } = string.Empty;
        /// <summary>SHA-256 della Fattura Ricevuta di origine.</summary>
        public string SourceHash { get; set; } = string.Empty;
        /// <summary>
        /// Must be non-empty.
        /// </summary>
        public string SourceKey { get; set; } = string.Empty;
        /// <summary>
        /// Must be 1 to 20 characters.
        /// </summary>
        public string OriginalNumber { get; set; } = string.Empty;
        /// <summary>
        /// The accepted values depend on the adjustment kind; see acceptedOriginal in Validate.
        /// </summary>
        public string OriginalType { get; set; } = string.Empty;
        public System.DateTime OriginalDate { get; set; }
        /// <summary>Data della consegna FatturaPA verso il destinatario.</summary>
        public System.DateTime ReceivedAt { get; set; }
        /// <summary>
        /// Must be one or more digits.
        /// </summary>
        public string OriginalSdiId { get; set; } = string.Empty;
        /// <summary>
        /// Must be true, or Validate throws.
        /// </summary>
        public bool Reviewed { get; set; }
        public bool HasExcludedRows { get; set; }
        /// <summary>
        /// Must hold 1 to 1000 rows.
        /// </summary>
        public List<InternalReverseChargeRow> Rows { get; set; } = [];

        /// <summary>
        /// today replaces the current date for the date bounds, with its time part dropped.
        /// Documents other than TD27 return early after the check below.
        /// </summary>
        public static void Validate(FatturaData f, System.DateTime? today = null) {
            // Non-TD27 documents must carry no RC data and skip every other check.
            if (f.Documento.TipoDocumento != "TD27") { if (f.InternalReverseCharge != null) throw new System.InvalidOperationException("La fattura RC interna e' solo TD27."); return; }
            var rc = f.InternalReverseCharge ?? throw new System.InvalidOperationException("TD27 richiede i requisiti della fattura RC interna.");
            var now = (today ?? System.DateTime.Today).Date;
            // The adjustment is validated before its Sign is read, so the sign comes from an
            // accepted Kind. Without an adjustment the sign is 1.
            rc.Adjustment?.Validate(); var sign = rc.Adjustment?.Sign ?? 1;
            Check(rc.Reviewed, "Il record RC in ingresso non e' ancora stato confermato dall'utente.");
            // PartitaIvaError returning null counts as a valid number. The invoice must be in EUR
            // with no foreign integration.
            Check(f.ForeignIntegration == null && f.Documento.Divisa == "EUR" && rc.Issuer.Nazione == "IT" && FiscalIdentifierValidator.PartitaIvaError(rc.Issuer.PartitaIva) is null,
                "Acquirente RC non valido: richiesto cessionario italiano con partita IVA valida.");
            Check(f.Cessionario.Nazione == "IT" && f.Cessionario.PartitaIva == rc.Issuer.PartitaIva && f.Cedente.Nazione == "IT" &&
                FiscalIdentifierValidator.PartitaIvaError(f.Cedente.PartitaIva) is null && f.Cedente.PartitaIva != rc.Issuer.PartitaIva,
                "Fornitore o cessionario RC non validi.");
            Check(!string.IsNullOrWhiteSpace(f.Cedente.Denominazione) && !string.IsNullOrWhiteSpace(f.Cedente.Indirizzo) && !string.IsNullOrWhiteSpace(f.Cedente.Comune) && f.Cedente.RegimeFiscale == "RF01",
                "TD19 richiede denominazione, indirizzo, comune e regime fiscale ordinario del fornitore.");
            // With no adjustment, or a cancellation or reversal, any of the six listed original
            // types is accepted.
            var acceptedOriginal = (rc.Adjustment?.IsNote ?? false)
                ? (rc.Adjustment.Kind == "creditNote" ? rc.OriginalType == "TD16" : rc.OriginalType == "TD17")
                : rc.OriginalType is "TD01" or "TD06" or "TD07" or "TD04" or "TD27" or "TD28";
            Check(rc.SourcePath.Length > 0 && Regex.IsMatch(rc.SourceHash, @"^[0-9A-Fa-f]{64}$") && rc.SourceKey.Length > 0 &&
                rc.OriginalNumber.Length is > 0 and <= 20 && acceptedOriginal, "Nota TD16/TD17 priva del documento originale RC.");
            Check(Regex.IsMatch(rc.OriginalSdiId, "^[0-9]+$"), "IdentificativoSdI originale non numerico.");
            // Required order is OriginalDate ≤ ReceivedAt ≤ today. The document date must fall in
            // the same year and month as ReceivedAt and not after today. For example, a record
            // received on the 28th of a month needs a document date in that month.
            Check(rc.OriginalDate != default && rc.OriginalDate.Date <= rc.ReceivedAt.Date && rc.ReceivedAt.Date <= now && f.Documento.Data.Year == rc.ReceivedAt.Year && f.Documento.Data.Month == rc.ReceivedAt.Month && f.Documento.Data.Date <= now,
                "Date RC in ordine non valido.");
            // The internal number must be 1 to 20 characters and contain at least one digit.
            Check(f.Documento.Numero.Length is > 0 and <= 20 && f.Documento.Numero.Any(char.IsDigit), "Numero interno RC non valido.");
            Check(rc.Rows.Count is > 0 and <= 1000 && f.Linee.Count is > 0 and <= 1000, "La rettifica deve restare nei limiti: 1000 righe, 1000 linee.");
            // Natura is N1 to N6 with an optional subcode such as N6.3, or N7 with optional -IVA, -VB or -SM. Net is positive with at
            // most two decimals.
            foreach (var row in rc.Rows) Check(Regex.IsMatch(row.Nature, "^(N(1|2|3|4|5|6)(\\.\\d+)?|N7(?:-(?:IVA|VB|SM))?)$") && row.Net > 0m && decimal.Round(row.Net, 2) == row.Net, "Natura RC non ammessa.");
            // Lines must be numbered 1, 2, 3 in order, with quantity 1. The price sign must follow
            // the adjustment sign: for a creditNote (sign −1), a price of −100.00 passes because
            // −100.00 × −1 > 0, and a row with Net 100.00 must exist. The VAT rate must be above 0
            // and at most 100, with two decimals.
            for (var i = 0; i < f.Linee.Count; i++) {
                var l = f.Linee[i];
                Check(l.Numero == i + 1 && l.Quantita == 1m && l.PrezzoUnitario * sign > 0m && decimal.Round(l.PrezzoUnitario, 2) == l.PrezzoUnitario
                    && rc.Rows.Any(r => r.Net == sign * l.PrezzoUnitario)
                    && !string.IsNullOrWhiteSpace(l.Descrizione) && l.AliquotaIva > 0m && l.AliquotaIva <= 100m && decimal.Round(l.AliquotaIva, 2) == l.AliquotaIva, "Righe TD19 non corrispondenti ai movimenti contabili.");
            }
            // Totals are compared per nature. Rows N6.3 of 60 and 40 with sign −1 require the
            // lines with Natura N6.3 to sum to −100. Rows sharing a nature repeat the same
            // comparison.
            foreach (var r in rc.Rows)
                Check(f.Linee.Where(l => l.Natura == r.Nature).Sum(l => l.PrezzoUnitario) == sign * rc.Rows.Where(x => x.Nature == r.Nature).Sum(x => x.Net), "Riga TD19 non corrispondente.");
            // Withholdings, contributions, adjustments, rounding, advances, related invoices,
            // references, delivery notes, phases, deferred VAT and stamps must all be absent.
            Check(f.Withholdings.Count == 0 && f.Contributions.Count == 0 && f.DocumentAdjustments.Count == 0 &&
                f.DocumentRounding == 0m && f.InvoicedAdvances.Count == 0 && f.RelatedInvoice == null && f.DocumentReferences.Count == 0 && f.DeliveryNotes.Count == 0 &&
                f.WorkProgressPhases.Count == 0 && f.VatPayment.Code == VatPayment.Immediate && !f.HasStamp && f.Stamp.Mode != StampMode.Apply, "TD19 non supporta dati vietati.");
        }

        /// <summary>
        /// Shared throw helper: a false condition raises InvalidOperationException with the given
        /// message.
        /// </summary>
        internal static void Check(bool ok, string message) { if (!ok) throw new System.InvalidOperationException(message); }
    }
    /// <summary>
    /// Validate requires Net to be positive with at most two decimals and Nature to match the N1–N7
    /// pattern. Reference is not checked there.
    /// </summary>
    public sealed class InternalReverseChargeRow { public string Nature { get; set; } = string.Empty; public decimal Net { get; set; } public string Reference { get; set; } = string.Empty; }
}
