using FatturaPA.Storage;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FatturaPA.Tests;

/// <summary>
/// Points the program's data folders at a fresh temporary folder once per test run, before any
/// company is initialised, as Paths requires.
/// </summary>
internal static class TestRoots
{
    private static readonly string root = Setup();

    public static string Root => root;

    private static string Setup()
    {
        var folder = Path.Combine(Path.GetTempPath(), "fatturapa-tests-" + Guid.NewGuid().ToString("N"));
        Paths.ConfigureTestRoots(Path.Combine(folder, "global"), Path.Combine(folder, "documents"));
        Paths.InitializeCompany("default");
        // Mono's file dialog opens in the last folder it used, or in the desktop folder when that one is gone; a
        // missing desktop folder stops it on a message box, so the dialog tests would wait forever.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        return folder;
    }
}
