using System.Xml;
using System.Xml.Linq;

namespace FatturaPA.App;

public static class FatturaXml
{
    /// <summary>Parses the bytes as XML with DTDs prohibited and no external resolution.</summary>
    public static XDocument Prepare(byte[] bytes)
    {
        using var input = new MemoryStream(bytes);
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 });
        return XDocument.Load(reader);
    }
}
