#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace FatturaPA.App;

/// <summary>Local cache of PEC messages under the company folder, one subfolder per account (host, port, user).
/// Each message is stored as its .eml plus a JSON index file carrying the envelope facts.</summary>
public sealed class PecMessageCache
{
	private readonly string root;

	/// <summary>
	/// Host and user are trimmed and lower-cased before hashing, so case or spacing variants share
	/// one folder.
	/// </summary>
	public PecMessageCache(string companyRoot, string host, int port, string user) =>
		root = Path.Combine(companyRoot, "PecCache",
			InvoiceArchive.Hash(Encoding.UTF8.GetBytes(host.Trim().ToLowerInvariant() + "|" + port + "|" + user.Trim().ToLowerInvariant())));

	public string Root => root;

	/// <summary>Stable key of a message from folder, UID validity and UID.</summary>
	public static string Key(string folder, uint validity, uint uid) =>
		InvoiceArchive.Hash(Encoding.UTF8.GetBytes(folder + "|" + validity + "|" + uid));

	public string MessagePath(string key) => Path.Combine(root, key + ".eml");

	/// <summary>Cached envelopes; index files with invalid JSON are skipped.</summary>
	public List<PecMessageItem> Load()
	{
		if (!Directory.Exists(root))
		{
			return new();
		}

		var items = new List<PecMessageItem>();
		// Leftover .json.tmp files end in .tmp and are not matched.
		foreach (var file in Directory.EnumerateFiles(root, "*.json"))
		{
			try
			{
				// Only malformed JSON is skipped; read errors propagate to the caller.
				var item = JsonSerializer.Deserialize<PecMessageItem>(File.ReadAllText(file));
				if (item is not null)
				{
					items.Add(item);
				}
			}
			catch (JsonException)
			{
			}
		}

		return items;
	}

	/// <summary>Stores a message and its envelope via temporary files; without a message only the index file
	/// is written.</summary>
	public void Save(PecMessageItem item, MimeMessage message)
	{
		System.IO.Directory.CreateDirectory(root);
		if (message is not null)
		{
			var p = MessagePath(item.Key);
			// Written to a temporary file and then moved over the target, so a failed write leaves
			// any earlier copy in place.
			message.WriteTo(p + ".tmp");
			File.Move(p + ".tmp", p, true);
		}

		// The index follows the message, so when a message is given its index appears only after
		// the .eml is saved.
		var idx = Path.Combine(root, item.Key + ".json");
		File.WriteAllText(idx + ".tmp", JsonSerializer.Serialize(item));
		File.Move(idx + ".tmp", idx, true);
	}
}

/// <summary>Envelope facts of a cached message.</summary>
public sealed record PecMessageItem(string Key, string Folder, DateTimeOffset Date, string Sender,
	string Subject, bool Sdi, string Note)
{
	[System.Text.Json.Serialization.JsonIgnore] public string Id => Key;
	[System.Text.Json.Serialization.JsonIgnore] public DateTime LocalDate => Date.LocalDateTime;
	[System.Text.Json.Serialization.JsonIgnore] public DateTime DateText => LocalDate;
	[System.Text.Json.Serialization.JsonIgnore] public string From => Sender;
	/// <summary>A receipt of the PEC provider (acceptance, delivery and their notices), told by its standard subject.</summary>
	[System.Text.Json.Serialization.JsonIgnore] public bool PecEvent => System.Text.RegularExpressions.Regex.IsMatch(Subject ?? string.Empty,
		@"^\s*(ACCETTAZIONE|CONSEGNA|AVVENUTA CONSEGNA|PRESA IN CARICO|AVVISO DI NON ACCETTAZIONE|AVVISO DI MANCATA CONSEGNA|ERRORE DI CONSEGNA)\s*:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
	[System.Text.Json.Serialization.JsonIgnore] public string Search => Sender + " " + Subject + " " + Note;
}
