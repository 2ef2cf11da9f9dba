using System.Security.Cryptography;
using MimeKit;
using Fpa = FatturaPA.Storage.FatturaPaApp;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using Pec = FatturaPA.App.Contracts.PecContracts;
namespace FatturaPA.App;

public sealed partial class PurchaseMailboxReader
{
    /// <summary>
    /// Flattens the body into non-multipart entities, attached messages included. Nesting past 12
    /// levels raises an error instead of being truncated.
    /// </summary>
    private static IEnumerable<MimeEntity> EnumerateEntities(MimeEntity? entity, int depth)
    {
        if (depth > 12) throw new InvalidDataException(Cfg.__S(624543063));
        if (entity is Multipart parts)
            foreach (var child in parts)
                foreach (var part in EnumerateEntities(child, depth + 1))
                    yield return part;
        else if (entity is not null) yield return entity;
    }
    /// <summary>
    /// Yields candidate invoice parts, recursing into attached messages at most four levels deep.
    /// </summary>
    private static IEnumerable<MimePart> InvoiceParts(MimeMessage message, int depth)
    {
        if (depth > 4) throw new InvalidDataException(Cfg.__S(624543143));
        // A message carrying this header contributes no parts.
        if (!string.IsNullOrWhiteSpace(message.Headers[Cfg.__S(624543115)]))
        {
            yield break;
        }
        // ToList walks the whole body first, so an over-deep structure fails before any part is
        // yielded.
        var all = EnumerateEntities(message.Body, 0).ToList();
        var signatures = all.OfType<MimePart>().Where(Pkcs7SignedContent.IsSignature).ToList();
        // When signed, exactly one signature is allowed. Its content must have the expected root
        // name and attribute value, or the message yields nothing.
        if (signatures.Count > 0)
        {
            if (signatures.Count != 1) throw new InvalidDataException(Cfg.__S(624543132));
            var content = Decode(signatures[0]);
            var document = LoadDocument(content);
            if (document.Root?.Name.LocalName != Cfg.__S(624431476) ||
                (string?)document.Root.Attribute(Cfg.__S(624428750)) != Cfg.__S(624428657)) yield break;
        }
        foreach (var entity in all)
        {
            if (entity is MessagePart part && part.Message is not null)
            {
                // Attached messages are entered only when the message carried a signature;
                // otherwise they are skipped.
                if (signatures.Count == 1)
                    foreach (var nested in InvoiceParts(part.Message, depth + 1))
                        yield return nested;
                continue;
            }
            // The signature part itself is never returned.
            if (entity is MimePart mimePart && !signatures.Contains(mimePart)) yield return mimePart;
        }
    }
}
