/*
 * Turns downloaded purchase files (.xml, .p7m, .zip) into XML payloads by unwrapping signed and
 * zipped containers recursively. Each payload carries the signatures verified along the way and
 * the chain of container hashes. Include imports only payloads whose root element is
 * FatturaElettronica, then PreserveContainer stores the signed or zipped file under its hash and
 * records signatures for each payload. Size, entry count and nesting depth are capped, so
 * oversized or deeply nested input ends as an error rather than being read in full.
 */
using FatturaPA.Core; using System.IO.Compression; using System.Security.Cryptography.Pkcs;
namespace FatturaPA.App;
/// <summary>
/// Counters for one import batch; Describe joins the collected errors after the totals.
/// </summary>
internal sealed class PurchaseBatchResult{internal int Imported,Duplicates,OtherXml;internal List<string>Errors{get;}=[];internal string Describe()=>$"Importate {Imported} fatture di acquisto; già presenti {Duplicates}; altri allegati non fatturapa riconosciuti: {OtherXml}; errori: {Errors.Count}. {string.Join("\n",Errors)}";}
/// <summary>
/// The extension match ignores case; InFolder lists only the folder's top level, sorted ordinally
/// without regard to case, so the import order stays stable.
/// </summary>
public static class PurchaseFiles{public const int MaxBytes=20_000_000;public const int MaxEntries=5_000;public static bool Supported(string name)=>(new[]{".xml",".p7m",".zip"}).Contains(Path.GetExtension(name).ToLowerInvariant());public static string[] InFolder(string folder)=>Directory.EnumerateFiles(folder).Where(Supported).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray();
/// <summary>SdI file name (country, sender id, progressive) whatever its extension.</summary>
public static bool SupportedName(string name)=>System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(name),@"^[A-Za-z]{2}[A-Za-z0-9]{2,28}_[A-Za-z0-9]{1,5}(\.|$)");
/// <summary>Archives the invoices of one downloaded file and keeps its signed or zipped container; other XML (such as SdI metadata) is left to the metadata batch.</summary>
public static void Include(PurchasesArchive archive,Company company,string name,byte[] bytes){foreach(var p in Extract(name,bytes)){if(p.Error!=null)throw new InvalidDataException(p.Error);using var input=new MemoryStream(p.Xml);using var reader=System.Xml.XmlReader.Create(input,new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20_000_000});reader.MoveToContent();if(reader.LocalName=="FatturaElettronica")archive.ImportBytes(p.Xml,company);}PreserveContainer(archive,name,bytes);}
/// <summary>
/// Reads in 80 KB chunks and throws as soon as the next chunk would push the total past MaxBytes,
/// before that chunk is written.
/// </summary>
public static byte[] Read(Stream stream){using var ms=new MemoryStream();var b=new byte[81920];int n;while((n=stream.Read(b))>0){if(ms.Length+n>MaxBytes)throw new InvalidDataException("File troppo grande.");ms.Write(b,0,n);}return ms.ToArray();}
/// <summary>
/// The file stream is disposed when Read returns or throws.
/// </summary>
public static byte[] Read(string path){using var f=File.OpenRead(path);return Read(f);}
/// <summary>
/// The result list, the running byte total and the zip entry count are shared by every recursive
/// collect call. Only the listed exception types become a single unreadable-file payload, so a
/// cancellation still propagates; when nothing is recognized, one error payload is returned.
/// </summary>
public static List<PurchasePayload>Extract(string name,byte[]bytes,CancellationToken token=default,bool online=false){var r=new List<PurchasePayload>();long bytesRead=0;int files=0;try{collect(name,bytes,0,[],[]);}catch(Exception ex)when(ex is InvalidDataException or IOException or System.Security.Cryptography.CryptographicException or NotSupportedException){return[new(name,null,"File non leggibile: "+ex.Message)];}if(r.Count==0)r.Add(new(name,null,"Non è un file di acquisto riconosciuto."));return r;
// Depth starts at 0 and collect throws at 5. Every content blob is added to the 80 MB total,
// including wrappers and their unwrapped content. A .p7m must hold attached content and at least
// one signer; its last four characters are removed to get the inner name, and its verified
// signatures and hash are appended before recursing.
void collect(string file,byte[] content,int depth,List<PurchaseSignature>sigs,List<PurchaseWireFile>source){token.ThrowIfCancellationRequested();if(depth>4)throw new InvalidDataException("Allegati annidati troppo in profondità.");if(content.Length>MaxBytes||(bytesRead+=content.Length)>80_000_000)throw new InvalidDataException("Contenuto allegati troppo grande.");var lower=Path.GetExtension(file).ToLowerInvariant();if(lower==".xml"){r.Add(new(file,content,null){Signatures=sigs,SourceFiles=[..source,new(file,InvoiceArchive.Hash(content))]});return;}if(lower==".p7m"){var cms=new SignedCms();cms.Decode(content);if(cms.Detached||cms.SignerInfos.Count==0||cms.ContentInfo.Content.Length==0)throw new InvalidDataException("Firma XAdES non supportata.");var base_=file[..^4];if(!Supported(base_)){var c=cms.ContentInfo.Content;// The inner name has no usable extension: detect a zip
// or a nested PKCS#7 from the wrapped content instead of
// trusting the outer file name.
if(c.Length>3&&c[0]==0x50&&c[1]==0x4B)base_+=".zip";else{bool nested=false;if(c.Length>0&&c[0]==0x30)try{var n=new SignedCms();n.Decode(c);nested=n.SignerInfos.Count>0;}catch(System.Security.Cryptography.CryptographicException){}base_+=nested?".p7m":".xml";}}collect(base_,cms.ContentInfo.Content,depth+1,[..sigs,..PurchaseSignatures.Verify(cms,online)],[..source,new(file,InvoiceArchive.Hash(content))]);return;}
// Entries with an empty Name (directories) or an unsupported extension are skipped but still count
// toward MaxEntries. The declared length is checked before opening, and nested entries are named
// "outer!inner" and inherit the outer signatures and source chain unchanged.
if(lower!=".zip")return;using var ms=new MemoryStream(content);using var z=new ZipArchive(ms,ZipArchiveMode.Read);foreach(var e in z.Entries){token.ThrowIfCancellationRequested();if(++files>MaxEntries)throw new InvalidDataException("Archivio con troppi file.");if(e.Name.Length==0||!Supported(e.FullName))continue;if(e.Length>20_000_000||bytesRead+e.Length>80_000_000)throw new InvalidDataException("Contenuto allegati troppo grande.");using var s=e.Open();collect(file+"!"+e.FullName,Read(s),depth+1,sigs,source);}
}
}
/// <summary>
/// Plain .xml is not kept. The file name is the content hash, so identical bytes share one file,
/// and an existing file is not rewritten although signatures are stored again. Writing to a unique
/// temp name and then moving without overwrite means a half-written file never takes the final
/// name, and the finally block removes a leftover temp file.
/// </summary>
public static void PreserveContainer(PurchasesArchive archive,string name,byte[] bytes){// The imported records keep an XmlPath; archive minimally signed/zip
// containers too, so the original digital signature is not dropped.
if(Path.GetExtension(name).Equals(".xml",StringComparison.OrdinalIgnoreCase))return;var folder=Path.Combine(archive.Root,".files");Directory.CreateDirectory(folder);var path=Path.Combine(folder,InvoiceArchive.Hash(bytes)+Path.GetExtension(name).ToLowerInvariant());if(File.Exists(path)){foreach(var p in Extract(name,bytes)){PurchaseSignatures.Store(archive,path,p);}return;}var tmp=path+".tmp-"+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(tmp,bytes);File.Move(tmp,path,false);}finally{if(File.Exists(tmp))File.Delete(tmp);}foreach(var p in Extract(name,bytes)){PurchaseSignatures.Store(archive,path,p);}}
}
