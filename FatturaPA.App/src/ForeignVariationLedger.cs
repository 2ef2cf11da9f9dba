/*
 * Links a foreign variation document to the archived original it changes, and later checks that
 * the link still holds. Link records the original's file hash, numbers, dates, rate basis date and
 * last SdI id. Validate rebuilds that record and compares every field, then checks parties and
 * currency. It also adds up the original and all earlier variations per VAT rate, so that a
 * reducing variation cannot take away more than remains. Corrections are passed to
 * ForeignCorrectionLedger instead.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public static class ForeignVariationLedger {
  /// <summary>
  /// Any archive warning blocks linking, since the totals below depend on a complete archive.
  /// </summary>
  public static ForeignVariation Link(InvoiceArchive archive,string path,bool communicationCorrection=false){var invoices=archive.Load(false);if(archive.Warnings.Count>0)throw new UserActionException("Registro insoluto: non posso collegare una variazione estera.");
    // Signed copies are skipped, and identity is compared by path identity rather than by raw
    // string. If more than one record matches, SingleOrDefault throws.
    var original=invoices.SingleOrDefault(invoice=>!invoice.Status.EndsWith(".signed",StringComparison.Ordinal)&&InvoiceArchive.Identity(invoice.XmlPath)==InvoiceArchive.Identity(path))??throw new UserActionException("Originale estero tra i documenti consegnati non trovato: impossibile variare.");
    if(original.Status.EndsWith(".variation"))throw new UserActionException("Scegli un'originale e non una variazione.");
    // communicationCorrection lets a correction flow link to an original that is already
    // corrected.
    if(!communicationCorrection)ForeignCorrectionLedger.RequireNotCorrected(archive,path);
    // The original must not itself be a variation and must have a taxable total above zero.
    var data=ForeignIntegrationDocuments.Read(original!.XmlPath);var integration=data.ForeignIntegration!;if(integration.Variation!=null||data.TotaleImponibile<=0)throw new UserActionException("Originale scelta non idonea.");
    // With conversion date basis "InvoiceDate" the original invoice date is used for rates; otherwise,
    // including when there is no conversion, the operation date is used.
    var date=integration.CurrencyConversion?.DateBasis=="InvoiceDate"?integration.OriginalDate:integration.OperationAt;
    // The SdI id is the latest non-empty one among the original's events, or empty if there is
    // none.
    return new ForeignVariation{TargetPath=original.XmlPath,TargetHash=InvoiceArchive.FileHash(original!.XmlPath).ToLowerInvariant(),IntegrationNumber=data.Documento.Numero,IntegrationDate=data.Documento.Data,InvoiceNumber=integration.OriginalNumber,InvoiceDate=integration.OriginalDate,OriginalRateBasisDate=date,IntegrationSdiId=archive.Events().LastOrDefault(pec=>pec.InvoiceId==original.Id&&pec.SdiId.Length>0)?.SdiId??string.Empty};
  }
  public static void Validate(InvoiceArchive archive,FatturaData f,string? excludePath=null){
    if(f.ForeignIntegration?.Correction!=null){ForeignCorrectionLedger.Validate(archive,f,excludePath);return;}
    var v=f.ForeignIntegration?.Variation;if(v==null)return;ForeignIntegration.Validate(f);
    // excludePath is the document being edited. It is also left out of the running totals below,
    // so it is not counted twice.
    if(excludePath!=null&&InvoiceArchive.Identity(excludePath)==InvoiceArchive.Identity(v.TargetPath))throw new UserActionException("Una variazione non può annullare sé stessa.");
    var current=Link(archive,v.TargetPath);
    // The original is linked again and every field compared, so any edit to the original file,
    // which changes its hash, blocks the variation.
    if(current.TargetHash!=v.TargetHash||current.IntegrationNumber!=v.IntegrationNumber||current.IntegrationDate!=v.IntegrationDate||current.InvoiceNumber!=v.InvoiceNumber||current.InvoiceDate!=v.InvoiceDate||current.OriginalRateBasisDate!=v.OriginalRateBasisDate||current.IntegrationSdiId!=v.IntegrationSdiId)throw new UserActionException("Originale estero cambiata dopo il collegamento: variazione bloccata.");
    var original=ForeignIntegrationDocuments.Read(v.TargetPath);
    if(original.ForeignIntegration!.Issuer.PartitaIva!=f.ForeignIntegration!.Issuer.PartitaIva||original.Cedente.Nazione!=f.Cedente.Nazione||original.Cedente.PartitaIva!=f.Cedente.PartitaIva||original.Documento.TipoDocumento!=f.Documento.TipoDocumento)throw new UserActionException("Variazione e documento originale appartengono a soggetti coerenti.");
    if(original.ForeignIntegration!.SourceCurrency!=f.ForeignIntegration!.SourceCurrency)throw new UserActionException("I valori originali non hanno valuta coerente.");
    var originalVat=original.VatSummaries(true).ToDictionary(x=>x.Rate,x=>(x.Net,x.Tax));
    var all=archive.Load(false);if(archive.Warnings.Count>0)throw new UserActionException("Registro insoluto: variazioni estere non valide.");
    // Only archived documents that carry a RiferimentoTesto element are treated as variations. If
    // one of them has no variation data, it throws instead of being skipped.
    foreach(var l in all.Where(l=>excludePath==null||InvoiceArchive.Identity(l.XmlPath)!=InvoiceArchive.Identity(excludePath))){if(!System.IO.File.Exists(l.XmlPath))throw new UserActionException("Variazione embedded precedente non trovata.");var candidate=InvoiceXmlValidator.Read(l.XmlPath);if(!candidate.Descendants("FatturaPA").Any(e=>e.Element("FatturaElettronicaBody")?.Element("AltriDatiGestionali")?.Element("RiferimentoTesto")!=null))continue;var o=ForeignIntegrationDocuments.Read(l.XmlPath);var prior=o.ForeignIntegration!.Variation??throw new UserActionException("Identità originale incorrotta nella variazione precedente.");
      if(InvoiceArchive.Identity(prior.TargetPath)!=InvoiceArchive.Identity(v.TargetPath))continue;
      if(prior.TargetHash!=v.TargetHash)throw new UserActionException("Originale precedente collegata a un documento diverso.");
      // Earlier variations add their signed amounts per rate. Example: an original at 22% with
      // 1000 net and an earlier -300 variation leave 700.
      foreach(var s in o.VatSummaries(true)){originalVat.TryGetValue(s.Rate,out var value);originalVat[s.Rate]=(value.Net+s.Net,value.Tax+s.Tax);}
    }
    // Only reducing variations are capped: with 700 remaining, a new -800 at that rate throws,
    // while a rate missing from the totals counts as zero.
    foreach(var s in f.VatSummaries(true)){originalVat.TryGetValue(s.Rate,out var value);if(v.Sign<0&&(-s.Net>value.Net||-s.Tax>value.Tax))throw new UserActionException("Il prospetto di variazione supera la somma già registrata; controllare completezza elenco moduli.");}
  }
}
