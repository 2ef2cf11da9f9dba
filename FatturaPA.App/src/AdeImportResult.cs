/*
 * Holds the counts from one import run and formats them as an Italian summary for the user.
 */
namespace FatturaPA.App;
public sealed class AdeImportResult
{
 public int Imported{get;set;}public int Duplicates{get;set;}public int OtherXml{get;set;}public int OutsidePeriod{get;set;}public bool Cancelled{get;set;}public List<string> Errors{get;}=new();
 /// <summary>
 /// The summary counts all errors but lists only the first 30.
 /// </summary>
 public string Describe()=>$"Importate: {Imported}\nGià presenti o già identiche: {Duplicates}\nXML non riconosciuti: {OtherXml}\nFuori periodo: {OutsidePeriod}\nErrori: {Errors.Count}"+(Cancelled?"\nOperazione annullata: il lavoro già salvato è stato conservato.":string.Empty)+"\n"+string.Join("\n",Errors.Take(30));
}
