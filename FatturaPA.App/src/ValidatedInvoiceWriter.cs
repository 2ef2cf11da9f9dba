/*
 * Validation comes first, and a rejected document throws before any file is written. The XML is
 * built in memory and written in one call. Only then are both sidecars made, from the hash of the
 * bytes on disk.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace FatturaPA.App;

/// <summary>
/// Writes an invoice XML only after InvoiceXmlValidator accepts it, with its SHA-256 in
/// path.sha256 and the validation outcome in path.audit.json beside it.
/// </summary>
public static class ValidatedInvoiceWriter
{
    public static void Save(XDocument document, string path)
    {
        var report = InvoiceXmlValidator.Validate(document, true);
        if (!report.IsValid) throw new UserActionException(report.Describe());
        // UTF8Encoding(false) writes no byte-order mark.
        var settings = new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using (var stream = new MemoryStream())
        {
            // The writer is disposed before ToArray, so all buffered output is flushed into the
            // stream.
            using (var writer = System.Xml.XmlWriter.Create(stream, settings)) document.Save(writer);
            File.WriteAllBytes(path, stream.ToArray());
        }
        var hash = InvoiceArchive.FileHash(path);
        // Lowercase hash, two spaces and file name is the line format sha256sum reads.
        File.WriteAllText(path + ".sha256", hash.ToLowerInvariant() + "  " + Path.GetFileName(path) + "\n");
        // The audit records whatever issues the report lists, even though it passed.
        File.WriteAllText(path + ".audit.json", JsonSerializer.Serialize(new { File = Path.GetFileName(path), Sha256 = hash, CreatedAt = DateTimeOffset.Now, Issues = report.Issues.Select(i => i.Rule + " " + i.Path + ": " + i.Detail).ToList() }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
