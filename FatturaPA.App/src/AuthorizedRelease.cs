/*
 * Describes one published release as a positional record: product, channel, availability, version,
 * download URL, SHA-256 text, size, notes, publisher key and two timestamps.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FatturaPA.App;
internal sealed record AuthorizedRelease(int Schema,string Product,string Channel,bool Available,string Version,string Url,string Sha256,long SizeBytes,
    string Notes,string PublisherKey,long PublishedUtc,long ExpiresUtc);
