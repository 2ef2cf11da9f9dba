/*
 * Maps a certified-mail address to one of a fixed list of server profiles. Email validates the
 * address and returns it with an ASCII, lowercased domain. FromDomain matches that domain against
 * known domains, and DetectAsync falls back to mail-exchanger names through FromMx when no domain
 * matches. Domains and Mx are parallel to All by index, so all three must keep the same order and
 * length.
 */
using System.Globalization;

namespace FatturaPA.App;

public static class PecProviders {
  public static readonly PecServerProfile[] All={
    new PecServerProfile("Aruba PEC","smtps.pec.aruba.it","imaps.pec.aruba.it",465,993,false,false),
    new PecServerProfile("Posta Elettronica Certificata","smtps.postacert.it","imaps.postacert.it",465,993,false,false),
    new PecServerProfile("Poste PEC","smtps.poste.it","imaps.poste.it",465,993,false,false),
    new PecServerProfile("Legalmail","smtps.legalmail.it","imap.legalmail.it",465,993,false,false),
    new PecServerProfile("Arubapec","imap.arubapec.it","imap.arubapec.it",465,993,false,false),
    new PecServerProfile("Pec.it","imap.pec.it","imap.pec.it",465,993,false,false),
    new PecServerProfile("Pec Actalis","imaps.pec.actalis.it","imaps.pec.actalis.it",465,993,false,false)
  };
  private static readonly string[][] Domains={new[]{"pec.aruba.it","pec.aruba.pro","pec.service.it"},new[]{"postacert.it"},new[]{"pec.poste.it","registerpec.it"},new[]{"legalmail.it"},new[]{"arubapec.it"},new[]{"pec.it"},new[]{"pec.actalis.it"}};
  private static readonly string[][] Mx={new[]{"mxcert.aruba.it"},new[]{"postacert.it"},new[]{"pec.poste.it"},new[]{"legalmail.it"},new[]{"arubapec.it"},new[]{"pec.it"},new[]{"servicepec.net"}};
  public static string Email(string value){var input=value.Trim();if(!MimeKit.MailboxAddress.TryParse(input,out var parsed)||parsed.Address!=input||input.Count(static c=>c=='@')!=1||input.Contains(' ')||input.Contains('\r')||input.Contains('\n')) throw new ArgumentException("Il server IMAP non corrisponde alla PEC inserita");var index=input.LastIndexOf('@');var domain=new IdnMapping().GetAscii(input[(index+1)..]).ToLowerInvariant();if(Uri.CheckHostName(domain)!=UriHostNameType.Dns||!domain.Contains('.')) throw new ArgumentException("Il server IMAP non corrisponde alla PEC inserita");return input[..(index+1)]+domain;}
  /// <summary>
  /// Matches the whole domain, ignoring case; a subdomain of a listed domain does not match.
  /// </summary>
  public static PecServerProfile? FromDomain(string email){var domain=Email(email).Split('@')[1];for(var i=0;i<All.Length;i++) if(Domains[i].Contains(domain,StringComparer.OrdinalIgnoreCase)) return All[i];return null;}
  /// <summary>
  /// Every exchange name is tested by suffix against each profile's list. A profile is returned
  /// only if every name matched and all matches point to one profile, so an empty sequence gives
  /// null. For example, "x.legalmail.it." trims to "x.legalmail.it" and selects index 3.
  /// </summary>
  public static PecServerProfile? FromMx(IEnumerable<string> exchanges){var selected=new HashSet<int>();var unknown=false;foreach(var raw in exchanges){var exchange=raw.TrimEnd('.').ToLowerInvariant();var found=false;for(var i=0;i<All.Length;i++) if(Mx[i].Any(exchange.EndsWith)){selected.Add(i);found=true;}if(!found) unknown=true;}return unknown||selected.Count!=1?null:All[selected.Single()];}
  /// <summary>
  /// Email throws before the try, so invalid input is not swallowed. The resolver can be injected,
  /// defaults to DnsLookup.ResolveNamesAsync and gets only the normalized domain. Cancellation is
  /// rethrown, and any other resolver failure becomes null.
  /// </summary>
  public static async Task<PecServerProfile?> DetectAsync(string email,CancellationToken token,Func<string,CancellationToken,Task<string[]>>? mx=null){var normal=Email(email);token.ThrowIfCancellationRequested();var known=FromDomain(normal);if(known!=null)return known;try{return FromMx(await (mx??DnsLookup.ResolveNamesAsync)(normal.Split('@')[1],token));}catch(OperationCanceledException){throw;}catch{return null;}}
}
