namespace FatturaPA.App;

/// <summary>Called for each imported AdE file; nothing reads what it would learn, so it keeps nothing.</summary>
public static class IntelligentImportService
{
    public enum Source { Ade }

    public static void Observe(PurchasesArchive archive, FatturaPA.Core.Company company, Source source, string name, byte[] content) { }
}
