/*
 * Keeps each company's state on disk under folders that Paths resolves from the active company, so
 * InitializeCompany has to run first when a non-default company is used. JsonAppStorage reads and
 * saves JSON files and a line-per-entry invoice log, and it builds output file names.
 * InvoiceNumberSeries records the last invoice number per year and prefix and accepts only the
 * next number. Its writes are serialized through an exclusively opened gate file.
 * TransmissionFileSequence issues five-character base-36 values for XML names under a lock and a
 * machine-wide mutex, claims each value with a marker file and persists the last one.
 */
using System;
using System.IO;
using System.Linq;
namespace FatturaPA.Storage
{
  using System.Collections.Generic;
  
  using System.Text.RegularExpressions;
  
  using FatturaPA.Core;
  
  using System.Text.Json;
  
  using System;
  /// <summary>
  /// Static wrapper over one InvoiceNumberSeries. Its file path comes from Paths.StateDir when the
  /// class is initialized, so the active company must be set before first use; later company
  /// changes do not move it.
  /// </summary>
  public static class InvoiceNumberManager
  {
    private static readonly InvoiceNumberSeries Series = new InvoiceNumberSeries(Path.Combine(Paths.StateDir, "numerazione.json"));
    public static IReadOnlyList<String> GetKnownPrefixes() => Series.GetKnownPrefixes();
    public static String SelectedPrefix { get => Series.SelectedPrefix; }
    public static void SetPrefix(String prefix) => Series.SetPrefix(prefix);
    public static Int32 PeekNext(Int32 year, String prefix = "") => Series.PeekNext(year, prefix);
    public static Boolean TryCommit(Int32 number, Int32 year, String prefix = "") => Series.Commit(number, year, prefix);
    /// <summary>
    /// Parses text such as "FA-12/2024" into prefix FA, number 12 and year 2024, then commits it.
    /// Returns false if parsing fails or if 12 is not the next number of that series.
    /// </summary>
    public static Boolean TryCommitFromString(String value) => InvoiceNumberSeries.TryParse(value, out var p, out var n, out var y) && Series.Commit(n, y, p);
    public static void ResetYear(Int32 year) => Series.ResetYear(year);
  }
  /// <summary>
  /// Stores the last committed number per year: LastByYear holds the empty prefix and LastBySeries
  /// holds keys shaped "year|PREFIX". Every read reloads the file, so separate instances and
  /// processes see each other's commits.
  /// </summary>
  public sealed class InvoiceNumberSeries
  {
    private readonly String filePath;
    public InvoiceNumberSeries(String path) => filePath = Path.GetFullPath(path);
    /// <summary>
    /// Trims and upper-cases the prefix, and null becomes the empty prefix. More than 20
    /// characters, or anything other than letters, digits, underscore and hyphen, throws: " fa-1 "
    /// gives "FA-1", while "F A" throws.
    /// </summary>
    public static String NormalizePrefix(String prefix)
    {
      var normalized = (prefix ?? "").Trim().ToUpperInvariant();
      if (!Regex.IsMatch(normalized, "^[A-Z0-9_-]{0,20}$"))
        throw new ArgumentException("Serie fatture non valida.");
      return normalized;
    }
    /// <summary>
    /// The outs are reset first, so a failed parse leaves them empty and zero. "0007/2024" has no
    /// prefix part, so the prefix is "" and the number is 7 after leading zeros are dropped.
    /// Numbers below 1 and years outside 1900–9999 are rejected.
    /// </summary>
    public static Boolean TryParse(String text, out String prefix, out Int32 number, out Int32 year)
    {
      prefix = ""; number = year = 0;
      var match = Regex.Match((text ?? "").Trim().ToUpperInvariant(), @"^(?:([A-Z0-9_-]{0,20})[-/])?(?:N\s*)?0*(\d+)\s*/\s*(\d{4})(?:\b.*)?$");
      if (!match.Success || !Int32.TryParse(match.Groups[2].Value, out number) || number < 1 || !Int32.TryParse(match.Groups[3].Value, out year) || year < 1900 || year > 9999)
        return false;
      prefix = match.Groups[1].Value;
      return true;
    }
    /// <summary>
    /// A missing file gives a fresh state with no numbers, and a leading BOM is stripped before
    /// parsing. A file that parses to null, or lacks either dictionary, throws instead of being
    /// treated as empty, so numbering halts rather than restarting from 1.
    /// </summary>
    private SeriesState Load()
    {
      if (!File.Exists(filePath)) return new();
      var state = JsonSerializer.Deserialize<SeriesState>(File.ReadAllText(filePath).TrimStart('\uFEFF')) ?? throw new InvalidDataException("File numerazione non valido.");
      if (state.LastByYear == null || state.LastBySeries == null) throw new InvalidDataException("File numerazione non valido.");
      return state;
    }
    private static String SeriesKey(Int32 year, String prefix) => year + "|" + prefix;
    private static Int32 GetLast(SeriesState state, Int32 year, String prefix) => prefix == "" ? state.LastByYear.GetValueOrDefault(year) : state.LastBySeries.GetValueOrDefault(SeriesKey(year, prefix));
    public IReadOnlyList<String> GetKnownPrefixes()
    {
      var data= Load();
      // The result always contains the empty prefix and the selected one, even with no commits
      // under them. The set ignores case, so duplicates collapse.
      var values = new HashSet<String>(StringComparer.OrdinalIgnoreCase) { "", NormalizePrefix(data.SelectedPrefix) };
      foreach (var key in data.LastBySeries.Keys)
      {
        var parts = key.Split('|');
        // A key without exactly one '|', or with a year outside 1900–9999, makes the whole file
        // invalid.
        if (parts.Length != 2 || !Int32.TryParse(parts[0], out var year) || year < 1900 || year > 9999)throw new InvalidDataException("File numerazione non valido.");
        values.Add(NormalizePrefix(parts[1]));
      }
      return values.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public String SelectedPrefix => NormalizePrefix(Load().SelectedPrefix);
    /// <summary>
    /// Reserves nothing. With no entry this returns 0 + 1 = 1, and two callers can see the same
    /// number until one of them commits.
    /// </summary>
    public Int32 PeekNext(Int32 year, String prefix = "") => Math.Max(checked(GetLast(Load(), year, NormalizePrefix(prefix)) + 1), 1);
    public void SetPrefix(String prefix) { prefix = NormalizePrefix(prefix); Update(state => { state.SelectedPrefix = prefix; return true; }); }
    /// <summary>
    /// Accepts only the exact successor of the stored number. With last 7, committing 8 stores 8
    /// and returns true; committing 7 or 9 returns false and writes nothing.
    /// </summary>
    public Boolean Commit(Int32 number, Int32 year, String prefix = "")
    {
      prefix = NormalizePrefix(prefix);
      if (number < 1 || year < 1900 || year > 9999) return false;
      return Update(state =>
      {
        var key = SeriesKey(year, prefix);
        var accepted = checked(GetLast(state, year, prefix) + 1);
        if (number == accepted) { if (prefix == "") state.LastByYear[year] = number; else state.LastBySeries[key] = number; return true; }
        return false;
      });
    }
    /// <summary>
    /// Removes the year's unprefixed counter and every series key for that year, so numbering
    /// restarts at 1. The keys are copied with ToList first because the dictionary cannot change
    /// while it is being enumerated.
    /// </summary>
    public void ResetYear(Int32 year) => Update(state => { state.LastByYear.Remove(year); foreach (var key in state.LastBySeries.Keys.Where(k => int.Parse(k.Split('|')[0]) == year).ToList()) state.LastBySeries.Remove(key); return true; });
    /// <summary>
    /// Performs a read-modify-write while holding the .gate file open with FileShare.None, so a
    /// second updater's open fails until the first finishes. When change returns false, nothing is
    /// written.
    /// </summary>
    private Boolean Update(Func<SeriesState, Boolean> change)
    {
      var directory = Path.GetDirectoryName(filePath)!;
      Directory.CreateDirectory(directory);
      using var gate = new FileStream(filePath + ".gate", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      var data = Load();
      if (!change(data)) return false;
      // The new state goes to a unique, flushed temporary file that then replaces the real file,
      // and the previous version is kept as a .bak in the old folder. The finally block removes
      // the temporary file if it was not consumed.
      var temp = filePath + ".new." + Guid.NewGuid().ToString("N") + ".tmp";
      try
      {
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, data, new JsonSerializerOptions { WriteIndented = true }); stream.Flush(true); }
        if (File.Exists(filePath))
        {
          var old = Path.Combine(directory, "old");
          Directory.CreateDirectory(old);
          File.Replace(temp, filePath, Path.Combine(old, Guid.NewGuid().ToString("N") + ".bak"));
        }
        else File.Move(temp, filePath);
      }
      finally { if (File.Exists(temp)) File.Delete(temp); }
      return true;
    }
    private sealed class SeriesState { public Dictionary<Int32, Int32> LastByYear { get; set; } = new(); public Dictionary<String, Int32> LastBySeries { get; set; } = new(); public String SelectedPrefix { get; set; } = String.Empty; }
  }
  /// <summary>
  /// The company, client and PEC loaders create the base folders and return defaults when a file is
  /// missing or deserializes to null; parse errors propagate. Each saver rewrites the whole file,
  /// writing defaults in place of a null argument.
  /// </summary>
  public sealed class JsonAppStorage : IAppStorage
  {
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    public Company LoadCompany() { Paths.Ensure(); return File.Exists(Paths.CompanyJson) ? JsonSerializer.Deserialize<Company>(File.ReadAllText(Paths.CompanyJson), JsonOptions) ?? new() : new(); }
    public void SaveCompany(Company c) { Paths.Ensure(); File.WriteAllText(Paths.CompanyJson, JsonSerializer.Serialize(c ?? new(), JsonOptions), System.Text.Encoding.UTF8); }
    public List<Client> LoadClients() { Paths.Ensure(); return File.Exists(Paths.ClientsJson) ? JsonSerializer.Deserialize<List<Client>>(File.ReadAllText(Paths.ClientsJson), JsonOptions) ?? new() : new(); }
    public void SaveClients(List<Client> clients) { Paths.Ensure(); File.WriteAllText(Paths.ClientsJson, JsonSerializer.Serialize(clients ?? new(), JsonOptions), System.Text.Encoding.UTF8); }
    /// <summary>
    /// The fallback PecSettings here and in SavePec use the same arguments, so a missing file and a
    /// saved null read back the same.
    /// </summary>
    public FatturaPA.Pec.PecSettings LoadPec() { Paths.Ensure(); return File.Exists(Paths.PecJson) ? JsonSerializer.Deserialize<FatturaPA.Pec.PecSettings>(File.ReadAllText(Paths.PecJson), JsonOptions) ?? new(string.Empty, 465, true, string.Empty, string.Empty, null) : new(string.Empty, 465, true, string.Empty, string.Empty, null); }
    public void SavePec(FatturaPA.Pec.PecSettings s) { Paths.Ensure(); File.WriteAllText(Paths.PecJson, JsonSerializer.Serialize(s ?? new(string.Empty, 465, true, string.Empty, string.Empty, null), JsonOptions), System.Text.Encoding.UTF8); }
    public List<InvoiceLog> LoadInvoices()
    {
      Paths.Ensure();
      var list = new List<InvoiceLog>();
      if (!File.Exists(Paths.InvoiceLog)) return list;
      foreach (var lineRaw in File.ReadAllLines(Paths.InvoiceLog, System.Text.Encoding.UTF8))
      {
        var line = lineRaw.Trim();
        if (string.IsNullOrWhiteSpace(line)) continue;
        // A line that fails to parse is skipped silently, so one damaged entry does not hide the
        // rest of the log.
        try { var entry = JsonSerializer.Deserialize<InvoiceLog>(line, JsonOptions); if (entry != null) list.Add(entry); } catch { }
      }
      return list;
    }
    public void AppendInvoice(InvoiceLog inv)
    {
      Paths.Ensure();
      // One entry per line: LoadInvoices reads the log line by line.
      var json = JsonSerializer.Serialize(inv, new JsonSerializerOptions(JsonOptions) { WriteIndented = false });
      File.AppendAllText(Paths.InvoiceLog, json + Environment.NewLine, System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// The name is the transmitter id, '_' and a five-character sequence value, for example IT123_
    /// followed by the value, or NoIVA_ when there is no VAT number. Each call advances the
    /// persistent sequence, so two calls for one invoice give two names. TransmissionFileSequence
    /// reads back the part after the last '_'.
    /// </summary>
    public string GetXmlOutputPath(string numero, DateTime data)
    {
      Paths.Ensure();
      var dir = Paths.OutDir(data.Year);
      Directory.CreateDirectory(dir);
      var piva = (LoadCompany()?.PartitaIva ?? string.Empty).Trim();
      var transmitterId = string.IsNullOrWhiteSpace(piva) ? "NoIVA" : "IT" + piva;
      var progressive = ProgressivoInvioManager.Next();

      return Path.Combine(dir, $"{transmitterId}_{progressive}.xml");
    }
    public string GetPdfOutputPath(string numero, DateTime data)
    {
      Paths.Ensure();
      var dir = Paths.OutDir(data.Year);
      Directory.CreateDirectory(dir);
      var piva = (LoadCompany()?.PartitaIva ?? string.Empty).Trim();
      var transmitterId = string.IsNullOrWhiteSpace(piva) ? "NoIVA" : "IT" + piva;
      // Characters such as / and : are removed, so number 12/2024 becomes IT123_122024.pdf. Only
      // an empty result falls back to the date: day 40 at hour 10 gives (40 × 24 + 10) % 100000 =
      // 970, written as 000970.
      var numericSource = System.Text.RegularExpressions.Regex.Replace(numero ?? string.Empty, @"[\\/:*?""<>|]", string.Empty);
      if (string.IsNullOrEmpty(numericSource)) numericSource = ((data.DayOfYear * 24 + data.Hour) % 100000).ToString("D6");
      return Path.Combine(dir, $"{transmitterId}_{numericSource}.pdf");
    }
  }
  /// <summary>
  /// The "default" id uses the root itself; any other id must be a 32-hex-digit GUID and maps to
  /// root/companies/id. Roots default to FatturaPA_Full under ApplicationData and MyDocuments.
  /// </summary>
  public static class Paths
  {
    private static String globalRootOverride;
    private static String documentsRootOverride;
    private static Boolean initialized;
    private static String activeCompanyId = "default";
    /// <summary>
    /// Must run before InitializeCompany, after which it throws, so test roots cannot change under
    /// an active company.
    /// </summary>
    internal static void ConfigureTestRoots(String globalRoot, String documentsRoot)
    {
      if (initialized) throw new InvalidOperationException();
      globalRootOverride = Path.GetFullPath(globalRoot);
      documentsRootOverride = Path.GetFullPath(documentsRoot);
    }
    public static String GlobalDir => globalRootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FatturaPA_Full");
    public static String ActiveCompanyId { get => activeCompanyId; private set => activeCompanyId = value; }
    public static String CompanyDirectory(String root, String id)
    {
      if (id == "default") return root;
      if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Identificativo azienda non valido.");
      return Path.Combine(root, "companies", id);
    }
    /// <summary>
    /// The id is validated first, because CompanyDirectory throws for a bad one. After that the
    /// process is fixed to this company: repeating the same id is allowed, and a different id
    /// throws.
    /// </summary>
    public static void InitializeCompany(String id)
    {
      CompanyDirectory(GlobalDir, id);
      if (initialized && ActiveCompanyId != id) throw new InvalidOperationException("L'azienda attiva è già stata inizializzata.");
      ActiveCompanyId = id; initialized = true;
    }
    public static String BaseDir => CompanyDirectory(GlobalDir, ActiveCompanyId);
    public static String DocumentsDir => CompanyDirectory(documentsRootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FatturaPA_Full"), ActiveCompanyId);
    public static String StateDir => Path.Combine(BaseDir, "data");
    public static String OutDir(Int32 year) => Path.Combine(BaseDir, "xml", year.ToString());
    public static String CompanyJson => Path.Combine(StateDir, "company.json");
    public static String ClientsJson => Path.Combine(StateDir, "clients.json");
    public static String PecJson => Path.Combine(StateDir, "pec.json");
    public static String InvoiceLog => Path.Combine(StateDir, "invoices.jsonl");
    public static String LocalVersions => Directory.CreateDirectory(Path.Combine(BaseDir, "versioni")).FullName;
    public static void Ensure() { Directory.CreateDirectory(BaseDir); Directory.CreateDirectory(Path.Combine(BaseDir, "xml")); Directory.CreateDirectory(StateDir); }
  }
  public static class ProgressivoInvioManager
  {
    public static String LastOrNext() => TransmissionFileSequence.LastOrNext();
    public static String Next() => TransmissionFileSequence.Next();
  }
  /// <summary>
  /// A value is claimed by creating an empty marker file named after it in
  /// transmission-sequence-backups, and values already used as XML name suffixes are skipped. The
  /// last value is then saved to transmission_sequence.json as version 3.
  /// </summary>
  public static class TransmissionFileSequence
  {
    public const String FilePrefix = "W";
    private static String lastValue;
    private static String lastStateDir;
    private static readonly Object Sync = new();
    /// <summary>
    /// Returns the value cached by this process's last Next call when the state directory is
    /// unchanged; otherwise it draws a new value. Next re-enters the Sync lock, which Monitor
    /// allows.
    /// </summary>
    public static String LastOrNext()
    {
      lock (Sync)
      {
        return lastStateDir == Paths.StateDir && lastValue is not null ? lastValue : Next();
      }
    }
    /// <summary>
    /// Reads five characters of 0-9A-Z as a base-36 number: "00010" is 36 and "0000Z" is 35.
    /// </summary>
    private static Int32 Decode(String text)
    {
      if (!System.Text.RegularExpressions.Regex.IsMatch(text, "^[0-9A-Z]{5}$")) throw new InvalidDataException("Sequenza trasmissione non valida.");
      var value = 0; foreach (var ch in text) value = (value * 36) + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(ch);
      return value;
    }
    /// <summary>
    /// The inverse of Decode, always five characters with leading zeros, so 36 becomes "00010".
    /// </summary>
    private static String Encode(Int32 value)
    {
      var chars = new Char[5];
      for (var index = 4; index >= 0; index--)
      {
        chars[index] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[value % 36];
        value /= 36;
      }
      return new String(chars);
    }
    public static String Next()
    {
      lock (Sync)
      {
        var directory = Path.GetFullPath(Paths.StateDir);
        Directory.CreateDirectory(directory);
        // The mutex name comes from a SHA-256 of the upper-cased full state path, so all processes
        // on the machine that use the same directory share one mutex.
        var identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(directory.ToUpperInvariant())));
        using var lockGate = new System.Threading.Mutex(false, "FatturaPA_TransmissionSequence_" + identity);
        var locked = false;
        try
        {
          // Waits up to 10 seconds and then fails with IOException. A mutex left behind by a
          // process that died while holding it counts as acquired.
          try { locked = lockGate.WaitOne(TimeSpan.FromSeconds(10)); }
          catch (System.Threading.AbandonedMutexException) { locked = true; }
          if (!locked) throw new IOException("Sequenza trasmissione già in uso da un'altra istanza.");
          var path = Path.Combine(directory, "transmission_sequence.json");
        var backupDir = Path.Combine(directory, "transmission-sequence-backups");
        Directory.CreateDirectory(backupDir);
        var legacy = false;
        var migrationSource = 0;
        int n;
        if (File.Exists(path))
        {
          using var doc = JsonDocument.Parse(File.ReadAllText(path));
          var root = doc.RootElement;
          var version = root.GetProperty("version").GetInt32();
          migrationSource = version;
          var currentValue = Decode(root.GetProperty("value").GetString() ?? string.Empty);
          // A version 3 file must name TrasmissioneFile and hold a value in [53747712, 55427328),
          // and the next candidate is that value plus one.
          if (version == 3)
          {
            if (root.GetProperty("kind").GetString() != "TrasmissioneFile" || currentValue < 53747712 || currentValue >= 55427328) throw new InvalidDataException("Sequenza trasmissione v3 non valida.");
            n = currentValue + 1;
          }
          else if (version == 1)
          {
            // A version 1 file continues from its value only if it lies in the version 3 range;
            // otherwise it starts at the lower bound. Versions 1 and 2 both go through the legacy
            // scan below.
            n = currentValue >= 53747712 && currentValue < 55427328 ? currentValue + 1 : 53747712;
            legacy = true;
          }
          else if (version == 2)
          {
            // Version 2 values are checked against their own range but not reused, so numbering
            // restarts at the version 3 lower bound.
            if (root.GetProperty("kind").GetString() != "ProgressivoInvio" || currentValue < 25194240 || currentValue >= 26873856) throw new InvalidDataException("Sequenza legacy non valida.");
            n = 53747712;
            legacy = true;
          }
          else throw new InvalidDataException("Versione sequenza trasmissione non supportata.");
        }
        else { n = 53747712; legacy = true; }
        var outputRoot = Path.Combine(Paths.BaseDir, "xml");
        // Collects the part after the last '_' of each .xml name under the xml folder, which is
        // the shape GetXmlOutputPath produces. Reparse points are skipped.
        var existing = !Directory.Exists(outputRoot)
            ? new HashSet<String>(StringComparer.OrdinalIgnoreCase)
            : Directory.EnumerateFiles(outputRoot, "*.xml", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
                .Select(Path.GetFileNameWithoutExtension).Select(x => x!.Substring(x.LastIndexOf('_') + 1)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // After a migration or a missing state file, the start is raised above the highest value
        // claimed by a marker file or used by an XML name starting with FilePrefix.
        if (legacy)
        {
          var used = Directory.EnumerateFiles(backupDir, "*.json").Select(p => Regex.IsMatch(Path.GetFileNameWithoutExtension(p), @"^[0-9A-Z]{5}$") ? Decode(Path.GetFileNameWithoutExtension(p)) : 0);
          var existingValues = existing.Where(x => x.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(x, "^[0-9A-Z]{5}$")).Select(Decode);
          var maximum = used.Concat(existingValues).Where(x => x >= 53747712).DefaultIfEmpty(53747711).Max();
          n = Math.Max(n, maximum + 1);
          // When no earlier claim exists, the first value is drawn at random from [53747712,
          // 54167616).
          if (maximum < 53747712 && n == 53747712) n = System.Security.Cryptography.RandomNumberGenerator.GetInt32(53747712, 54167616);
          var oldFile = path + ".v" + migrationSource + ".json";
          // Keeps a copy of the old state file, such as transmission_sequence.json.v1.json, once
          // before it is overwritten.
          if (File.Exists(path) && !File.Exists(oldFile)) File.Copy(path, oldFile);
        }
        while (n < 55427328)
        {
          var value = Encode(n++);
          // Used or already reserved values are skipped. The CreateNew marker then claims the
          // value, and it throws if that file appeared in the meantime.
          if (existing.Contains(value) || File.Exists(Path.Combine(backupDir, value + ".json")))
            continue;
          using (var guard = new FileStream(Path.Combine(backupDir, value + ".json"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
            guard.Flush(true);
          // The state goes to a unique write-through temporary file that is then moved over the
          // real file, so the real file is replaced only by fully flushed content.
          var temp = path + ".new." + Guid.NewGuid().ToString("N") + ".tmp";
          try
          {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { using (var json = new Utf8JsonWriter(stream)) { json.WriteStartObject(); json.WriteNumber("version", 3); json.WriteString("kind", "TrasmissioneFile"); json.WriteString("value", value); json.WriteEndObject(); json.Flush(); } stream.Flush(true); }
            File.Move(temp, path, true);
          }
          finally { if (File.Exists(temp)) File.Delete(temp); }
          // The cache lets LastOrNext return this same value without consuming another.
          lastStateDir = Paths.StateDir; lastValue = value;
          return value;
        }
        throw new InvalidOperationException("Sequenza trasmissione esaurita.");
      }
      finally { if (locked) lockGate.ReleaseMutex(); }
    }
    }
  }
}
