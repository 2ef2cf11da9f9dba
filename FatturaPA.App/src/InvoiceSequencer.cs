/*
 * Tracks the highest invoice number issued per year and persists it as a JSON year-to-number map
 * in the state folder, or at a custom path. The constructor loads the file. RegisterIssued and the
 * bootstrap methods raise values and write them back. GetSuggestedNext and GetLastForYear only
 * read. A single lock guards the map and the file writes.
 */
namespace FatturaPA.App;

using System.Text.Json;

public class InvoiceSequencer
{
    private readonly string _persistPath;
    private readonly object _lock = new();
    /// <summary>
    /// Maps year to the highest number seen. A missing year counts as zero.
    /// </summary>
    private Dictionary<int, int> _lastByYear = [];

    public InvoiceSequencer(string? customPath = null)
    {
        var stateDir = FatturaPA.Storage.Paths.StateDir;
        Directory.CreateDirectory(stateDir);
        _persistPath = customPath ?? Path.Combine(stateDir, "last-invoice-number.json");
        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            if (File.Exists(_persistPath))
            {
                string json = File.ReadAllText(_persistPath);
                // A JSON null falls back to an empty map. Read or parse errors propagate to the
                // caller.
                _lastByYear = JsonSerializer.Deserialize<Dictionary<int, int>>(json) ?? new Dictionary<int, int>();
            }
        }
    }

    private void Save()
    {
        lock (_lock)
        {
            string json = JsonSerializer.Serialize(_lastByYear, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_persistPath, json);
        }
    }

    public (int suggestedNext, int year) GetSuggestedNext(DateTime date)
    {
        int year = date.Year;
        lock (_lock)
        {
            _lastByYear.TryGetValue(year, out int last);
            // Math.Max floors a stored negative at zero, so the suggestion is never below 1. With
            // 41 stored, it is 42.
            int suggested = Math.Max(0, last) + 1;
            return (suggested, year);
        }
    }

    public void RegisterIssued(int number, int year)
    {
        lock (_lock)
        {
            // Numbers only move upward: a lower or equal number changes nothing and skips the
            // write.
            if (!_lastByYear.TryGetValue(year, out int current) || number > current)
            {
                _lastByYear[year] = number;
                Save();
            }
        }
    }

    public int GetLastForYear(int year)
    {
        lock (_lock)
        {
            return _lastByYear.TryGetValue(year, out int last) ? last : 0;
        }
    }

    public void BootstrapFromFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

        // Takes the first run of digits, an underscore and a four-digit year that is not part of a
        // longer number. A name containing 7_ followed by a year gives number 7 for that year.
        var rx = new System.Text.RegularExpressions.Regex(@"(?<!\d)(\d+)_(\d{4})(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        var files = Directory.GetFiles(folder, "*.p7m", SearchOption.TopDirectoryOnly);

        lock (_lock)
        {
            foreach (var path in files)
            {
                var name = Path.GetFileName(path);
                var m = rx.Match(name);
                if (m.Success)
                {
                    if (int.TryParse(m.Groups[1].Value, out var number) && int.TryParse(m.Groups[2].Value, out var year))
                    {
                        if (!_lastByYear.TryGetValue(year, out var maxN) || number > maxN)
                        {
                            _lastByYear[year] = number;
                        }
                    }
                }
            }
            // The file is written once after the scan, even when nothing matched.
            Save();
        }
    }

    public void BootstrapAllYears()
    {
        var root = Path.Combine(FatturaPA.Storage.Paths.BaseDir, "Fatture");
        Directory.CreateDirectory(root);

        // Only subfolders whose name parses as an integer are scanned. Each one is merged through
        // BootstrapFromFolder, which keeps the per-year maximum.
        foreach (var dir in Directory.GetDirectories(root))
        {
            if (int.TryParse(Path.GetFileName(dir), out _))
            {
                BootstrapFromFolder(dir);
            }
        }
    }
}
