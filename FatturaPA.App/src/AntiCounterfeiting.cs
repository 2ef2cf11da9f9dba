/*
 * Holds catalog product data and a fixed table of labels for charge codes. CatalogProduct stores
 * plain settable values, derives a net price and a price-mode label that JSON serialization skips,
 * and offers Validate, which callers must invoke themselves because the setters accept any value.
 * ChargeCodes.Labels maps code strings to labels, with ordinal, case-sensitive key lookup.
 */
namespace FatturaPA.App;
public sealed class CatalogProduct
{
    /// <summary>
    /// VAT defaults to 22, so a new product has a positive rate and must keep an empty nature to
    /// pass Validate.
    /// </summary>
    private string code=string.Empty; private string description=string.Empty; private string unit=string.Empty; private decimal price; private bool priceIncludesVat; private decimal vat=22m; private string nature=string.Empty;
    public string Code { get => code; set => code = value; }
    public string Description { get => description; set => description = value; }
    public string Unit { get => unit; set => unit = value; }
    public decimal Price { get => price; set => price = value; }
    public bool PriceIncludesVat { get => priceIncludesVat; set => priceIncludesVat = value; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal NetPrice => PriceIncludesVat ? decimal.Round(Price / (1m + (Vat / 100m)), 8, MidpointRounding.AwayFromZero) : Price;
    [System.Text.Json.Serialization.JsonIgnore]
    public string PriceModeLabel => PriceIncludesVat ? "IVA inclusa" : "Netto";
    public decimal Vat { get => vat; set => vat = value; }
    public string Nature { get => nature; set => nature = value; }
    /// <summary>
    /// Checks run in a fixed order, and the first failure throws InvalidOperationException, so one
    /// call reports only one problem.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Description) || Description.Length>1000)
            throw new InvalidOperationException(StringTable.aph(624580122));
        if (Unit.Length>10)
            throw new InvalidOperationException(StringTable.aph(624580564));
        // Rounding to 8 places and comparing the result with the original rejects finer precision:
        // 1.123456789 fails and 1.12345678 passes.
        if (Price<0m || Price>999999999m || decimal.Round(Price,8)!=Price)
            throw new InvalidOperationException(StringTable.aph(624580499));
        if (Vat<0m || Vat>100m || decimal.Round(Vat,2)!=Vat)
            throw new InvalidOperationException(StringTable.aph(624580443));
        // The nature must equal one of the codes in VatNatureOptions.All, so a product with a
        // positive rate validates only if that list contains an empty code.
        if (!VatNatureOptions.All.Any(option => option.Code==Nature))
            throw new InvalidOperationException(StringTable.aph(624578784));
        // Rate and nature exclude each other: a zero rate needs a nature, and a positive rate must
        // have none.
        if ((Vat==0m && Nature.Length==0) || (Vat>0m && Nature.Length>0))
            throw new InvalidOperationException(StringTable.aph(624578756));
    }
}

public static class ChargeCodes
{
    /// <summary>
    /// The index-initializer form assigns rather than adds, so a repeated key would silently keep
    /// its last value instead of throwing.
    /// </summary>
    public static readonly Dictionary<string, string> Labels=new(StringComparer.Ordinal)
    {
        [StringTable.aph(624578708)]=StringTable.aph(624578719),[StringTable.aph(624578610)]=StringTable.aph(624578621),[StringTable.aph(624579058)]=StringTable.aph(624579069),
        [StringTable.aph(624578993)]=StringTable.aph(624579004),[StringTable.aph(624578910)]=StringTable.aph(624578857),[StringTable.aph(624578836)]=StringTable.aph(624578847),
        [StringTable.aph(624579252)]=StringTable.aph(624579263),[StringTable.aph(624579158)]=StringTable.aph(624579105),[StringTable.aph(624579572)]=StringTable.aph(624579583),
        [StringTable.aph(624579458)]=StringTable.aph(624579469),[StringTable.aph(624579412)]=StringTable.aph(624579423),[StringTable.aph(624577766)]=StringTable.aph(624577777),
        [StringTable.aph(624577673)]=StringTable.aph(624577684),[StringTable.aph(624577574)]=StringTable.aph(624577585),[StringTable.aph(624578041)]=StringTable.aph(624577988),
        [StringTable.aph(624577934)]=StringTable.aph(624577945),[StringTable.aph(624577835)]=StringTable.aph(624577846),[StringTable.aph(624578251)]=StringTable.aph(624578262),
        [StringTable.aph(624578200)]=StringTable.aph(624578147),[StringTable.aph(624578087)]=StringTable.aph(624578098),[StringTable.aph(624578507)]=StringTable.aph(624578518),
        [StringTable.aph(624578460)]=StringTable.aph(624578407),[StringTable.aph(624578425)]=StringTable.aph(624578372),[StringTable.aph(624578357)]=StringTable.aph(624578304),
        [StringTable.aph(624576756)]=StringTable.aph(624576767),[StringTable.aph(624576732)]=StringTable.aph(624576679),[StringTable.aph(624576648)]=StringTable.aph(624576659),
        [StringTable.aph(624576625)]=StringTable.aph(624576636)
    };
}
