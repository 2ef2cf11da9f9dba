namespace FatturaPA.App;

/// <summary>
/// Collects the taxpayer data of the F24 form and writes the filled official model.
/// </summary>
public static class F24DocumentDialog
{
    /// <summary>
    /// Without a taxpayer profile the company issuing the invoice is the taxpayer. The official
    /// model is saved as a PDF, or with the whole ravvedimento dossier as a zip.
    /// </summary>
    public static void GeneratePayment(IWin32Window owner, ArchivedInvoice invoice, string fiscalCode, int section, int taxYear, decimal amount, F24Taxpayer? taxpayer)
    {
        try
        {
            taxpayer ??= new F24Taxpayer { Denomination = RavvedimentoDossier.CompanyValue(invoice, "Denominazione"),
                Surname = RavvedimentoDossier.CompanyValue(invoice, "Cognome"), Name = RavvedimentoDossier.CompanyValue(invoice, "Nome"),
                City = RavvedimentoDossier.CompanyValue(invoice, "Comune"), Province = RavvedimentoDossier.CompanyValue(invoice, "Provincia"),
                Address = RavvedimentoDossier.CompanyValue(invoice, "Indirizzo") };
            var draft = new RavvedimentoDraft(fiscalCode, invoice.Date, DateTime.Today, taxYear, amount, $"F24 sezione {section}, fattura {invoice.Number}", taxpayer);
            using var dialog = new SaveFileDialog { Filter = "PDF F24 (*.pdf)|*.pdf|Faldone ravvedimento (*.zip)|*.zip", FileName = $"F24-{taxYear}.pdf" };
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            if (Path.GetExtension(dialog.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                RavvedimentoDossier.Export(dialog.FileName, invoice, InvoiceArchive.Default().Events(), draft);
            else File.WriteAllBytes(dialog.FileName, OfficialF24.Create(draft));
            MessageBox.Show(owner, Path.GetFileName(dialog.FileName) + " salvato.", "F24");
        }
        catch (UserActionException exception) { MessageBox.Show(owner, exception.Message, "F24", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
