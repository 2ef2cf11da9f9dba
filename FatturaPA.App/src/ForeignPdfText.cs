/*
 * Extracts the text of a PDF with PdfPig, rebuilds each page's lines from word coordinates, and
 * replaces a page's text with OCR output when that page yields too little native text. Limits on
 * file size, page count, OCR pages and total text are enforced as the pages are read.
 * ReadResultAsync runs the same reading in a child process of the application executable, watching
 * its memory and a timeout, and then reads back a JSON result. Worker writes output in the form
 * ReadResultAsync expects: serialized JSON or plain text with exit code 0, or a message with exit
 * code 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace FatturaPA.App;

public static class ForeignPdfText
{
    /// <summary>
    /// MaxBytes is checked both on the file length and on the bytes read. MaxOcrPages is checked
    /// before the loop when OCR is forced, and against the running OCR page count inside the loop.
    /// </summary>
    public const int MaxBytes = 20_000_000;
    public const int MaxPages = 50;
    public const int MaxOcrPages = 10;
    public const int MaxText = 250_000;

    // Compatibilità: lettura del solo testo, senza OCR.
    public static string Read(string path) => Read(path, false).Text;

    /// <summary>
    /// Passes includeReport as true, which is what allows OCR to run at all; the one-argument Read
    /// passes false, so it never runs OCR.
    /// </summary>
    public static ForeignPdfReadResult ReadReport(string path, bool forceOcr = false) => Read(path, true, forceOcr);

    // Lettura PDFPig "nativa". Con includeReport l'OCR scatta sulle pagine
    // con poco testo estratto, oppure sempre se forceOcr.
    static ForeignPdfReadResult Read(string path, bool includeReport, bool forceOcr = false)
    {
        // Checking the length before ReadAllBytes avoids loading an oversized file; the recheck on
        // the loaded bytes covers a file that grew between the two steps.
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("PDF estero troppo grande");
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length > MaxBytes || !PecPdfPreview.HasPdfHeader(bytes)) throw new InvalidDataException("Il file non è un PDF valido");
        using var doc = PdfDocument.Open(bytes);
        if (doc.NumberOfPages > MaxPages) throw new InvalidDataException("PDF estero troppo lungo");
        // With forceOcr every page would be OCRed, so a document that is too long is rejected
        // before any page is processed.
        if (forceOcr && doc.NumberOfPages > MaxOcrPages)
            throw new InvalidDataException($"OCR consentito su al massimo {MaxOcrPages} pagine");

        var result = new ForeignPdfReadResult();
        var text = new StringBuilder();
        ForeignPdfOcr? ocr = null;
        double ocrConfidenceSum = 0;
        // Le immagini PNG sono rese su disco temp, ma vengono rimosse in
        // finally anche se l'OCR fallisce oppure in caso di PDF invalido.
        var imageDir = Path.Combine(Path.GetTempPath(), "FatturaPEC", "pdf", Guid.NewGuid().ToString("N"));
        try
        {
        foreach (var page in doc.GetPages())
        {
            // Le righe vengono ricostruite per coordinate, non per ordine
            // grezzo, così il rigo documento e il prezzo restano insieme.
            var words = page.GetWords(NearestNeighbourWordExtractor.Instance)
                .OrderByDescending(w => w.BoundingBox.Bottom).ToList();
            // A word starts a new line when its bottom differs by more than 3 points from the
            // first word of the current line, so a slight slope does not chain lines together. For
            // example, bottoms of 700, 698.5 and 690 give two lines.
            var lines = new List<List<Word>>();
            foreach (var word in words)
            {
                if (lines.Count == 0 || Math.Abs(lines[^1][0].BoundingBox.Bottom - word.BoundingBox.Bottom) > 3)
                    lines.Add([]);
                lines[^1].Add(word);
            }
            var pageText = new StringBuilder();
            foreach (var line in lines)
            {
                // The first word of a line gets no separator. With a previous right edge of 120, a
                // word starting at 150 leaves a 30-point gap and gets a tab, while one starting at
                // 125 gets a space.
                double? previousRight = null;
                foreach (var word in line.OrderBy(w => w.BoundingBox.Left))
                {
                    // Tab per colonne ampie, spazio per testo normale.
                    if (previousRight is not null && word.BoundingBox.Left - previousRight > 24) pageText.Append('\t');
                    else if (previousRight is not null) pageText.Append(' ');
                    pageText.Append(word.Text);
                    previousRight = word.BoundingBox.Right;
                }
                pageText.AppendLine();
            }
            var textForScore = pageText.ToString();
            var letters = textForScore.Count(char.IsLetter);
            // For example, a page with a logo image and 150 letters is OCRed, but the same page
            // without images is not.
            var shouldOcr = forceOcr || letters < 60 || (page.NumberOfImages > 0 && letters < 200);
            if (includeReport && shouldOcr)
            {
                // This can fail even without forceOcr, as soon as an eleventh page qualifies for
                // OCR.
                if (result.OcrPages >= MaxOcrPages)
                    throw new InvalidDataException($"OCR consentito su al massimo {MaxOcrPages} pagine");
                Directory.CreateDirectory(imageDir);
                // The OCR object is created on the first page that needs it, reused for later
                // pages, and disposed in finally. Every page is rendered to the same page.png
                // path, and ReadPage receives a zero-based index.
                ocr ??= new ForeignPdfOcr(path);
                var (ocrText, confidence) = ocr.ReadPage(page.Number - 1, Path.Combine(imageDir, "page.png"));
                // OCR text replaces the native text for that page rather than being added to it.
                textForScore = ocrText;
                result.OcrPages++;
                ocrConfidenceSum += confidence;
                if (textForScore.Count(char.IsLetter) < 20)
                    result.Warnings.Add($"Pagina {page.Number}: OCR incerto, rilettura consigliata");
            }
            text.AppendLine(textForScore);
            // Checked after each page, so an oversized document fails partway through without
            // returning partial text.
            if (text.Length > MaxText) throw new InvalidDataException("Testo PDF eccessivo");
        }
        }
        finally
        {
            // Cleanup errors are swallowed so that they cannot hide the result or the exception
            // already in flight.
            ocr?.Dispose();
            try
            {
                File.Delete(Path.Combine(imageDir, "page.png"));
                if (Directory.Exists(imageDir)) Directory.Delete(imageDir);
            }
            catch
            {
            }
        }
        // Non-breaking and narrow non-breaking spaces become plain spaces, then spaces and tabs at
        // the end of each line are removed and line endings are normalized.
        result.Text = text.ToString()
            .Replace('\u00A0', ' ')
            .Replace('\u202f', ' ');
        result.Text = System.Text.RegularExpressions.Regex.Replace(result.Text, @"[ \t]+\r?\n", Environment.NewLine);
        // The letter check runs on the combined text, after OCR.
        if (result.Text.Count(char.IsLetter) < 20) throw new InvalidDataException("PDF privo di testo leggibile");
        if (result.OcrPages > 0)
        {
            // This is the average over OCR pages only. For example, confidences of 0.9 and 0.6
            // give 0.75, which adds the mandatory-review warning.
            result.OcrConfidence = ocrConfidenceSum / result.OcrPages;
            result.Warnings.Add($"OCR eseguito su {result.OcrPages} pagina(e): revisionare il risultato");
            if (result.OcrConfidence < 0.80)
                result.Warnings.Add("Confidenza OCR bassa: rilettura manuale obbligatoria");
        }
        return result;
    }

    /// <summary>
    /// Only InvalidDataException messages are written out as they are; any other failure becomes a
    /// generic message. A failure while writing that message still returns 2.
    /// </summary>
    public static int Worker(string input, string output, bool forceOcr = false, bool json = false)
    {
        try
        {
            var result = ReadReport(input, forceOcr);
            File.WriteAllText(output,
                json ? System.Text.Json.JsonSerializer.Serialize(result) : result.Text, Encoding.UTF8);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                File.WriteAllText(output, ex is InvalidDataException ? ex.Message : "Errore interno lettura PDF", Encoding.UTF8);
            }
            catch
            {
            }
            return 2;
        }
    }

    public static async Task<string> ReadAsync(string path, string workRoot, CancellationToken cancel)
        => (await ReadResultAsync(path, workRoot, cancel)).Text;

    public static async Task<ForeignPdfReadResult> ReadResultAsync(
        string path, string workRoot, CancellationToken cancel, bool forceOcr = false)
    {
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("PDF estero troppo grande");
        // Each call uses its own directory under workRoot, so concurrent reads do not share
        // out.json.
        var dir = Path.Combine(workRoot, "pdfread", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var outPath = Path.Combine(dir, "out.json");
        try
        {
            var builder = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FatturaPEC.exe")) {
                UseShellExecute = false, CreateNoWindow = true };
            builder.Environment.Remove("FATTURAPEC_PDF_WORKER");
            builder.Environment["FATTURAPEC_PDF_ROW"] = "1";
            // Arguments are the mode flag (OCR forced or not), the input path and then the output
            // path.
            builder.ArgumentList.Add(forceOcr ? "--pdf-layout-ocr" : "--pdf-layout");
            builder.ArgumentList.Add(path);
            builder.ArgumentList.Add(outPath);
            using var process = Process.Start(builder) ?? throw new IOException("Worker PDF non avviato");
            // The linked token fires either on the caller's cancellation or after 180 seconds. The
            // loop polls every 200 ms and aborts if the child's working set exceeds 768,000,000
            // bytes.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            linked.CancelAfter(TimeSpan.FromSeconds(180));
            Exception? cancellation = null;
            try
            {
                while (!process.HasExited)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    process.Refresh();
                    if (process.WorkingSet64 > 768_000_000L)
                        throw new InvalidDataException("Memoria del worker PDF eccessiva");
                    await Task.Delay(200, linked.Token);
                }
            }
            catch (Exception ex)
            {
                // Every failure is captured so that the child process tree is killed before the
                // exception is rethrown.
                cancellation = ex;
            }
            if (cancellation is not null)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync(CancellationToken.None);
                }
                catch
                {
                    // Il processo può essere già uscito tra controllo e kill.
                }
                // If the caller did not cancel, the cancellation came from the timeout and is
                // reported as a data error. Caller cancellation and the memory error are rethrown
                // with their original stack trace.
                if (cancellation is OperationCanceledException && !cancel.IsCancellationRequested)
                    throw new InvalidDataException("Worker PDF scaduto o non rispondente");
                ExceptionDispatchInfo.Capture(cancellation).Throw();
            }
            // The file is required to exist and to be at most 4,000,000 bytes before it is read.
            // With a nonzero exit code, its content becomes the exception message.
            if (!File.Exists(outPath) || new FileInfo(outPath).Length > 4_000_000)
                throw new InvalidDataException("Risposta del worker PDF non valida");
            var json = await File.ReadAllTextAsync(outPath, cancel);
            if (process.ExitCode != 0) throw new InvalidDataException(json);
            var result = System.Text.Json.JsonSerializer.Deserialize<ForeignPdfReadResult>(json)
                ?? throw new InvalidDataException("Risultato PDF assente");
            return result;
        }
        finally
        {
            // Deletes only out.json and then the now-empty directory, ignoring any failure.
            try { File.Delete(outPath); Directory.Delete(dir); } catch { }
        }
    }
}
