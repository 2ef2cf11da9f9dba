/*
 * Keeps a file-based archive of FatturaPA invoices and PEC events, each stored as one indented
 * JSON file under the Invoices or Events folder of the archive root. Register reads an invoice XML
 * and derives the customer, total, date and linked PDF. It merges flags kept by an earlier record
 * with the same path-based Id, then saves the result, and ImportLegacyLog feeds older log records
 * through Register. Load rebuilds the list from disk on every call and overlays each invoice's
 * status from its events through StatusFor. SendTrackedAsync stores the exact payload, writes a
 * pending event under InvoiceAllocationLock, calls the caller's transport and then records the
 * outcome as a further event.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>Local invoice archive stored as JSON records below the application's storage folder.</summary>
public sealed partial class InvoiceArchive {
    /// <summary>
    /// The root becomes a full path once, so every folder derived from Root stays absolute even if
    /// the working directory changes later.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true }; readonly string root; public InvoiceArchive(string root)=>this.root=Path.GetFullPath(root); public string Root=>root;
    /// <summary>
    /// The archive lives in an Archivio folder under Paths.BaseDir; the constructor creates
    /// nothing, and folders appear on the first write.
    /// </summary>
    public static InvoiceArchive Default()=>new(Path.Combine(Paths.BaseDir,"Archivio"));
    /// <summary>
    /// Returns the SHA-256 digest as 64 uppercase hex characters; it is used for invoice Ids,
    /// legacy event Ids and the payload and XML hashes compared during sending.
    /// </summary>
    public static string Hash(byte[] data)=>Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// Hashes the file's content, read fully into memory, unlike Identity, which hashes only the
    /// path.
    /// </summary>
    public static string FileHash(string path)=>Hash(File.ReadAllBytes(path));
    /// <summary>
    /// Hashes the upper-cased full path rather than the content, so two spellings of the same path
    /// that differ only in case give the same Id. The same file moved to another folder gets a new
    /// one.
    /// </summary>
    public static string Identity(string path)=>Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()));
    /// <summary>
    /// Matches on local name only, so namespaces are ignored. The first match in document order
    /// anywhere below x wins, and a missing element gives an empty string rather than null.
    /// </summary>
    internal static string FindElementValue(XContainer x,string n)=>x.Descendants().FirstOrDefault(e=>e.Name.LocalName==n)?.Value??string.Empty;
    /// <summary>
    /// Parses with the invariant culture, so "1234.50" gives 1234.50. Any text that does not parse,
    /// including an empty string, gives 0.
    /// </summary>
    internal static decimal ParseAmount(string v)=>decimal.TryParse(v,NumberStyles.Number,CultureInfo.InvariantCulture,out var d)?d:0;
    /// <summary>
    /// Filled by List as unreadable files are met; nothing here clears it, so messages accumulate
    /// over the object's lifetime.
    /// </summary>
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Invoices overwrite their earlier record. Events are written with replace off, so File.Move
    /// throws when an event file with the same Id already exists, which makes each event
    /// write-once.
    /// </summary>
    public void SaveInvoice(ArchivedInvoice item)=>Write(Path.Combine(Root,"Invoices",item.Id+".json"),item,true);
    public void AddEvent(PecEvent item)=>Write(Path.Combine(Root,"Events",item.Id+".json"),item,false);
    /// <summary>
    /// Records marked as removed simulations are left out unless includeRemoved is set. An invoice
    /// with PEC events shows the status its events give.
    /// </summary>
    public List<ArchivedInvoice> Load(bool includeRemoved=false){var events=Events();var items=List<ArchivedInvoice>(Path.Combine(Root,"Invoices")).Where(x=>includeRemoved||!x.SimulationRemoved).OrderBy(x=>x.Date).ThenBy(x=>x.Number,StringComparer.Ordinal).ToList();foreach(var x in items.Where(x=>events.Any(e=>e.InvoiceId==x.Id)))x.Status=StatusFor(events.Where(e=>e.InvoiceId==x.Id));return items;}
    /// <summary>
    /// All events, oldest first.
    /// </summary>
    public List<PecEvent> Events()=>List<PecEvent>(Path.Combine(Root,"Events")).OrderBy(x=>x.At).ToList();
    public const int MaxSeriesLength=10;
    /// <summary>
    /// A series is 1 to MaxSeriesLength letters, digits, '_' or '-', as InvoiceNumberSeries accepts them.
    /// </summary>
    public static bool IsValidSeries(string? value)=>value is not null&&Regex.IsMatch(value.Trim().ToUpperInvariant(),"^[A-Z0-9_-]{1,"+MaxSeriesLength+"}$");
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, flushes it to disk and only
    /// then moves it into place, so a reader never sees a half-written record. The temporary name
    /// ends in .tmp, outside the *.json listing, and the finally block deletes it whenever the move
    /// did not happen.
    /// </summary>
    static void Write<T>(string target,T value,bool replace){Directory.CreateDirectory(Path.GetDirectoryName(target)!);var temporary=target+".pending-"+Guid.NewGuid().ToString("N")+".tmp";try{using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(output,value,Json);output.Flush(true);}File.Move(temporary,target,replace);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
    /// <summary>
    /// A missing folder gives an empty list. Directory enumeration order is unspecified, so callers
    /// sort. A file that deserializes to null is dropped silently, and I/O, JSON and access errors
    /// become a warning with the file skipped. Any other exception propagates.
    /// </summary>
    List<T> List<T>(string folder){var result=new List<T>();if(!Directory.Exists(folder))return result;foreach(var file in Directory.EnumerateFiles(folder,"*.json")){try{var value=JsonSerializer.Deserialize<T>(File.ReadAllText(file));if(value!=null)result.Add(value);}catch(Exception exception)when(exception is IOException or JsonException or UnauthorizedAccessException){Warnings.Add("Record archivio illeggibile: "+Path.GetFileName(file));}}return result;}
    /// <summary>
    /// Only records not already marked removed are considered, so an immediate second call returns
    /// 0. Records are flagged and rewritten, never deleted, and Load(true) still returns them.
    /// </summary>
    public int RemoveSimulationsFromArchive(){var simulations=Load(false).Where(x=>x.IsSimulation).ToList();foreach(var simulation in simulations){simulation.SimulationRemoved=true;SaveInvoice(simulation);}return simulations.Count;}
    /// <summary>
    /// The order of the checks is the priority: the first kind found wins. Only events carrying the
    /// XmlHash of the latest sent event count, except a PEC refusal and acceptance, which are
    /// checked across all events. Without any sent event, every event counts.
    /// </summary>
    public static string StatusFor(IEnumerable<PecEvent> events){var all=events.OrderBy(x=>x.At).ToList();var latestSignature=all.LastOrDefault(x=>x.Kind==PecProtocol.Submitted);var current=latestSignature==null?all:all.Where(x=>x.XmlHash==latestSignature.XmlHash).ToList();if(all.Any(x=>x.Kind=="RicevutaPec.Rifiuto"))return "PEC rifiutata";if(current.Any(x=>x.Kind=="Scartata"))return "Scarto SDI ricevuto";if(current.Any(x=>x.Kind=="MancataConsegna"))return "Mancata consegna ricevuta";if(current.Any(x=>x.Kind=="DecorrenzaTermini"))return "Decorrenza termini ricevuta";if(current.Any(x=>x.Kind=="AttestazioneTrasmissione"))return "Attestazione trasmissione ricevuta";if(current.Any(x=>x.Kind=="NotificaDiScarto"))return "Notifica di scarto ricevuta";if(current.Any(x=>x.Kind=="NotificaDecorrenzaTermini"))return "Notifica decorrenza termini ricevuta";if(current.Any(x=>x.Kind=="ImpossibilitaRecapito"))return "Impossibilità recapito ricevuta";if(current.Any(x=>x.Kind=="AvvenutoRecapito"))return "Avvenuto recapito ricevuto";if(current.Any(x=>x.Kind=="RicevutaPec.Consegna"))return "Consegna PEC confermata";if(latestSignature!=null)return "Certificata inviata";return all.Any(x=>x.Kind==PecEventType.Accettazione)?"Accettata dal gestore PEC":"Non ancora inviata";}

    /// <summary>
    /// Re-registering the same path keeps ArchivedAt, SimulationRemoved, CorrectionOfId,
    /// TargetFile, SimulationParentPath and IsSimulation from the stored record, unless the
    /// arguments override them. Everything read from the XML is taken fresh.
    /// </summary>
    public ArchivedInvoice Register(string xmlPath,string? pdfPath=null,string? correctionOfId=null,bool isSimulation=false)
    {
        // DTDs are refused, no resolver is used and input is capped at 20 million characters; any
        // violation surfaces as an XmlException from Register.
        using var reader=XmlReader.Create(xmlPath,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20_000_000});
        // Only the root's local name is checked, not its namespace.
        var document=XDocument.Load(reader); if(document.Root?.Name.LocalName!="FatturaElettronica")throw new InvalidDataException("Non è un documento FatturaPA.");
        var body=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="FatturaElettronicaBody")??throw new InvalidDataException("Corpo fattura assente.");
        // Uses the first Denominazione under CessionarioCommittente. When that is empty, Nome and
        // Cognome are joined, and Trim leaves an empty string when both are missing. Without the
        // element, the customer stays empty.
        var counterparty=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="CessionarioCommittente");var customer=counterparty==null?string.Empty:FindElementValue(counterparty,"Denominazione");if(customer.Length==0&&counterparty!=null)customer=(FindElementValue(counterparty,"Nome")+" "+FindElementValue(counterparty,"Cognome")).Trim();
        // The total comes from ImportoTotaleDocumento of the first body. Only when that element is
        // absent does it use the sum of every ImponibileImporto in the document, e.g. 100.00 and
        // 22.50 give 122.50. A present but unparseable total gives 0, not the sum.
        var total=FindElementValue(body,"ImportoTotaleDocumento");var fallbackTotal=document.Descendants().Where(e=>e.Name.LocalName=="ImponibileImporto").Sum(e=>ParseAmount(e.Value));
        // Self-invoices show the supplier's Denominazione instead. First throws
        // InvalidOperationException when no CedentePrestatore exists.
        if(FindElementValue(body,"TipoDocumento")=="AUTOFATTURA"){var t=document.Descendants().First(e=>e.Name.LocalName=="CedentePrestatore");customer="AUTOFATTURA - "+FindElementValue(t,"Denominazione");}
        // Replaces any earlier customer text, including the self-invoice label. The first
        // IdFiscaleIVA in the document, wherever it sits, gives NORDIRELAND for IdPaese XI and EU
        // otherwise. Without one, a missing CedentePrestatore gives NON-UE, supplier IdPaese SM
        // gives SAN MARINO and anything else EXTRA-UE. The name that follows is the first
        // Denominazione under CessionarioCommittente.
        if(ForeignIntegration.Supported(FindElementValue(body,"TipoDocumento"))){var cEu=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="CessionarioCommittente");var cEst=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="CedentePrestatore");var i=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="IdFiscaleIVA");customer=(i!=null?(FindElementValue(i,"IdPaese")=="XI"?"NORDIRELAND - ":"EU - "):cEst==null?"NON-UE - ":FindElementValue(cEst,"IdPaese")=="SM"?"SAN MARINO - ":"EXTRA-UE - ")+(cEu==null?"":FindElementValue(cEu,"Denominazione"));}
        // A missing or unparseable Data falls back to the XML file's last write time. Number and
        // DocumentType come from the first body only.
        var archived=new ArchivedInvoice{Id=Identity(xmlPath),XmlPath=Path.GetFullPath(xmlPath),Number=FindElementValue(body,"Numero"),DocumentType=FindElementValue(body,"TipoDocumento"),Customer=customer,Date=DateTime.TryParse(FindElementValue(body,"Data"),CultureInfo.InvariantCulture,DateTimeStyles.None,out var date)?date:File.GetLastWriteTime(xmlPath),Total=total.Length>0?ParseAmount(total):fallbackTotal,ClientTaxId=counterparty==null?string.Empty:FindElementValue(counterparty,"IdCodice")};
        // Joins IdCodice and Nazione, trimmed and upper-cased, with a newline, e.g. "12345\nIT".
        // Without a CedentePrestatore the property keeps its default.
        var supplier=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="CedentePrestatore");if(supplier!=null)archived.SupplierKey=FindElementValue(supplier,"IdCodice").Trim().ToUpperInvariant()+"\n"+FindElementValue(supplier,"Nazione").Trim().ToUpperInvariant();
        // An explicit pdfPath that does not exist still falls through to the name-based search
        // below.
        var actualPdf=pdfPath??Path.ChangeExtension(xmlPath,".pdf");
        // Searches the XML's folder by name: ProgressivoInvio "00042" and Numero "FT/15-A" give
        // Fattura_Emessa_00042_FT15A.pdf. The note is set only when this fallback finds the file.
        if(!File.Exists(actualPdf)){var progressive=document.Descendants().FirstOrDefault(e=>e.Name.LocalName=="ProgressivoInvio");var expectedPdfName="Fattura_Emessa_"+(progressive==null?string.Empty:progressive.Value.Trim())+"_"+Regex.Replace(archived.Number,@"[^A-Za-z0-9]+",string.Empty)+".pdf";actualPdf=Path.Combine(Path.GetDirectoryName(xmlPath)!,expectedPdfName);if(File.Exists(actualPdf))archived.Note="Attestazione PDF collegata automaticamente.";}
        // PdfPath stays unset when neither candidate exists.
        if(File.Exists(actualPdf))archived.PdfPath=Path.GetFullPath(actualPdf);
        // Load(true) is used so a record already flagged as a removed simulation is found and
        // keeps that flag instead of reappearing.
        var existingInvoice=Load(true).FirstOrDefault(x=>x.Id==archived.Id);archived.SimulationRemoved=existingInvoice?.SimulationRemoved??false;archived.CorrectionOfId=correctionOfId??existingInvoice?.CorrectionOfId??string.Empty;
        // With correctionOfId, TargetFile becomes that invoice's XML path, or null when no record
        // has that Id; without it, the stored TargetFile is kept. A simulation points
        // SimulationParentPath at its own XML path.
        archived.TargetFile=correctionOfId==null?existingInvoice?.TargetFile:Load(true).FirstOrDefault(x=>x.Id==correctionOfId)?.XmlPath;archived.SimulationParentPath=isSimulation?archived.XmlPath:existingInvoice?.SimulationParentPath??string.Empty;archived.ArchivedAt=existingInvoice?.ArchivedAt??DateTime.Now;
        // Re-registering never clears IsSimulation. The flag is also set when any non-removed
        // record's SimulationParentPath resolves to this file's Id.
        archived.IsSimulation=isSimulation||existingInvoice?.IsSimulation==true||Load(false).Any(x=>!string.IsNullOrEmpty(x.SimulationParentPath)&&Identity(x.SimulationParentPath)==archived.Id);SaveInvoice(archived);return archived;
    }

    /// <summary>Migration for older logs holding one or more JSON records.</summary>
    public void ImportLegacyLog(string path){if(!File.Exists(path))return;var bytes=File.ReadAllBytes(path);var offset=bytes.AsSpan().StartsWith(new byte[]{0xEF,0xBB,0xBF})?3:0;while(offset<bytes.Length){while(offset<bytes.Length&&char.IsWhiteSpace((char)bytes[offset]))offset++;if(offset>=bytes.Length)return;try{var reader=new Utf8JsonReader(bytes.AsSpan(offset));using var document=JsonDocument.ParseValue(ref reader);offset+=(int)reader.BytesConsumed;
        // Reads concatenated records one JSON value at a time, skipping the BOM and any whitespace
        // between values. The offset advances by the bytes consumed before deserializing, so
        // continue moves on correctly. Records whose XML file is gone are skipped. Each event Id
        // hashes the record's raw text, so importing the same log again adds no duplicates. The
        // first malformed value stops the import with one warning and keeps what was already
        // imported; errors from Register are not caught.
        var old=JsonSerializer.Deserialize<InvoiceLog>(document.RootElement);if(old==null||!File.Exists(old.XmlPath))continue;var archived=Register(old.XmlPath);var evidence=Encoding.UTF8.GetBytes(document.RootElement.GetRawText());var id=Hash(evidence);if(!File.Exists(Path.Combine(Root,"Events",id+".json")))AddEvent(new PecEvent{Id=id,InvoiceId=archived.Id,Kind="PacchettoSpedito",At=new DateTimeOffset(old.Data),Detail="Compatibilità con registro PEC precedente."});}catch(JsonException){Warnings.Add("Registro precedente non convertibile.");return;}}}
    /// <summary>Prepares the exact raw XML payload, records a pending event, and only then
    /// starts the PEC message. The transport callback receives the generated Message-ID.</summary>
    public async Task<PecEvent> SendTrackedAsync(ArchivedInvoice invoice,string sender,string recipient,Func<string,Task> transport,PreparedInvoiceAttachment? attachment=null)
    {
        // These checks run before any payload or event is written, so one that throws leaves the
        // archive unchanged.
        SdiSimulation.RequireSendable(this,invoice.XmlPath);
        ForeignCorrectionLedger.RequireSendable(this,invoice.XmlPath);
        InternalReverseChargeDocuments.RequireSendable(this,invoice.XmlPath);
        DeliveryBillingLedger.RequireSendable(this,invoice.XmlPath);
        WorkProgressLedger.RequireSendable(this,invoice.XmlPath);
        PartialAdvanceLedger.RequireSendable(this,invoice.XmlPath);
        // Bind the delivered raw XML and, when a signature is required,
        // the signed payload itself
        attachment??=OutgoingSignedInvoice.Prepare(invoice.XmlPath);
        // The attachment must describe the XML as it is on disk now; a caller-supplied attachment
        // prepared from another version is refused.
        if(attachment.XmlHash!=FileHash(invoice.XmlPath))throw new UserActionException("Il documento firmato corrisponde a una versione diversa dell'invio.");
        // The .xml.p7m suffix test ignores case.
        if(OutgoingSignedInvoice.RequiresSignature(invoice.XmlPath)&&!attachment.FileName.EndsWith(".xml.p7m",StringComparison.OrdinalIgnoreCase))
            throw new UserActionException("I documenti di TD24-TD28 devono essere trasmessi come archivio firmato XAdES.");
        // Reduces forms like "Name <address>" to the bare address, so events store only the
        // address; MimeKit throws on input it cannot parse.
        sender=MimeKit.MailboxAddress.Parse(sender).Address;recipient=MimeKit.MailboxAddress.Parse(recipient).Address;
        // The Message-ID is generated here rather than by the transport, so the pending event
        // already carries it before anything is sent.
        var messageId=MimeKit.Utils.MimeUtils.GenerateMessageId();
        var pending=new PecEvent{InvoiceId=invoice.Id,Kind="DestinatoAccettato",MessageId=messageId,Recipient=recipient,Sender=sender,XmlHash=attachment.XmlHash,PayloadHash=attachment.PayloadHash,PayloadName=attachment.FileName};
        var directory=Path.Combine(Root,"Payloads");Directory.CreateDirectory(directory);
        // The payload is stored by content: its file name is PayloadHash plus the attachment's
        // last extension, e.g. ".p7m" for a name ending ".xml.p7m". Identical bytes reuse the
        // existing file, while different content at that name aborts with IOException. CreateNew
        // refuses to overwrite a file created in the meantime.
        pending.PayloadPath=Path.Combine(directory,attachment.PayloadHash+Path.GetExtension(attachment.FileName));
        if(File.Exists(pending.PayloadPath)){if(FileHash(pending.PayloadPath)!=attachment.PayloadHash)throw new IOException("Payload PEC sconosciuto presente nel percorso prescritto.");}
        else{using var output=new FileStream(pending.PayloadPath,FileMode.CreateNew,FileAccess.Write);output.Write(attachment.Bytes);}
        // Last checks before dispatch, repeated under the allocation lock.
        using (new InvoiceAllocationLock(this))
        {
            // Repeated inside the lock because the XML or the ledgers may have changed while the
            // payload was being written.
            ForeignCorrectionLedger.RequireSendable(this,invoice.XmlPath);
            InternalReverseChargeDocuments.RequireSendable(this,invoice.XmlPath);
            DeliveryBillingLedger.RequireSendable(this,invoice.XmlPath);
            WorkProgressLedger.RequireSendable(this,invoice.XmlPath);
            PartialAdvanceLedger.RequireSendable(this,invoice.XmlPath);
            if(attachment.XmlHash!=FileHash(invoice.XmlPath))throw new UserActionException("Il documento è stato modificato durante la preparazione dell'invio.");
            // The pending event is written before the transport runs, so an interrupted send still
            // leaves a record with its Message-ID and payload.
            AddEvent(pending);
        }
        // On any transport failure, a NonCertificata event with the same Message-ID and hashes is
        // recorded and the original exception rethrown; that event has no PayloadPath.
        try{await transport(messageId);}
        catch{AddEvent(new PecEvent{InvoiceId=invoice.Id,Kind="NonCertificata",MessageId=messageId,Recipient=recipient,Sender=sender,XmlHash=pending.XmlHash,PayloadHash=pending.PayloadHash,PayloadName=pending.PayloadName,Detail="Accettazione del gestore non confermata."});throw;}
        // Reuses the pending event's hashes and payload path, so the sent record points at the
        // stored payload file.
        var sent=new PecEvent{InvoiceId=invoice.Id,Kind="Inviata",MessageId=messageId,Recipient=recipient,Sender=sender,XmlHash=pending.XmlHash,PayloadHash=pending.PayloadHash,PayloadName=pending.PayloadName,PayloadPath=pending.PayloadPath};
        // A failure here happens only after the transport completed, so it is wrapped in
        // SentButNotRecordedException, letting callers tell it apart from a failed send.
        try{AddEvent(sent);}
        catch(Exception exception){throw new SentButNotRecordedException(exception);}
        return sent;
    }
}
