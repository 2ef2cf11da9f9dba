namespace FatturaPA.App;

/// <summary>Learns from imported purchase files.</summary>
public static class IntelligentImportService
{
    public enum Source { Ade }

    public static void Observe(PurchasesArchive archive, FatturaPA.Core.Company company, Source source, string name, byte[] content) => throw new NotImplementedException();
}
