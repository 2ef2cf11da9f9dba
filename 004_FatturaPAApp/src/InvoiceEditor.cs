using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Records the fiscal states of a contract variation's rows (WorkHistoryForm, "Registra stati
/// fiscali").
/// </summary>
public sealed class InvoiceEditor : Form
{
    public InvoiceEditor(InvoiceArchive archive, WorkContract job, List<WorkContractRow> rows, bool licensed)
    {
        throw new NotImplementedException();
    }
}
