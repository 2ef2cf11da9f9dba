using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace FatturaPA.App;

/// <summary>Event kinds of the SdI exchange, as stored in PecEvent.Kind.</summary>
public static class PecProtocol
{
    public const string Submitted = "Inviata";
    public const string Recovered = "Recuperata";
    public const string Scarto = "Scartata";
    public const string Esito = "Esito";
    public const string Decorrenza = "DecorrenzaTermini";
    public const string Trasmissione = "AttestazioneTrasmissione";
    public const string Recapito = "AvvenutoRecapito";
    public const string MancataConsegna = "MancataConsegna";
}

/// <summary>One Errore of an SdI rejection.</summary>
public sealed record SdiError(string Code, string Descrizione, string Suggerimento)
{
    [JsonIgnore] public string Text => Descrizione;
    public bool Retryable { get; init; }
    public string FileName { get; init; } = string.Empty;
}

/// <summary>Namespaces of the SdI messages.</summary>
public static class WebServiceSubmitter
{
    public const string SdiNamespace = "http://www.fatturapa.gov.it/sdi/messaggi/v1.0";
    public const string EsitoCommittenteNamespace = "urn:fatturapa.it:messaggi:v2.0";
}

public static class SdiPec
{
    public const string FatturaPaNs = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";
}

/// <summary>Validates an invoice against the official XSD files kept in a folder.</summary>
public static class FatturaSchemaValidator
{
    public static string DefaultFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schemi");

    /// <summary>Returns the schema errors; with no schema file in the folder nothing can be checked.</summary>
    public static List<string> Validate(XDocument document, string folder)
    {
        var errors = new List<string>();
        if (!Directory.Exists(folder)) return errors;
        var schemas = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
        foreach (var file in Directory.EnumerateFiles(folder, "*.xsd"))
            using (var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                schemas.Add(null, reader);
        if (schemas.Count == 0) return errors;
        document.Validate(schemas, (_, e) => errors.Add(e.Message));
        return errors;
    }
}
