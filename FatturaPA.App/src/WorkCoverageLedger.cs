/*
 * Keeps an append-only JSONL journal that links SAL documents to the invoiced advances they
 * deduct, including cancellation records. Active replays the whole journal, rejects malformed or
 * inconsistent records, and checks each surviving coverage against the archive again, with Source
 * rereading every cited advance invoice. Save and Cancel hold InvoiceAllocationLock and pass the
 * caller's expected journal hash to Append, so a journal read earlier cannot be overwritten.
 * RequireNoDependent and GeneratePdf both rely on Active, so they also fail when the journal is
 * invalid.
 */
using System.Text.Json;
using FatturaPA.Core;

namespace FatturaPA.App;

// Explicit link between SAL lines and the invoiced advances that they deduct.
public static class WorkCoverageLedger
{
	public static WorkJournal<WorkCoverage> Journal(InvoiceArchive archive) =>
		new(Path.Combine(archive.Root,"work","CopertureLavoro.jsonl"));
	public static string PdfPath(InvoiceArchive archive,WorkCoverage c)=>Path.Combine(archive.Root,"work","lavori",c.Id+".pdf");
	public static List<WorkCoverage> History(InvoiceArchive archive)=>Journal(archive).Read();
	public static List<WorkCoverage> Active(InvoiceArchive archive)
	{
		Dictionary<string,WorkCoverage>active=new();HashSet<string>ids=new();
		foreach(WorkCoverage c in History(archive))
		{
			// Every record needs a unique 32-character lowercase hex id, the reviewed flag, a
			// trimmed reason of 1 to 500 characters, and a set date no later than today; a reason
			// of only spaces trims to length 0 and fails.
			if(!System.Text.RegularExpressions.Regex.IsMatch(c.Id,"^[0-9a-f]{32}$")||!ids.Add(c.Id)||!c.Reviewed||c.Reason.Trim().Length is<1 or>500||c.Date.Date>DateTime.Today||c.Date==default(DateTime))throw new UserActionException("Registro dei SAL non valido");
			// A cancellation carries no data and must remove an id that is still active, so
			// cancelling twice or cancelling a later record throws.
			if(c.Cancels.Length>0){if(c.Data!=null||!active.Remove(c.Cancels))throw new UserActionException("Annullamento di SAL incoerente");}
			else{if(c.Data==null||c.Date.Date!=c.Data.Documento.Data.Date)throw new UserActionException("Data del registro SAL non coerente con il documento");active.Add(c.Id,c);}
		}
		// Each coverage that survives is validated again against today's archive, so a changed or
		// missing source invoice makes the whole journal unusable.
		foreach(WorkCoverage coverage in active.Values){ValidateShape(coverage.Data!);ProfessionalWorkRules.ValidateSources(archive,coverage.Data!);WorkProgressLedger.Validate(archive,coverage.Data!,null,false);foreach(InvoicedAdvance portion in coverage.Data!.InvoicedAdvances)Source(archive,portion);}
		return active.Values.ToList();
	}
	// Rereads the actual source invoice allocation. This prevents an archived SAL
	// from inventing a portion of money never declared as an advance.
	public static InvoicedAdvance Source(InvoiceArchive archive,InvoicedAdvance portion,bool professional=true)
	{
		// Any unreadable archived file aborts the check, because the one matching source can't
		// then be proved unique.
		List<ArchivedInvoice>all=archive.Load(false);if(archive.Warnings.Count>0)throw new UserActionException("Una fattura a cui la copertura SAL fa riferimento è illeggibile");
		// A source must be live, match the recorded file hash and read as an advance; zero or
		// several matches throw on the next line.
		List<ArchivedInvoice>matches=all.Where(i=>i.Status is not InvoiceStatus.Deleted and not InvoiceStatus.Invalidated&&InvoiceArchive.FileHash(i.XmlPath)==portion.SourceHash&&EditableInvoice.TryReadAdvance(i.XmlPath,out _)).ToList();
		if(matches.Count!=1)throw new UserActionException("Acconto alla base della copertura non più verificabile con certezza");
		FatturaData source=EditableInvoice.ReadForVariation(matches[0].XmlPath);
		// With professional set to false, a source carrying contributions or withholdings is
		// refused.
		if(!professional&&(source.Contributions.Count>0||source.Withholdings.Count>0))throw new UserActionException("Un documento con stato avanzamento lavori non può diventare un acconto contabilizzato");
		InvoicedAdvance actual=InvoicedAdvanceRules.FromInvoice(source,portion.SourceHash);
		// The claimed portion is checked against the amounts rebuilt from the real invoice, and
		// the rebuilt advance is returned, not the stored portion.
		PartialAdvanceLedger.ValidatePortion(actual,portion);
		return actual;
	}
	public static void ValidateShape(FatturaData f)
	{
		WorkProgressLedger.ValidateShape(f);InvoicedAdvanceRules.Validate(f,true);
		// Charges are validated on a copy with the advances cleared, in the same way the dialog's
		// Charges step presents them.
		if(ProfessionalWorkRules.Needs(f)){FatturaData charges=JsonSerializer.Deserialize<FatturaData>(JsonSerializer.Serialize(f))!;charges.InvoicedAdvances.Clear();InvoiceCharges.Validate(charges);}
		// A valid variant needs at least one SAL allocation and one advance, no Gross or Pension
		// withholding, no advance with claimed VAT, and zero stamp, rounding, net payable, taxable
		// total and VAT total.
		if(!(f.WorkAllocations?.Count>0)||f.InvoicedAdvances.Count==0||f.Withholdings.Any(w=>w.Type is WithholdingCategory.Gross or WithholdingCategory.Pension)||f.StampCharged!=0||f.DocumentRounding!=0||f.NetPayable!=0||f.TotaleImponibile!=0||f.TotaleIva!=0||f.InvoicedAdvances.Any(a=>a.HasClaimedVat))throw new UserActionException("Una variante di SAL deve riportare tutto l'IVA dell'acconto ed essere un'operazione interamente imponibile, oppure un documento senza variazioni");
	}
	public static WorkCoverage Save(InvoiceArchive archive,FatturaData data,string reason,bool reviewed,string expectedHead)
	{
		// The allocation lock is held from validation through append, so two saves can't both
		// spend the same remaining advance.
		InvoiceAllocationLock allocationLock=new(archive);
		try
		{
			FatturaData f=JsonSerializer.Deserialize<FatturaData>(JsonSerializer.Serialize(data))!;
			// The document date must equal today, which matches Active's rule that the record date
			// equals the document date.
			if(!reviewed||reason.Trim().Length is<1 or>500||f.Documento.Data.Date!=DateTime.Today)throw new UserActionException("Verificare il documento del SAL e la motivazione prima dell'archiviazione");
			// The hash comparison rejects the save if the journal changed after the dialog read
			// it.
			if(Journal(archive).Hash()!=expectedHead)throw new UserActionException("Archivio dei SAL modificato da un'altra operazione. Riaprire senza perdere altre modifiche.");
			ValidateShape(f);ProfessionalWorkRules.ValidateSources(archive,f);WorkProgressLedger.Validate(archive,f,null,true);
			// Each portion is checked against the advance left over from all other coverages,
			// using the real source rebuilt by Source.
			foreach(InvoicedAdvance portion in f.InvoicedAdvances)PartialAdvanceLedger.RequireAvailable(archive,Source(archive,portion),portion,null);
			WorkCoverage c=new(){Data=f,Reason=reason.Trim(),Reviewed=true};Journal(archive).Append(c,expectedHead);return c;
		}
		finally{allocationLock.Dispose();}
	}
	// Appends a cancellation record instead of rewriting the journal.
	public static WorkCoverage Cancel(InvoiceArchive archive,string id,string reason,bool reviewed,string expectedHead)
	{
		InvoiceAllocationLock allocationLock=new(archive);
		try
		{
			if(!reviewed||reason.Trim().Length is<1 or>500)throw new UserActionException("Verificare il registro e inserire la motivazione prima dell'annullamento");
			// Active replays and validates the journal first, so a corrupt journal blocks
			// cancellation as well.
			if(Active(archive).All(c=>c.Id!=id))throw new UserActionException("Il SAL indicato non è attivo");
			WorkCoverage c=new(){Cancels=id,Reason=reason.Trim(),Reviewed=true};Journal(archive).Append(c,expectedHead);return c;
		}
		finally{allocationLock.Dispose();}
	}
	/// <summary>
	/// Blocks changes to an invoice while any active coverage cites its file hash as an advance
	/// source.
	/// </summary>
	public static void RequireNoDependent(InvoiceArchive archive,string path){string hash=InvoiceArchive.FileHash(path);if(Active(archive).Any(c=>c.Data!.InvoicedAdvances.Any(i=>i.SourceHash==hash)))throw new UserActionException("Questo documento è l'acconto di un SAL attivo. Annullare prima la copertura corrispondente.");}
	public static void GeneratePdf(InvoiceArchive archive,WorkCoverage record)
	{
		// Active is called only for its validation: the PDF is built only from a journal that
		// replays cleanly, and a cancelled record is still printed, marked as cancelled.
		FatturaData f=record.Data??throw new UserActionException("Registro SAL incompleto");Active(archive);bool cancelled=History(archive).Any(c=>c.Cancels==record.Id);
		List<string>lines=new(){"SAL o variante collegato ad acconti verificati","Registrazione n. "+record.Sequence+" del "+record.Date.ToString("dd/MM/yyyy")+(cancelled?" — ANNULLATO":""),"Collegamento tra SAL e acconti verificati","Cedente: "+f.Cedente.Denominazione+" "+f.Cedente.PartitaIva,"Cessionario: "+f.Cessionario.DisplayName,"Motivo: "+record.Reason};
		foreach(WorkAllocation item in f.WorkAllocations)lines.Add("SAL commessa "+item.JobNumber+", n. "+item.SalNumber+" del "+item.SalDate.ToString("dd/MM/yyyy")+", fase "+item.Phase+" — Netto: "+item.Net.ToString("N2")+" euro"+(item.VariantNumber>0?"; variante n. "+item.VariantNumber:string.Empty));
		foreach(InvoicedAdvance advance in f.InvoicedAdvances){lines.Add("Acconto verificato "+advance.Number+" del "+advance.Date.ToString("dd/MM/yyyy")+" — Netto: "+advance.Net.ToString("N2")+" euro");foreach(AdvanceTaxAmount t in advance.Amounts)lines.Add(" - Aliquota "+t.Rate.ToString("0.##")+"; "+t.Nature+" — Netto: "+t.Net.ToString("N2")+"; ritenuta non applicabile");}
		if(ProfessionalWorkRules.Needs(f))lines.AddRange(ProfessionalWorkRules.Summary(f).Split(Environment.NewLine));
		lines.Add("Totale SAL: "+f.WorkAllocations.Sum(_=>_.Net).ToString("N2")+". Conservare insieme all'XML e al referto, se presente.");
		lines.Add("Documento generato dall'archivio dei SAL.");
		WorkReportPdf.Generate(lines,PdfPath(archive,record));
	}
}
