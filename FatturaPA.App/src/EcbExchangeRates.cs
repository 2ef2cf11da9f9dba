/*
 * Fetches the ECB historical euro reference-rate XML, keeps the raw bytes for up to an hour, and
 * picks a HUF or PLN rate for a requested date. GetAsync lets one caller at a time through a
 * one-slot semaphore, downloads under a size cap when the cache is empty or stale, and hands the
 * bytes to Select, which validates and parses them. The cache is replaced only after Select
 * succeeds on the fresh download.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
namespace FatturaPA.App;

/// <summary>Read-only ECB reference-rate parser and client.</summary>
public static class EcbExchangeRates
{
    public const string SourceUrl="https://www.ecb.europa.eu/stats/eurofxref/eurofxref-hist.xml";
    /// <summary>
    /// One shared client with redirects disabled; the 25-second timeout covers each whole request.
    /// </summary>
    private static readonly HttpClient Http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(25)};
    private static readonly SemaphoreSlim Gate=new(1,1);
    /// <summary>
    /// Both cache fields are read and written only while Gate is held.
    /// </summary>
    private static byte[]? Cached; private static DateTime CachedUtc;
    public sealed record Quote(string Currency,DateTime RequestedDate,DateTime RateDate,decimal UnitsPerEuro)
    {
        public string Source=>$"ECB reference rate {RateDate:yyyy-MM-dd}; {SourceUrl}";
        /// <summary>
        /// Empty when the rate date equals the requested date; a Saturday request answered with
        /// Friday's rate yields the message.
        /// </summary>
        public string PreviousReason=>RateDate<RequestedDate?$"Latest ECB rate before {RequestedDate:yyyy-MM-dd}: {RateDate:yyyy-MM-dd}":string.Empty;
    }
    public static Quote Select(byte[] xml,string currency,DateTime requested,DateTime today)
    {
        if(currency is not "HUF" and not "PLN") throw new InvalidDataException("Unsupported ECB currency.");
        // The time of day is dropped before the range check, so any time on today's date passes.
        requested=requested.Date; if(requested>today.Date||requested<new DateTime(1999,1,4)) throw new InvalidDataException("ECB date outside the safe range.");
        if(xml.Length>20_000_000) throw new InvalidDataException("Oversized ECB XML.");
        using var stream=new MemoryStream(xml);
        using var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20_000_000});
        var doc=XDocument.Load(reader); XNamespace ns="http://www.ecb.int/vocabulary/2002-08-01/eurofxref";
        if(doc.Root?.Name!=XName.Get("Envelope","http://www.gesmes.org/xml/2002-08-01")) throw new InvalidDataException("Not ECB gesmes.");
        // Day cubes whose time attribute fails to parse are skipped; the rest, filtered to dates
        // on or before the request and sorted newest first, make dates[0] the latest usable day.
        var dates=doc.Root.Elements(ns+"Cube").Elements(ns+"Cube").Select(c=>new{Raw=(string?)c.Attribute((XName)"time"),Row=c}).Where(x=>DateTime.TryParseExact(x.Raw,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)).Select(x=>(Date:DateTime.ParseExact(x.Raw!,"yyyy-MM-dd",CultureInfo.InvariantCulture),Row:x.Row)).Where(x=>x.Date<=requested).OrderByDescending(x=>x.Date).ToList();
        // Requested the 10th, newest row the 3rd: gap exactly 7 days, accepted; a row on the 2nd
        // would be rejected.
        if(dates.Count==0||requested-dates[0].Date>TimeSpan.FromDays(7)) throw new InvalidDataException("No current-enough ECB date.");
        var sel=dates[0];
        // Duplicates are checked only for the selected date.
        if(dates.Count(x=>x.Date==sel.Date)!=1) throw new InvalidDataException("Duplicate ECB date.");
        var matches=sel.Row.Elements(ns+"Cube").Where(x=>(string?)x.Attribute((XName)"currency")==currency).ToArray();
        // AllowDecimalPoint rejects signs, exponents and group separators, and the rounding test
        // rejects more than eight decimals.
        if(matches.Length!=1||!decimal.TryParse((string?)matches[0].Attribute((XName)"rate"),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var rate)||rate<=0||rate>999_999_999||decimal.Round(rate,8)!=rate) throw new InvalidDataException("Unique bounded ECB rate required.");
        return new Quote(currency,requested,sel.Date,rate);
    }
    public static async Task<Quote> GetAsync(string currency,DateTime date,CancellationToken token=default)
    {
        await Gate.WaitAsync(token);
        try{
            if(Cached is null||DateTime.UtcNow-CachedUtc>TimeSpan.FromHours(1))
            {
                using var response=await Http.GetAsync(Environment.GetEnvironmentVariable("FATTURAPEC_ECB_URL")??SourceUrl,HttpCompletionOption.ResponseHeadersRead,token);
                response.EnsureSuccessStatusCode(); if(response.Content.Headers.ContentLength>20_000_000) throw new InvalidDataException("Oversized ECB XML.");
                using var source=await response.Content.ReadAsStreamAsync(token); using var buffer=new MemoryStream(); byte[] chunk=new byte[32768]; int read;
                // The running total caps the body at 20,000,000 bytes even when Content-Length is
                // absent.
                while((read=await source.ReadAsync(chunk.AsMemory(0,chunk.Length),token))>0){ if(buffer.Length+read>20_000_000) throw new InvalidDataException("Oversized ECB XML."); buffer.Write(chunk,0,read); }
                var raw=buffer.ToArray();
                var quote=Select(raw,currency,date,DateTime.Today);
                Cached=raw; CachedUtc=DateTime.UtcNow; return quote;
            }
            // A cache hit re-parses the stored bytes on every call.
            return Select(Cached,currency,date,DateTime.Today);
        }finally{Gate.Release();}
    }
}
