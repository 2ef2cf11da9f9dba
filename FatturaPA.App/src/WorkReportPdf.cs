/*
 * Lays out plain-text paragraphs on PDF pages with PdfSharp and writes the file through a
 * temporary name. Text wraps at 490 points, and words longer than a line are broken.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FatturaPA.App;

public static class WorkReportPdf
{
    public static void Generate(IEnumerable<string> paragraphs, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var document = new PdfDocument();
        document.Info.Creator = "FatturaPEC";
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        var font = new XFont("Arial", 10);
        XGraphics? gfx = null;
        double y = 0;
        // Disposes the previous page's graphics, draws the header and the page number, and resets
        // y to 45.
        void NewPage()
        {
            gfx?.Dispose();
            var page = document.AddPage();
            gfx = XGraphics.FromPdfPage(page);
            y = 45;
            gfx.DrawString("RAPPORTI DI LAVORO", font, XBrushes.Gray, 40, 25);
            gfx.DrawString("Pagina " + document.PageCount, font, XBrushes.Gray, 480, 810);
        }
        void Draw(string text)
        {
            // At 15 points per line from 45, a page holds 49 lines, the last at 765. The next
            // line, at 780, starts a new page.
            if (y > 775) NewPage();
            gfx!.DrawString(text, font, XBrushes.Black, 40, y);
            y += 15;
        }
        NewPage();
        foreach (var paragraph in paragraphs)
        {
            var current = "";
            foreach (var word in paragraph.Replace("—", "").Replace('\n', ' ').Split(' '))
            {
                // A word that no longer fits pushes the line built so far out first.
                if (current.Length > 0 && gfx!.MeasureString(current + word, font).Width > 490)
                {
                    Draw(current.TrimEnd());
                    current = "";
                }
                foreach (var character in word)
                {
                    // A single word wider than 490 points is split between characters.
                    if (gfx!.MeasureString(current + character, font).Width > 490)
                    {
                        Draw(current);
                        current = "";
                    }
                    current += character;
                }
                if (gfx!.MeasureString(current + " ", font).Width > 490)
                {
                    Draw(current);
                    current = "";
                } else current += " ";
            }
            Draw(current.TrimEnd());
            // Adds 6 points between paragraphs; an empty paragraph draws a blank line.
            y += 6;
        }
        gfx?.Dispose();
        // The target is replaced only after a complete save. finally removes the temporary file if
        // Save or Move failed.
        var temp = path + "." + Guid.NewGuid() + ".tmp";
        try
        {
            document.Save(temp);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
