#nullable disable
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>Migrates the legacy pec.config.json into the SdI configuration: creates and saves the new settings,
/// then wipes and deletes the old file. Produces no UI; the returned summary is a line for the log.</summary>
public static class PecConfigMigrator
{
	/// <summary><see cref="FatturaPA.Storage.Paths.BaseDir"/> — the data directory holding the legacy file.</summary>
	private static string DataDirectory() => Paths.BaseDir;

	private static string OldPath() => Path.Combine(DataDirectory(), "pec.config.json");

	/// <summary>Returns a short summary of what was done.</summary>
	// The new configuration is saved before the legacy source disappears; if the wipe is denied, the old file is moved aside.
	public static string RunIfNeeded(bool deleteOld = true)
	{
		try
		{
			Directory.CreateDirectory(DataDirectory());
			// Taken before anything is written, so it tells whether a new configuration already
			// existed.
			var configExistedBefore = File.Exists(SdiConfigManager.GetConfigPath());
			// Without a legacy file nothing is done, whatever the new configuration holds.
			if (!File.Exists(OldPath()))
			{
				return "sdi.config.json keine Migration noetig";
			}

			if (configExistedBefore)
			{
				try
				{
					// An existing configuration wins only if it has password, user and host; if
					// incomplete or unreadable, the legacy values overwrite it.
					var existing = SdiConfigManager.Load(false);
					if (existing.HasPassword && !string.IsNullOrWhiteSpace(existing.User) && !string.IsNullOrWhiteSpace(existing.Host))
					{
						return "sdi.config.json already existed and was loaded; leftover pec.config.json remains";
					}
				}
				catch
				{
				}
			}

			var json = File.ReadAllText(OldPath());
			var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
			var legacy = JsonSerializer.Deserialize<MigrationConfig>(json, opts);
			if (legacy is null)
			{
				return "Legacy configuration could not be opened.";
			}

			// A port of zero or less becomes 465; an empty sender falls back to the user name, an
			// empty SdI address to the default one.
			var next = new SdiConfig
			{
				Host = legacy.SmtpHost ?? string.Empty,
				Port = legacy.SmtpPort > 0 ? legacy.SmtpPort : 465,
				Ssl = legacy.UseSsl,
				User = legacy.Username ?? string.Empty,
				From = string.IsNullOrWhiteSpace(legacy.From) ? (legacy.Username ?? string.Empty) : legacy.From,
				PecSdi = string.IsNullOrWhiteSpace(legacy.SdiPecAddress) ? "sdi01@pec.fatturapa.it"
					: legacy.SdiPecAddress
			};
			// An empty legacy password sets none on the new configuration.
			if (!string.IsNullOrEmpty(legacy.Password))
			{
				next.SetPassword(legacy.Password);
			}
			// Saved before the wipe, so a failed save throws to the outer catch and leaves the
			// legacy file for the next run.
			SdiConfigManager.Save(next);
			if (deleteOld)
			{
				// Overwrite the old file with zeros and delete it; if that is denied, move it aside.
				try
				{
					// The zeros cover as many bytes as the UTF-8 form of the text read.
					var origBytes = System.Text.Encoding.UTF8.GetBytes(json);
					using (var fs = new FileStream(OldPath(), FileMode.Open, FileAccess.Write, FileShare.None))
					{
						fs.Write(new byte[origBytes.Length], 0, origBytes.Length);
						// Flush(true) pushes the zeros to disk before the delete.
						fs.Flush(true);
					}

					File.Delete(OldPath());
				}
				catch
				{
					try
					{
						// An older .bak is removed first because File.Move without overwrite
						// throws when the target exists.
						var backup = OldPath() + ".bak";
						if (File.Exists(backup))
						{
							File.Delete(backup);
						}

						File.Move(OldPath(), backup);
					}
					catch
					{
					}
				}
			}
			LogIssue("SdiConfigMigrated");

			return "SdiConfigMigrated";
		}
		catch (Exception ex)
		{
			// The log gets the full exception text; the returned summary carries only the message.
			LogIssue("non-migrabile: " + ex);
			return "non-migrabile: " + ex.Message;
		}
	}
	// Logs through the diagnostic logger, falling back to a plain append to the operations log.
	private static void LogIssue(string message)
	{
		try
		{
			DiagnosticLogger.Append(message);
		}
		catch
		{
			try
			{
				// The fallback appends to Logs/operations.log with a local timestamp; its own
				// failures are dropped so logging never throws.
				var logPath = Path.Combine(DataDirectory(), "Logs", "operations.log");
				Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
				File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss} {message}{Environment.NewLine}");
			}
			catch
			{
			}
		}
	}

	private sealed class MigrationConfig
	{
		public string SmtpHost { get; set; }

		/// <summary>
		/// Defaults apply when the JSON omits the key: port 465 and SSL on.
		/// </summary>
		public int SmtpPort { get; set; } = 465;

		public bool UseSsl { get; set; } = true;

		public string Username { get; set; }

		public string Password { get; set; }

		public string From { get; set; }

		public string SdiPecAddress { get; set; }
	}
}
