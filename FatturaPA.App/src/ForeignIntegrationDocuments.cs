/*
 * Builds, checks and stores integration documents for purchase invoices from foreign suppliers.
 * FromPurchase reads a received purchase XML, rejects the cases it does not handle, and passes
 * supplier, line and source details to Create, which copies the issuer into the buyer block. Save
 * validates the data and takes the archive allocation lock. Under that lock it calls RequireUnique
 * to compare the document's hashed identity with each archived XML, copies the source file into a
 * hash-named folder, and then writes or updates the document. Read returns a stored document's
 * data from its JSON snapshot, but only when the snapshot's hash and a regenerated XML both match
 * the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Storage;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
	namespace FatturaPA.App;
	public static class ForeignIntegrationDocuments
	{
		public static FatturaData Create(Company issuer, Company supplier, string type, string number, DateTime date, ForeignIntegration source, List<Linea> lines)
		{
			// The JSON round trip yields a separate Company object. Later edits to the caller's
			// issuer therefore do not reach the integration record or the buyer block.
			var IssuerImmutable=JsonSerializer.Deserialize<Company>(JsonSerializer.Serialize(issuer));
			source.Issuer=IssuerImmutable!;
			// The buyer block is filled from the issuer copy, with a null CodiceFiscale turned
			// into an empty string. Currency is fixed to euro, payment mode is left empty and
			// stamp duty is marked unrecoverable.
			return new FatturaData{Cedente=supplier,Cessionario=new Client{Denominazione=IssuerImmutable.Denominazione,PartitaIva=IssuerImmutable.PartitaIva,CodiceFiscale=IssuerImmutable.CodiceFiscale??string.Empty,Indirizzo=IssuerImmutable.Indirizzo,CAP=IssuerImmutable.CAP,Comune=IssuerImmutable.Comune,Provincia=IssuerImmutable.Provincia,Nazione=IssuerImmutable.Nazione,Pec=IssuerImmutable.Pec,CodiceDestinatario=IssuerImmutable.CodiceDestinatario},Documento=new DatiDocumento{TipoDocumento=type,Numero=number,Data=date,Divisa=AppTexts.Euro},ForeignIntegration=source,Linee=lines,ModalitaPagamento=string.Empty,Stamp=new StampDuty{Mode=StampMode.Unrecoverable}};
		}
		public static FatturaData FromPurchase(PurchaseInvoice item,Company issuer)
		{
			var doc=InvoiceXmlValidator.Read(item.XmlPath);
			var buyerVatId=doc.Root!.Element("FatturaElettronicaHeader")!.Element("CessionarioCommittente")!.Element("DatiAnagrafici")!.Element("IdFiscaleIVA");
			// If the buyer IdFiscaleIVA is missing, the IdPaese test already yields null, so the
			// throw happens before the second part runs. The buyer must be Italian and carry the
			// issuer's VAT number.
			if(buyerVatId?.Element("IdPaese")?.Value!=AppTexts.Italy||buyerVatId.Element("IdCodice")?.Value!=issuer.PartitaIva)throw new UserActionException(AppTexts.ForeignIntegrationLocalWithholding);
			// Single throws unless exactly one body has a first Numero descendant equal to the
			// purchase number.
			var supplierElement=doc.Root!.Element("FatturaElettronicaHeader")!.Element("CedentePrestatore")!;var supplierData=supplierElement.Element("DatiAnagrafici")!;var supplierAddress=supplierElement.Element("Sede")!;var body=doc.Root!.Elements("FatturaElettronicaBody").Single(candidate=>FirstElementValue(candidate,"Numero")==item.Number);
			if(ForeignIntegration.Supported(item.Type)||item.Type=="TD01"||item.Type=="TD04")throw new UserActionException(AppTexts.ForeignIntegrationEntry);
			// In order, these checks require euro currency, the expected supplier regime, a
			// supplier not Italian by either VAT country or address, matching VAT and address
			// countries, and a body with no FatturaPrincipale.
			if(item.Currency!=AppTexts.Euro)throw new UserActionException(AppTexts.ForeignIntegrationEuro);
			if(FirstElementValue(supplierData,"RegimeFiscale")!=AppTexts.ForeignIntegrationRegime)throw new UserActionException(AppTexts.ForeignIntegrationOssSupplier);
			var supplier=new Company{Denominazione=FirstElementValue(supplierData,"Denominazione"),PartitaIva=FirstElementValue(supplierData,"IdCodice"),Nazione=FirstElementValue(supplierAddress,"Nazione"),Indirizzo=FirstElementValue(supplierAddress,"Indirizzo"),CAP=FirstElementValue(supplierAddress,"CAP"),Comune=FirstElementValue(supplierAddress,"Comune"),Provincia=FirstElementValue(supplierAddress,"Provincia"),RegimeFiscale=AppTexts.ForeignIntegrationRegime,CodiceDestinatario=string.Empty};
			if(FirstElementValue(supplierData.Element("IdFiscaleIVA")!,"IdPaese")==AppTexts.Italy||supplier.Nazione==AppTexts.Italy)throw new UserActionException(AppTexts.ForeignIntegrationCredit);
			if(FirstElementValue(supplierData.Element("IdFiscaleIVA")!,"IdPaese")!=supplier.Nazione)throw new UserActionException(AppTexts.ForeignIntegrationLiquid);
			if(body.Descendants("FatturaPrincipale").Any())throw new UserActionException(AppTexts.ForeignIntegrationMainInvoice);
			// The operation date is the original invoice date, and the receipt date is today. The
			// source hash is stored so Save can later confirm that the file is unchanged.
			var integration=new ForeignIntegration{OriginalNumber=item.Number,OriginalDate=item.Date,ReceivedAt=DateTime.Today,OperationAt=item.Date,SourcePath=item.XmlPath,SourceHash=InvoiceArchive.FileHash(item.XmlPath)};
			// Lines are renumbered from one in document order. A line missing Quantita,
			// PrezzoUnitario or AliquotaIVA makes the decimal parse throw.
			var lines=body.Descendants("DettaglioLinee").Select((l,n)=>new Linea{Numero=n+1,Descrizione=FirstElementValue(l,"Descrizione"),Quantita=FirstElementDecimal(l,"Quantita"),PrezzoUnitario=FirstElementDecimal(l,"PrezzoUnitario"),AliquotaIva=FirstElementDecimal(l,"AliquotaIVA"),UnitaMisura=FirstElementValue(l,"UnitaMisura"),Natura=string.Empty}).ToList();
			// The document is created with an empty number and today's date.
			return Create(issuer,supplier,"TD17",string.Empty,DateTime.Today,integration,lines);
		}
		public static string NextNumber(InvoiceArchive archive,int year)
		{
			// Only numbers of the exact form BOLLO-n/year count, with year formatted invariantly.
			// For example, archived BOLLO-3/Y and BOLLO-7/Y give 8, and no match gives 1.
			int next=archive.Load().Select(item=>new{Invoice=item,Match=Regex.Match(item.Number,@"^BOLLO-(\d+)/"+year.ToString(CultureInfo.InvariantCulture)+"$")}).Where(item=>item.Match.Success).Select(item=>int.Parse(item.Match.Groups[1].Value,CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max()+1;
			return $"BOLLO-{next}/{year}";
		}
		public static string Identity(FatturaData f){
			// The natural key is: issuer VAT, supplier country, trimmed upper-case supplier VAT,
			// original year and trimmed upper-case original number.
			var natural=string.Join(AppTexts.IdSep,f.ForeignIntegration.Issuer.PartitaIva,f.Cedente.Nazione,f.Cedente.PartitaIva.Trim().ToUpperInvariant(),f.ForeignIntegration.OriginalDate.Year,f.ForeignIntegration.OriginalNumber.Trim().ToUpperInvariant());
			// A suffix separates the kinds of document for the same purchase. A correction adds
			// its phase and the original SDI id, a variation adds a fixed domain, and a plain
			// document adds nothing.
			var correction=f.ForeignIntegration.Correction;return InvoiceArchive.Hash(Encoding.UTF8.GetBytes(natural+(correction!=null?AppTexts.IdCorrectionDomain+correction.Phase+AppTexts.IdSep+correction.Original.IntegrationSdiId:f.ForeignIntegration.Variation!=null?AppTexts.IdVariationDomain:string.Empty)));}
		public static void RequireUnique(InvoiceArchive archive,FatturaData f,string? excluded=null,bool checkNumber=true)
		{var id=excluded==null?string.Empty:InvoiceArchive.Identity(excluded);var all=archive.Load();
			// The excluded document and its whole CorrectionOfId ancestry are skipped. The seen
			// set stops the walk if the links form a loop.
			var seen=new HashSet<string>();while(id.Length>0&&seen.Add(id))id=all.FirstOrDefault(item=>item.Id==id)?.CorrectionOfId??string.Empty;
			foreach(var item in all.Where(item=>!seen.Contains(item.Id)))
			{
				// Same document number in the same year counts as a duplicate, unless checkNumber
				// is false.
				if(checkNumber&&item.Number==f.Documento.Numero&&item.Date.Year==f.Documento.Data.Year)throw new UserActionException(AppTexts.ForeignIntegrationDuplicate);
				var doc=InvoiceXmlValidator.Read(item.XmlPath);var buyerVatId=doc.Root!.Element("FatturaElettronicaHeader")!.Element("CessionarioCommittente")!.Element("DatiAnagrafici")!.Element("IdFiscaleIVA");var supplierVatId=doc.Root!.Element("FatturaElettronicaHeader")!.Element("CedentePrestatore")!.Element("DatiAnagrafici")!.Element("IdFiscaleIVA")!;
				// Only the first linked-invoice block of each archived XML is compared, and only
				// when its date parses as yyyy-MM-dd.
				foreach(var linkedInvoice in doc.Root!.Element("FatturaElettronicaBody")!.Element("DatiGenerali")!.Elements("DatiFattureCollegate").Take(1))
				{
					if(!DateTime.TryParseExact(linkedInvoice.Element("Data")?.Value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date))continue;
					// Rebuilds the same natural key as Identity from the stored XML. The linked
					// invoice stands in for the original purchase.
					var value=string.Join(AppTexts.IdSep,buyerVatId?.Element("IdCodice")?.Value,supplierVatId.Element("IdPaese")?.Value,supplierVatId.Element("IdCodice")?.Value.Trim().ToUpperInvariant(),date.Year,linkedInvoice.Element("Numero")?.Value.Trim().ToUpperInvariant());
					// Adds the matching suffix from the XML. Single throws unless the correction
					// names exactly one closed-list invoice.
					var correctionData=doc.Descendants("DatiFatturaRettificata").FirstOrDefault();var hash=InvoiceArchive.Hash(Encoding.UTF8.GetBytes(value+(correctionData!=null?AppTexts.IdCorrectionDomain+correctionData.Element("TipologiaRettificazione").Value+AppTexts.IdSep+doc.Descendants("IdentificativoFatturaAListaChiusa").Single().Element("CodiceIntegrazioneSDI").Value:doc.Descendants("DatiFatturaVariata").Any()?AppTexts.IdVariationDomain:string.Empty)));
					var replace=f.ForeignIntegration.Correction;
					if(replace?.Phase=="Replace")
					{var chain=new HashSet<string>();for(var old=replace.Original.TargetPath;old.Length>0&&chain.Add(InvoiceArchive.Identity(old));old=Read(old).ForeignIntegration.Correction?.Original.TargetPath??string.Empty);var current=item.Id;var contains=false;var walk=new HashSet<string>();
						// Walks the archived item's correction ancestry to find out whether it
						// belongs to the replaced chain.
						while(current.Length>0&&walk.Add(current)){if(chain.Contains(current)){contains=true;break;}current=all.FirstOrDefault(candidate=>candidate.Id==current)?.CorrectionOfId??string.Empty;}
						// This blocks the replacement while another document exists outside that
						// chain for the same purchase key. Such a document has no
						// FatturaPrincipale and a first line whose price is not 0.00.
						var firstLine=doc.Descendants("DettaglioLinee").FirstOrDefault();if(!doc.Descendants("FatturaPrincipale").Any()&&firstLine?.Element("PrezzoUnitario")?.Value!="0.00"&&buyerVatId?.Element("IdCodice")?.Value==f.ForeignIntegration.Issuer.PartitaIva&&supplierVatId.Element("IdPaese")?.Value==f.Cedente.Nazione&&supplierVatId.Element("IdCodice")?.Value.Trim().ToUpperInvariant()==f.Cedente.PartitaIva.Trim().ToUpperInvariant()&&date.Year==f.ForeignIntegration.OriginalDate.Year&&linkedInvoice.Element("Numero")?.Value.Trim().ToUpperInvariant()==f.ForeignIntegration.OriginalNumber.Trim().ToUpperInvariant()&&!contains)throw new UserActionException(AppTexts.ForeignIntegrationReplaceBeforeTD27);
					}
					// For a plain new document, an archived correction is compared by its bare
					// key. A correction then counts as a duplicate of a new document for the same
					// purchase.
					if(f.ForeignIntegration.Correction==null&&f.ForeignIntegration.Variation==null&&doc.Descendants("DatiFatturaRettificata").Any()){hash=InvoiceArchive.Hash(Encoding.UTF8.GetBytes(string.Join(AppTexts.IdSep,buyerVatId?.Element("IdCodice")?.Value,supplierVatId.Element("IdPaese")?.Value,supplierVatId.Element("IdCodice")?.Value.Trim().ToUpperInvariant(),date.Year,linkedInvoice.Element("Numero")?.Value.Trim().ToUpperInvariant())));}
					if(hash==ForeignIntegrationDocuments.Identity(f))throw new UserActionException(AppTexts.ForeignIntegrationDuplicateDocument);
				}
			}
		}
		public static FatturaData Read(string path)
		{
			// Drops namespace declarations and the version attributes, sorts attributes and rebuilds each element. Attribute
			// order and those versions then do not affect the comparison.
			XElement Norm(XElement d)=>new(d.Name,d.Attributes().Where(a=>!a.IsNamespaceDeclaration&&a.Name.LocalName!="versione"&&a.Name.LocalName!="transmissionFormatVersion").OrderBy(a=>a.Name.ToString()).Select(a=>new XAttribute(a.Name,a.Value)),d.HasElements?d.Elements().Select(Norm):d.Value);
			// The snapshot must record the current file hash and contain integration data.
			var sidecar=JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(path+AppTexts.SnapshotExtension));if(sidecar?.Hash!=InvoiceArchive.FileHash(path)||sidecar.Data?.ForeignIntegration is null)throw new UserActionException(AppTexts.InvalidManagedData);
			// The XML is regenerated from the snapshot using the file's own ProgressivoInvio. Any
			// content difference after normalisation rejects the file.
			var doc=InvoiceXmlValidator.Read(path);var expected=XmlGenerator.CreateFatturaPA12(sidecar.Data,doc.Descendants("ProgressivoInvio").Single().Value,true,true,true,true);if(!XNode.DeepEquals(Norm(doc.Root!),Norm(expected.Root!)))throw new UserActionException(AppTexts.InvalidManagedData);
			return sidecar.Data;}
		public static string Save(InvoiceArchive archive,FatturaData f,string outputRoot,EditableInvoice? editing=null,bool rejected=false)
		{ForeignIntegration.Validate(f);using var locked=new InvoiceAllocationLock(archive);RequireUnique(archive,f,editing?.Path,true);ForeignVariationLedger.Validate(archive,f,editing?.Path);
			// The source must still hash to its recorded value. It must also be an .xml or .pdf
			// file of at most 20,000,000 bytes.
			var integration=f.ForeignIntegration;if(integration.SourcePath.Length>0){var source=Path.GetFullPath(integration.SourcePath);if(!File.Exists(source)||InvoiceArchive.FileHash(source)!=integration.SourceHash)throw new UserActionException(AppTexts.InvalidManagedData);var extension=Path.GetExtension(source).ToLowerInvariant();if((extension!=".xml"&&extension!=".pdf")||new FileInfo(source).Length>20000000)throw new UserActionException(AppTexts.ForeignIntegrationSourceLimit);
				// Copies are named by content hash, so an identical source reuses the existing
				// copy. The copy is hashed again, and the integration then points at it.
				var directory=Path.Combine(Path.GetDirectoryName(archive.Root)!,"ImmutableSources");Directory.CreateDirectory(directory);var copy=Path.Combine(directory,integration.SourceHash+extension);if(!File.Exists(copy))File.Copy(source,copy);if(InvoiceArchive.FileHash(copy)!=integration.SourceHash)throw new IOException(AppTexts.ForeignIntegrationSourceCreation);integration.SourcePath=copy;}
			// A normal edit updates the existing document and keeps its path.
			if(editing!=null&&!rejected){editing.Save(archive,f);return editing.Path;}
			// The file name is IT, the issuer VAT, an underscore and the next transmission number,
			// placed under the drafts folder for the document's year.
			var number=TransmissionFileSequence.Next();var parent=Path.Combine(outputRoot,f.Documento.Data.Year.ToString(),AppTexts.DraftsFolder);Directory.CreateDirectory(parent);var final=Path.Combine(parent,"IT"+integration.Issuer.PartitaIva+"_"+number+".xml");
			if(rejected&&editing!=null){RejectedInvoiceCorrection.Save(archive,editing,f,final,number);return final;}
			// XML, PDF and snapshot are first written into a staging folder named by a fresh GUID.
			var stage=Path.Combine(Path.GetDirectoryName(archive.Root)!,"Staging",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);var staged=Path.Combine(stage,Path.GetFileName(final));ValidatedInvoiceWriter.Save(XmlGenerator.CreateFatturaPA12(f,number,true,true,true,true),staged);PdfGenerator.Generate(f,Path.ChangeExtension(staged,".pdf"));EditableInvoice.WriteSnapshot(staged,f);
			// The finished folder is moved to parent/number as a whole, and only then is the
			// document registered in the archive.
			var destination=Path.Combine(parent,number);Directory.Move(stage,destination);final=Path.Combine(destination,Path.GetFileName(final));archive.Register(final,Path.ChangeExtension(final,".pdf"));return final;}
		internal static string FirstElementValue(XContainer container,string name){
			// Searches all descendants, not only direct children, and returns an empty string when
			// none is found.
			return container.Descendants(name).FirstOrDefault()?.Value??string.Empty;
		}
		internal static decimal FirstElementDecimal(XContainer container,string name){
			// An absent element gives an empty string, which decimal.Parse rejects with a
			// FormatException.
			return decimal.Parse(ForeignIntegrationDocuments.FirstElementValue(container,name),CultureInfo.InvariantCulture);
		}
	}
