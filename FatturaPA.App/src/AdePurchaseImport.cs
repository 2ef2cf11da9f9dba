/*
 * Imports purchase documents from a downloaded ADE file once the plan is valid for today and
 * matches the company's VAT number. A zip is read entry by entry, with limits on the entry count,
 * the size of each entry and the running total. Any other file is read as one document. Each
 * document goes to the purchases archive, the SDI metadata batch and the import observer. The
 * metadata batch is committed even after errors or cancellation.
 */
using System.IO.Compression;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>Reads ADE source objects from a zip archive or a single file.</summary>
public static class AdePurchaseImport
{
    public const long MaxDownloadBytes = 100_000_000L;
    public const long MaxExpandedBytes = 300_000_000L;
    public const int MaxEntries = 5_000;

    public static AdeImportResult Import(
        string file,
        PurchasesArchive archive,
        Company company,
        AdeDownloadPlan plan,
        CancellationToken token = default)
    {
        plan.Validate(DateTime.Today);
        // Case is ignored, and only the company's value is trimmed; plan.Vat is compared as it is.
        if (!string.Equals(plan.Vat, company.PartitaIva.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new UserActionException("Piano ADE non pertinente alla ditta selezionata.");
        // The raw file size is checked before the file is opened.
        if (new FileInfo(file).Length > MaxDownloadBytes)
            throw new InvalidDataException("Download ADE troppo grande.");
        var result = new AdeImportResult();
        var active = new PurchaseSdiMetadata.Batch(archive, company);
        long bytes = 0;
        int entries = 0;
        // Shared by both paths. Imported goes up only after all three consumers accept the
        // document, so an exception leaves the count unchanged.
        void Read(string name, byte[] value)
        {
            PurchaseFiles.Include(archive, company, name, value);
            PurchaseSdiMetadata.Read(active, name, value);
            IntelligentImportService.Observe(archive, company, IntelligentImportService.Source.Ade, name, value);
            ++result.Imported;
        }
        try
        {
            using var stream = File.OpenRead(file);
            // The first two bytes are checked for the zip signature "PK", then the stream is
            // rewound so either reader starts at offset zero; an empty file reads -1 and takes the
            // single-file path.
            var first = stream.ReadByte();
            var second = stream.ReadByte();
            stream.Position = 0;
            if (first == 'P' && second == 'K')
            {
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Every entry counts, including directories and skipped types, so the 5,001st
                    // entry aborts the whole archive.
                    if (++entries > MaxEntries)
                        throw new InvalidDataException("Pacchetto ADE troppo complesso.");
                    if (entry.Name.Length == 0 || !PurchaseFiles.Supported(entry.FullName))
                        continue;
                    // Uses the declared uncompressed Length, and only supported entries add to the
                    // total: fifteen 20,000,000-byte entries reach exactly 300,000,000, and a
                    // sixteenth throws. The throw is outside the inner try, so it ends the loop.
                    if (entry.Length > 20_000_000 || (bytes += entry.Length) > MaxExpandedBytes)
                        throw new InvalidDataException("Pacchetto ADE, XML o testo troppo grande.");
                    try
                    {
                        using var input = entry.Open();
                        Read(entry.FullName, PurchaseFiles.Read(input));
                    }
                    catch (Exception problem) when (problem is IOException or InvalidDataException)
                    {
                        // A failed entry is recorded under its short name, and the loop moves on
                        // to the next entry.
                        result.Errors.Add(entry.Name + ": " + problem.Message);
                    }
                }
            }
            else
            {
                var name = Path.GetFileName(file);
                Read(name, PurchaseFiles.Read(stream));
            }
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        catch (Exception problem) when (problem is IOException or InvalidDataException or
            UnauthorizedAccessException or System.Xml.XmlException or ImportRejectedException)
        {
            // Limit breaches and failures outside a single entry end the reading here; documents
            // already read stay counted.
            result.Errors.Add(problem.Message);
        }
        // Runs after success, failure and cancellation alike, so documents already added to the
        // batch are committed; a commit failure is reported instead of thrown.
        try { active.Commit(); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or
            InvalidOperationException)
        {
            result.Errors.Add("Aggiornamento locale non ultimato: " + problem.Message);
        }
        return result;
    }

    private sealed class ImportRejectedException : Exception
    {
        public ImportRejectedException(string message) : base(message)
        {
        }
    }
}
