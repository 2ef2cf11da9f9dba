using MimeKit;
namespace FatturaPA.App;

public sealed class PecRouting
{
    private static IEnumerable<MimeEntity> EnumerateEntities(MimeEntity? entity, int depth)
    {
        // Branches nested deeper than 8 levels are dropped silently rather than failing.
        if (depth > 8) yield break;
        if (entity is Multipart parts)
            foreach (var child in parts)
                foreach (var nested in EnumerateEntities(child, depth + 1))
                    yield return nested;
        else yield return entity;
    }
}
