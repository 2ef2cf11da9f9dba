// Stand-in for the TesseractOCR package (a .NET wrapper around the native Tesseract library), which
// is not served here. It holds only the members FatturaPA.App calls and hands the work on to Debian's
// `tesseract` command (packages tesseract-ocr, tesseract-ocr-ita, -deu, -fra, -spa): Process runs it
// on the image writing its text and TSV outputs, and reads the TSV into blocks, paragraphs, lines and
// words with their boxes and confidences.
using System.Diagnostics;
using System.Globalization;
using TesseractOCR.Enums;
using TesseractOCR.Layout;

namespace TesseractOCR.Enums
{
    /// <summary>Values are tesseract's --oem numbers.</summary>
    public enum EngineMode { LstmOnly = 1 }

    /// <summary>Values are tesseract's --psm numbers.</summary>
    public enum PageSegMode { Auto = 3 }
}

namespace TesseractOCR.Pix
{
    public sealed class Image : IDisposable
    {
        private Image(string path) { Path = path; }

        internal string Path { get; }

        public static Image LoadFromFile(string filename) => new(System.IO.Path.GetFullPath(filename));

        public void Dispose() { }
    }
}

namespace TesseractOCR.Layout
{
    public sealed class Block { public List<Paragraph> Paragraphs { get; } = new(); }

    public sealed class Paragraph { public List<TextLine> TextLines { get; } = new(); }

    public sealed class TextLine { public List<Word> Words { get; } = new(); }

    public sealed class Word
    {
        internal Word(string text, Rect? boundingBox) { Text = text; BoundingBox = boundingBox; }

        public string Text { get; }

        public Rect? BoundingBox { get; }
    }
}

namespace TesseractOCR
{
    /// <summary>Box in image pixels: X1/X2 left and right edges, Y2 the bottom edge.</summary>
    public readonly struct Rect
    {
        internal Rect(int x1, int y2, int x2) { X1 = x1; Y2 = y2; X2 = x2; }

        public int X1 { get; }

        public int Y2 { get; }

        public int X2 { get; }
    }

    public sealed class Page : IDisposable
    {
        internal Page(string text, float meanConfidence, List<Block> layout) { Text = text; MeanConfidence = meanConfidence; Layout = layout; }

        public string Text { get; }

        /// <summary>Mean of the word confidences, from 0 to 1.</summary>
        public float MeanConfidence { get; }

        public List<Block> Layout { get; }

        public void Dispose() { }
    }

    public sealed class Engine : IDisposable
    {
        private readonly string options;

        /// <param name="dataPath">Folder holding the LANG.traineddata files (tesseract's --tessdata-dir).</param>
        /// <param name="language">Languages joined by '+', as tesseract's -l takes them.</param>
        public Engine(string dataPath, string language, EngineMode engineMode, IEnumerable<string>? configFiles = null, IDictionary<string, object>? initialOptions = null)
        {
            options = $"--tessdata-dir {Quote(Path.GetFullPath(dataPath))} -l {Quote(language)} --oem {(int)engineMode}"
                + string.Concat((initialOptions ?? new Dictionary<string, object>()).Select(option => " -c " + Quote(option.Key + "=" + Convert.ToString(option.Value, CultureInfo.InvariantCulture))))
                + string.Concat((configFiles ?? Array.Empty<string>()).Select(config => " " + Quote(config)));
        }

        public Page Process(Pix.Image image, PageSegMode pageSegMode)
        {
            var folder = Path.Combine(Path.GetTempPath(), "tesseract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var output = Path.Combine(folder, "page");
                var start = new ProcessStartInfo("tesseract", $"{Quote(image.Path)} {Quote(output)} --psm {(int)pageSegMode} -c tessedit_create_txt=1 -c tessedit_create_tsv=1 {options}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var process = System.Diagnostics.Process.Start(start)!)
                {
                    var error = process.StandardError.ReadToEndAsync();
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
                }
                var layout = new List<Block>();
                var confidences = new List<double>();
                // Columns: level page_num block_num par_num line_num word_num left top width height conf text;
                // levels 2 to 5 open a block, a paragraph, a line and a word, in reading order.
                foreach (var row in File.ReadAllLines(output + ".tsv").Skip(1).Select(line => line.Split('\t')).Where(row => row.Length >= 11))
                {
                    switch (row[0])
                    {
                        case "2": layout.Add(new Block()); break;
                        case "3": layout[layout.Count - 1].Paragraphs.Add(new Paragraph()); break;
                        case "4": var paragraphs = layout[layout.Count - 1].Paragraphs; paragraphs[paragraphs.Count - 1].TextLines.Add(new TextLine()); break;
                        case "5":
                            var lines = layout[layout.Count - 1].Paragraphs[layout[layout.Count - 1].Paragraphs.Count - 1].TextLines;
                            var box = row.Skip(6).Take(4).Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray();
                            lines[lines.Count - 1].Words.Add(new Word(row.Length > 11 ? row[11] : string.Empty, new Rect(box[0], box[1] + box[3], box[0] + box[2])));
                            confidences.Add(double.Parse(row[10], CultureInfo.InvariantCulture));
                            break;
                    }
                }
                return new Page(File.ReadAllText(output + ".txt"), confidences.Count == 0 ? 0f : (float)(confidences.Average() / 100d), layout);
            }
            finally { Directory.Delete(folder, true); }
        }

        public void Dispose() { }

        private static string Quote(string argument) => "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
