// Stand-in for the PDFiumCore package (.NET bindings of the PDFium library), which is not served here.
// It holds only the fpdfview members FatturaPA.App calls and hands the work on to Debian's
// poppler-utils: pdfinfo reads the page count and page sizes (crop box, rotation applied), pdftoppm
// renders a page at the requested pixel size, and its pixels are copied into an unmanaged bitmap
// laid out as PDFium's: 4 bytes a pixel in B, G, R, A order, rows `stride` bytes apart.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PDFiumCore
{
    public sealed class FpdfDocumentT
    {
        internal FpdfDocumentT(IntPtr instance, string path, string options, int pages) { __Instance = instance; Path = path; Options = options; Pages = pages; }

        public IntPtr __Instance { get; }

        internal string Path { get; }

        /// <summary>The password arguments for poppler, or "".</summary>
        internal string Options { get; }

        internal int Pages { get; }
    }

    public sealed class FpdfPageT
    {
        internal FpdfPageT(IntPtr instance, FpdfDocumentT document, int number, float width, float height, bool turned) { __Instance = instance; Document = document; Number = number; Width = width; Height = height; Turned = turned; }

        public IntPtr __Instance { get; }

        internal FpdfDocumentT Document { get; }

        /// <summary>One-based, as poppler counts pages.</summary>
        internal int Number { get; }

        internal float Width { get; }

        internal float Height { get; }

        /// <summary>The page is rotated by 90 or 270 degrees; poppler's -scale-to sizes then apply before the turn.</summary>
        internal bool Turned { get; }
    }

    public sealed class FpdfBitmapT
    {
        internal FpdfBitmapT(IntPtr instance, int width, int height) { __Instance = instance; Width = width; Height = height; Stride = width * 4; Buffer = Marshal.AllocHGlobal(Stride * height); }

        public IntPtr __Instance { get; }

        internal int Width { get; }

        internal int Height { get; }

        internal int Stride { get; }

        internal IntPtr Buffer { get; set; }
    }

    public static class fpdfview
    {
        private static int handles;

        public static void FPDF_InitLibrary() { }

        public static void FPDF_DestroyLibrary() { }

        /// <summary>Returns null when poppler cannot open the file as a PDF.</summary>
        public static FpdfDocumentT? FPDF_LoadDocument(string file_path, string? password)
        {
            var path = Path.GetFullPath(file_path);
            var options = password == null ? string.Empty : $"-upw {Quote(password)} ";
            string info;
            try { info = Run("pdfinfo", options + Quote(path)); }
            catch (InvalidOperationException) { return null; }
            return new FpdfDocumentT(NewHandle(), path, options, int.Parse(Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture));
        }

        public static void FPDF_CloseDocument(FpdfDocumentT document) { }

        /// <summary>page_index is zero-based; returns null when the document has no such page.</summary>
        public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int page_index)
        {
            if (page_index < 0 || page_index >= document.Pages) return null;
            var number = page_index + 1;
            var info = Run("pdfinfo", $"{document.Options}-f {number} -l {number} {Quote(document.Path)}");
            var size = Regex.Match(info, $@"^Page\s+{number} size:\s+([\d.e+]+) x ([\d.e+]+)", RegexOptions.Multiline);
            var rotation = Regex.Match(info, $@"^Page\s+{number} rot:\s+(\d+)", RegexOptions.Multiline);
            var width = float.Parse(size.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            var height = float.Parse(size.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            var turned = rotation.Success && int.Parse(rotation.Groups[1].Value, CultureInfo.InvariantCulture) % 180 == 90;
            return turned ? new FpdfPageT(NewHandle(), document, number, height, width, true) : new FpdfPageT(NewHandle(), document, number, width, height, false);
        }

        public static void FPDF_ClosePage(FpdfPageT page) { }

        /// <summary>Width in points.</summary>
        public static float FPDF_GetPageWidthF(FpdfPageT page) => page.Width;

        /// <summary>Height in points.</summary>
        public static float FPDF_GetPageHeightF(FpdfPageT page) => page.Height;

        /// <summary>The buffer is 32 bits a pixel whatever alpha says; with alpha 0 the fourth byte is unused.</summary>
        public static FpdfBitmapT FPDFBitmapCreate(int width, int height, int alpha) => new(NewHandle(), width, height);

        /// <summary>color is 0xAARRGGBB.</summary>
        public static void FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color)
        {
            int x1 = Math.Max(0, left), y1 = Math.Max(0, top), x2 = Math.Min(bitmap.Width, left + width), y2 = Math.Min(bitmap.Height, top + height);
            if (x2 <= x1) return;
            var row = Enumerable.Repeat(unchecked((int)color), x2 - x1).ToArray();
            for (var y = y1; y < y2; y++) Marshal.Copy(row, 0, bitmap.Buffer + y * bitmap.Stride + x1 * 4, row.Length);
        }

        /// <summary>
        /// Draws the page scaled to size_x × size_y pixels with its top left corner at start_x,
        /// start_y, as opaque pixels over the bitmap. rotate and flags are not applied.
        /// </summary>
        public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags)
        {
            var folder = Path.Combine(Path.GetTempPath(), "pdftoppm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var output = Path.Combine(folder, "page");
                Run("pdftoppm", $"{page.Document.Options}-cropbox -f {page.Number} -l {page.Number} -singlefile -scale-to-x {(page.Turned ? size_y : size_x)} -scale-to-y {(page.Turned ? size_x : size_y)} {Quote(page.Document.Path)} {Quote(output)}");
                // Binary PPM: "P6", width, height, maximum value (255), one whitespace byte, then R G B bytes.
                var ppm = File.ReadAllBytes(output + ".ppm");
                var header = new int[3];
                var at = 2;
                for (var field = 0; field < 3; field++)
                {
                    while (char.IsWhiteSpace((char)ppm[at])) at++;
                    while (char.IsDigit((char)ppm[at])) header[field] = header[field] * 10 + ppm[at++] - '0';
                }
                at++;
                int width = header[0], height = header[1];
                int x1 = Math.Max(0, -start_x), x2 = Math.Min(width, bitmap.Width - start_x);
                if (x2 <= x1) return;
                var row = new byte[(x2 - x1) * 4];
                for (var y = Math.Max(0, -start_y); y < Math.Min(height, bitmap.Height - start_y); y++)
                {
                    for (var x = x1; x < x2; x++)
                    {
                        var source = at + (y * width + x) * 3;
                        var target = (x - x1) * 4;
                        row[target] = ppm[source + 2]; row[target + 1] = ppm[source + 1]; row[target + 2] = ppm[source]; row[target + 3] = 255;
                    }
                    Marshal.Copy(row, 0, bitmap.Buffer + (start_y + y) * bitmap.Stride + (start_x + x1) * 4, row.Length);
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => bitmap.Stride;

        public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => bitmap.Buffer;

        public static void FPDFBitmapDestroy(FpdfBitmapT bitmap)
        {
            Marshal.FreeHGlobal(bitmap.Buffer);
            bitmap.Buffer = IntPtr.Zero;
        }

        private static IntPtr NewHandle() => new(Interlocked.Increment(ref handles));

        /// <summary>Runs a poppler tool and returns what it printed; a failure exit throws InvalidOperationException.</summary>
        private static string Run(string tool, string arguments)
        {
            var start = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            start.EnvironmentVariables["LC_ALL"] = "C";
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(tool + ": " + error.Result.Trim());
            return output;
        }

        private static string Quote(string argument) => "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
