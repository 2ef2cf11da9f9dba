using MimeKit;
namespace FatturaPA.App;

public sealed class PecReceiptReader
{
    /// <summary>
    /// Depth-first walk yielding leaf parts in document order. Attached messages are not entered,
    /// and nesting depth is unbounded.
    /// </summary>
    private static IEnumerable<MimePart> EnumerateParts(MimeEntity entity)
    {
        if (entity is Multipart parts)
        {
            foreach (var child in parts)
                foreach (var attachment in EnumerateParts(child))
                    yield return attachment;
            yield break;
        }
        if (entity is MimePart part)
            yield return part;
    }
}
