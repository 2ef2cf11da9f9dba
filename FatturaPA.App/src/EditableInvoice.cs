/*
 * Loads a stored invoice XML into editable `FatturaData` after checking the archive's notification
 * events, and saves edited data back to it. Loading parses the single invoice body and overlays a
 * `.data` JSON snapshot whose hash matches the file. It then regenerates the XML and refuses the
 * file when the regenerated tree differs from the one on disk, so only what the editor can
 * reproduce can be edited. Saving repeats the archive checks under an allocation lock. It builds
 * the new XML and PDF in a private directory, backs up the existing artifacts, and replaces them,
 * restoring the backups if any move fails. The `Hash` captured at load must still match the file
 * on disk at save time, otherwise the save is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using FatturaPA.Core;
namespace FatturaPA.App;
/// <summary>
/// Instances come only from the static load methods, so `Path`, `Hash` and `Progress` always
/// describe a file that has passed those methods' checks.
/// </summary>
public sealed class EditableInvoice
{
    private EditableInvoice(string path,string hash,string progress,FatturaData data){Path=path;Hash=hash;Progress=progress;Data=data;}
    public string Path{get;}
    /// <summary>
    /// Hash of the XML as loaded or last saved; `Save` compares it with the file on disk twice to
    /// detect changes made elsewhere, then refreshes it after a successful write.
    /// </summary>
    public string Hash{get;private set;}
    public string Progress{get;}
    public FatturaData Data{get;}
    /// <summary>
    /// Set only by `Load(archive, path)`, when some archive entry's `TargetFile` has this file's
    /// hash; `LoadRejected` leaves it false, so the date lock in `Save` does not apply there.
    /// </summary>
    public bool IsCorrection{get;private set;}
    /// <summary>
    /// The hash is computed from the file at `path` when this runs, so it must be called after the
    /// XML is written; a later `Load` uses the snapshot only while that hash still matches.
    /// </summary>
    public static void WriteSnapshot(string path,FatturaData data)=>File.WriteAllText(path+".data",JsonSerializer.Serialize(new Snapshot(InvoiceArchive.FileHash(path),data)));
    public static void RequireUnsent(InvoiceArchive archive,string path)
    {
        // `current` is the archive entry whose target file has this file's hash. `invalidations`
        // starts as every id that some entry names as `CorrectionOfId`.
        var hash=InvoiceArchive.FileHash(path);var identity=InvoiceArchive.Identity(path);var current=archive.Load().FirstOrDefault(i=>i.TargetFile!=null&&InvoiceArchive.FileHash(i.TargetFile)==hash);var invalidations=archive.Load().Where(i=>i.CorrectionOfId.Length>0).Select(i=>i.CorrectionOfId!).ToHashSet();
        var events=archive.Events();var previous=current?.CorrectionOfId;var seen=new HashSet<string>();
        // Walks back through `CorrectionOfId` links from `current`, removing each ancestor that
        // has events. The walk stops at an empty link, at an id without events, or at an id
        // already seen, which ends a cyclic chain.
        while(!string.IsNullOrEmpty(previous)&&seen.Add(previous)&&events.Any(i=>i.InvoiceId==previous)){invalidations.Remove(previous);previous=archive.Load().FirstOrDefault(i=>i.Id==previous)?.CorrectionOfId;}
        // The second test does not depend on the event, so it fires when at least one event exists
        // and `current.Id` is still named as corrected by some entry; a direct event for this
        // file's identity also blocks.
        if(events.Any(i=>i.InvoiceId==identity||invalidations.Contains(current?.Id??"")))throw new UserActionException("La fattura risulta già consegnata/accettata e non può essere modificata. Annullare esplicitamente l'invio, ottenere una ricevuta SDI negativa oppure ricevere eventuale notifica di scarto/mancata consegna.");
    }
    public static EditableInvoice Load(InvoiceArchive archive,string path)
    {
        // The archive check runs before parsing, so a sent invoice is refused even when its XML
        // would load.
        RequireUnsent(archive,path);
        // Recomputes the archive scan from `Load` because the private overload knows nothing about
        // the archive.
        var loaded=Load(path);loaded.IsCorrection=archive.Load().Any(i=>i.TargetFile!=null&&InvoiceArchive.FileHash(i.TargetFile)==loaded.Hash);return loaded;
    }
    /// <summary>
    /// Opens an invoice only for repair after a rejection; `RequireRejected` replaces the unsent
    /// check used by the other overload.
    /// </summary>
    public static EditableInvoice LoadRejected(InvoiceArchive archive,string path)
    {
        RequireRejected(archive,path);
        return Load(path);
    }
    public static void RequireRejected(InvoiceArchive archive,string path)
    {
        var identity=InvoiceArchive.Identity(path);var hash=InvoiceArchive.FileHash(path);var events=archive.Events();
        // Takes the latest rejection event for this identity that refers to exactly this content:
        // either its stored `XmlHash` matches, or, when that hash is empty, the hash of its
        // payload file matches.
        var rejected=events.LastOrDefault(e=>e.Kind==PecProtocol.Scarto&&e.InvoiceId==identity&&(e.XmlHash==hash||(e.XmlHash.Length==0&&InvoiceArchive.FileHash(e.PayloadPath)==hash)));
        if(rejected==null)throw new UserActionException("Questa fattura non risulta scartata SDI. Aggiorna lo stato e riapri la notifica.");
        // A delivery-failure or outcome notification for the same identity blocks repair even when
        // a matching rejection exists.
        if(events.Any(e=>e.InvoiceId==identity&&(e.Kind is PecProtocol.Decorrenza or PecProtocol.Esito)))throw new UserActionException("La fattura ha anche una notifica di mancata consegna/accettazione. Correggi la problematica indicata dalla notifica prima di creare una nuova versione.");
        // Each listed SDI error code in the rejection stops the repair with its own message; 00305
        // is checked before 00100.
        if(rejected.SdiErrors.Any(i=>i.Code=="00305"))throw new UserActionException("La fattura è scartata per un errore interno non correggibile compilando la fattura; contatta l'etichetta e conserva la notifica SDI.");
        if(rejected.SdiErrors.Any(i=>i.Code=="00100"))throw new UserActionException("Scarto per errori di formato/formali: se il file è equivalente e valido ripeti l'invio, altrimenti apri la versione corrispondente della fattura.");
        // Refuses a second repair when an archive entry already targets a file with this hash.
        if(archive.Load().Any(i=>i.TargetFile!=null&&InvoiceArchive.FileHash(i.TargetFile)==hash))throw new UserActionException("Esiste già una versione riparata: aprila da Ricerca fatture.");
    }
    /// <summary>
    /// Runs the full parse and rebuild comparison but no archive checks.
    /// </summary>
    internal static FatturaData ReadForVariation(string path)=>Load(path).Data;
    /// <summary>True when the file is an invoice that materialises advances (InvoicedAdvanceRules.FromInvoice accepts it).</summary>
    internal static bool TryReadAdvance(string path,out InvoicedAdvance? advance)
    {
        // Only `UserActionException` means "not an advance invoice"; any other exception, such as
        // the rebuild mismatch from `Load`, propagates to the caller.
        try{advance=InvoicedAdvanceRules.FromInvoice(ReadForVariation(path),InvoiceArchive.FileHash(path));return true;}
        catch(UserActionException){advance=null;return false;}
    }
    private static EditableInvoice Load(string path)
    {
        // `Single` throws unless the file has exactly one `FatturaElettronicaBody`, and this
        // happens before the document-type branches below, so every type is subject to it.
        var doc=InvoiceXmlValidator.Read(path);var currentHash=InvoiceArchive.FileHash(path);var body=doc.Root!.Element("FatturaElettronicaBody");var singleBody=doc.Root.Elements("FatturaElettronicaBody").Single();var company=doc.Root.Element("FatturaElettronicaHeader").Element("CedentePrestatore");var companyData=company.Element("DatiAnagrafici");var companyAddress=company.Element("Sede");var buyer=doc.Root.Element("FatturaElettronicaHeader").Element("CessionarioCommittente");var buyerData=buyer.Element("DatiAnagrafici");var buyerAddress=buyer.Element("Sede");
        var documentData=singleBody.Element("DatiGenerali").Element("DatiGeneraliDocumento");
        // TD20 and supported foreign-integration types return early with data from their own
        // readers, skipping the snapshot and the rebuild comparison below.
        if(ReadText(documentData,"TipoDocumento")=="TD20")return new(System.IO.Path.GetFullPath(path),currentHash,ReadText(body,"DatiGenerali"),InternalReverseChargeDocuments.Read(path));
        if(ForeignIntegration.Supported(ReadText(documentData,"TipoDocumento")))return new(System.IO.Path.GetFullPath(path),currentHash,ReadText(body,"DatiGenerali"),ForeignIntegrationDocuments.Read(path));
        // A missing `DatiPagamento` becomes an empty element, so the reads below give "" instead
        // of failing; more than one `DatiPagamento` throws.
        var paymentData=singleBody.Elements("DatiPagamento").SingleOrDefault()??new XElement("DatiPagamento");var paymentDetails=paymentData.Elements("DettaglioPagamento").ToList();var progress=ReadText(doc.Root,"ProgressivoInvio");
        // Because `ReadText` searches descendants, `IdCodice` is found inside `IdFiscaleIVA`. The
        // parse calls throw `FormatException` when a line lacks `PrezzoUnitario`, `Quantita` or
        // `AliquotaIVA`, and when the document `Data` is missing.
        var data=new FatturaData{Documento=new(){Numero=ReadText(documentData,"Numero"),Data=DateTime.ParseExact(ReadText(documentData,"Data"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),TipoDocumento=ReadText(documentData,"TipoDocumento"),Divisa=ReadText(documentData,"Divisa")},Cedente=new(){Denominazione=ReadText(companyData,"Denominazione"),PartitaIva=ReadText(companyData,"IdCodice"),CodiceFiscale=ReadText(companyData,"CodiceFiscale"),RegimeFiscale=ReadText(companyData,"RegimeFiscale"),Indirizzo=ReadText(companyAddress,"Indirizzo"),CAP=ReadText(companyAddress,"CAP"),Comune=ReadText(companyAddress,"Comune"),Provincia=ReadText(companyAddress,"Provincia"),Nazione=ReadText(companyAddress,"Nazione")},Cessionario=new(){Denominazione=ReadText(buyerData,"Denominazione"),Nome=ReadText(buyerData,"Nome"),Cognome=ReadText(buyerData,"Cognome"),CodiceFiscale=ReadText(buyerData,"CodiceFiscale"),PartitaIva=ReadText(buyerData,"IdCodice"),Indirizzo=ReadText(buyerAddress,"Indirizzo"),CAP=ReadText(buyerAddress,"CAP"),Comune=ReadText(buyerAddress,"Comune"),Provincia=ReadText(buyerAddress,"Provincia"),Nazione=ReadText(buyerAddress,"Nazione"),Pec=ReadText(doc.Root,"PECDestinatario"),CodiceDestinatario=ReadText(doc.Root,"CodiceDestinatario")},ModalitaPagamento=ReadText(paymentDetails.FirstOrDefault()??paymentData,"ModalitaPagamento"),CondizioniPagamento=ReadText(paymentData,"CondizioniPagamento"),Linee=singleBody.Descendants("DettaglioLinee").Select(l=>new Linea{Descrizione=ReadText(l,"Descrizione"),PrezzoUnitario=decimal.Parse(ReadText(l,"PrezzoUnitario"),System.Globalization.CultureInfo.InvariantCulture),Quantita=decimal.Parse(ReadText(l,"Quantita"),System.Globalization.CultureInfo.InvariantCulture),AliquotaIva=decimal.Parse(ReadText(l,"AliquotaIVA"),System.Globalization.CultureInfo.InvariantCulture),Natura=ReadText(l,"Natura")!=""?ReadText(l,"Natura"):null,UnitaMisura=ReadText(l,"UnitaMisura"),Adjustments=AdjustmentXml.Read(l),Withholding=ReadText(l,"Ritenuta")=="SI",CodiceMaterialeIncorporato=ReadText(l,"MaterialeIncorporato")==""?null:ReadText(l,"MaterialeIncorporato"),CodiceTrattamentoFiscale=ReadText(l,"CodiceTrattamentoFiscale")==""?null:ReadText(l,"CodiceTrattamentoFiscale")}).ToList()};
        // The rounding is 0 when `ArrotondamentoDocumento` is absent; advance rounding is added to
        // it further down.
        data.DocumentAdjustments=AdjustmentXml.ReadAdjustments(singleBody);data.DocumentRounding=documentData.Element("ArrotondamentoDocumento") is {} rounding ? decimal.Parse(rounding.Value,System.Globalization.CultureInfo.InvariantCulture):0;
        // Collects the `NumeroLinea` of lines that `AdjustmentXml` marks as adjustment lines, so
        // that parsed lines referring to them can be dropped next.
        var adjustmentLineNumbers=singleBody.Descendants("DettaglioLinee").Where(AdjustmentXml.IsAdjustmentLine).Select(line=>int.Parse(ReadText(line,"NumeroLinea"),System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
        data.Linee.RemoveAll(l=>l.RiferimentoNumeroLinea.Any(adjustmentLineNumbers.Contains));
        // Only summaries whose `Esigibilita` text is "S" contribute; duplicates collapse, so two
        // summaries both carrying "S" give one code.
        var code=singleBody.Descendants("DatiRiepilogo").Where(i=>ReadText(i,"Esigibilita")=="S").Select(i=>ReadText(i,"EsigibilitaIVA")).Distinct().ToArray();
        // More than one distinct code is refused; no code, or an empty one, falls back to "I".
        if(code.Length>1)throw new InvalidOperationException("Regole esigibilità miste non supportate in questa versione.");data.VatPayment.Code=code.SingleOrDefault()is {Length:>0}c ? c:"I";
        // The deferred reference is the text after the first 31 characters of the first
        // long-enough `CausalePagamento`, so a 40-character value yields 9 characters and a
        // 31-character value yields "".
        var deferred=documentData.Elements("CausalePagamento").FirstOrDefault(i=>i.Value.Length>=31);data.VatPayment.DeferredReference=deferred?.Value[31..]??"";data.Cessionario.IsPublicAdministration=ReadText(body,"RegimeFiscale")=="RF19";
        // `Enum.Parse` requires each listed element name to exist in
        // `InvoiceDocumentReferenceType`. Only the first `RiferimentoNumeroLinea` of a reference
        // is kept, and a reference without `Data` throws.
        data.DocumentReferences=singleBody.Element("DatiGenerali").Elements().Where(e=>new[]{"DatiFattureCollegate","DatiOrdineAcquisto","DatiContratto","DatiConvenzione","DatiRicezione","DatiFattureCollegateOrigine"}.Contains(e.Name.LocalName)).Select(e=>new InvoiceDocumentReference{Kind=((InvoiceDocumentReferenceType)Enum.Parse(typeof(InvoiceDocumentReferenceType),e.Name.LocalName)).ToString(),Date=DateTime.ParseExact(ReadText(e,"Data"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),LineNumbers=ReadText(e,"RiferimentoNumeroLinea")==""?new List<int>():new List<int>{int.Parse(ReadText(e,"RiferimentoNumeroLinea"),System.Globalization.CultureInfo.InvariantCulture)},Id=ReadText(e,"IdDocumento"),Item=ReadText(e,"CodiceCommessaConvenzione"),Cig=ReadText(e,"CodiceCIG"),Cup=ReadText(e,"CodiceCUP")}).ToList();
        var delivery=documentData.Element("DatiTrasporto");
        data.DeliveryNotes=singleBody.Descendants("DatiDDT").Select(e=>new DeliveryNoteReference{Date=DateTime.ParseExact(ReadText(e,"DataDDT"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),Number=ReadText(e,"NumeroDDT")}).ToList();data.WorkProgressPhases=singleBody.Descendants("SALDocumento").Select(e=>int.Parse(ReadText(e,"IdDocumentoSAL"),System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // Every `CausalePagamento` starting with "Prestazioni dal " must match the whole pattern,
        // including the closing parenthesis; otherwise the file cannot be edited. Group 3 is kept
        // as the number.
        foreach(var periodElement in documentData.Elements("CausalePagamento").Where(i=>i.Value.StartsWith("Prestazioni dal ",StringComparison.Ordinal))){var period=System.Text.RegularExpressions.Regex.Match(periodElement.Value,@"^Prestazioni dal (\d{4}-\d{2}-\d{2}) al (\d{4}-\d{2}-\d{2}) \((?:fatturaMadre|documento) n\. (.+)\)$");if(!period.Success)throw new UserActionException("Nota di evidenza delle prestazioni non riconosciuta dall'editor; modificarla solo con strumenti esperti.");data.ServiceEvidence.Add(new(){OperationDate=DateTime.ParseExact(period.Groups[1].Value,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),DocumentDate=DateTime.ParseExact(period.Groups[2].Value,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),Number=period.Groups[3].Value});}
        // The presence of `DatiTrasporto` in the document data alone switches the stamp to
        // internal mode.
        if(delivery!=null)data.Stamp.Mode=StampMode.Internal;
        // A charge line has VAT rate "0", nature N6 and a non-zero total. At most one is accepted,
        // and it must have a total of exactly 2 and `DatiTrasporto` present; a line without
        // `PrezzoTotale` makes `ReadDecimal` throw.
        var customerCharges=singleBody.Descendants("DettaglioLinee").Where(l=>ReadText(l,"AliquotaIVA")=="0" && ReadText(l,"Natura")=="N6" && ReadDecimal(l,"PrezzoTotale")!=0).ToList();if(customerCharges.Count>1)throw new InvalidOperationException("Più marche bollo InvoiCore anomale non sono supportate in questa versione.");var chargeLine=customerCharges.SingleOrDefault();if(chargeLine!=null){if(delivery==null||ReadDecimal(chargeLine,"PrezzoTotale")!=2)throw new InvalidOperationException("Marca bollo InvoiCore non riconosciuta in modo sicuro.");
            // `ChargeReference` keeps the raw text of the charge line's own direct
            // `RiferimentoNumeroLinea` child, or "" when there is none.
            data.Stamp.ChargeCustomer=true;data.Stamp.ChargeVatRate=ReadDecimal(chargeLine,"AliquotaIVA");data.Stamp.ChargeNature=ReadText(chargeLine,"Natura");data.Stamp.ChargeReference=chargeLine.Element("RiferimentoNumeroLinea")?.Value??"";data.Stamp.SubjectToWithholding=ReadText(chargeLine,"Ritenuta")=="SI";
            // Removes the parsed lines that refer to the charge line's number, so the charge is
            // held only in `Stamp`.
            data.Linee.RemoveAll(l=>l.RiferimentoNumeroLinea.Contains(int.Parse(ReadText(chargeLine,"NumeroLinea"),System.Globalization.CultureInfo.InvariantCulture)));
        }
        // After the "Bollo assolto su " check on the first 17 characters, the reason is taken from
        // the 22nd character onward. The code is the first non-blank `ReferenceText` anywhere in
        // the body.
        var stampExemption=documentData.Elements("CausalePagamento").FirstOrDefault(i=>i.Value.Length>=21 && i.Value[..17]=="Bollo assolto su "); if(stampExemption!=null){data.Stamp.Mode=StampMode.External;data.Stamp.ExemptionReason=stampExemption.Value[21..];data.Stamp.ExemptionCode=singleBody.Descendants("ReferenceText").Select(e=>e.Value).FirstOrDefault(e=>!string.IsNullOrWhiteSpace(e))??"";}
 // Withholding rates of 5, 23 or 50 are stored as rate 5, with `ImportoRitenuta` as a manual base;
 // other rates keep their value and have no manual base. A contribution base is amount × rate /
 // 100, for example 40 at 4 gives 1.6. `RelatedInvoice` is filled only for TD04 and TD06.
 data.Withholdings=documentData.Elements("DatiRitenuta").Select(w=>new Withholding{Type=ReadText(w,"TipoRitenuta"),Reason=ReadText(w,"CausalePagamento"),Rate=ReadDecimal(w,"AliquotaRitenuta") is 5 or 23 or 50 ? 5:ReadDecimal(w,"AliquotaRitenuta"),ManualBase=ReadDecimal(w,"AliquotaRitenuta") is 5 or 23 or 50 ? decimal.Parse(ReadText(w,"ImportoRitenuta"),System.Globalization.CultureInfo.InvariantCulture):null}).ToList();data.Contributions=documentData.Elements("DatiCassaPrevidenziale").Select(c=>new PensionContribution{Type=ReadText(c,"TipoCassa"),Rate=ReadDecimal(c,"AlCassa"),ManualBase=ReadDecimal(c,"ImportoContributoCassa")*(ReadDecimal(c,"AlCassa")/100),VatRate=ReadDecimal(c,"AliquotaIVA"),Nature=ReadText(c,"Natura") is {Length:>0}n?n:null,SubjectToWithholding=ReadText(c,"Ritenuta")=="SI"}).ToList();var relationElement=singleBody.Element("DatiGenerali").Element("DatiFattureCollegateOrigine");if(relationElement!=null&&data.Documento.TipoDocumento is "TD04"or"TD06")data.RelatedInvoice=new(ReadText(relationElement,"IdDocumento"),DateTime.ParseExact(ReadText(relationElement,"Data"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
        // The first advance line is the one line with a RiferimentoNumeroLinea; Single throws if
        // there are none or several. Each manual withholding base is rebuilt as (rounded tax + already
        // deducted tax) * 100 / rate. For example, base 1000 at 5% with 10 deducted gives (50 +
        // 10) * 100 / 5 = 1200.
        if(data.CondizioniPagamento=="TP01")data.Installments=paymentDetails.Select(pay=>new PaymentInstallment{DueDate=DateTime.ParseExact(ReadText(pay,"DataScadenzaPagamento"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),Amount=ReadDecimal(pay,"ImportoPagamento")}).ToList();if(data.CondizioniPagamento=="TP03")data.AdvanceAmount=paymentDetails.Sum(p=>ReadDecimal(p,"ImportoPagamento"));data.AllocationNote=AllocationNoteLedger.ReadMetadata(singleBody);data.InvoicedAdvances=InvoicedAdvanceRules.ReadMetadata(singleBody);data.DocumentRounding+=data.InvoicedAdvances.Sum(i=>i.Rounding);if(data.InvoicedAdvances.Count>0){var advanceCount=data.AdvanceDeductionLines().Count();var firstAdvanceLine=int.Parse(ReadText(singleBody.Descendants("DettaglioLinee").Single(l=>ReadText(l,"RiferimentoNumeroLinea").Any()),"NumeroLinea"),System.Globalization.CultureInfo.InvariantCulture);if(firstAdvanceLine+advanceCount-1>singleBody.Descendants("DettaglioLinee").Count())throw new UserActionException("La fattura finale ha una numerazione di righe inattesa.");data.Linee.RemoveAll(l=>l.RiferimentoNumeroLinea.Any(n=>n>=firstAdvanceLine && n<firstAdvanceLine+advanceCount));foreach(var withholding in data.Withholdings.Where(w=>w.ManualBase!=null))withholding.ManualBase=(FatturaData.RoundAmount(withholding.ManualBase!.Value*withholding.Rate/100)+data.DeductedWithholding(withholding.Type,withholding.Reason,withholding.Rate))*100/withholding.Rate;}
        // A snapshot replaces all data parsed so far only when its hash equals the current file
        // hash; a stale or foreign snapshot is ignored. The replaced data must still rebuild to
        // the same XML below.
        if(System.IO.File.Exists(path+".data")){var snapshot=JsonSerializer.Deserialize<Snapshot>(System.IO.File.ReadAllText(path+".data"));if(snapshot?.Hash==currentHash)data=snapshot.Data;}
        // E-mail and IBAN are read from the XML after the snapshot overlay, so these values always
        // come from the file itself.
        AllocationNoteLedger.ReadCumulativeFields(data);data.Cedente.Email=company.Element("Contatti")?.Element("Email")?.Value;
        // The rebuild flags come from the file's own contents: whether it has normative
        // references, whether it has a `Causale` or a reference, and whether any payment detail
        // repeats `ModalitaPagamento`.
        if(paymentDetails.FirstOrDefault()?.Element("IBAN") is {} iban)data.Cedente.Iban=iban.Value;var normative=singleBody.Descendants("RiferimentoNormativo").Any();var rebuilt=XmlGenerator.CreateFatturaPA12(data,progress,normative,documentData.Elements("Causale").Any()||normative,paymentDetails.Any(p=>p.Elements("ModalitaPagamento").Skip(1).Any()),false);
        // Any element, value or attribute that the parse above did not capture makes the two
        // canonical trees differ, and the file is then refused rather than silently losing data on
        // save.
        if(!XNode.DeepEquals(CopyCanonical(doc.Root),CopyCanonical(rebuilt.Root)))throw new InvalidOperationException("Questa fattura contiene informazioni non supportate e non può essere modificata in sicurezza.");
        // The stored path is absolute, so `Save` and the sidecar names built from it do not depend
        // on the working directory.
        return new(System.IO.Path.GetFullPath(path),currentHash,progress,data);
    }
    public void Save(InvoiceArchive archive,FatturaData data)
    {
        // The lock is held until the method returns or throws, covering both rounds of validation
        // and the file replacement.
        using var allocationLock=new InvoiceAllocationLock(archive);
        // These checks run before any file is written, so a refused save leaves nothing behind
        // except the exception.
        RequireUnsent(archive,Path);ProfessionalWorkRules.RequireReviewed(data);InvoiceNumberUniqueness.RequireAvailable(archive,data,Path);
        // A TD20 file must stay TD20: if only one of the old and new data carries
        // `InternalReverseCharge`, the save is refused. The dependent-document checks run for
        // every save.
        if(Data.InternalReverseCharge!=null||data.InternalReverseCharge!=null){if(Data.InternalReverseCharge==null||data.InternalReverseCharge==null)throw new UserActionException("La fattura TD20 non può essere cambiata in un tipo di documento diverso nello stesso file senza chiudere InvoiCore.");InternalReverseChargeDocuments.Validate(archive,data,Path);}if(data.ForeignIntegration!=null){ForeignCorrectionLedger.RequireContext(archive,Path,data);ForeignIntegrationDocuments.RequireUnique(archive,data,Path,true);}ForeignCorrectionLedger.RequireNoDependents(archive,Path);InternalReverseChargeDocuments.RequireNoDependents(archive,Path);ForeignVariationLedger.Validate(archive,data,Path);InvoiceAllocationLedger.Validate(archive,data,Path);
        if(InvoiceArchive.FileHash(Path)!=Hash)throw new InvalidOperationException("La fattura è stata cambiata da un'altra procedura. Ricaricarla prima di salvare.");
        // The number is compared with the data captured at load, so it cannot change for the life
        // of this instance.
        if(data.Documento.Numero!=Data.Documento.Numero)throw new InvalidOperationException("Il numero documento è bloccato dopo la prima validazione: non può essere cambiato in editazione.");
        if(IsCorrection&&data.Documento.Data!=Data.Documento.Data)throw new InvalidOperationException("La data delle correzioni è bloccata dalla data della prima versione.");
        // A fresh GUID-named directory beside the invoice keeps concurrent saves from sharing
        // candidate or backup files.
        var transactionDirectory=Path+".saving-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(transactionDirectory);
        var candidate=System.IO.Path.Combine(transactionDirectory,"fattura.xml");var finalPdf=System.IO.Path.ChangeExtension(Path,".pdf");var pdf=System.IO.Path.Combine(transactionDirectory,"fattura.pdf");
        // The XML writer validates the file and writes it into the transaction directory; the real
        // files are untouched until the moves below.
        ValidatedInvoiceWriter.Save(XmlGenerator.CreateFatturaPA12(data,Progress,true,true,true,true),candidate);PdfGenerator.Generate(data,pdf);
        // `existed` records which artifacts were present before the swap, so rollback can tell a
        // file to restore from one to delete.
        var artifacts=new[]{Path,finalPdf,Path+".sha256",Path+".audit.json",Path+".data"};var existed=artifacts.Select(System.IO.File.Exists).ToArray();
        // Backups are named by index, for example index 4 (`.data`) becomes "4.artifact".
        for(int i=0;i<artifacts.Length;i++)if(existed[i])System.IO.File.Copy(artifacts[i],System.IO.Path.Combine(transactionDirectory,i+".artifact"));
        // The same checks run again because generation took time; the archive or the file may have
        // changed in between.
        RequireUnsent(archive,Path);ProfessionalWorkRules.RequireReviewed(data);InvoiceAllocationLedger.Validate(archive,data,Path);
        if(InvoiceArchive.FileHash(Path)!=Hash)throw new InvalidOperationException("La fattura è stata cambiata da un'altra procedura. Ricaricarla prima di salvare.");
        // A failed move (e.g. of a sidecar the writer left beside the candidate) triggers the
        // rollback below.
        try{File.Move(candidate,Path,true);File.Move(pdf,finalPdf,true);File.Move(candidate+".sha256",Path+".sha256",true);File.Move(candidate+".audit.json",Path+".audit.json",true);WriteSnapshot(Path,data);}
        catch{for(int i=0;i<artifacts.Length;i++)if(existed[i])System.IO.File.Copy(System.IO.Path.Combine(transactionDirectory,i+".artifact"),artifacts[i],true);else if(System.IO.File.Exists(artifacts[i]))System.IO.File.Delete(artifacts[i]);throw;}
        // The in-memory hash follows the new file, so a later `Save` on this instance passes the
        // change check.
        Hash=InvoiceArchive.FileHash(Path);
        // Registration runs only after every move and the snapshot have succeeded.
        archive.Register(Path,finalPdf,null,false);
    }
    /// <summary>
    /// Both helpers search all descendants and use the first match, not only direct children. A
    /// missing element gives "" from `ReadText`, so `ReadDecimal` throws `FormatException` for it.
    /// </summary>
    internal static string ReadText(XContainer container,string name)=>container.Descendants(name).FirstOrDefault()?.Value??"";internal static decimal ReadDecimal(XContainer container,string name)=>decimal.Parse(ReadText(container,name),System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds a comparison copy: attributes named "id" and namespace declarations (they only say how
    /// names are written) are dropped and the rest are sorted, so attribute order does not count. An
    /// element with child elements keeps only those children, so
    /// any text mixed between them is not compared.
    /// </summary>
    internal static XElement CopyCanonical(XElement element)=>new(element.Name,element.Attributes().Where(i=>i.Name.LocalName!="id"&&!i.IsNamespaceDeclaration).OrderBy(i=>i.ToString()).Select(a=>new XAttribute(a.Name,a.Value)),element.HasElements?(object)element.Elements().Select(CopyCanonical):element.Value);
    /// <summary>
    /// Header and body elements carry no namespace; only the root element is qualified.
    /// </summary>
    public static readonly XNamespace Ns=XNamespace.None;
    /// <summary>
    /// Formats with the invariant culture, so the result is the same on every machine.
    /// </summary>
    public static string IsoDate(DateTime date)=>date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Serialized to the invoice path plus ".data"; `Hash` ties the saved editor data to one exact
    /// XML file.
    /// </summary>
    public sealed record Snapshot(string Hash,FatturaData Data);
}
