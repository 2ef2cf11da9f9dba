/*
 * Builds partial credit or debit notes (TD04/TD08) from an existing invoice and supplies the
 * payment data they and other documents use: IBAN validation, payment-method codes and payment
 * conditions. PartialVariation.Create deep-copies the source, replaces its lines with scaled ones
 * and scales contributions, withholdings and rounding by the same percentage. The note is linked
 * back to the source number and date. PaymentHelpers keeps one ordered table of payment options,
 * which binds WinForms combo boxes and checks codes typed or imported as text.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public static partial class PartialVariation
{
    /// <summary>
    /// Returns a new document rather than changing source; the source is only read, and the parts
    /// reused from it come from a JSON round-trip copy.
    /// </summary>
    public static FatturaData Create(FatturaData source, decimal percent, string type, DateTime date, string number)
    {
        // Percent must lie in (0, 100]; for example 0 or 120 are rejected along with any type
        // other than TD04 or TD08.
        if ((type != "TD04" && type != "TD08") || percent <= 0 || percent > 100)
            throw new UserActionException("Le note parziali devono essere TD04 o TD08 con percentuale compresa fra 0 e 100.");
        if (!new[] { "TD01", "TD04", "TD05", "TD06", "TD07", "TD16", "TD25" }.Contains(source.Documento.TipoDocumento))
            throw new UserActionException("La fattura originale deve essere di vendita o nota di credito.");
        // Serialising and deserialising gives an independent copy, so clearing or editing
        // Contributions, Withholdings and Stamp below never touches the source invoice.
        var clone = System.Text.Json.JsonSerializer.Deserialize<FatturaData>(System.Text.Json.JsonSerializer.Serialize(source))!;
        // Each line keeps its quantity and gets percent of its adjusted unit price; lines whose
        // scaled net is zero are dropped.
        var lines = source.Linee.Select(l => Scale(l, percent)).Where(l => l.NetAmount != 0).ToList();
        // With document-level adjustments, one scaled line is made per (AliquotaIva, Natura,
        // Withholding) group, numbered from 1. This replaces the per-line scaling.
        if (source.DocumentAdjustments.Count > 0)
            lines = source.CommercialLines().GroupBy(l => (l.AliquotaIva, l.Natura, l.Withholding)).Select((g, i) => Scale(g.ToList(), percent, i + 1)).Where(l => l.NetAmount != 0).ToList();
        // When the source invoiced advances, its lines are replaced again, so this branch wins
        // over both earlier scalings.
        if (source.InvoicedAdvances.Count > 0)
        {
            // One line per VAT summary of the source, at its full net rather than scaled by
            // percent, each with quantity 1, numbered from 1.
            lines = source.VatSummaries(true).Select((v, index) => new Linea { Descrizione = "Acconto fattura originale", Quantita = 1, PrezzoUnitario = v.Net, AliquotaIva = v.Rate, Natura = v.Nature, Riferimento = v.Reference, Numero = index + 1 }).Where(l => l.NetAmount != 0).ToList();
            // Contributions are then carried over as nothing, and no contribution base is scaled
            // in this branch.
            clone.Contributions.Clear(); clone.InvoicedAdvances.Clear();
        }
        else foreach (var item in clone.Contributions) item.ManualBase = FatturaData.RoundAmount(item.Base(source) * percent / 100);
        // The base is worked back from the rounded scaled amount so that base times rate gives
        // that amount: amount 200 at 50 percent is 100, and at rate 20 the base is 100 * 100 / 20
        // = 500.
        foreach (var w in clone.Withholdings) w.ManualBase = FatturaData.RoundAmount(w.Amount(source) * percent / 100) * 100 / w.Rate;
        var result = new FatturaData
        {
            Cedente = clone.Cedente,
            Cessionario = clone.Cessionario,
            Documento = new DatiDocumento { Numero = number, Data = date, TipoDocumento = type, Divisa = clone.Documento.Divisa },
            Linee = lines,
            DocumentRounding = FatturaData.RoundAmount(source.EffectiveRounding * percent / 100),
            RelatedInvoice = new InvoiceReference(source.Documento.Numero, source.Documento.Data),
            Withholdings = clone.Withholdings,
            Contributions = clone.Contributions,
            Stamp = clone.Stamp,
            VatPayment = clone.VatPayment,
            ModalitaPagamento = clone.ModalitaPagamento,
            CondizioniPagamento = PaymentHelpers.NormalizeConditions(null)
        };
        // A stamp shown separately on the source is turned into an included one on the note.
        if (result.Stamp.Mode == StampMode.Separate) result.Stamp.Mode = StampMode.Included;
        result.Stamp.ChargeCustomer = false;
        // Checked only after everything else is built, so a percent that rounds every line to zero
        // still fails here.
        if (result.Linee.Count == 0) throw new UserActionException("La percentuale scelta non genera righe imponibili.");
        return result;
    }

    /// <summary>
    /// The line with its adjusted unit price scaled by percent; the quantity is kept.
    /// </summary>
    static Linea Scale(Linea l, decimal percent) => new Linea { Numero = l.Numero, Descrizione = l.Descrizione, Quantita = l.Quantita, UnitaMisura = l.UnitaMisura, PrezzoUnitario = l.AdjustedUnitPrice * percent / 100, AliquotaIva = l.AliquotaIva, Natura = l.Natura, Riferimento = l.Riferimento, Withholding = l.Withholding, Pension = l.Pension };

    /// <summary>
    /// One line for a whole group, worth percent of the group's rounded total.
    /// </summary>
    static Linea Scale(List<Linea> group, decimal percent, int number)
    {
        // Descriptions of every line in the group are joined with "; " and cut to
        // FatturaData.MaxDesc characters.
        var description = string.Join("; ", group.Select(l => l.Descrizione));
        // Rate, nature and withholding are shared by the whole group through its key; Riferimento
        // comes from the first line only. Nets of 100 and 50.55 at 30 percent give
        // RoundAmount(45.165).
        return new Linea { Numero = number, Descrizione = description.Length > FatturaData.MaxDesc ? description.Substring(0, FatturaData.MaxDesc) : description, Quantita = 1, PrezzoUnitario = FatturaData.RoundAmount(group.Sum(l => l.NetAmount) * percent / 100), AliquotaIva = group[0].AliquotaIva, Natura = group[0].Natura, Riferimento = group[0].Riferimento, Withholding = group[0].Withholding };
    }
}

public static class PaymentBank
{
    /// <summary>
    /// Returns null for blank input, otherwise the compact upper-case IBAN, or throws
    /// UserActionException.
    /// </summary>
    public static string? NormalizeIban(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Spaces are removed, so "it60 x054..." is checked as "IT60X054...".
        var iban = System.Text.RegularExpressions.Regex.Replace(input, @"\s+", "").ToUpperInvariant();
        // Country letters, two check digits and 11 to 30 alphanumerics; Italian IBANs must be
        // exactly 27 characters.
        if (!System.Text.RegularExpressions.Regex.IsMatch(iban, @"^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$") || (iban.StartsWith("IT", StringComparison.Ordinal) && iban.Length != 27)) throw new UserActionException("IBAN non valido: controllare caratteri e lunghezza.");
        // The first four characters are moved to the end before the check.
        var r = iban[4..] + iban[..4]; int n = 0;
        // Letters become 10 to 35 and digits are fed one at a time while the remainder modulo 97
        // is kept, so n never grows past a few hundred whatever the IBAN length.
        foreach (var c in r) { var s = c >= 'A' ? (c - 'A' + 10).ToString() : c.ToString(); foreach (var d in s) n = (n * 10 + d - '0') % 97; }
        if (n != 1) throw new UserActionException("L'IBAN non supera il controllo di modulo 97.");
        return iban;
    }
}

public static class PaymentHelpers
{
    /// <summary>
    /// ToString yields "Code - Description", which Describe returns.
    /// </summary>
    public class PaymentOption { public string Code { get; set; } = ""; public string Description { get; set; } = ""; public override string ToString() => $"{Code} - {Description}"; }
    /// <summary>
    /// The array order is the order shown in bound combo boxes.
    /// </summary>
    public static readonly PaymentOption[] All =
    {
        new PaymentOption { Code = "MP05", Description = "Bonifico" },
        new PaymentOption { Code = "MP01", Description = "Contanti" },
        new PaymentOption { Code = "MP08", Description = "Carta di pagamento" },
        new PaymentOption { Code = "MP07", Description = "Bollettino bancario" },
        new PaymentOption { Code = "MP22", Description = "Addebito SEPA" },
        new PaymentOption { Code = "MP09", Description = "Bonifico giorno fisso" },
        new PaymentOption { Code = "MP10", Description = "Bonifico fine mese" },
        new PaymentOption { Code = "MP03", Description = "Assegno" },
        new PaymentOption { Code = "MP18", Description = "Bonifico istantaneo" },
        new PaymentOption { Code = "MP19", Description = "Veramente SDD" },
        new PaymentOption { Code = "MP20", Description = "Interbancario CBI" },
        new PaymentOption { Code = "MP21", Description = "Pagoing / P2P" },
        new PaymentOption { Code = "MP11", Description = "MAV / Bollettino marcato" },
        new PaymentOption { Code = "MP12", Description = "RIBA / Ricevuta scarto" },
        new PaymentOption { Code = "MP16", Description = "Domiciliazione bancaria" },
        new PaymentOption { Code = "MP17", Description = "Domiciliazione postale" },
        new PaymentOption { Code = "MP13", Description = "MAV" },
        new PaymentOption { Code = "MP14", Description = "Quietanza erario" },
        new PaymentOption { Code = "MP15", Description = "Giroconto contabilita speciale" },
        new PaymentOption { Code = "MP23", Description = "PagoPA" },
        new PaymentOption { Code = "MP02", Description = "Carta di credito" },
        new PaymentOption { Code = "MP04", Description = "Contabilita speciale" },
        new PaymentOption { Code = "MP06", Description = "Vaglia cambiario" }
    };
    /// <summary>
    /// Binds a fresh list copy of All; a preselect code that matches nothing leaves the selection
    /// as the binding set it, while no code selects MP05.
    /// </summary>
    public static void BindTo(System.Windows.Forms.ComboBox? combo, string? preselectCode = null)
    {
        if (combo == null) return;
        combo.DisplayMember = "Description";
        combo.ValueMember = "Code";
        combo.DataSource = All.ToList();
        if (!string.IsNullOrWhiteSpace(preselectCode))
        {
            var opt = All.FirstOrDefault(m => m.Code.Equals(preselectCode, StringComparison.OrdinalIgnoreCase));
            if (opt != null) { combo.SelectedItem = opt; return; }
        }
        else
        {
            var def = All.FirstOrDefault(m => m.Code == "MP05");
            if (def != null) combo.SelectedItem = def;
        }
    }
    /// <summary>
    /// Blank input defaults to MP22, unlike BindTo, which defaults to MP05.
    /// </summary>
    public static string NormalizeCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "MP22";
        var cleaned = value.Trim();
        // Matching ignores case but the canonical upper-case code from All is returned.
        var match = All.FirstOrDefault(m => m.Code.Equals(cleaned, StringComparison.OrdinalIgnoreCase));
        if (match != null) return match.Code;
        // The text aliases "RID SEPA", "SEPA" and "RIBA/SEPA" all map to MP22.
        if (cleaned.Equals("RID SEPA", StringComparison.OrdinalIgnoreCase)) return "MP22";
        if (cleaned.Equals("SEPA", StringComparison.OrdinalIgnoreCase) || cleaned.Equals("RIBA/SEPA", StringComparison.OrdinalIgnoreCase)) return "MP22";
        throw new ArgumentException("Modalità di pagamento non valida, selezionare un valore dall'elenco. Ricevuto: " + cleaned);
    }

    public static string NormalizeConditions(string? value)
    {
        // Blank defaults to TP02; "tp01 " is accepted as TP01.
        var c = string.IsNullOrWhiteSpace(value) ? "TP02" : value.Trim().ToUpperInvariant();
        if (c != "TP01" && c != "TP02" && c != "TP03") throw new ArgumentException("Condizioni di pagamento non valide: usare TP01, TP02 o TP03. Ricevuto: " + value);
        return c;
    }

    public static string Describe(string? value)
    {
        // First cannot fail here because NormalizeCode only returns codes present in All; unknown
        // values throw from NormalizeCode instead.
        return All.First(m => m.Code == NormalizeCode(value)).ToString();
    }
    public static string? GetSelectedCode(System.Windows.Forms.ComboBox? combo)
    {
        // SelectedItem is tried first; SelectedValue is used only when the item is not a
        // PaymentOption.
        if (combo?.SelectedItem is PaymentOption opt) return opt.Code;
        if (combo?.SelectedValue is string val) return val;
        return null;
    }
    public static string? GetSelectedDescription(System.Windows.Forms.ComboBox? combo)
    {
        if (combo?.SelectedItem is PaymentOption opt) return opt.Description;
        // Falls back to the combo's displayed text, which may be free text not in All.
        return combo?.Text;
    }
}
