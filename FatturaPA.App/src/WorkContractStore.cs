using FatturaPA.Core;

namespace FatturaPA.App;

public static class WorkContractStore
{
    /// <summary>
    /// One contract row as a line of text, as the variation PDF prints it.
    /// </summary>
    public static string Format(WorkContractRow row) => $"{row.Description}: {row.Net:N2}, IVA {row.Rate:0.##}% {row.Nature} - rif. {row.Reference}";
}
