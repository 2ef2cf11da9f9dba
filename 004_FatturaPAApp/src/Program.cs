using System.Diagnostics;
using FatturaPA.Storage;

namespace FatturaPA.App;

internal static class Program
{
    /// <summary>
    /// Starts on the company given as the first argument ("default" when none). Paths serves one
    /// company per process, so a company switch starts the program again on the chosen company.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Paths.InitializeCompany(args.Length > 0 ? args[0] : "default");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var form = new MainForm();
        Application.Run(form);
        if (form.RequestedCompanyId is { } next) Process.Start(Application.ExecutablePath, next);
    }
}
