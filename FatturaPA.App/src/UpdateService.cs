/*
 * Runs the update flow in order. CheckAsync fetches the release manifest and hands it, with the
 * running version, to UpdatePolicy.Parse. DownloadAsync fetches the offered package over HTTPS,
 * checks size and hash in memory, writes it to a new temporary folder and checks the Authenticode
 * publisher before returning the path. Install starts that path. ReleaseAuthorization checks a
 * manifest's RS256 signature against the embedded key, then the release's schema, product and time
 * window.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace FatturaPA.App;

/// <summary>Checks the signed release manifest, downloads and verifies the package, starts its installer.</summary>
internal static class UpdateService
{
    /// <summary>
    /// One client serves every request; the ten-minute timeout allows for large packages, and the
    /// token can cancel sooner.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Null when no newer release is offered.</summary>
    internal static async Task<ApplicationUpdate?> CheckAsync(CancellationToken token)
    {
        // TrimEnd avoids a double slash when Origin ends in "/", as in an origin ending
        // "/updates/".
        using var response = await Http.GetAsync(new Uri(UpdatePolicy.Origin.AbsoluteUri.TrimEnd('/') + "/" + UpdatePolicy.ManifestName), token);
        // A non-success status throws before any manifest text is parsed.
        response.EnsureSuccessStatusCode();
        return UpdatePolicy.Parse(await response.Content.ReadAsStringAsync(token), UpdatePolicy.CurrentVersion);
    }

    /// <summary>Returns the path of the package once its size, SHA-256 and Authenticode publisher match the release.</summary>
    internal static async Task<string> DownloadAsync(ApplicationUpdate update, CancellationToken token)
    {
        // Only absolute https URLs are accepted; anything else throws before a request is made.
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Indirizzo del pacchetto non valido.");
        using var response = await Http.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        // The whole package is held in memory. ToHexString gives uppercase hex, so the hash
        // comparison ignores case. On a mismatch nothing is written to disk.
        if (bytes.LongLength != update.SizeBytes || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Il pacchetto scaricato non corrisponde alla pubblicazione.");
        // A GUID in "N" form (32 hex digits) gives each download its own folder, so earlier
        // packages are never overwritten.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FatturaPEC-update", Guid.NewGuid().ToString("N"))).FullName;
        // The file takes the URL path's last segment, so a path ending "/setup.exe" gives
        // "setup.exe"; AbsolutePath excludes the query.
        var path = Path.Combine(folder, Path.GetFileName(url.AbsolutePath));
        File.WriteAllBytes(path, bytes);
        // The signature check needs the file on disk. On a mismatch the file is deleted, but its
        // folder stays.
        if (!AuthenticodePublisher.VerifiedKey(path).Equals(update.PublisherKey, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("Il pacchetto non è firmato dall'editore autorizzato.");
        }
        return path;
    }

    /// <summary>Starts the verified installer.</summary>
    internal static void Install(string path, ApplicationUpdate update) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
}

/// <summary>Verifies the signed release manifest against the trusted publisher key.</summary>
internal static class ReleaseAuthorization
{
    /// <summary>
    /// Must match the embedded resource's logical name exactly.
    /// </summary>
    internal const string TrustedKeyResource = "FatturaPA.update.public.pem";

    /// <summary>The manifest is {"payload": base64url JSON of the release, "signature": base64url RS256 of the payload bytes}.</summary>
    internal static AuthorizedRelease Verify(string json, string trustedPublicKey, DateTimeOffset now)
    {
        // Converts base64url to base64 and pads to a multiple of four: length 10 gets (4 - 2) % 4
        // = 2 '=' characters, and length 12 gets none.
        static byte[] Decode(string p) => Convert.FromBase64String(p.Replace('-', '+').Replace('_', '/') + new string('=', (4 - p.Length % 4) % 4));
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var payload = Decode(document.RootElement.GetProperty("payload").GetString()!);
        using var rsa = RSA.Create(); rsa.ImportFromPem(trustedPublicKey);
        // The signature covers the decoded payload bytes, and it is checked before
        // deserialisation, so the deserialiser only sees signed content.
        if (!rsa.VerifyData(payload, Decode(document.RootElement.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException("pubblicazione non autorizzata");
        var release = System.Text.Json.JsonSerializer.Deserialize<AuthorizedRelease>(payload, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // Times are Unix seconds. A publish time up to five minutes ahead of now passes; an expiry
        // at or before now fails.
        if (release.Schema != 2 || release.Product != "FatturaPEC" || DateTimeOffset.FromUnixTimeSeconds(release.PublishedUtc) > now.AddMinutes(5) || DateTimeOffset.FromUnixTimeSeconds(release.ExpiresUtc) <= now) throw new InvalidOperationException("pubblicazione non valida o scaduta");
        return release;
    }

    /// <summary>The publisher's release key ships embedded; without it no release is authorised.</summary>
    internal static string ReadTrustedPublicKey()
    {
        // A missing resource throws, so verification cannot proceed without the key.
        using var stream = typeof(ReleaseAuthorization).Assembly.GetManifestResourceStream(TrustedKeyResource) ?? throw new InvalidOperationException("pubblicazione non autorizzata: manca la chiave di rilascio attendibile");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
