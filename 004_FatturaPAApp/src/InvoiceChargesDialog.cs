using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Edits the withholdings and pension contributions of an invoice and which lines are subject to
/// withholding (SelectedLines is index-aligned with Linee).
/// </summary>
public sealed class InvoiceChargesDialog : Form
{
    public List<Withholding> Withholdings { get; private set; } = [];
    public List<PensionContribution> Contributions { get; private set; } = [];
    public List<bool> SelectedLines { get; private set; } = [];

    public InvoiceChargesDialog(FatturaData invoice)
    {
        throw new NotImplementedException();
    }
}
