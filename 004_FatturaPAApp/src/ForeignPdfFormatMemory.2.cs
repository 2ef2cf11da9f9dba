using System.Text.Json;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
namespace FatturaPA.App;

public sealed partial class ForeignPdfFormatMemory
{
    /// <summary>
    /// Two modes. A non-empty PreviousLabel returns each word that follows that label, ignoring
    /// case. Otherwise each word is matched against a Prefix/Suffix pattern.
    /// </summary>
    private static IEnumerable<string> Values(Profile profile, string[] words)
    {
        for (var index = 0; index < words.Length; index++)
        {
            if (profile.PreviousLabel.Length > 0)
            {
                // The first word never qualifies because it has no preceding word.
                if (index > 0 && words[index - 1].Equals(profile.PreviousLabel, StringComparison.OrdinalIgnoreCase))
                {
                    yield return words[index];
                }
                // Label mode never falls through to the pattern match.
                continue;
            }
            // Prefix and Suffix are escaped so they match literally, and RegexTimeout bounds each
            // match attempt.
            var match = System.Text.RegularExpressions.Regex.Match(words[index],
                Cfg.__S(624653777) + EscapeForPattern(profile.Prefix) + Cfg.__S(624653728) +
                EscapeForPattern(profile.Suffix) + Cfg.__S(624674512),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                RegexTimeout);
            if (match.Success)
            {
                yield return match.Groups[1].Value.Trim();
            }
        }
    }
}
