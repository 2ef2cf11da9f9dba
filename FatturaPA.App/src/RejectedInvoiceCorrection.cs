/*
 * Publishes a corrected copy of a rejected invoice under a new progressivo invio and file name.
 * Save first checks that the original is still rejected and unchanged on disk, that the new data
 * passes the review and ledger validations, that number and date are kept, and that no target file
 * exists. It then writes the XML, PDF and snapshot into a staging folder beside the target,
 * repeats the same checks, and moves the five files into place before registering the copy. If a
 * move or the registration fails, the moved files are deleted and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Publishes a corrected copy only while the original invoice is still rejected.</summary>
public static class RejectedInvoiceCorrection
{
    public static EditableInvoice Save(InvoiceArchive archive, EditableInvoice original,
        FatturaData data, string path, string progressivoInvio)
    {
        EditableInvoice.RequireRejected(archive, original.Path);
        ProfessionalWorkRules.RequireReviewed(data);
        DeliveryBillingLedger.Validate(archive, data, original.Path);
        WorkProgressLedger.Validate(archive, data, original.Path, true);
        if (data.InvoicedAdvances.Count > 0 || data.AllocationNote is not null) InvoiceAllocationLedger.Validate(archive, data, original.Path);
        // original.Hash was taken when the correction was opened, so any rewrite of the original
        // file since then stops the save.
        if (InvoiceArchive.FileHash(original.Path) != original.Hash)
            throw new InvalidOperationException("La fattura originale è stata modificata dopo l'apertura della correzione.");
        if (data.Documento.Numero != original.Data.Documento.Numero
            || data.Documento.Data != original.Data.Documento.Data)
            throw new InvalidOperationException("La variazione deve mantenere numero e data del documento in rettifica.");
        // For example, keeping the original progressivo is refused, and so is a path whose file
        // name equals the original's, even in another folder.
        if (progressivoInvio == original.Progress || Path.GetFileName(path) == Path.GetFileName(original.Path))
            throw new InvalidOperationException("La variazione deve cambiare progressivo invio e nome file rispetto all'originale.");
        var pdfPath = Path.ChangeExtension(path, ".pdf");
        // Checked before anything is generated, so an existing correction with this progressivo is
        // never overwritten.
        if (new[] { path, pdfPath, path + ".sha256", path + ".audit.json" }
            .Any(File.Exists))
            throw new InvalidOperationException("Questo progressivo invio è già usato.");
        var document = XmlGenerator.CreateFatturaPA12(data, progressivoInvio, true,
            true, true, true);
        // A fresh 32-digit GUID name keeps concurrent corrections from sharing a staging folder.
        // Placing it inside the target folder keeps the later moves within that folder.
        var directory = Path.Combine(Path.GetDirectoryName(path)!, ".correzione-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "variazione.xml");
        var temporaryPdf = Path.Combine(directory, "variazione.pdf");
        ValidatedInvoiceWriter.Save(document, temporary); PdfGenerator.Generate(data, temporaryPdf);
        EditableInvoice.WriteSnapshot(temporary, data);
        // The checks repeat because the archive and the original can change while the files are
        // generated. Nothing is published until they pass again.
        EditableInvoice.RequireRejected(archive, original.Path);
        ProfessionalWorkRules.RequireReviewed(data);
        DeliveryBillingLedger.Validate(archive, data, original.Path);
        WorkProgressLedger.Validate(archive, data, original.Path, true);
        if (data.InvoicedAdvances.Count > 0 || data.AllocationNote is not null) InvoiceAllocationLedger.Validate(archive, data, original.Path);
        if (InvoiceArchive.FileHash(original.Path) != original.Hash)
            throw new InvalidOperationException("La fattura originale è cambiata mentre la variazione veniva preparata.");
        // Records each destination as soon as its move succeeds, so the rollback deletes exactly
        // the published files.
        var published = new List<string>();
        try
        {
            // The staged XML, PDF, the writer's .sha256 and .audit.json and the snapshot must all
            // exist. A missing one throws and rolls back the files already moved.
            foreach (var (source, destination) in new[]
            {
                (temporary, path), (temporaryPdf, pdfPath),
                (temporary + ".sha256", path + ".sha256"), (temporary + ".audit.json", path + ".audit.json"),
                (temporary + ".data", path + ".data")
            })
            { File.Move(source, destination); published.Add(destination); }
            // Registers the correction under the original invoice's identity.
            archive.Register(path, pdfPath, InvoiceArchive.Identity(original.Path), false);
        }
        catch
        {
            // A partial correction must never appear as available to send.
            foreach (var file in published) File.Delete(file);
            throw;
        }
        // The delete is not recursive; it works here because all five staged files have been moved
        // out.
        Directory.Delete(directory);
        // Returns the correction as reloaded from its published path.
        return EditableInvoice.Load(archive, path);
    }
}
