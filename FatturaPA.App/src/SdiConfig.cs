using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>SMTP account of the SdI channel (sdi.config.json); the password is kept protected for the current user.</summary>
public sealed class SdiConfig
{
	public string Host { get; set; } = string.Empty;
	public int Port { get; set; } = 465;
	public bool Ssl { get; set; } = true;
	public bool StartTls { get; set; }
	public string User { get; set; } = string.Empty;
	public string From { get; set; } = string.Empty;
	public string? PecSdi { get; set; } = PecRouting.InitialAddress;
	public bool? TestMode { get; set; }
	public string TestRecipient { get; set; } = string.Empty;
	public string LegacySdiAddress { get; set; } = string.Empty;
	public string LegacySdiSender { get; set; } = string.Empty;
	public string ProtectedPassword { get; set; } = string.Empty;

	[JsonIgnore]
	public bool HasPassword => !string.IsNullOrEmpty(ProtectedPassword);

	public string GetPassword() => HasPassword
		? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser))
		: string.Empty;

	public void SetPassword(string password) => ProtectedPassword = string.IsNullOrEmpty(password)
		? string.Empty
		: Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
}

public static class SdiConfigManager
{
	public static string GetConfigPath() => Path.Combine(Paths.BaseDir, "sdi.config.json");

	/// <summary>Reads the saved settings; by default a legacy pec.config.json is migrated first.</summary>
	public static SdiConfig Load(bool migrate = true)
	{
		if (migrate) PecConfigMigrator.RunIfNeeded();
		var path = GetConfigPath();
		return File.Exists(path) ? JsonSerializer.Deserialize<SdiConfig>(File.ReadAllText(path)) ?? new SdiConfig() : new SdiConfig();
	}

	public static void Save(SdiConfig config)
	{
		var path = GetConfigPath();
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var tmp = path + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
		File.Move(tmp, path, true);
	}
}

public static class SdiRouting
{
	/// <summary>File (under the data directory) with the verified SdI routes of each sender.</summary>
	public const string AppDataFileName = "sdi-routing.json";

	/// <summary>Test sends may not go to a mailbox of the SdI domain.</summary>
	public const string Sdi0BlockDomain = "pec.fatturapa.it";
}
