using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using FatturaPA.Core;
using Fpa = FatturaPA.Storage.FatturaPaApp;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using A4 = FatturaPA.App.CommandLine.AppDocument;
namespace FatturaPA.App;

public static class InvoicedAdvanceRules
{
    /// <summary>
    /// Encodes all advances as Base64 of UTF-8 JSON, one element per 60-character chunk; for
    /// example, 130 characters give chunks of 60, 60 and 10.
    /// </summary>
    private static IEnumerable<XElement> AdvanceChildren(FatturaData data)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            data.InvoicedAdvances)));
        // Chunks follow string order, so joining them in sequence restores the encoded text.
        for (var index = 0; index < encoded.Length; index += 60)
        {
            yield return new XElement(Cfg.__N(624593330),
                new XElement(Cfg.__N(624595898), Cfg.__S(624687482)),
                new XElement(Cfg.__N(624595849), encoded.Substring(index, Math.Min(60, encoded.Length - index))));
        }
    }
}
