/*
 * Reissues an archived transmission whose last PEC outcome is a rejection matching
 * IsNameCollision: the same invoice is written under a new sequence-numbered file name and
 * registered in the archive. Require checks the archive and the events for the current file's
 * hash. Save reruns it under the allocation lock, repeats the document-type and ledger checks,
 * stages the new files in a temporary folder, checks again and then moves them into place. The
 * original XML stays where it is.
 */
using System.IO; using System.Text.Json; using System.Text.RegularExpressions; using System.Xml.Linq;

namespace FatturaPA.App;
public static class DuplicateFileCorrection
{
    /// <summary>
    /// True only for a "Scartata" event with at least one error, where every error has code 00401
    /// or text starting with "File vietato"; an event with no errors gives false.
    /// </summary>
    public static bool IsNameCollision(PecEvent e) => e.Kind=="Scartata" && e.SdiErrors.Count>0 && e.SdiErrors.All(x=>x.Code=="00401" || x.Text.StartsWith("File vietato"));

    public static PecEvent Require(InvoiceArchive archive,ArchivedInvoice item)
    {
        var sentList=archive.Load(true);var events=archive.Events();
        if(archive.Warnings.Count>0)throw new UserActionException("Registro incompatibile o corrotto.");
        if(item.Id!=InvoiceArchive.Identity(item.XmlPath)||!sentList.Any(x=>x.Id==item.Id)||!File.Exists(item.XmlPath))throw new UserActionException("File corrente non riconosciuto.");
        var hash=InvoiceArchive.FileHash(item.XmlPath);
        // Matching on both invoice id and content hash ignores outcomes recorded for an earlier
        // version of the file.
        var e=events.LastOrDefault(x=>x.InvoiceId==item.Id&&x.XmlHash==hash);
        if(e==null||!IsNameCollision(e))throw new UserActionException("La correzione duplicati è disponibile solo dopo la scarto per nome del file corrente.");
        if(!File.Exists(e.EvidencePath))throw new UserActionException("Ricevuta PEC registrata non disponibile.");
        // A later outcome other than "Scartata" for the same content blocks the correction,
        // whichever invoice it is recorded under.
        if(events.Any(x=>x.XmlHash==hash && x.At>e.At && x.Kind!="Scartata"))throw new UserActionException("Il file corrente ha ricevuto esiti PEC successivi: correzione non consentita.");
        if(sentList.Any(x=>x.XmlPath!=item.XmlPath&&InvoiceArchive.FileHash(x.XmlPath)==hash))throw new UserActionException("Esiste già l'identico XML in un'altra trasmissione: correzione vietata.");
        return e;
    }
    public static ArchivedInvoice Save(InvoiceArchive archive,ArchivedInvoice item)
    {
        // The lock is held until the method returns, so it covers both the checks and the file
        // moves.
        using var allocation=new InvoiceAllocationLock(archive); Require(archive,item);
        var oldHash=InvoiceArchive.FileHash(item.XmlPath); var doc=InvoiceXmlValidator.Read(item.XmlPath);
        if(doc.Descendants("TipoDocumento").Single().Value=="TD18")InternalReverseChargeDocuments.Validate(archive,InternalReverseChargeDocuments.Read(item.XmlPath),item.XmlPath);
        if(doc.Descendants("DatiGeneraliDocumento").Any(r=>!r.Elements().Any()))ForeignVariationLedger.Validate(archive,ForeignIntegrationDocuments.Read(item.XmlPath),item.XmlPath);
        DeliveryBillingLedger.RequireSendable(archive,item.XmlPath); WorkProgressLedger.RequireSendable(archive,item.XmlPath);
        if(doc.Descendants("DatiGeneraliDocumento").Any(r=>!r.Elements().Any()))InvoiceAllocationLedger.Validate(archive,EditableInvoice.ReadForVariation(item.XmlPath),item.XmlPath);
        // Only the file's stem changes. "IT" plus 11 letters or digits is kept, and the part after
        // "_" becomes the next sequence value, which is also written into ProgressivoInvio.
        var progressivoInvio=doc.Descendants().Where(x=>x.Name.LocalName=="ProgressivoInvio").Single();
        var part=Path.GetFileNameWithoutExtension(item.XmlPath).Split('_');
        // A stem like IT01234567890_00007 gives two parts. A stem with no underscore or with
        // several, or a prefix other than IT plus 11 letters or digits, is refused.
        if(part.Length!=2||!Regex.IsMatch(part[0],@"^IT[0-9A-Za-z]{11}$"))throw new UserActionException("Identificativo trasmissione originale non riconoscibile.");
        var next=FatturaPA.Storage.TransmissionFileSequence.Next(); progressivoInvio.Value=next;
        var newXml=Path.Combine(Path.GetDirectoryName(item.XmlPath)!,part[0]+"_"+next+".xml");
        var newPdf=Path.ChangeExtension(newXml,".pdf");
        if(new[]{newXml,newPdf,newXml+".sha256",newXml+".audit.json",newXml+".data"}.Any(File.Exists))throw new IOException("Un file destinazione con questo nome esiste già.");
        // The staging folder sits in the destination folder, so the later moves stay within one
        // directory.
        var stagingFolder=Path.Combine(Path.GetDirectoryName(newXml)!,"."+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stagingFolder);
        var xml=Path.Combine(stagingFolder,"nuovo.xml");var moved=new List<string>();
        try{
        ValidatedInvoiceWriter.Save(doc,xml);
        // The .sha256 and .audit.json files move with the XML; if one is missing, File.Move throws
        // and the catch undoes the moves.
        var pairs=new List<(string Source,string Target)>{(xml,newXml),(xml+".sha256",newXml+".sha256"),(xml+".audit.json",newXml+".audit.json")};
        // The PDF is copied rather than moved, so the original transmission keeps its own copy.
        if(File.Exists(item.PdfPath)){File.Copy(item.PdfPath,xml+".pdf");pairs.Add((xml+".pdf",newPdf));}
        var sidecar=item.XmlPath+ ".data";
        if(File.Exists(sidecar)){
            var snapshot=JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(sidecar))??throw new InvalidDataException("Edit baseline corrotto.");
            if(snapshot.Hash!=oldHash)throw new InvalidDataException("Edit baseline non corrispondente all'invio originale.");
            // The edit baseline must carry the original file's hash. It is rewritten for the
            // staged XML, and its sidecar also ends in .data.
            EditableInvoice.WriteSnapshot(xml,snapshot.Data);pairs.Add((xml+sidecar.Substring(item.XmlPath.Length),newXml+".data"));
        }
        // Repeating the checks just before the moves means that a changed file or a new PEC
        // outcome aborts with nothing moved.
        Require(archive,item);if(InvoiceArchive.FileHash(item.XmlPath)!=oldHash)throw new IOException("File trasmissione cambiato dopo i controlli.");
        foreach(var p in pairs){File.Move(p.Source,p.Target);moved.Add(p.Target);}
        return archive.Register(newXml,File.Exists(newPdf)?newPdf:null,item.Id,item.IsSimulation);
        }catch{foreach(var f in moved)File.Delete(f);throw;}
        finally{foreach(var f in Directory.EnumerateFiles(stagingFolder))File.Delete(f);Directory.Delete(stagingFolder);}
    }
}
