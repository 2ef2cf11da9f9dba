/*
 * Plans a bulk invoice download request. It validates a tax code and a date range, splits the
 * range into periods shorter than three months, and writes one schema-checked request XML per
 * period into a folder named by a hash of the plan. It also checks whether URLs belong to the
 * official portal. It finds earlier prepared folders whose plans overlap a new one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using FatturaPA.Core;
namespace FatturaPA.App;
public sealed record AdeDownloadPlan( string Vat, DateTime From, DateTime To, bool ByReceipt )
{
 public const string Portal="https://ivaservizi.agenziaentrate.gov.it/portale/";
 public const string MassPortal="https://ivaservizi.agenziaentrate.gov.it/cons/mass-web/#/richieste/fatture";
 /// <summary>
 /// The request schema is loaded once, from an embedded resource, on first use; a missing resource
 /// throws FileNotFoundException at that point.
 /// </summary>
 static readonly Lazy<XmlSchemaSet> schema=new(()=>{var s=new XmlSchemaSet();s.Add("urn:ade.mass.richiesta",XmlReader.Create(typeof(AdeDownloadPlan).Assembly.GetManifestResourceStream("FatturaPEC.App.RichiestaMassiva.xsd")??throw new FileNotFoundException()));return s;});
 /// <summary>
 /// Rejects a code containing anything but uppercase letters, digits or asterisks, an unset date, a
 /// reversed range, an end after today, or a span over ten years.
 /// </summary>
 public void Validate(DateTime today){if(!Regex.IsMatch(Vat,@"^[A-Z0-9*]+$"))throw new UserActionException("Codice fiscale non valido.");if(From==default||To==default||From.Date>To.Date||To.Date>today.Date||To.Date>From.Date.AddYears(10))throw new UserActionException("Intervallo ADE non valido.");}
 /// <summary>
 /// Each period ends at the earliest of three months minus a day, 89 days on, or To. Example:
 /// 2024-01-01 to 2024-05-15 gives Jan 1–Mar 30 (the 89-day cap beats Mar 31) and Mar 31–May 15.
 /// </summary>
 public List<AdePeriod> Periods(){var r=new List<AdePeriod>();var c=From.Date;while(c<=To.Date){var e=c.AddMonths(3).AddDays(-1);if(e> c.AddDays(89))e=c.AddDays(89);if(e>To.Date)e=To.Date;r.Add(new AdePeriod(c,e));if(e==To.Date)break;c=e.AddDays(1);}return r;}
 /// <summary>
 /// Re-validates the whole plan, then requires the period to lie inside it and be shorter than
 /// three months; ByReceipt picks the receipt-date element instead of the issue-date one.
 /// </summary>
 public XDocument Request(AdePeriod period){Validate(DateTime.Today);if(period.From.Date<From.Date||period.To.Date>To.Date||period.To<period.From||period.To>=period.From.AddMonths(3))throw new UserActionException("Periodo ADE non valido.");XNamespace n="urn:ade.mass.richiesta";var d=new XDocument(new XDeclaration("1.0","UTF-8",null),new XElement(n+"fatture_acquistiRichiesta",new XElement(n+"richiedente",new XElement(n+"tipo","D"),new XElement(n+"datiRichiedente",new XElement(n+"codiceFiscale",Vat))),new XElement(n+"tipoRichiestaFatture","I"),new XElement(n+"periodoInvioFatture",new XElement(n+(ByReceipt?"dataUltimaRicezioneFatture":"dataEmissioneFatture"),new XElement(n+"dataInizio",period.From.ToString("yyyy-MM-dd")),new XElement(n+"dataFine",period.To.ToString("yyyy-MM-dd"))),new XElement(n+"sezionale","0"),new XElement(n+"formato","FA"))));d.Validate(schema.Value,(_,_)=>{});return d;}
 /// <summary>
 /// Record value equality keeps the hash folder the same for identical inputs, so a rerun reuses
 /// it; an existing plan file with different content throws instead of mixing requests.
 /// </summary>
 public string CreateRequests(string root){Validate(DateTime.Today);var id=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this))));var dir=Path.Combine(Path.GetFullPath(root),id);Directory.CreateDirectory(dir);var plan=Path.Combine(dir,".fatturapec-plan.json");if(File.Exists(plan)&&JsonSerializer.Deserialize<AdeDownloadPlan>(File.ReadAllText(plan))!=this)throw new IOException("Il piano ADE preparato non corrisponde ai dati inseriti.");File.WriteAllText(plan,JsonSerializer.Serialize(this));foreach(var p in Periods())Request(p).Save(Path.Combine(dir,$"{p.From:yyyyMMdd}-{p.To:yyyyMMdd}.xml"));return dir;}
 /// <summary>
 /// Accepts only absolute HTTPS URLs with no user info and the default port, whose host is the
 /// portal host or a subdomain of agenziaentrate.gov.it.
 /// </summary>
 public static bool OfficialAde(string url)=>Uri.TryCreate(url,UriKind.Absolute,out var u)&&u.Scheme==Uri.UriSchemeHttps&&u.UserInfo.Length==0&&u.IsDefaultPort&&(u.Host.Equals("ivaservizi.agenziaentrate.gov.it",StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith(".agenziaentrate.gov.it",StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// A blank or about:blank page counts only when the popup initiator passes OfficialAde.
 /// </summary>
 public static bool AllowedDownload(string page,string target,string? popupInitiator=null)=>(OfficialAde(page)||((page.Length==0||page=="about:blank")&&OfficialAde(popupInitiator??string.Empty)))&&(OfficialAde(target)||(target.StartsWith("res://",StringComparison.OrdinalIgnoreCase)&&OfficialAde(target[5..])));
}
public sealed record AdePeriod(DateTime From,DateTime To);
/// <summary>
/// AvailableFiles counts period XML files present; Complete means every period file exists; Exact
/// means the same start and end dates.
/// </summary>
sealed record AdePreparedRequestMatch(AdeDownloadPlan Plan,string Directory,int AvailableFiles,bool Complete,bool Exact,DateTime PreparedAt);
/// <summary>
/// Skips reparse-point folders and plan files over 32 KiB, and keeps plans with the same code and
/// date kind whose range overlaps. The listed read, JSON and validation failures are counted as
/// unreadable, not thrown. Exact matches sort first, then the newest.
/// </summary>
static class AdePreparedRequestHistory{internal static AdePreparedRequestMatches Find(string root,AdeDownloadPlan plan){var matches=new List<AdePreparedRequestMatch>();var unreadable=0;if(!Directory.Exists(root))return new(matches,0);root=Path.GetFullPath(root);foreach(var dir in Directory.EnumerateDirectories(root,"*",SearchOption.TopDirectoryOnly)){if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)continue;var saved=Path.Combine(dir,".fatturapec-plan.json");if(!File.Exists(saved))continue;try{if(new FileInfo(saved).Length>32*1024L)throw new InvalidDataException();var old=JsonSerializer.Deserialize<AdeDownloadPlan>(File.ReadAllText(saved))??throw new InvalidDataException();old.Validate(DateTime.Today);if(old.Vat!=plan.Vat||old.ByReceipt!=plan.ByReceipt||old.To.Date<plan.From.Date||old.From.Date>plan.To.Date)continue;var periods=old.Periods();var available=periods.Count(p=>File.Exists(Path.Combine(dir,$"{p.From:yyyyMMdd}-{p.To:yyyyMMdd}.xml")));matches.Add(new AdePreparedRequestMatch(old,dir,available,periods.All(p=>File.Exists(Path.Combine(dir,$"{p.From:yyyyMMdd}-{p.To:yyyyMMdd}.xml"))),old.From.Date==plan.From.Date&&old.To.Date==plan.To.Date,File.GetLastWriteTime(saved)));}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or UserActionException){unreadable++;}}return new(matches.OrderByDescending(m=>m.Exact).ThenByDescending(m=>m.PreparedAt).ToList(),unreadable);}}
