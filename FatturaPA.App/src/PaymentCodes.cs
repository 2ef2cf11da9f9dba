using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Currency of the amounts and their format.</summary>
public static class Divise
{
    public const string Default = Constants.Euro;
    public const string ImportoDeterminato = "N2";
}

/// <summary>CondizioniPagamento codes (TP01 a rate, TP02 completo, TP03 anticipo).</summary>
public static class CondizioniPagamento
{
    public const string Installments = "TP01";
    public const string Advance = "TP03";
}

/// <summary>EsigibilitaIVA codes besides the ordinary FatturaData.VatPaymentOrdinary.</summary>
public static class VatPaymentCode
{
    public const string Deferred = "D";
    public const string Split = "S";
}

/// <summary>Kind of a price adjustment, as PriceAdjustment.Type holds it.</summary>
public static class PriceAdjustmentSign
{
    public const string Discount = PriceAdjustment.Discount;
}

/// <summary>RegimeFiscale codes.</summary>
public static class TaxRegimes
{
    public const string OrdinaryVat = FatturaPaDefaults.OrdinaryRegimeCode;
}

/// <summary>TipoRitenuta codes, as Withholding.Type holds them.</summary>
public static class WithholdingCategory
{
    public const string Gross = "RT01";
    public const string Pension = "RT03";
}
