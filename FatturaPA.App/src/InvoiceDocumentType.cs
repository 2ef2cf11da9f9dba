namespace FatturaPA.App;

/// <summary>Payment condition values of the invoice editor's condition combo.</summary>
public static class InvoiceDocumentType
{
    /// <summary>The advance payment condition (third option of the combo).</summary>
    public static readonly string PaymentOnAccount = StringDecoder.Get(624683390);
}
