// Stand-in for the hidden character table Verterr.Chars used by FatturaPA.Core. The real table hides
// the separators of the program's own texts; this stand-in decodes nothing: entry i is the
// placeholder "s" + i.
namespace FatturaPA.Core;

internal static class Verterr
{
    internal static readonly string[] Chars = Enumerable.Range(0, 64).Select(i => "s" + i).ToArray();
}
