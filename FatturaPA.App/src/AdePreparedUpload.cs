/*
 * Builds an upload from a download plan's request for one period: the bytes written by Save, a
 * file name made from the period's dates, and a key that is the SHA-256 hex of those bytes. The
 * key names a JSON marker under root/state, so Attempted reports whether Reserve has already run
 * for identical request content.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FatturaPA.App;

public sealed record AdePreparedUpload(string Name, byte[] Bytes, string Key, AdePeriod Period)
{
    public static AdePreparedUpload Create(AdeDownloadPlan plan, AdePeriod period)
    {
        using var bytes = new MemoryStream();
        plan.Request(period).Save(bytes);
        var value = bytes.ToArray();
        var from = period.From.ToString("yyyy-MM-dd");
        var to = period.To.ToString("yyyy-MM-dd");
        return new AdePreparedUpload(
            $"ADE_{from}_{to}.xml",
            value,
            Convert.ToHexString(SHA256.HashData(value)),
            period);
    }

    public string Marker(string root) => Path.Combine(root, "state", Key + ".json");

    public bool Attempted(string root) => File.Exists(Marker(root));

    /// <summary>Writes the marker file that records this request as attempted.</summary>
    public void Reserve(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "state"));
        // CreateNew throws IOException when the marker already exists, so a second Reserve for the
        // same key fails instead of overwriting the first.
        using var file = new FileStream(Marker(root), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(file, new { Name, Key, Started = DateTimeOffset.Now, Source = "Cassetto Fiscale" });
        file.Flush(true);
    }
}
