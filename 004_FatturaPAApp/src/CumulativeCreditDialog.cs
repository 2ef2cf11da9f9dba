using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class CumulativeCreditDialog : Form
{
    public CumulativeCreditDialog(InvoiceArchive archive, ArchivedInvoice invoice, bool create) => throw new NotImplementedException();
    public FatturaData Result { get; private set; } = null!;
}
