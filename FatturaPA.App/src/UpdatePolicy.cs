/*
 * Holds update-check settings: the manifest name, an origin taken from an environment variable or
 * a built-in default, and the running file version. Parse returns an update only when the signed
 * release verifies, is marked available, and is strictly newer than the current version.
 */
using System.Reflection;

namespace FatturaPA.App;

internal static class UpdatePolicy
{
    internal const string ManifestName="fatturapec-update-v2.json";
    internal static readonly Uri Origin=new(Environment.GetEnvironmentVariable("FATTURAPEC_UPDATE_URL")??"https://github.com/example-publisher/FatturaPEC/releases/download/v1.0.0");
    internal static Version CurrentVersion
    {
        get
        {
            object[] attributes=typeof(UpdatePolicy).Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute),false);
            // When the attribute is missing, the Txt.UpdateZero fallback is parsed instead.
            return Version.Parse(attributes.Length>0?((AssemblyFileVersionAttribute)attributes[0]).Version:Txt.UpdateZero);
        }
    }
    internal static ApplicationUpdate? Parse(string json,Version current)
    {
        var release=ReleaseAuthorization.Verify(json,ReleaseAuthorization.ReadTrustedPublicKey(),DateTimeOffset.UtcNow);
        if(!release.Available)return null;
        return Version.Parse(release.Version)<=current?null:new(release.Schema,release.Available,release.Channel,release.Version,release.Url,release.Sha256,release.SizeBytes,release.Notes)
        {
            Authorization=json,
            PublisherKey=release.PublisherKey
        };
    }
}
