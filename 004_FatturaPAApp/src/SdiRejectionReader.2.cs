using MimeKit;
using Fpa = FatturaPA.Storage.FatturaPaApp;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
namespace FatturaPA.App;

public sealed class SdiRejectionReader
{
    /// <summary>
    /// Unlike EnumerateLeafParts, this descends into attached messages. Branches deeper than 8
    /// levels are dropped silently.
    /// </summary>
    private static IEnumerable<MimePart> EnumerateParts(MimeEntity? entity, int depth)
    {
        if (depth > 8) yield break;
        if (entity is Multipart parts)
            foreach (var child in parts)
                foreach (var part in EnumerateParts(child, depth + 1))
                    yield return part;
        else if (entity is MessagePart message && message.Message?.Body is not null)
            foreach (var part in EnumerateParts(message.Message.Body, depth + 1))
                yield return part;
        else if (entity is MimePart part) yield return part;
    }
    /// <summary>
    /// Leaf parts only, without entering attached messages and without a depth limit.
    /// </summary>
    private static IEnumerable<MimePart> EnumerateLeafParts(MimeEntity? entity)
    {
        if (entity is Multipart parts)
            foreach (var child in parts)
                foreach (var part in EnumerateLeafParts(child))
                    yield return part;
        else if (entity is MimePart part) yield return part;
    }
}
