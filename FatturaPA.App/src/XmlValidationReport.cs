namespace FatturaPA.App;

public enum XmlIssueSeverity { Error, Warning }

/// <summary>
/// One finding of InvoiceXmlValidator: the rule, the element path and the detail.
/// </summary>
public sealed record XmlIssue(string Rule, string Path, string Detail, bool Error = true)
{
    public XmlIssueSeverity Severity => Error ? XmlIssueSeverity.Error : XmlIssueSeverity.Warning;
}

public sealed class XmlValidationReport
{
    public List<XmlIssue> Issues { get; } = new();
    /// <summary>
    /// Warnings do not make the document invalid.
    /// </summary>
    public bool IsValid => !Issues.Any(i => i.Severity == XmlIssueSeverity.Error);
    public string Describe() => Issues.Count == 0
        ? "Nessun problema rilevato."
        : string.Join(Environment.NewLine, Issues.Select(i => $"[{(i.Error ? "ERRORE" : "AVVISO")}] {i.Rule} - {i.Path}: {i.Detail}"));
}
