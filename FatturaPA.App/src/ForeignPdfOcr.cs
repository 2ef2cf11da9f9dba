/*
 * Turns PDF pages into text by rendering each page with PDFium and reading the image with
 * Tesseract. The constructor opens the document and the OCR engine once. Each ReadPage call then
 * handles one page index through a scratch PNG path given by the caller, and deletes that file
 * afterwards. Dispose frees the engine, the document and the library.
 */
using System.IO;
using FatturaPA.Core;
using PDFiumCore;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Layout;
using TesseractOCR.Pix;

namespace FatturaPA.App;

public sealed class ForeignPdfOcr : IDisposable
{
    private readonly FpdfDocumentT document;
    private readonly Engine engine;

    public ForeignPdfOcr(string path)
    {
        fpdfview.FPDF_InitLibrary();
        document = fpdfview.FPDF_LoadDocument(path, null);
        // When the load fails, the library started above is released before throwing, because
        // Dispose never runs for an object whose constructor throws.
        if (document == null || document.__Instance == IntPtr.Zero) { fpdfview.FPDF_DestroyLibrary(); throw new InvalidDataException("Il PDF estero non è stato aperto dal motore OCR."); }
        try
        {
            var tessdata = Path.Combine(AppContext.BaseDirectory, ForeignPdfPrivacy.OcrDataFolder, "tessdata_best");
            // Each of these four trained-data files must exist before the engine is created; if
            // one is missing, the read stops.
            foreach (var language in new[] { "ita", "eng", "deu", "fra" }) if (!File.Exists(Path.Combine(tessdata, language + ".traineddata"))) throw new InvalidDataException("Manca una dotazione multilingua OCR. La fattura PDF non è stata elaborata.");
            engine = new Engine(tessdata, "ita+eng+deu+fra+spa", EngineMode.LstmOnly, null, null);
        }
        catch { fpdfview.FPDF_CloseDocument(document); fpdfview.FPDF_DestroyLibrary(); throw; }
    }

    public (string Text, double Confidence) ReadPage(int index, string scratch)
    {
        var page = fpdfview.FPDF_LoadPage(document, index);
        if (page == null || page.__Instance == IntPtr.Zero) throw new InvalidDataException("Una pagina PDF soggetta al blocco OCR non è stata aperta.");
        try
        {
            var width = fpdfview.FPDF_GetPageWidthF(page);
            var height = fpdfview.FPDF_GetPageHeightF(page);
            // Width and height, in PDF points, must be finite, above zero and at most 50,000.
            if (double.IsNaN(width) || double.IsInfinity(width) || double.IsNaN(height) || double.IsInfinity(height) || width <= 0 || height <= 0 || width > 50_000 || height > 50_000) throw new InvalidDataException("Una pagina PDF contiene dimensioni non valide per il motore OCR.");
            const double resolution = 240d / 72d;
            // Renders at 240 dpi but caps the longer side at about 3000 px; for example, an A4
            // page of 595 x 842 points gives min(3.33, 3.56) = 3.33, which makes a 1984 x 2807
            // bitmap.
            var scale = Math.Min(resolution, 3000d / Math.Max(width, height));
            var w = Math.Max(1, (int)Math.Ceiling(width * scale));
            var h = Math.Max(1, (int)Math.Ceiling(height * scale));
            var bitmap = fpdfview.FPDFBitmapCreate(w, h, 1);
            if (bitmap == null || bitmap.__Instance == IntPtr.Zero) throw new InvalidDataException("Il motore OCR non ha creato un'immagine della pagina.");
            try
            {
                // The page is drawn over opaque white, because the bitmap has an alpha channel and
                // a PDF page need not paint its own background.
                fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, w, h, 0xffffffff);
                fpdfview.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, 0);
                // This Bitmap wraps PDFium's buffer and does not own it, so it is disposed at the
                // end of this block, before the PDFium bitmap is destroyed in the finally.
                using var source = new System.Drawing.Bitmap(w, h, fpdfview.FPDFBitmapGetStride(bitmap), System.Drawing.Imaging.PixelFormat.Format32bppArgb, fpdfview.FPDFBitmapGetBuffer(bitmap));
                source.Save(scratch, System.Drawing.Imaging.ImageFormat.Png);
            }
            finally { fpdfview.FPDFBitmapDestroy(bitmap); }
            // The finally below deletes the scratch image whether OCR succeeds or throws.
            try
            {
                using var picture = TesseractOCR.Pix.Image.LoadFromFile(scratch);
                using var result = engine.Process(picture, PageSegMode.Auto);
                return (Text(result), result.MeanConfidence);
            }
            finally { if (File.Exists(scratch)) File.Delete(scratch); }
        }
        finally { fpdfview.FPDF_ClosePage(page); }
    }

    /// <summary>
    /// Rebuilds reading order: a word joins the current row when its bottom edge is within 8 px of
    /// the row's first word, and each row is sorted left to right. A gap of more than 75 px between
    /// two words becomes a tab, so a word ending at x 400 and the next starting at 500 are
    /// tab-separated. If no words have positions, Tesseract's own text is returned.
    /// </summary>
    private static string Text(Page page)
    {
        var text = page.Text;
        var words = new List<(string Text, int X1, int Y, int X2)>();
        foreach (var block in page.Layout) foreach (var paragraph in block.Paragraphs) foreach (var line in paragraph.TextLines) foreach (var word in line.Words)
        {
            if (word.BoundingBox is not { } box || string.IsNullOrWhiteSpace(word.Text)) continue;
            words.Add((word.Text.Trim(), box.X1, box.Y2, box.X2));
        }
        if (words.Count == 0) return text;
        var rows = new List<List<(string Text, int X1, int Y, int X2)>>();
        foreach (var word in words.OrderBy(word => word.Y))
        {
            if (rows.Count == 0 || Math.Abs(rows[^1][0].Y - word.Y) > 8) rows.Add(new());
            rows[^1].Add(word);
        }
        var ordered = new System.Text.StringBuilder();
        foreach (var row in rows)
        {
            int? previous = null;
            foreach (var word in row.OrderBy(word => word.X1))
            {
                if (previous.HasValue) ordered.Append(word.X1 - previous.Value > 75 ? '\t' : ' ');
                ordered.Append(word.Text); previous = word.X2;
            }
            ordered.AppendLine();
        }
        return ordered.ToString();
    }

    public void Dispose() { engine.Dispose(); fpdfview.FPDF_CloseDocument(document); fpdfview.FPDF_DestroyLibrary(); }
}
