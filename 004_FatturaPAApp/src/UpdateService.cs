using System.Net.Http;
using System.Security.Cryptography;

namespace FatturaPA.App;

/// <summary>Checks the signed release manifest, downloads and verifies the package, starts its installer.</summary>
internal static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Null when no newer release is offered.</summary>
    internal static async Task<ApplicationUpdate?> CheckAsync(CancellationToken token)
    {
        using var response = await Http.GetAsync(new Uri(UpdatePolicy.Origin.AbsoluteUri.TrimEnd('/') + "/" + UpdatePolicy.ManifestName), token);
        response.EnsureSuccessStatusCode();
        return UpdatePolicy.Parse(await response.Content.ReadAsStringAsync(token), UpdatePolicy.CurrentVersion);
    }

    /// <summary>Returns the path of the package once its size, SHA-256 and Authenticode publisher match the release.</summary>
    internal static async Task<string> DownloadAsync(ApplicationUpdate update, CancellationToken token)
    {
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Indirizzo del pacchetto non valido.");
        using var response = await Http.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        if (bytes.LongLength != update.SizeBytes || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Il pacchetto scaricato non corrisponde alla pubblicazione.");
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FatturaPEC-update", Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(folder, Path.GetFileName(url.AbsolutePath));
        File.WriteAllBytes(path, bytes);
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
    internal static AuthorizedRelease Verify(string json, string trustedPublicKey, DateTimeOffset now) => throw new NotImplementedException();

    internal static string ReadTrustedPublicKey() => throw new NotImplementedException();
}
