namespace FatturaPA.App;

/// <summary>Which failures a dialog handles itself: all of them, unless a debugger is attached.</summary>
public static class ExceptionPolicy
{
    public static bool IsExpected => !System.Diagnostics.Debugger.IsAttached;
}

/// <summary>Picks the signed file (.p7m) produced by the user's signing software for an invoice.</summary>
public static class Verifier
{
    /// <summary>Returns the bytes of the chosen file, or null when the choice is cancelled.</summary>
    public static byte[]? Run(string xmlPath)
    {
        using var dialog = new OpenFileDialog { Filter = "Fattura firmata (*.p7m)|*.p7m", InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(xmlPath)), FileName = Path.GetFileName(xmlPath) + ".p7m" };
        return dialog.ShowDialog() == DialogResult.OK ? File.ReadAllBytes(dialog.FileName) : null;
    }
}
