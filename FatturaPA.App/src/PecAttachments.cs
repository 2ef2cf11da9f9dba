#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MimeKit;

namespace FatturaPA.App;

/// <summary>
/// An attachment of a received message, held in memory.
/// </summary>
public sealed record PecAttachment(string Name, byte[] Content)
{
	/// <summary>List label with the size in KB, rounded up, at least 1.</summary>
	public override string ToString() => $"{Name}  ({Math.Max(1, (Content.Length + 1023) / 1024)} KB)";

	/// <summary>Extensions that may be handed to the shell for opening; WriteForOpening refuses the rest.</summary>
	public bool CanOpen => new[] { ".pdf", ".xml", ".p7m", ".txt", ".png", ".jpg", ".tif" }
		.Contains(Path.GetExtension(Name).ToLowerInvariant());
}

public static class PecAttachments
{
	/// <summary>The file name reduced to its last path component, control characters replaced, trailing dots
	/// removed, length limited and reserved device names prefixed.</summary>
	public static string SafeName(string name, int number)
	{
		// Backslashes become slashes first so both separators are stripped; "a\\b/c.pdf" yields
		// "c.pdf".
		var safe = (name ?? string.Empty).Replace('\\', '/').Split('/').Last();
		// Windows drops trailing dots and spaces from file names itself, so they are removed here
		// to keep the written name as shown.
		safe = new string(safe.Select(c => char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
		if (safe.Length == 0)
		{
			// The number is 1-based, so an empty name at position 3 becomes allegato-3.
			safe = "allegato-" + number;
		}

		if (safe.Length > 160)
		{
			// A 200-character name keeps its first 140 characters plus its extension cut to 20, at
			// most 160 in all.
			safe = safe[..140] + Path.GetExtension(safe)[..Math.Min(20, Path.GetExtension(safe).Length)];
		}

		// Reserved device names (con, nul, com1…) as base name get a prefix.
		if (Regex.IsMatch(safe.Split('.')[0],
			@"^(con|prn|aux|nul|com[0-9]|lpt[0-9])$", RegexOptions.IgnoreCase))
		{
			// Only the text before the first dot is tested, so nul.txt and nul.tar.gz both get the
			// prefix.
			safe = "allegato~" + safe;
		}

		return safe;
	}

	/// <summary>Attachments of a cached message, decoded in memory. Throws on overly large or too complex messages.</summary>
	public static List<PecAttachment> Load(string path)
	{
		// The size is checked on disk before MimeKit parses anything; a missing file throws here.
		if (new FileInfo(path).Length > 10_000_000)
		{
			throw new InvalidDataException("messaggio troppo grande");
		}

		using var message = MimeMessage.Load(path);
		var list = new List<PecAttachment>();
		long total = 0;
		var parts = 0;
		// Walk shares list, total and parts, so every limit counts across the whole message,
		// nested ones included.
		Walk(message.Body, 0);
		return list;

		// Depth limit 16, total part limit 1000.
		void Walk(MimeKit.MimeEntity entity, int depth)
		{
			if (entity is null)
			{
				return;
			}

			// Depth and part limit against crafted, deeply nested or part-heavy messages.
			if (depth > 16 || ++parts > 1000)
			{
				throw new InvalidDataException("messaggio troppo complesso");
			}

			if (entity is Multipart multipart)
			{
				foreach (var child in multipart)
				{
					Walk(child, depth + 1);
				}

				return;
			}

			if (entity is MessagePart msg)
			{
				// An attached message is descended into, so its own attachments join the same list
				// one level deeper.
				Walk(msg.Message?.Body, depth + 1);
				return;
			}

			// A part counts if it is marked as an attachment or simply carries a file name, even
			// when inline.
			if (entity is not MimePart part || (!part.IsAttachment && string.IsNullOrWhiteSpace(part.FileName)))
			{
				return;
			}

			// Checked before decoding, so the 101st attachment throws without being read.
			if (list.Count >= 100)
			{
				throw new InvalidDataException("troppi allegati");
			}

			using var stream = new MemoryStream();
			part.Content.DecodeTo(stream);
			total += stream.Length;
			// The limit is on decoded bytes summed over all attachments, not on the encoded size.
			if (total > 20_000_000)
			{
				throw new InvalidDataException("allegati troppo grandi");
			}

			// Count plus one is the 1-based number used for the fallback name.
			list.Add(new PecAttachment(SafeName(part.FileName, list.Count + 1), stream.ToArray()));
		}
	}

	/// <summary>Writes an attachment to a fresh folder of its own under the temp path and returns the file path,
	/// for opening in the default program. Refuses types that CanOpen does not allow.</summary>
	public static string WriteForOpening(PecAttachment attachment)
	{
		if (!attachment.CanOpen)
		{
			throw new InvalidOperationException(
				"Tipo di allegato non aperto internamente: scaricalo e aprilo con un programma dedicato.");
		}

		// A new folder per call lets two attachments with the same name be opened side by side
		// without one overwriting the other.
		var dir = Path.Combine(Path.GetTempPath(), "PecAllegati", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		var path = Path.Combine(dir, attachment.Name.Replace(':', '_'));
		File.WriteAllBytes(path, attachment.Content);
		return path;
	}
}
