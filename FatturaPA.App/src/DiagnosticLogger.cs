/*
 * Appends timestamped lines to a log file under the application base directory and creates its
 * folder when needed.
 */
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>Best-effort diagnostics only.</summary>
public static class DiagnosticLogger
{
    private static readonly string _path = Path.Combine(Paths.BaseDir, StringTable.aph(624688304), StringTable.aph(624688315));
    /// <summary>
    /// Every exception is swallowed, so a failed write never reaches the caller.
    /// </summary>
    public static void Append(string message) { try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.AppendAllText(_path, $"{StringTable.aph(624591526)}{DateTime.Now.ToString(StringTable.aph(624688272))}{StringTable.aph(624591534)}{message}{Environment.NewLine}"); } catch { } }
    public static void Log(string message) => Append(message);
}
