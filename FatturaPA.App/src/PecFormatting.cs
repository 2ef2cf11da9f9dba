namespace FatturaPA.App;

public static class PecFormatting
{
    /// <summary>One line per PEC event: time, kind, recipient and detail.</summary>
    public static string Describe(PecEvent e) =>
        $"{e.At.LocalDateTime:G} - {e.Kind} - {e.Recipient}" + (string.IsNullOrWhiteSpace(e.Detail) ? string.Empty : " - " + e.Detail);
}
