/*
 * Deletes an unsent invoice by moving its XML, sidecar files, an unshared PDF and its archive JSON
 * entry into a new tombstone folder under the archive root. Prepare reloads the archive and
 * refuses the deletion if there are archive warnings, if the invoice is a simulation, has recorded
 * events, or if any correction, ledger or other invoice depends on it; otherwise it returns a Plan
 * holding the file list and the XML hash. Delete takes the allocation lock, reruns Prepare, checks
 * the hash the caller saw, then moves every file. If a move fails, it moves the already moved
 * files back in reverse order.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
namespace FatturaPA.App;
public static class UnsentInvoiceDeletion
{
    public sealed record Plan(ArchivedInvoice Invoice, string XmlHash, List<string> Files);
    /// <summary>
    /// An empty first path gives false, so an invoice with no PDF path never counts as sharing one;
    /// full paths are compared without regard to case.
    /// </summary>
    static bool SamePath(string a, string b) => a.Length > 0 && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    static void RequireInside(string path, string root)
    {
        var file=Path.GetFullPath(path);
        // The trailing separator stops a root such as "out" from accepting a sibling such as
        // "output".
        var basePath=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!file.StartsWith(basePath,StringComparison.OrdinalIgnoreCase))throw new UserActionException(Txt.DeleteOutside);
        FileSystemInfo? item=new FileInfo(file);
        // Walks from the file up through every ancestor directory and rejects any existing reparse
        // point; entries that do not exist yet, such as a tombstone folder, are skipped.
        while(item is not null)
        {
            if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0)throw new UserActionException(Txt.DeleteLink);
            item=(item is FileInfo info?info.Directory:((DirectoryInfo)item).Parent);
        }
    }
    /// <summary>
    /// Takes the first element with that local name at any depth, ignoring namespaces, and gives an
    /// empty string when none is found.
    /// </summary>
    static string field(XContainer x,string name)=>x.Descendants().FirstOrDefault(n=>n.Name.LocalName==name)?.Value??string.Empty;
    static string counterparty(XDocument x,string section)
    {
        // First throws if the section is absent.
        var root=x.Descendants().First(n=>n.Name.LocalName==section);
        return field(root,"IdCodice")+"|"+field(root,"CodiceFiscale")+"|"+field(root,"Denominazione");
    }
    public static Plan Prepare(InvoiceArchive archive,string id,string outputRoot)
    {
        var invoices=archive.Load(true);
        var events=archive.Events();
        if(archive.Warnings.Count>0)throw new UserActionException(Txt.ArchiveChanged);
        var invoice=invoices.SingleOrDefault(x=>x.Id==id)??throw new UserActionException(Txt.SelectUnsentToDelete);
        if(invoice.IsSimulation)throw new UserActionException(Txt.DemoCannotDelete);
        // Identity must map the XML path back to this same id.
        if(!invoice.MetadataAvailable||!File.Exists(invoice.XmlPath)||!invoice.XmlPath.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)||invoice.Id!=InvoiceArchive.Identity(invoice.XmlPath))throw new UserActionException(Txt.UnsentRequired);
        RequireInside(invoice.XmlPath,outputRoot);
        RequireInside(Path.Combine(archive.Root,"Invoices",id+".json"),archive.Root);
        // The hash goes into the Plan so that Delete can detect edits made after the user
        // confirmed.
        var hash=InvoiceArchive.FileHash(invoice.XmlPath);
        if(events.Any(x=>x.InvoiceId==id))throw new UserActionException(Txt.RecordedInvoiceNoDelete);
        if(invoice.CorrectionOfId.Length>0||invoices.Any(x=>x.CorrectionOfId==id))throw new UserActionException(Txt.LinkedCorrectionKept);
        WorkCoverageLedger.RequireNoDependent(archive,invoice.XmlPath);
        var current=InvoiceXmlValidator.Read(invoice.XmlPath);
        // Another invoice with the same supplier and customer keys whose IdDocumento equals this
        // id counts as a reference. A missing XML for any other invoice stops the deletion.
        foreach(var other in invoices.Where(x=>x.Id!=id))
        {
            if(!File.Exists(other.XmlPath))throw new UserActionException(Txt.ArchiveChanged);
            var doc=InvoiceXmlValidator.Read(other.XmlPath);
            if(counterparty(doc,"CedentePrestatore")==counterparty(current,"CedentePrestatore")&&counterparty(doc,"CessionarioCommittente")==counterparty(current,"CessionarioCommittente"))
                if(doc.Descendants().Where(x=>x.Name.LocalName=="IdDocumento").Any(x=>x.Value==id))throw new UserActionException(Txt.LinkedCorrectionKept);
        }
        ForeignCorrectionLedger.RequireNoDependents(archive,invoice.XmlPath);
        InternalReverseChargeDocuments.RequireNoDependents(archive,invoice.XmlPath);
        var files=new List<string>{invoice.XmlPath};
        foreach(var suffix in new[]{".reconciliation.json",".reconciliation.reason",".recipient-review.reason",".komp"})
            if(File.Exists(invoice.XmlPath+suffix))files.Add(invoice.XmlPath+suffix);
        // The PDF is included only when no other invoice points at the same path.
        if(File.Exists(invoice.PdfPath)&&!invoices.Any(x=>x.Id!=id&&SamePath(x.PdfPath,invoice.PdfPath)))
        {
            RequireInside(invoice.PdfPath,outputRoot);
            files.Add(invoice.PdfPath);
        }
        foreach(var file in files)RequireInside(file,outputRoot);
        return new Plan(invoice,hash,files.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }
    public static string Delete(InvoiceArchive archive,string id,string outputRoot,string expectedHash)
    {
        // The lock is held across the re-check and all moves.
        using var guard=new InvoiceAllocationLock(archive);
        var plan=Prepare(archive,id,outputRoot);
        if(plan.XmlHash!=expectedHash)throw new UserActionException(Txt.DeleteChanged);
        var folder=Path.Combine(archive.Root,".recovery_tombstones",DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+"_"+Guid.NewGuid().ToString("N"));
        RequireInside(folder,archive.Root);
        var targetLock=Path.Combine(archive.Root,"Invoices",id+".json");
        var all=plan.Files.Append(targetLock).ToList();
        var moved=new List<(string From,string To)>();
        var streams=new List<FileStream>();
        try
        {
            // Read sharing blocks other writers while the files are open, and Delete sharing still
            // lets them be moved, so the hash check on the next line stays valid until the moves.
            foreach(var file in all)streams.Add(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete));
            if(InvoiceArchive.FileHash(plan.Invoice.XmlPath)!=expectedHash)throw new UserActionException(Txt.DeleteChanged);
            Directory.CreateDirectory(folder);
            // The manifest is written before any move, so the folder records what it should
            // contain.
            File.WriteAllText(Path.Combine(folder,"manifest.json"),JsonSerializer.Serialize(new{Invoice=plan.Invoice,Hash=expectedHash,DeletedAt=DateTime.UtcNow,Files=all}));
            foreach(var file in all)
            {
                var destination=Path.Combine(folder,Path.GetFileName(file)+".deleted");
                File.Move(file,destination);
                moved.Add((file,destination));
            }
            return folder;
        }
        catch(Exception error)
        {
            var failures=new List<Exception>();
            // Moved files are restored in reverse order.
            foreach(var item in Enumerable.Reverse(moved.AsEnumerable()))
            {
                try{File.Move(item.To,item.From);}catch(Exception restoreError){failures.Add(restoreError);}
            }
            // A failed restore is reported together with the tombstone folder and the original
            // error, which is listed first.
            if(failures.Count>0)throw new IOException(Txt.DeleteRestore+folder+Txt.DeleteRestoreEnd,new AggregateException(failures.Prepend(error)));
            throw;
        }
        finally
        {
            // The streams are closed on every path, after the moves or after the rollback.
            foreach(var stream in streams)stream.Dispose();
        }
    }
}
