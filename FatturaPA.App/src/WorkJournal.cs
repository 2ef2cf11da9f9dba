/*
 * Keeps an append-only chain of JSON entries, one file per entry in a folder, plus an index file
 * beside that folder holding the entry count and the hash of the last file. Read checks the whole
 * chain, including sequence numbers, each entry's PreviousHash, the file count and the head hash,
 * and throws UserActionException on any mismatch. Append first reads and validates the chain,
 * compares the caller's expected head, then writes the entry and the index through a temporary
 * file.
 */
using System.Text.Json;

namespace FatturaPA.App;

public sealed class WorkJournal<T> where T : IWorkJournalEntry
{
    private readonly string root;

    public WorkJournal(string root)
    {
        this.root = root;
    }

    /// <summary>
    /// The index sits outside the folder, so the "*.json" count in Read sees only entry files.
    /// </summary>
    public string IndexPath => root + ".index.json";
    /// <summary>
    /// For example, entry 7 is stored as 000007.json.
    /// </summary>
    public string PathFor(int n) => Path.Combine(root, n.ToString("000000") + ".json");

    public List<T> Read()
    {
        string index = IndexPath;
        if (!Directory.Exists(root))
        {
            // An index with no folder means the entries were removed after being written.
            if (File.Exists(index)) throw new UserActionException("Registro di lavorazione mancante");
            return [];
        }
        var files = Directory.GetFiles(root, "*.json").ToList();
        if (!File.Exists(index))
        {
            // A folder with no entries and no index is left by a first append that failed.
            if (files.Count == 0) return [];
            throw new UserActionException("Indice del registro mancante");
        }
        var manifest = JsonSerializer.Deserialize<JournalIndex>(File.ReadAllText(index)) ?? throw new UserActionException("Indice non leggibile");
        // Any extra or missing .json file in the folder makes the count differ from the index.
        if (manifest.Count < 1 || files.Count != manifest.Count) throw new UserActionException("Sequenza del registro incompleta");
        string previousHash = string.Empty;
        var result = new List<T>();
        for (int expected = 1; expected <= manifest.Count; expected++)
        {
            string path = PathFor(expected);
            if (!File.Exists(path)) throw new UserActionException("Sequenza del registro incompleta");
            var item = JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new UserActionException("Registro non leggibile");
            // The first entry must carry an empty PreviousHash, and every later entry must carry
            // the hash of the file before it.
            if (item.Sequence != expected || item.PreviousHash != previousHash) throw new UserActionException("Registro spezzato");
            result.Add(item);
            previousHash = InvoiceArchive.FileHash(path);
        }
        // The head file's hash must equal the indexed hash; nothing else covers changes to the
        // last entry.
        if (previousHash != manifest.Hash) throw new UserActionException("Indice del registro non corrispondente");
        return result;
    }

    /// <summary>
    /// An empty journal gives an empty string, which is the head that Append expects for a first
    /// entry.
    /// </summary>
    public string Hash() => Read().Count is var count && count > 0 ? InvoiceArchive.FileHash(PathFor(count)) : string.Empty;

    public void Append(T value, string expectedHead)
    {
        var items = Read();
        string actual = items.Count == 0 ? string.Empty : InvoiceArchive.FileHash(PathFor(items.Count));
        // A caller holding a stale head, for example after another append since it read, is
        // rejected here.
        if (actual != expectedHead) throw new UserActionException("Registro modificato");
        value.Sequence = items.Count + 1;
        value.PreviousHash = actual;
        Directory.CreateDirectory(root);
        string path = PathFor(value.Sequence);
        string pending = Path.Combine(root, Guid.NewGuid().ToString() + ".pending");
        try
        {
            File.WriteAllText(pending, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            // Move without overwrite throws if the entry file already exists, so an existing entry
            // is never replaced.
            File.Move(pending, path);
            try
            {
                // The pending name can be reused for the index because the previous Move took that
                // file away.
                File.WriteAllText(pending, JsonSerializer.Serialize(new JournalIndex { Count = value.Sequence, Hash = InvoiceArchive.FileHash(path) }));
                File.Move(pending, IndexPath, true);
            }
            catch
            {
                // Removing the new entry keeps the file count equal to the old index, so later
                // reads still pass.
                File.Delete(path);
                throw;
            }
        }
        finally
        {
            // Deletes a temporary file left behind when a write or a move threw.
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    private sealed class JournalIndex
    {
        public int Count { get; set; }
        public string Hash { get; set; } = string.Empty;
    }
}
