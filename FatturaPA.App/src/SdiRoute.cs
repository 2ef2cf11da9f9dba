namespace FatturaPA.App;

/// <summary>Routing address named by an SdI service communication.</summary>
public sealed record SdiRoute(string Sender, string Address, DateTimeOffset At, string EvidencePath);
