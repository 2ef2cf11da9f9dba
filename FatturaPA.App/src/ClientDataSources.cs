/*
 * Fetches client master data from external sources and turns each into a ClientLookupResult
 * holding a status text and a field dictionary. LookupAsync normalizes country and number with
 * NormalizeVat, posts a SOAP envelope and hands the reply to ParseVies, which requires the reply
 * to echo the same country and number before mapping name and address. DecodeQr extracts the text
 * of a QR code from a bitmap, and ParseQr maps that JSON text into fields. Every parser caps its
 * input size and rejects unexpected shapes with InvalidDataException.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Fonti esterne per anagrafiche clienti: VIES SOAP e QR AdE no-auth.</summary>
public static class ClientDataSources
{
    public const string AdeUrl = "https://telemanagrafici.agenziaentrate.gov.it/VerificaPIVA/IVerificaPiva.jsp";
    /// <summary>
    /// Used by every lookup that passes no client: redirects are not followed, a call gives up
    /// after 25 seconds and a reply body over 256000 bytes fails while buffering.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 256000 };
    private static readonly XNamespace SoapEnvelope = FatturaPA.App.StringTable.aph(624576786);
    private static readonly XNamespace ViesTypes = FatturaPA.App.StringTable.aph(624577218);

    /// <summary>
    /// Returns the checked country and bare number, or throws ArgumentException for a country
    /// outside the list or a number that fails the pattern.
    /// </summary>
    public static (string Paese, string Codice) NormalizeVat(string country, string vat)
    {
        country = country.Trim().ToUpperInvariant();
        // One input country code is rewritten to another before the list check, and ParseVies maps
        // it back when filling the country field.
        if (country == FatturaPA.App.StringTable.aph(624577212)) country = FatturaPA.App.StringTable.aph(624577157);
        if (!FatturaPA.App.StringTable.aph(624577166).Split(' ').Contains(country)) throw new ArgumentException(FatturaPA.App.StringTable.aph(624577064));
        vat = Regex.Replace(vat.Trim().ToUpperInvariant(), FatturaPA.App.StringTable.aph(624577531), string.Empty);
        // The first two characters are dropped only when the cleaned number starts with the
        // normalized country, so the pattern sees the number without its prefix.
        if (vat.StartsWith(country, StringComparison.Ordinal)) vat = vat[2..];
        if (!Regex.IsMatch(vat, FatturaPA.App.StringTable.aph(624577477))) throw new ArgumentException(FatturaPA.App.StringTable.aph(624577503));
        return (country, vat);
    }

    public static async Task<ClientLookupResult> LookupAsync(string country, string vat, CancellationToken cancel, HttpClient? client = null)
    {
        var item = NormalizeVat(country, vat); country = item.Paese; vat = item.Codice;
        var request = new XDocument(new XElement(SoapEnvelope + FatturaPA.App.StringTable.aph(624576552), new XAttribute(XNamespace.Xmlns + FatturaPA.App.StringTable.aph(624576567), SoapEnvelope), new XElement(SoapEnvelope + FatturaPA.App.StringTable.aph(624576575), new XElement(ViesTypes + FatturaPA.App.StringTable.aph(624576522), new XElement(ViesTypes + FatturaPA.App.StringTable.aph(624576537), country), new XElement(ViesTypes + FatturaPA.App.StringTable.aph(624577003), vat)))));
        using var msg = new HttpRequestMessage(HttpMethod.Post, FatturaPA.App.StringTable.aph(624577019)); msg.Headers.Add(FatturaPA.App.StringTable.aph(624576901), FatturaPA.App.StringTable.aph(624576918)); msg.Content = new StringContent(request.ToString(), Encoding.UTF8, FatturaPA.App.StringTable.aph(624576927));
        using var response = await (client ?? SharedHttpClient).SendAsync(msg, cancel);
        // Counts characters of the decoded text in addition to the byte cap of the shared client,
        // which a caller-supplied client may not have.
        string body = await response.Content.ReadAsStringAsync(cancel); if (body.Length > 256000) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624576878));
        // A failure status is tolerated only when the body contains the element ParseVies treats
        // as a fault, so faults become a result rather than an exception.
        if (!response.IsSuccessStatusCode && !body.Contains(FatturaPA.App.StringTable.aph(624576849))) throw new HttpRequestException(FatturaPA.App.StringTable.aph(624576861));
        return ParseVies(body, country, vat);
    }

    public static ClientLookupResult ParseVies(string xml, string country, string vat) {
        // The reader refuses DTDs, resolves nothing external and stops past 256000 characters.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256000 });
        var response = XDocument.Load(reader).Root?.Element(SoapEnvelope + FatturaPA.App.StringTable.aph(624576575));
        // A fault yields a status with no fields.
        if (response?.Element(SoapEnvelope + FatturaPA.App.StringTable.aph(624576849)) is not null) return new ClientLookupResult(FatturaPA.App.StringTable.aph(624577384), new());
        var check = response?.Element(ViesTypes + FatturaPA.App.StringTable.aph(624577289)) ?? throw new InvalidDataException(FatturaPA.App.StringTable.aph(624575712));
        static string Value(XElement src, string name) => (string?)src.Element(ViesTypes + name) ?? string.Empty;
        // A reply about a different country or number than requested is rejected rather than
        // mapped onto this client.
        if (Value(check, FatturaPA.App.StringTable.aph(624576537)) != country || Value(check, FatturaPA.App.StringTable.aph(624577003)) != vat) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624575686));
        // Only four validity values pass; any other, including a missing element read as empty,
        // throws.
        string valid = Value(check, FatturaPA.App.StringTable.aph(624575625)); if (valid != FatturaPA.App.StringTable.aph(624575637) && valid != FatturaPA.App.StringTable.aph(624575584) && valid != FatturaPA.App.StringTable.aph(624575592) && valid != FatturaPA.App.StringTable.aph(624597263)) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624575604));
        // Two of the accepted values end the lookup with no fields, so only the other two reach
        // mapping.
        if (valid == FatturaPA.App.StringTable.aph(624575592) || valid == FatturaPA.App.StringTable.aph(624597263)) return new ClientLookupResult(FatturaPA.App.StringTable.aph(624575575), new());
        var fields = new Dictionary<string, string> { [FatturaPA.App.StringTable.aph(624601161)] = vat, [FatturaPA.App.StringTable.aph(624601095)] = country == FatturaPA.App.StringTable.aph(624577157) ? FatturaPA.App.StringTable.aph(624577212) : country };
        // A non-empty name also writes two further fields as empty strings; with no name none of
        // the three is set.
        string name = Clean(Value(check, FatturaPA.App.StringTable.aph(624575846))); if (name.Length > 0) { fields[FatturaPA.App.StringTable.aph(624601178)] = name; fields[FatturaPA.App.StringTable.aph(624601134)] = string.Empty; fields[FatturaPA.App.StringTable.aph(624601145)] = string.Empty; }
        // Lines are split on newlines, trimmed and blanks dropped. For one country with at least
        // two lines, the last line is matched against a pattern whose three groups fill three
        // fields and only the earlier lines form the street text; otherwise all lines join into
        // it. Example: three lines with a matching last line give two joined lines plus three
        // parsed values.
        string address = Clean(Value(check, FatturaPA.App.StringTable.aph(624575857))); if (address.Length > 0) { var lines = address.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray(); var match = country == FatturaPA.App.StringTable.aph(624601109) && lines.Length > 1 ? Regex.Match(lines[^1], FatturaPA.App.StringTable.aph(624575871)) : Match.Empty; if (match.Success) { fields[FatturaPA.App.StringTable.aph(624575786)] = match.Groups[1].Value; fields[FatturaPA.App.StringTable.aph(624575796)] = match.Groups[2].Value; fields[FatturaPA.App.StringTable.aph(624575745)] = match.Groups[3].Value; fields[FatturaPA.App.StringTable.aph(624575761)] = string.Join(FatturaPA.App.StringTable.aph(624584391), lines.Take(lines.Length - 1)); } else fields[FatturaPA.App.StringTable.aph(624575761)] = string.Join(FatturaPA.App.StringTable.aph(624584391), lines); }
        return new ClientLookupResult(FatturaPA.App.StringTable.aph(624576225), fields);
        // Returns empty when the trimmed text equals either of two fixed values, otherwise the
        // trimmed text.
        string Clean(string r) { string s = r.Trim(); return s == FatturaPA.App.StringTable.aph(624575138) || s == FatturaPA.App.StringTable.aph(624575148) ? string.Empty : r.Trim(); }
    }

    public static ClientLookupResult ParseQr(string json)
    {
        // Length is capped at 32000 characters and nesting at depth 8 before any field is read.
        if (json.Length > 32_000) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624576057));
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = doc.RootElement;
        // Most fields come from the nested object under a fixed root key; the root must be an
        // object and that property an object too.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(FatturaPA.App.StringTable.aph(624576022), out var c) || c.ValueKind != JsonValueKind.Object) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624576481));
        // Returns empty when the source is not an object or lacks the key, and throws when the
        // value is not a string or its trimmed text exceeds 1000 characters.
        string Get(JsonElement s, string x) { if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty(x, out var v)) return string.Empty; if (v.ValueKind != JsonValueKind.String) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624575158)); string r = (v.GetString() ?? string.Empty).Trim(); return r.Length <= 1000 ? r : throw new InvalidDataException(FatturaPA.App.StringTable.aph(624575083)); }
        // Empty values are skipped, so missing and blank properties leave no key.
        var fields = new Dictionary<string, string>(); void Add(string k, string v) { if (v.Length > 0) fields[k] = v; }
        // At least one of the two identifier fields must be present; a name adds the same two
        // empty fields as in ParseVies.
        Add(FatturaPA.App.StringTable.aph(624601161), Get(c, FatturaPA.App.StringTable.aph(624576442))); Add(FatturaPA.App.StringTable.aph(624588594), Get(c, FatturaPA.App.StringTable.aph(624576389))); Add(FatturaPA.App.StringTable.aph(624601178), Get(c, FatturaPA.App.StringTable.aph(624576398))); if (!fields.ContainsKey(FatturaPA.App.StringTable.aph(624601161)) && !fields.ContainsKey(FatturaPA.App.StringTable.aph(624588594))) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624576410)); if (fields.ContainsKey(FatturaPA.App.StringTable.aph(624601178))) { fields[FatturaPA.App.StringTable.aph(624601134)] = string.Empty; fields[FatturaPA.App.StringTable.aph(624601145)] = string.Empty; }
        // If the address property is not an object, Get returns empty for every pair and nothing
        // is added.
        if (c.TryGetProperty(FatturaPA.App.StringTable.aph(624576334), out var a)) foreach (var item in new (string K, string N)[] { (FatturaPA.App.StringTable.aph(624575761), FatturaPA.App.StringTable.aph(624576348)), (FatturaPA.App.StringTable.aph(624575786), FatturaPA.App.StringTable.aph(624576294)), (FatturaPA.App.StringTable.aph(624575796), FatturaPA.App.StringTable.aph(624576304)), (FatturaPA.App.StringTable.aph(624575745), FatturaPA.App.StringTable.aph(624576314)), (FatturaPA.App.StringTable.aph(624601095), FatturaPA.App.StringTable.aph(624576261)) }) Add(item.K, Get(a, item.N));
        // The country falls back to the nested object only when the address gave none.
        if (!fields.ContainsKey(FatturaPA.App.StringTable.aph(624601095))) Add(FatturaPA.App.StringTable.aph(624601095), Get(c, FatturaPA.App.StringTable.aph(624576261)));
        if (root.TryGetProperty(FatturaPA.App.StringTable.aph(624576271), out var e)) { Add(FatturaPA.App.StringTable.aph(624576281), Get(e, FatturaPA.App.StringTable.aph(624574706))); Add(FatturaPA.App.StringTable.aph(624574716), Get(e, FatturaPA.App.StringTable.aph(624574662))); }
        // The status is a fixed prefix followed by a root string property, or the prefix alone
        // when that property is absent.
        return new ClientLookupResult(FatturaPA.App.StringTable.aph(624574672) + Get(root, FatturaPA.App.StringTable.aph(624574921)), fields);
    }

    public static string DecodeQr(Bitmap source)
    {
        // The product is taken in long so large sizes cannot overflow int; 50000 by 50000 is 2.5
        // billion and is refused, and the cap keeps the buffer at most 96000000 bytes.
        if ((long)source.Width * source.Height > 24_000_000L) throw new InvalidDataException(FatturaPA.App.StringTable.aph(624574935));
        using var copy = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Drawing onto a white 32-bit ARGB canvas fixes the pixel layout whatever the source
        // format and turns transparent areas white.
        using (var g = Graphics.FromImage(copy)) { g.Clear(Color.White); g.DrawImage(source, 0, 0, source.Width, source.Height); }
        var data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Rows are copied one at a time because Stride can exceed Width times 4, giving a packed
        // buffer that matches the width passed to the luminance source; UnlockBits runs even if a
        // copy fails.
        byte[] bytes = new byte[copy.Width * copy.Height * 4]; try { for (int i = 0; i < copy.Height; i++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + i * data.Stride, bytes, i * copy.Width * 4, copy.Width * 4); } finally { copy.UnlockBits(data); }
        var reader = new ZXing.BarcodeReaderGeneric { AutoRotate = true, Options = new ZXing.Common.DecodingOptions { TryHarder = true, PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE } } };
        // BGRA32 is the in-memory byte order of Format32bppArgb; only QR codes are searched, and
        // no result throws.
        string text = reader.Decode(new ZXing.RGBLuminanceSource(bytes, copy.Width, copy.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32))?.Text ?? throw new InvalidDataException(FatturaPA.App.StringTable.aph(624574863));
        return text;
    }
}
