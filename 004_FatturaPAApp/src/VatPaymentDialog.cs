using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class VatPaymentDialog : Form
{
    public VatPaymentDialog(FatturaData invoice) => throw new NotImplementedException();
    public VatPayment Result { get; private set; } = null!;
}
