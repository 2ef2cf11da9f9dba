/*
 * Builds an invoiced-advance record from a TD24 or TD25 invoice, checks the advances an invoice
 * carries against that invoice, and stores or reads those advances as XML metadata. FromInvoice
 * reads the source's line taxes, contributions and withholdings into one record, and keeps the
 * source hash for Validate to check later. Validate first checks each advance alone, then checks
 * all advances together against the current invoice's net per rate and nature. Metadata and
 * ReadMetadata are inverses: advances become Base64 JSON cut into tagged elements, and reading
 * joins the matching elements back in document order.
 */
using System.Text;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Invoice-side coverage generation and SdI-contract validation.
/// The grouping rule is intentionally conservative: lines are coalesced
/// only when rate, nature, reference and withholding flag are identical.  This
/// yields a deterministic output without silently mixing withholding regimes.
/// </summary>
public static partial class InvoicedAdvanceRules
{
    public static InvoicedAdvance FromInvoice(FatturaData source, string hash)
    {
        var type = source.Documento.TipoDocumento;
        // Only TD24 and TD25 sources can be turned into an advance, so a TD26 source is rejected
        // here.
        if (type != "TD24" && type != "TD25") throw new UserActionException("Le anticipazioni fatturate con TD26 non si cumulano in una coperta.");
        // A source that already carries advances is refused, so advances never nest.
        if (source.InvoicedAdvances.Count > 0) throw new UserActionException("Una fattura che materializza anticipazioni non può a sua volta riportarne altre.");
        if (source.StampCharged > 0 && (source.Stamp.SubjectToWithholding || source.Stamp.IncludeInContributionBase))
            throw new UserActionException("Il bollo fatturato come anticipazione non può rientrare anche nella forfetizzazione o nella base di contributi.");
        // Validate later matches each stored withholding to a source detail by type, reason and
        // amount, and could not tell such duplicates apart.
        if (source.Withholdings.GroupBy(w => (w.Type, w.Reason.Trim(), w.Amount(source))).Any(g => g.Count() > 1))
            throw new UserActionException("Una fattura che materializza anticipazioni non può contenere ritenute identiche nello stesso tipo, causale e importo.");

        var advance = new InvoicedAdvance
        {
            Number = source.Documento.Numero,
            Date = source.Documento.Data,
            SourceHash = hash,
            SellerVat = source.Cedente.PartitaIva,
            BuyerVat = source.Cessionario.PartitaIva,
            BuyerCf = source.Cessionario.EffectiveCodiceFiscale,
            BuyerCountry = source.Cessionario.Nazione,
            Rounding = source.EffectiveRounding,
            Currency = source.Documento.Divisa,
            VatPaymentCode = source.VatPayment.Code
        };
        // Line taxes and contributions are pooled and summed per rate, nature, reference and
        // withholding flag. For example, two 22% lines of 100 and 50 with equal nature, reference
        // and flag give one amount of 150.
        advance.Amounts = source.CommercialLines().Select(l => l.Tax)
            .Concat(source.Contributions.Select(c => new AdvanceTaxAmount
            {
                Rate = c.VatRate,
                Nature = c.Nature ?? string.Empty,
                Withholding = c.SubjectToWithholding,
                Net = c.Amount(source)
            }))
            .GroupBy(a => (a.Rate, a.Nature, a.Reference, a.Withholding))
            .Select(a => new AdvanceTaxAmount
            {
                Rate = a.First().Rate,
                Nature = a.First().Nature,
                Reference = a.First().Reference,
                Withholding = a.First().Withholding,
                Net = a.Sum(x => x.Net)
            })
            .ToList();

        // Maps each rate, nature and withholding key to the reference it inherited, so the
        // contribution pensions below can take the same reference.
        var references = new Dictionary<(decimal Rate, string Nature, bool Withholding), string>();
        // When adjustments exist and any amount has nature N1, N2, N3 or N6, groups that differ
        // only by reference are merged again.
        if (source.DocumentAdjustments.Count > 0 && advance.Amounts.Any(a => a.Nature is "N1" or "N2" or "N3" or "N6"))
        {
            var coalesced = new List<AdvanceTaxAmount>();
            foreach (var groupedByTax in advance.Amounts.GroupBy(a => (a.Rate, a.Nature, a.Withholding)))
            {
                // A group with no reference at all is kept as it is.
                if (groupedByTax.All(a => string.IsNullOrWhiteSpace(a.Reference)))
                {
                    coalesced.AddRange(groupedByTax);
                    continue;
                }
                var tokens = groupedByTax.Select(a => a.Reference.Trim())
                    .Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();
                // At least one reference is non-blank here, so tokens holds one or more entries.
                // References "A" and " A " count as one, while "A" and "B", or a total of zero or
                // less, are rejected.
                if (groupedByTax.Sum(a => a.Net) <= 0 || tokens.Count > 1)
                    throw new UserActionException("Una deduzione o rettifica che genera o aggiorna una coperta deve ereditare un riferimento univoco e non negativo.");
                string reference = tokens.SingleOrDefault() ?? string.Empty;
                references[groupedByTax.Key] = reference;
                coalesced.Add(new AdvanceTaxAmount
                {
                    Rate = groupedByTax.Key.Rate,
                    Nature = groupedByTax.Key.Nature,
                    Withholding = groupedByTax.Key.Withholding,
                    Reference = reference,
                    Net = groupedByTax.Sum(a => a.Net)
                });
            }
            advance.Amounts = coalesced;
        }
        // Withholding amounts are computed against the source invoice and frozen into the advance.
        advance.Withholdings = source.Withholdings.Select(w => new AdvanceWithholding
        {
            Type = w.Type, Reason = w.Reason, Amount = w.Amount(source), Rate = w.Rate
        }).ToList();
        // SourceIndex is the position in the full contributions list, taken before contributions
        // with an empty nature are dropped.
        if (source.Contributions.Count > 0)
            advance.Pensions = source.Contributions.Select((c, i) => new AdvancePension
            {
                Type = c.Type, Rate = c.VatRate, Nature = c.Nature ?? string.Empty, Net = c.Amount(source),
                Withholding = c.SubjectToWithholding, Reference = references.GetValueOrDefault(
                    (c.VatRate, c.Nature ?? string.Empty, c.SubjectToWithholding), string.Empty),
                SourceIndex = i
            }).Where(p => p.Nature.Length > 0).ToList();
        return advance;
    }

    /// <summary>
    /// Returns at once when the invoice has no advances. internalCoverage only skips the final
    /// check on the positive net payable.
    /// </summary>
    public static void Validate(FatturaData f, bool internalCoverage = false)
    {
        // Compares after trimming and ignoring case.
        bool Same(string x, string z) => string.Equals(x.Trim(), z.Trim(), StringComparison.OrdinalIgnoreCase);

        if (f.InvoicedAdvances.Count == 0) return;
        if (f.Documento.TipoDocumento is not ("TD24" or "TD25" or "TD26")) throw new UserActionException("Le anticipazioni sono ammesse solo in TD24, TD25 o TD26.");
        // Allows at most twenty advances, and rejects two with the same number and date.
        if (f.InvoicedAdvances.Count > 20) throw new UserActionException("Una fattura può riportare al massimo venti fatture anticipate.");
        if (f.InvoicedAdvances.GroupBy(a => (a.Number, a.Date)).Any(g => g.Count() > 1))
            throw new UserActionException("Non sono ammesse anticipazioni duplicate.");
        foreach (var a in f.InvoicedAdvances)
        {
            // A partial advance needs an original net that is at least its net and equal to its
            // rounded value, while a full advance needs an original net of zero. With Net 100, an
            // OriginalNet of 150.00 passes and 99 fails.
            if (a.IsPartial ? (a.OriginalNet < a.Net || a.OriginalNet != FatturaData.RoundAmount(a.OriginalNet)) : a.OriginalNet != 0)
                throw new UserActionException("L'importo originario di un'anticipazione parziale deve essere consistente e arrotondato al centesimo.");
            int n = a.Number.Length;
            // The number must be 1 to 20 characters long and the date must be set and not after
            // this invoice's date. An advance may not point to this same document.
            if (n < 1 || n > 20 || a.Date == default || a.Date.Date > f.Documento.Data.Date || (a.Number == f.Documento.Numero && a.Date.Date == f.Documento.Data.Date)) throw new UserActionException("Ogni riferimento in anticipazione richiede numero documento e data validi.");
            // Exactly 64 uppercase hex characters, as InvoiceArchive.FileHash writes them.
            if (!Regex.IsMatch(a.SourceHash, "^[A-F0-9]{64}$")) throw new UserActionException("L'hash di SdI e il canale del documento sorgente sono obbligatori.");
            if (!Same(a.SellerVat, f.Cedente.PartitaIva) || !Same(a.BuyerCountry, f.Cessionario.Nazione) ||
                !Same(a.BuyerVat, f.Cessionario.PartitaIva) || !Same(a.BuyerCf, f.Cessionario.EffectiveCodiceFiscale))
                throw new UserActionException("Le anticipazioni devono riferirsi esattamente al cedente, al committente e alla divisa dell'operazione corrente.");
            // Rounding must lie within ±1 and be unchanged by FatturaData.RoundAmount.
            if (Math.Abs(a.Rounding) > 1 || a.Rounding != FatturaData.RoundAmount(a.Rounding))
                throw new UserActionException("L'arrotondamento del documento sorgente deve essere al centesimo e non superiore a un'unità.");
            if (a.Currency != f.Documento.Divisa || a.VatPaymentCode != f.VatPayment.Code)
                throw new UserActionException("La divisa e le condizioni di esigibilità devono conservare il documento sorgente.");
            if (a.Amounts.Count == 0 || a.Amounts.Any(x => x.Rate < 0 || x.Net < 0))
                throw new UserActionException("Ogni valorizzazione di anticipazione deve avere aliquota e imponibile non negativi.");
            foreach (var w in a.Withholdings)
            {
                // Each stored withholding must be positive and match a withholding on this invoice
                // by type, exact reason and computed amount.
                if (w.Amount <= 0 || !f.Withholdings.Any(x => x.Type == w.Type && x.Reason == w.Reason && x.Amount(f) == w.Amount))
                    throw new UserActionException("Ogni ritenuta storica deve conservare tipo e causale di un dettaglio effettivo della fattura sorgente.");
            }
        }
        // Gives the net this invoice offers per rate and nature, from its lines and contributions
        // together.
        var planned = f.CommercialLines().Select(l => (Rate: l.Tax.Rate, Nature: l.Tax.Nature, Net: l.Tax.Net))
            .Concat(f.Contributions.Select(c => (Rate: c.VatRate, Nature: c.Nature ?? string.Empty, Net: c.Amount(f))))
            .GroupBy(x => (x.Rate, x.Nature))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Net));
        // Sums all advances per rate and nature and ignores reference and withholding flag. For
        // example, with 1000 planned at 22%, advances of 600 and 500 give 1100 and are rejected.
        foreach (var g in f.InvoicedAdvances.SelectMany(a => a.Amounts)
            .GroupBy(a => (a.Rate, a.Nature)))
        {
            if (!planned.TryGetValue(g.Key, out var available) || g.Sum(a => a.Net) > available)
                throw new UserActionException("L'anticipazione supera il netto anticipabile: verificare premarcatura, periodo di copertura e assenza di sovrapposizioni.");
        }
        if (!internalCoverage && f.NetPayable <= 0) throw new UserActionException("La liquidazione della coperta deve riferirsi a un netto a pagare residuo positivo.");
    }

    /// <summary>
    /// Tag value that marks the chunks as advance metadata. Chunks writes the same lookup, so
    /// ReadMetadata finds what Metadata produced.
    /// </summary>
    static readonly string MetadataType = Cfg.__S(624687482);
    public static IEnumerable<XElement> Metadata(FatturaData f) => Chunks(f);
    /// <summary>
    /// Returns an empty list when no chunks match. The joined text is capped at 200000 characters
    /// before decoding, and bad Base64, bad JSON or a null result all surface as
    /// UserActionException.
    /// </summary>
    public static List<InvoicedAdvance> ReadMetadata(XElement body)
    {
        var chunks = body.Descendants(Cfg.__N(624593330)).Where(e => e.Element(Cfg.__N(624595898))?.Value == MetadataType)
            .Select(e => e.Element(Cfg.__N(624595849))?.Value ?? string.Empty).ToList();
        if (chunks.Count == 0) return new();
        if (chunks.Sum(s => s.Length) > 200000) throw new UserActionException("Il metadato di anticipazioni è troppo esteso per il relativo campo di contenitore.");
        try { return JsonSerializer.Deserialize<List<InvoicedAdvance>>(Convert.FromBase64String(string.Concat(chunks))) ?? throw new JsonException(); }
        catch (Exception e) when (e is JsonException or FormatException) { throw new UserActionException("I metadati di anticipazioni sono corrotti o incompatibili con la versione corrente."); }
    }

    /// <summary>
    /// Serialises the whole advances list to JSON, encodes it in Base64 and yields it in
    /// 60-character slices. A 130-character encoding yields slices of 60, 60 and 10.
    /// </summary>
    private static IEnumerable<XElement> Chunks(FatturaData data)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            data.InvoicedAdvances)));
        for (var index = 0; index < encoded.Length; index += 60)
        {
            yield return new XElement(Cfg.__N(624593330),
                new XElement(Cfg.__N(624595898), Cfg.__S(624687482)),
                new XElement(Cfg.__N(624595849), encoded.Substring(index, Math.Min(60, encoded.Length - index))));
        }
    }
}
