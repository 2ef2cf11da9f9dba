/*
 * Lets the user attach withholdings, contributions and advances from variation invoices to a
 * proposed SAL document, then records the result in the SAL journal. The constructor deep-copies
 * the caller's data and remembers the journal hash, so edits never touch the caller's object and
 * saving fails if the journal changed meanwhile. Charges and Advances each edit that private copy
 * through a child dialog, clear the approval checkbox and rebuild the summary. Nothing is written
 * until the save button passes the license check and WorkCoverageLedger.Save accepts the copy, the
 * reason text and the approval.
 */
using System.Text.Json;
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class WorkCoverageDialog : Form
{
	public WorkCoverage? Result { get; private set; }
	readonly InvoiceArchive archive;
	readonly FatturaData proposed;
	/// <summary>
	/// Journal hash read when the dialog opens; Save compares it with the current hash to refuse a
	/// write over changes made by another operation.
	/// </summary>
	readonly string expectedHead;
	readonly Func<bool> license;
	readonly TextBox summary=new() { Multiline=true, ReadOnly=true, Dock=DockStyle.Fill, ScrollBars=ScrollBars.Vertical };
	readonly TextBox detail=new() { Name="SAL e variazioni selezionate", MaxLength=500 };
	readonly CheckBox approve=new() { Name="Confermo come scrittura contabile", Dock=DockStyle.Fill, AutoSize=true, Text="Confermo l'associazione SAL/variazione selezionata" };

	public WorkCoverageDialog(InvoiceArchive archive,FatturaData proposed,Func<bool> license)
	{
		// The JSON round trip gives this dialog its own FatturaData, so cancelling leaves the
		// caller's object unchanged and Result stays null.
		this.archive=archive; this.license=license; this.proposed=JsonSerializer.Deserialize<FatturaData>(JsonSerializer.Serialize(proposed))!;
		expectedHead=WorkCoverageLedger.Journal(archive).Hash();
		TableLayoutPanel root=DisplayClosure.Content(this,"SAL e varianti",1060,710); root.RowCount=6;
		foreach(RowStyle row in new[]{new RowStyle(SizeType.Absolute,75),new RowStyle(SizeType.Percent,100),new RowStyle(SizeType.Absolute,70),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize)})root.RowStyles.Add(row);
		root.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Seleziona prima trattenute e contributi della copertura, poi gli acconti di varianti da abbinare."});root.Controls.Add(summary);
		TableLayoutPanel select=new(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=1};select.RowStyles.Add(new RowStyle(SizeType.Percent,100));DisplayClosure.Label(select,"Acconti contabilizzati nella statistica del pagamento",detail,0,0);root.Controls.Add(select);
		FlowLayoutPanel actions=new(){Dock=DockStyle.Fill,AutoSize=true};DisplayClosure.Button(actions,"Allega ritenute e contributi",Charges);DisplayClosure.Button(actions,"Abbina acconto di variante",Advances);
		// Editing the reason clears the approval, so the confirmation always covers the final
		// text; the width limit keeps the long checkbox label wrapping as the window resizes.
		root.Controls.Add(actions);root.Controls.Add(approve);approve.MaximumSize=new(ClientSize.Width-40,0);SizeChanged+=(_,_)=>approve.MaximumSize=new(ClientSize.Width-40,0);detail.TextChanged+=(_,_)=>approve.Checked=false;
		// If license() returns false the click does nothing; otherwise a failing Save leaves
		// DialogResult unset, so the dialog stays open and Result keeps its previous value.
		FlowLayoutPanel buttons=new(){Dock=DockStyle.Fill,AutoSize=true};DisplayClosure.Button(buttons,"Aggiungi SAL e abbinamenti",()=>{if(!license())return;Result=WorkCoverageLedger.Save(archive,this.proposed,detail.Text,approve.Checked,expectedHead);DialogResult=DialogResult.OK;});buttons.Controls.Add(new Button{Text="Annulla",AutoSize=true,DialogResult=DialogResult.Cancel});root.Controls.Add(buttons);CancelButton=(IButtonControl)buttons.Controls[^1];RefreshSummary();
	}
	void Charges()
	{
		// The charges dialog works on a copy with advances removed, so it judges only the charges;
		// results flow back to proposed only on OK.
		FatturaData edited=JsonSerializer.Deserialize<FatturaData>(JsonSerializer.Serialize(proposed))!;edited.InvoicedAdvances.Clear();
		using InvoiceChargesDialog dialog=new(edited);if(dialog.ShowDialog(this)!=DialogResult.OK)return;
		proposed.Withholdings=dialog.Withholdings;proposed.Contributions=dialog.Contributions;
		// This assumes SelectedLines has one flag per invoice line in the same order: flag i
		// becomes the withholding setting of Linee[i].
		for(int i=0;i<proposed.Linee.Count;i++)proposed.Linee[i].Withholding=dialog.SelectedLines[i];
		approve.Checked=false;RefreshSummary();
	}
	void Advances()
	{
		List<(InvoicedAdvance Source,InvoicedAdvance Available)> candidates=new();
		// Candidates are live invoices with the same supplier VAT number and a matching customer
		// tax identity; a source is offered only while its remaining net is above zero.
		foreach(ArchivedInvoice item in archive.Load(false).Where(value=>value.Status is not InvoiceStatus.Deleted and not InvoiceStatus.Invalidated)){FatturaData other=EditableInvoice.ReadForVariation(item.XmlPath);if(other.Cedente.PartitaIva!=proposed.Cedente.PartitaIva||!other.Cessionario.MatchesTaxIdentity(proposed.Cessionario))continue;InvoicedAdvance source=InvoicedAdvanceRules.FromInvoice(other,InvoiceArchive.FileHash(item.XmlPath));InvoicedAdvance available=PartialAdvanceLedger.Remaining(archive,source);if(available.Net>0)candidates.Add((source,available));}
		if(candidates.Count==0)throw new UserActionException("Non risultano acconti contabilizzati a tuo nome e con lo stesso cedente");
		using AdvanceAllocationDialog dialog=new(candidates,proposed.InvoicedAdvances,Advances);dialog.Text="Abbina acconto di variante";
		if(dialog.ShowDialog(this)!=DialogResult.OK)return;proposed.InvoicedAdvances=dialog.Result;
		// The VAT payment code follows the first allocated advance; an empty allocation keeps the
		// current code.
		if(dialog.Result.Count>0)proposed.VatPayment.Code=dialog.Result[0].VatPaymentCode;
		approve.Checked=false;RefreshSummary();
	}
	/// <summary>
	/// The professional-work summary comes first only when ProfessionalWorkRules.Needs holds; the
	/// last line compares the linked SAL net total with the advances deducted.
	/// </summary>
	void RefreshSummary()=>summary.Text=(ProfessionalWorkRules.Needs(proposed)?ProfessionalWorkRules.Summary(proposed)+Environment.NewLine+Environment.NewLine:string.Empty)+"Cessionario: "+proposed.Cessionario.DisplayName+Environment.NewLine+
		string.Join(Environment.NewLine,WorkProgressLedger.Notes(proposed))+Environment.NewLine+Environment.NewLine+
		string.Join(Environment.NewLine,proposed.InvoicedAdvances.Select(_=>"Acconto "+_.Number+" del "+_.Date.ToString("dd/MM/yyyy")+" — Netto: "+_.Net.ToString("N2")))+Environment.NewLine+
		"SAL collegati: "+proposed.WorkAllocations.Sum(_=>_.Net).ToString("N2")+" — "+"Acconti scalati: "+proposed.InvoicedAdvances.Sum(_=>_.Net).ToString("N2")+".";
	void Advances(List<InvoicedAdvance>values)
	{
		// Checks a candidate allocation on a throwaway copy, so a rejected choice throws without
		// changing proposed.
		FatturaData copy=JsonSerializer.Deserialize<FatturaData>(JsonSerializer.Serialize(proposed))!;copy.InvoicedAdvances=values;if(values.Count>0)copy.VatPayment.Code=values[0].VatPaymentCode;WorkCoverageLedger.ValidateShape(copy);
	}
}
