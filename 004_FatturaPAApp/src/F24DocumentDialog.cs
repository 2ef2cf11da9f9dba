namespace FatturaPA.App;

/// <summary>
/// Collects the taxpayer data of the F24 form and writes the filled official model.
/// </summary>
public static class F24DocumentDialog
{
    public static void GeneratePayment(IWin32Window owner, ArchivedInvoice invoice, string fiscalCode, int section, int taxYear, int amount, F24Taxpayer? taxpayer)
    {
        throw new NotImplementedException();
    }
}
