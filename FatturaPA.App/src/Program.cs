using System.Diagnostics;
using FatturaPA.Storage;

namespace FatturaPA.App;

internal static class Program
{
    /// <summary>
    /// Starts on the company given as the first argument ("default" when none). Paths serves one
    /// company per process, so a company switch starts the program again on the chosen company.
    /// "--pdf-layout[-ocr] input output" runs the PDF reading worker that ForeignPdfText starts.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] is "--pdf-layout" or "--pdf-layout-ocr")
            return ForeignPdfText.Worker(args[1], args[2], args[0] == "--pdf-layout-ocr", json: true);
        Paths.InitializeCompany(args.Length > 0 ? args[0] : "default");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var form = new MainForm();
        Application.Run(form);
        if (form.RequestedCompanyId is { } next) Process.Start(Application.ExecutablePath, next);
        return 0;
    }
}
