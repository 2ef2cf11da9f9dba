/*
 * Holds the data objects of an Italian electronic invoice: lines with stacked price adjustments,
 * pension contributions, withholdings, stamp duty settings, VAT payment codes and earlier advance
 * invoices that a new document can refer to. Contribution and withholding amounts are not stored.
 * They are computed on demand from a FatturaData, reading its commercial and effective lines, its
 * stamp settings and its contribution list, so they follow any change to that invoice. Most
 * classes offer a shallow Copy through MemberwiseClone, while InvoicedAdvance copies itself
 * through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace FatturaPA.Core;
/// <summary>
/// An advance invoice already issued, stored with its per-rate amounts and withholdings; the many
/// JsonIgnore members are read-only aliases over the stored fields.
/// </summary>
public sealed class InvoicedAdvance
{
    /// <summary>
    /// IsPartial and OriginalNet feed Percent, and like Rounding they are left out of the JSON
    /// while they hold their default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool IsPartial { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public decimal OriginalNet { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string SourceHash { get; set; } = string.Empty;
    public string SellerVat { get; set; } = string.Empty;
    public string BuyerVat { get; set; } = string.Empty;
    public string BuyerCountry { get; set; } = string.Empty;
    public string BuyerCf { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public decimal Rounding { get; set; }
    public string Currency { get; set; } = Constants.Euro;
    public string VatPaymentCode { get; set; } = FatturaData.VatPaymentOrdinary;
    public List<AdvanceTaxAmount> Amounts { get; set; } = new List<AdvanceTaxAmount>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<AdvancePension>? Pensions { get; set; }
    public List<AdvanceWithholding> Withholdings { get; set; } = new List<AdvanceWithholding>();
    public string PensionFunction { get; set; } = string.Empty;
    public string AdvanceProvider { get; set; } = string.Empty;
    /// <summary>
    /// The JSON round trip gives a deep copy with new lists; ignored members are all computed, so
    /// no stored data is lost, and omitted defaults come back as defaults.
    /// </summary>
    public InvoicedAdvance Copy() => System.Text.Json.JsonSerializer.Deserialize<InvoicedAdvance>(System.Text.Json.JsonSerializer.Serialize(this))!;
    public decimal Net => Amounts.Sum(a => a.Net);
    /// <summary>
    /// Grouping by rate and nature and then summing each group gives the same total as summing
    /// every row directly.
    /// </summary>
    public decimal Tax => Amounts.GroupBy(a => (a.Rate, a.Nature)).Sum(g => g.Sum(a => a.Tax));
    /// <summary>The advance charged VAT of its own.</summary>
    [JsonIgnore] public bool HasClaimedVat => Tax != 0m;
    public string SellerCountry { get; set; } = string.Empty;
    public string SellerVatCountry { get; set; } = string.Empty;
    public string TaxRepresentativeVatCountry { get; set; } = string.Empty;
    [JsonIgnore] public string Key => SourceHash;
    [JsonIgnore] public List<AdvanceTaxAmount> TaxItems => Amounts;
    [JsonIgnore] public List<AdvanceWithholding> WithholdingItems => Withholdings;
    [JsonIgnore] public string RelatedDocumentNumber => Number;
    [JsonIgnore] public DateTime RelatedDocumentDate => Date;
    [JsonIgnore] public string RelatedDocumentId => SourceHash;
    [JsonIgnore] public decimal TaxableAmount => Net;
    [JsonIgnore] public decimal TaxAmount => Tax;
    /// <summary>
    /// Withholdings are subtracted from net plus VAT: Net 1000, Tax 220 and withholdings 200 give
    /// 1020.
    /// </summary>
    [JsonIgnore] public decimal AmountDue => Net + Tax - Withholdings.Sum(w => w.Amount);
    [JsonIgnore] public string No => Number;
    /// <summary>
    /// Reason is the advance date formatted as dd/MM/yyyy, not free text.
    /// </summary>
    [JsonIgnore] public string Reason => Date.ToString("dd/MM/yyyy");
    /// <summary>
    /// With IsPartial, OriginalNet 2000 and Net 500 the result is 25; any other case, including a
    /// zero OriginalNet, yields 100 and so never divides by zero.
    /// </summary>
    [JsonIgnore] public decimal Percent => IsPartial && OriginalNet > 0m ? Net * 100m / OriginalNet : 100m;
}
/// <summary>
/// An invoice line; its net and VAT row are recomputed on each read from quantity, unit price and
/// adjustments.
/// </summary>
public class Linea
{
    public bool IsStampCharge { get; set; }
    public bool Withholding { get; set; }
    public int Numero { get; init; }
    private readonly string descrizione = string.Empty;
    public string Descrizione { get => descrizione; init => descrizione = value; }
    public decimal Quantita { get; init; }
    public string? UnitaMisura { get; init; }
    public decimal PrezzoUnitario { get; init; }
    public decimal AliquotaIva { get; init; }
    public string? Natura { get; init; }
    public string? Riferimento { get; init; }
    public string? CodiceMaterialeIncorporato { get; init; }
    public string? CodiceTrattamentoFiscale { get; init; }
    public List<int> RiferimentoNumeroLinea { get; init; } = new List<int>();
    /// <summary>
    /// The line is subject to the pension contribution.
    /// </summary>
    public bool Pension { get; set; }
    public List<PriceAdjustment> Adjustments { get; set; } = new List<PriceAdjustment>();
    public bool IsDocumentAdjustment { get; set; }
    [JsonIgnore]
    public decimal AdjustedUnitPrice
    {
        get
        {
            // Adjustments apply in list order, and each percent works on the running price, so
            // they compound: 100 with two 10% discounts gives 90 and then 81, not 80.
            decimal value = PrezzoUnitario;
            // The limit of 20 is checked on every read, so an oversized list throws whenever the
            // price is computed.
            if (Adjustments.Count > 20)
                throw new InvalidOperationException("Massimo 20 sconti/maggiorazioni per riga.");
            foreach (PriceAdjustment adjustment in Adjustments)
            {
                // Validate runs with document left false, so fixed-amount line adjustments may
                // carry up to 8 decimals.
                adjustment.Validate();
                decimal delta = adjustment.Delta(value);
                value += adjustment.Type == PriceAdjustment.Discount ? -delta : delta;
                // The check follows each step, so a later surcharge cannot rescue a price that
                // went negative earlier.
                if (value < 0m)
                    throw new InvalidOperationException("Prezzo unitario negativo dopo sconti o maggiorazioni.");
            }
            return value;
        }
    }
    /// <summary>
    /// Rounding is applied once, to quantity times adjusted price, never to the unit price itself.
    /// </summary>
    [JsonIgnore] public decimal NetAmount => FatturaData.RoundAmount(Quantita * AdjustedUnitPrice);
    /// <summary>
    /// Builds a new row on each read; a null nature or reference becomes an empty string.
    /// </summary>
    [JsonIgnore] public AdvanceTaxAmount Tax => new() { Net = NetAmount, Rate = AliquotaIva, Nature = Natura ?? string.Empty, Reference = Riferimento ?? string.Empty, Withholding = Withholding };
}
/// <summary>
/// A single payment due date and its amount.
/// </summary>
public sealed class PaymentInstallment
{
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public int OffsetDays { get; set; }
}
/// <summary>
/// A pension contribution charged on the invoice, with defaults of type TC04, a 4% rate and 22%
/// VAT.
/// </summary>
public sealed class PensionContribution
{
    public string Type { get; set; } = "TC04";
    public decimal Rate { get; set; } = 4m;
    public decimal? ManualBase { get; set; }
    public decimal VatRate { get; set; } = 22m;
    public string Nature { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public bool SubjectToWithholding { get; set; }
    /// <summary>
    /// A set ManualBase wins even when it is zero; otherwise lines netting 1000 give a base of 1000
    /// and, at 4%, an Amount of 40, with the charged stamp added only when the stamp settings say
    /// so.
    /// </summary>
    public decimal Base(FatturaData f) => ManualBase ?? f.CommercialLines().Sum(l => l.NetAmount) + (f.Stamp.IncludeInContributionBase ? f.StampCharged : 0m);
    public decimal Amount(FatturaData f) => FatturaData.RoundAmount(Base(f) * Rate / 100m);
    /// <summary>
    /// Every field is a value type or a string, so the shallow copy shares nothing mutable.
    /// </summary>
    public PensionContribution Copy() => (PensionContribution)MemberwiseClone();
}
public sealed class PriceAdjustment
{
    public const string Discount = "SC";
    /// <summary>
    /// Both aliases equal Discount; the surcharge code "MG" appears only as a literal inside
    /// Validate.
    /// </summary>
    public const string DocumentDiscount = Discount, LineDiscount = Discount;
    public PriceAdjustment() { }
    public PriceAdjustment(string type, bool isPercent, decimal value) { Type = type; IsPercent = isPercent; Value = value; }
    public string Type { get; set; } = Discount; public bool IsPercent { get; set; } = true; public decimal Value { get; set; }
    /// <summary>
    /// Applies the same rules as Validate; an unset percent flag is not valid.
    /// </summary>
    public static bool IsValid(string type, bool? percent, decimal value)
    {
        // A null flag returns false before any instance is built.
        if (percent is not bool isPercent) return false;
        try { new PriceAdjustment(type, isPercent, value).Validate(); return true; }
        catch (InvalidOperationException) { return false; }
    }
    public PriceAdjustment Copy() => (PriceAdjustment)MemberwiseClone();
    /// <summary>
    /// Italian formatting with at most two decimals: a 12.5 percent discount reads "Sconto 12,5%",
    /// a fixed 3 surcharge "Maggiorazione 3 €"; any type other than Discount is labelled as a
    /// surcharge.
    /// </summary>
    public string Description => (Type == Discount ? "Sconto" : "Maggiorazione") + " " + Value.ToString("0.##", CultureInfo.GetCultureInfo("it-IT")) + (IsPercent ? "%" : " €");
    /// <summary>
    /// Always positive for valid values; the caller decides whether to add or subtract it.
    /// </summary>
    public decimal Delta(decimal basis) => IsPercent ? basis * Value / 100m : Value;
    public void Validate(bool document = false)
    {
        // Rules: type SC or MG, value above 0 and at most 999999999, two decimals for percents or
        // document adjustments and eight otherwise, percents at most 999.99 and percent discounts
        // at most 100.
        if ((Type is not ("SC" or "MG"))
            || Value <= 0m || Value > 999999999m || decimal.Round(Value, IsPercent || document ? 2 : 8) != Value
            || (IsPercent && (Value > 999.99m || (Type == Discount && Value > 100m))))
            throw new InvalidOperationException("Importo sconto o maggiorazione non valido.");
    }
}
public sealed class ServiceEvidenceReference
{
    public const string Prefix = "TD24 servizio ";
    public string Number { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public DateTime OperationDate { get; set; }
    public string VatReason { get; set; } = string.Empty;
    /// <summary>
    /// Joins Prefix, the operation date, " TD24 ", the document date and the number, with both
    /// dates formatted as dd/MM/yyyy.
    /// </summary>
    public string Declaration => string.Concat(Prefix, OperationDate.ToString("dd/MM/yyyy"), " TD24 ", DocumentDate.ToString("dd/MM/yyyy"), ": ", Number);
    public ServiceEvidenceReference Copy() => (ServiceEvidenceReference)MemberwiseClone();
}
/// <summary>
/// Stamp duty settings; IncludeInContributionBase is read by PensionContribution.Base.
/// </summary>
public sealed class StampDuty
{
    public StampMode Mode { get; set; }
    public bool ChargeCustomer { get; set; }
    public decimal ChargeVatRate { get; set; }
    public string ChargeNature { get; set; } = string.Empty;
    public string ChargeReference { get; set; } = string.Empty;
    public bool IncludeInContributionBase { get; set; }
    public bool SubjectToWithholding { get; set; }
    public string ExemptionCode { get; set; } = string.Empty;
    public string ExemptionReason { get; set; } = string.Empty;
    public StampDuty Copy() => (StampDuty)MemberwiseClone();
}
public sealed class VatPayment
{
    public const string DeferredPrefix = "IVA ad esigibilità differita - ";
    public const string CashAccountingReference = "IVA per cassa - art. 32-bis D.L. 83/2012";
    public const string SplitDeclaration = "Scissione dei pagamenti - art. 17-ter del D.P.R. 633/1972. IVA versata dal cliente all'Erario.";
    /// <summary>
    /// EsigibilitaIVA codes. Cash accounting is written as deferred ("D"), with CashAccountingReference as its reference.
    /// </summary>
    public const string Immediate = FatturaData.VatPaymentOrdinary, Deferred = "D", Cash = Deferred, Split = "S";
    public const string InternalReverseChargeReference = "Inversione contabile - art. 17, comma 6, D.P.R. 633/1972";
    public static class DocumentTypes
    {
        public const string Invoice = "TD01", SelfReceiptDocument = "TD02", SelfInvoice = "TD03", CreditNote = "TD04", DebitNote = "TD05", SelfPartitaInvoice = "TD06", ClosingInvoice = "TD24", PurchaseReceipt = "TD25";
    }
    public string Code { get; set; } = FatturaData.VatPaymentOrdinary;
    public string DeferredReference { get; set; } = string.Empty;
    /// <summary>
    /// Rates of zero or below always get the ordinary code, so with Code "S" a zero-rate summary is
    /// still written as ordinary.
    /// </summary>
    public string CodeFor(decimal rate) => rate <= 0m ? FatturaData.VatPaymentOrdinary : Code;
    public VatPayment Copy() => (VatPayment)MemberwiseClone();
}
/// <summary>
/// A record, so two summaries with equal fields compare as equal.
/// </summary>
public sealed record VatSummary(decimal Rate, string Nature, decimal Net, decimal Tax, string Reference);
public sealed class Withholding
{
    public string Type { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public decimal Rate { get; set; } = 20m;
    public decimal TaxablePercent { get; set; } = 100m;
    public decimal? ManualBase { get; set; }
    public bool IncludeContributions { get; set; } = true;
    /// <summary>
    /// A set ManualBase wins. Otherwise the base sums withholding-flagged commercial and
    /// stamp-charge lines, plus the bases of contributions subject to withholding when
    /// IncludeContributions is set, then scales by TaxablePercent: lines of 1000 at 50% give 500.
    /// </summary>
    public decimal Base(FatturaData f) => ManualBase ?? FatturaData.RoundAmount((f.CommercialLines().Concat(f.EffectiveLines().Where(l => l.IsStampCharge)).Where(l => l.Withholding).Sum(l => l.NetAmount) + (IncludeContributions ? f.Contributions.Where(c => c.SubjectToWithholding).Sum(c => c.Base(f)) : 0m)) * TaxablePercent / 100m);
    public decimal Amount(FatturaData f) =>
        FatturaData.RoundAmount(Base(f) * Rate / 100m) - f.DeductedWithholding(Type, Reason, Rate);
    public Withholding Copy() => (Withholding)MemberwiseClone();
    /// <summary>
    /// Aliases that expose Type and Reason under the names other code reads, kept out of the JSON.
    /// </summary>
    [JsonIgnore] public string Nature => Type;
    [JsonIgnore] public string Reference => Reason;
}
