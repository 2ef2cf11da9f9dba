/*
 * Renders a work-progress statement (SAL) for a contract as a paginated PDF at the given path. Two
 * local functions share the captured graphics, y and page state: PageText starts a page with
 * header and footer and resets y, while T word-wraps text and draws it, calling PageText when y
 * passes 775. The body lists header details, two lines for each SAL row matched to its contract
 * row by code, totals and notes, then closing notices, and the file is saved last.
 */
using FatturaPA.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FatturaPA.App;

public static class WorkProgressPdf
{
    public static void Generate(WorkContract contract, WorkSal sal, decimal available, string path)
    {
        // Resolving the full path first makes a bare file name yield the current directory rather
        // than an empty folder name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var document = new PdfDocument();
        document.Info.Creator = "FatturaPA VALUTAZIONE";
        document.Info.Title = "SAL " + sal.Number + " - " + contract.Number;
        // The font resolver is process-wide, so one that is already installed is kept.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        var body = new XFont("Segoe UI", 10);
        var bold = new XFont("Segoe UI", 10, XFontStyleEx.Bold);
        var title = new XFont("Segoe UI", 15, XFontStyleEx.Bold);
        // These locals are captured by PageText and T; graphics stays null until the first page
        // exists.
        XGraphics? graphics = null;
        var y = 0.0;
        var page = 0;
        // This must run before any T call, because T dereferences graphics.
        PageText();
        T($"SAL n. {sal.Number} del {sal.Date:dd/MM/yyyy}\n" + contract.Title, true);
        T("EMITTENTE: " + contract.Seller.Denominazione + "\nPIVA " + contract.Seller.PartitaIva);
        T("CLIENTE: " + contract.Customer.DisplayName + "\nPIVA " + contract.Customer.FiscalSummary);
        T(contract.Customer.Indirizzo + " - " + contract.Customer.CAP + " " + contract.Customer.Comune);
        if (contract.Cig.Length > 0 || contract.Cup.Length > 0) T("CIG " + contract.Cig + "\nCUP " + contract.Cup);
        if (contract.VariantNumber > 0) T("VARIANTE n. " + contract.VariantNumber + " del " + contract.VariantDate?.ToString("dd/MM/yyyy"), true);
        y += 12; T("DETTAGLIO AVANZAMENTO", true);
        foreach (var row in sal.Rows)
        {
            // Single throws if no contract row, or more than one, has the SAL row's code.
            var source = contract.Rows.Single(item => item.Code == row.Code);
            T(source.Description);
            T($"Committenza {row.Net:N2} EUR - avanzamento precedente {source.Rate:N2}% - cumulativo {source.Nature}", true);
        }
        y += 12; T($"Avanzamento cumulativo: {contract.Net:N2} EUR", true);
        // For example, a contract net of 5000 with 1200 available gives 3800.
        T($"Avanzamento precedente: {contract.Net - available:N2} EUR");
        T($"Imponibile del SAL: {sal.Net:N2} EUR", true);
        // A cancelled SAL does not reduce the residue: with 1000 available and a net of 300, this
        // shows 700, or 1000 if cancelled.
        T($"Disponibile residuo: {available - (sal.Cancelled ? 0 : sal.Net):N2} EUR", true);
        if (sal.Notes.Length > 0) T("Annotazioni: " + sal.Notes);
        y += 12; T("L'anteprima video e la stampa del documento espongono il marchio di valutazione.");
        T("Non costituisce fattura, documento commerciale ne' ricevuta fiscale.");
        T("Provvedimento 157008/2023 - 1.0.0.2 Trial");
        T("Generazione alle ");
        // Releases the last page's drawing context before writing; PageText releases the earlier
        // ones.
        graphics?.Dispose();
        document.Save(path);
        void PageText()
        {
            graphics?.Dispose();
            var p = document.AddPage();
            graphics = XGraphics.FromPdfPage(p);
            // The header advances y by 24 and 25, so body text starts at 94.
            y = 45;
            page++;
            graphics.DrawString("SAL CON FILIGRANA VALUTATIVA", title, XBrushes.Black, 40, y);
            y += 24;
            graphics.DrawString($"N. {sal.Number} del {sal.Date:dd/MM/yyyy} - fase {sal.Phase}" + (sal.Cancelled ? " - annullato" : string.Empty), bold, XBrushes.Black, 40, y);
            y += 25;
            // The footer sits at a fixed 810, below the 775 break threshold used by T.
            graphics.DrawString("FatturaPA VALUTAZIONE", body, XBrushes.Gray, 40, 810);
            graphics.DrawString("Pagina " + page, body, XBrushes.Gray, 480, 810);
        }
        void T(string text, bool emphasis = false)
        {
            var font = emphasis ? bold : body;
            // Stripping carriage returns lets CRLF text split on line feeds; every paragraph draws
            // a line, so an empty one leaves a blank row.
            foreach (var par in text.Replace("\r", string.Empty).Split('\n'))
            {
                var line = string.Empty;
                foreach (var token in par.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var pieces = new List<string>();
                    var cur = string.Empty;
                    // A token wider than 490 points is cut, character by character, into pieces
                    // that each fit.
                    foreach (var ch in token)
                    {
                        if (graphics!.MeasureString(cur + ch, font).Width > 490)
                        {
                            pieces.Add(cur);
                            cur = string.Empty;
                        }
                        cur += ch;
                    }
                    pieces.Add(cur);
                    foreach (var piece in pieces)
                    {
                        var candidate = line.Length == 0 ? piece : line + " " + piece;
                        // When adding the piece would overflow a non-empty line, that line is
                        // drawn and the piece starts the next one; on an empty line, the piece is
                        // placed whatever its width.
                        if (graphics!.MeasureString(candidate, font).Width > 490 && line.Length > 0)
                        {
                            if (y > 775) PageText();
                            graphics.DrawString(line, font, XBrushes.Black, 40, y);
                            y += 15;
                            line = piece;
                        }
                        else line = candidate;
                    }
                }
                if (y > 775) PageText();
                graphics!.DrawString(line, font, XBrushes.Black, 40, y);
                y += 15;
            }
        }
    }
}
