/*
 * Decides whether a professional-work document needs a confirmed fiscal reading, records that
 * confirmation as a SHA-256 fingerprint of the document, and blocks emission when the stored
 * fingerprint no longer matches. It also checks that an invoice settling earlier advances carries
 * over the VAT rates of their pension contributions and their withholdings. It builds the Italian
 * summary text, with contributions netted of the pension amounts already charged on the advances
 * that are used.
 */
using System.Text;
using System.Security.Cryptography;
using FatturaPA.Core;
namespace FatturaPA.App;
/// <summary>
/// True only when there is no allocation note, the document has work allocations, invoiced advances
/// or type TD26/TD27, and it has a withholding, a contribution, or an advance whose pension
/// function ends in "02" or "03" or whose provider yields a tourism id.
/// </summary>
public static class ProfessionalWorkRules{public static bool Needs(FatturaData f)=>f.AllocationNote is null&&(f.WorkAllocations?.Count>0||f.InvoicedAdvances.Count>0||f.Documento.TipoDocumento is "TD26"or"TD27")&&(f.Withholdings.Count>0||f.Contributions.Count>0||f.InvoicedAdvances.Any(a=>a.PensionFunction.EndsWith("02")||a.PensionFunction.EndsWith("03")||Logic.TourismProviderId(a.AdvanceProvider)is not null));
 /// <summary>
 /// The JSON round trip gives a separate copy, so clearing WorkFiscalReview leaves f untouched; the
 /// hash leaves out the review field, so storing it later does not change the result, while any
 /// other serialized change does.
 /// </summary>
 public static string Fingerprint(FatturaData f){var c=System.Text.Json.JsonSerializer.Deserialize<FatturaData>(System.Text.Json.JsonSerializer.Serialize(f))!;c.WorkFiscalReview=null;return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(c))));}
 public static void Confirm(FatturaData f)=>f.WorkFiscalReview=Fingerprint(f);
 /// <summary>
 /// Confirm followed by any edit to f makes the fingerprints differ, so the reading must be
 /// confirmed again; documents that do not need a review always pass.
 /// </summary>
 public static void RequireReviewed(FatturaData f){if(Needs(f)&&f.WorkFiscalReview!=Fingerprint(f))throw new UserActionException("Revisa y confirma la lectura fiscal del documento antes de emitirlo o exportarlo.");}
 /// <summary>
 /// Each advance must match an archived invoice whose file hash equals its SourceHash, and the
 /// archive is reloaded for every advance. Only pension portions above zero are checked against the
 /// final contributions by type and VAT rate; a source withholding counts only when it is below the
 /// source total, and it must reappear with the same type and reason.
 /// </summary>
 public static void ValidateSources(InvoiceArchive archive,FatturaData f){if(f.AllocationNote is not null||f.InvoicedAdvances.Count==0)return;foreach(var advance in f.InvoicedAdvances){var invoice=archive.Load(false).SingleOrDefault(i=>InvoiceArchive.FileHash(i.XmlPath)==advance.SourceHash)??throw new UserActionException("Carica prima la fattura originale dell'anticipo.");var source=EditableInvoice.ReadForVariation(invoice.XmlPath);var normalized=AdvancePensionLedger.Normalize(InvoicedAdvanceRules.FromInvoice(source,advance.SourceHash),advance);foreach(var p in normalized.Pensions??[]){if(p.Amount<=0)continue;var c=source.Contributions[p.Index];if(!f.Contributions.Any(x=>x.Type==c.Type&&x.VatRate==c.VatRate))throw new UserActionException("Riporta l'aliquota IVA del contributo dell'anticipo nella fattura finale.");}foreach(var w in source.Withholdings.Where(w=>w.Amount(source)<source.Totale))if(!f.Withholdings.Any(x=>x.Type==w.Type&&x.Reason==w.Reason))throw new UserActionException("L'anticipo reca una ritenuta: riportala nella fattura finale per applicarla una sola volta.");}}
 /// <summary>
 /// With credit lines, the advances come only from lines that have work; otherwise a note uses its
 /// own advances when WorkSource is true, or when it is null and the note has work. In every other
 /// case, including a note with WorkSource false, f.InvoicedAdvances is used.
 /// </summary>
 static IEnumerable<InvoicedAdvance>Used(FatturaData f)=>f.AllocationNote?.Credits?.Where(l=>l.Work.Count>0).SelectMany(l=>l.Advances)??(f.AllocationNote is{}n&&(n.WorkSource??n.Work.Count>0)?n.Advances:f.InvoicedAdvances);
 /// <summary>
 /// Example: contributions of 100 with used advances carrying pension amounts of 30 and 10 give 60.
 /// </summary>
 public static decimal NetPension(FatturaData f)=>f.TotalContributions-Used(f).Sum(a=>a.Pensions.Sum(p=>p.Amount));
 /// <summary>
 /// The net contribution line repeats the NetPension formula inline; each advance line shows its
 /// pension amounts minus its withholdings, formatted with two decimals.
 /// </summary>
 public static string Summary(FatturaData f){var lines=new[]{(f.AllocationNote is null?"Imponibile del lavoro: ":"Imponibile da compensare: ")+f.CommercialLines().Sum(l=>l.NetAmount).ToString("0.00")+" €"}.Concat(f.Contributions.Select(c=>"Contributo previdenziale: "+c.Amount(f).ToString("0.00")+" € (IVA "+c.VatRate.ToString("0.##")+")")).Concat(Used(f).Select(a=>"Anticipo utilizzato: "+(a.Pensions.Sum(p=>p.Amount)-a.Withholdings.Sum(w=>w.Amount)).ToString("0.00")+" € al netto della quota previdenziale"));return string.Join("\n",lines.Append($"Contributi previdenziali di questa fattura: {f.TotalContributions-Used(f).Sum(a=>a.Pensions.Sum(p=>p.Amount)):0.00} €").Concat(f.Withholdings.Select(w=>"Ritenuta d'acconto: "+w.Amount(f).ToString("0.00")+" €")).Append($"Imponibile: {f.TotaleImponibile:0.00} €\nIVA: {f.TotaleIva:0.00} €\nTotale: {f.Totale:0.00} €").Append($"Totale da pagare: {f.NetPayable:0.00} €"));}
}
