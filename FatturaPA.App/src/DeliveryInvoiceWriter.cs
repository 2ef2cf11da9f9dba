/*
 * Writes an invoice as XML with its PDF, .sha256, .audit.json and .data companions, then registers
 * it in the archive. Everything is generated in a temporary folder next to the target, under an
 * InvoiceAllocationLock. Files are moved into place only after the review and allocation checks
 * run a second time.
 */
namespace FatturaPA.App;

using FatturaPA.Core;

public static class DeliveryInvoiceWriter
{
    public static ArchivedInvoice Save(InvoiceArchive archive, FatturaData invoice, string path)
    {
        using var allocation = new InvoiceAllocationLock(archive);
        ProfessionalWorkRules.RequireReviewed(invoice); InvoiceAllocationLedger.Validate(archive, invoice); InvoiceNumberUniqueness.RequireAvailable(archive, invoice);
        var pdf = Path.ChangeExtension(path, ".pdf");
        if (new[] { path, pdf, path + ".sha256", path + ".audit.json" }.Any(File.Exists)) throw new UserActionException("Esiste già un file con questo nome.");
        var temp = Path.Combine(Path.GetDirectoryName(path)!, ".tmp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var committed = new List<string>();
        try
        {
            var tempXml = Path.Combine(temp, Path.GetFileName(path));
            // The alias is the text after the last underscore: for X_ABC12.xml it is ABC12;
            // lowercase letters or fewer than five characters throw.
            var suffix = Path.GetFileNameWithoutExtension(path).Split('_').Last();
            if (!System.Text.RegularExpressions.Regex.IsMatch(suffix, @"^[A-Z0-9]{5,10}$")) throw new UserActionException("Alias del file non valido.");
            ValidatedInvoiceWriter.Save(XmlGenerator.CreateFatturaPA12(invoice, suffix), tempXml);
            PdfGenerator.Generate(invoice, Path.ChangeExtension(tempXml, ".pdf"));
            EditableInvoice.WriteSnapshot(tempXml, invoice);
            ProfessionalWorkRules.RequireReviewed(invoice); InvoiceAllocationLedger.Validate(archive, invoice);
            // Moves stay within one folder; each moved file is recorded so the catch can delete it
            // if a later move or Register fails.
            foreach (var (from, to) in new[] { (tempXml, path), (Path.ChangeExtension(tempXml, ".pdf"), pdf), (tempXml + ".sha256", path + ".sha256"), (tempXml + ".audit.json", path + ".audit.json"), (tempXml + ".data", path + ".data") })
            {
                File.Move(from, to); committed.Add(to);
            }
            return archive.Register(path, pdf);
        }
        catch { foreach (var file in committed) File.Delete(file); throw; }
        finally { foreach (var file in Directory.EnumerateFiles(temp)) File.Delete(file); Directory.Delete(temp); }
    }
}
