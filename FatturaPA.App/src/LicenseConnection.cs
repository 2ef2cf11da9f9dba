/*
 * Builds an HttpClient for the license API, taking its base URL from the FATTURAPEC_LICENSE_URL
 * variable or the default, refusing anything but HTTPS, and not following redirects.
 */
namespace FatturaPA.App;

internal static class LicenseConnection
{
    internal static System.Net.Http.HttpClient Create(string baseAddress = "https://license.vendor.example")
    {
        var apiBase = new System.Uri((System.Environment.GetEnvironmentVariable("FATTURAPEC_LICENSE_URL") ?? baseAddress).TrimEnd('/') + "/api/");

        // Checked after the override, so the environment variable cannot switch to plain HTTP.
        if (apiBase.Scheme != System.Uri.UriSchemeHttps)
        {
            throw new System.InvalidOperationException("API licenze non sicura.");
        }

        // Redirects are returned as responses rather than followed.
        var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };

        // Buffered response bodies over 64 KiB make the read fail.
        return new System.Net.Http.HttpClient(handler)
        {
            BaseAddress = apiBase,
            Timeout = System.TimeSpan.FromSeconds(90),
            MaxResponseContentBufferSize = 64 * 1024
        };
    }
}
