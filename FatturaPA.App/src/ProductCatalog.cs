using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>
/// The product catalog: a JSON array of objects, one per product, kept as read so that a
/// save or a delete rewrites only the element it touches. Writes go through a temporary
/// file beside the catalog, the replaced file being kept in "originals", and are refused
/// when the file changed since it was read.
/// </summary>
public sealed class ProductCatalog
{
    /// <summary>
    /// Case-insensitive reading lets stored members bind even when their names differ in case from
    /// the properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private readonly string _path;
    private JsonArray _original = [];
    private string? _originalHash;
    private bool _loaded;

    /// <summary>
    /// The products of the catalog, in the order of the file; a slot is the number of a
    /// position in this list.
    /// </summary>
    public List<CatalogProduct> Products { get; private set; } = [];

    public ProductCatalog(string? path = null)
    {
        _path = path ?? Path.Combine(Paths.StateDir, "catalog.json");
    }

    /// <summary>Reads the catalog file again; the record keeps the old tree on failure.</summary>
    public void Load()
    {
        // Cleared first, so if reading or parsing throws, Save and Delete refuse to run until a
        // Load succeeds.
        _loaded = false;
        byte[]? source = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        // A missing file reads as an empty catalog. A leading byte-order mark is removed before
        // parsing.
        string text = source is null ? "[]" : System.Text.Encoding.UTF8.GetString(source).TrimStart('\uFEFF');

        var tree = JsonNode.Parse(text) as JsonArray
            ?? throw new InvalidDataException("Il catalogo prodotto deve essere un array di oggetti.");
        var products = tree.Select(node => JsonSerializer.Deserialize<CatalogProduct>(node!.ToJsonString(), Options)
                ?? throw new InvalidDataException("Un elemento del catalogo prodotto è vuoto."))
            .ToList();
        // Assigned only once every element has deserialized, so a bad element leaves the previous
        // tree and products in place.
        _original = tree;
        Products = products;
        // Null records that no file existed. WriteSafely compares the file's current hash against
        // this before writing.
        _originalHash = source is null ? null : InvoiceArchive.Hash(source);
        _loaded = true;
    }

    /// <summary>
    /// Writes the product to the slot of index, or as a new product when index is none, and
    /// reads the catalog again. Members of the stored element that the product does not
    /// write are kept.
    /// </summary>
    public void Save(int? index, CatalogProduct product)
    {
        EnsureLoaded();
        product.Validate();
        // A null index fails both comparisons, so it passes this check and means a new product.
        if (index < 0 || index >= Products.Count)
        {
            throw new InvalidOperationException("L'indice del catalogo prodotto non esiste.");
        }

        // Empty codes may repeat. The product's own slot is skipped, and the comparison is ordinal
        // and case-sensitive.
        if (product.Code.Length > 0 && Products.Where((_, slot) => slot != index).Any(item => item.Code == product.Code))
        {
            throw new InvalidOperationException("Il catalogo prodotto non può avere lo stesso codice su due prodotti.");
        }

        // Works on a copy, so the tree as read stays unchanged if the write fails.
        JsonArray tree = (JsonArray)_original.DeepClone();
        var target = index is { } i ? (JsonObject)tree[i]! : [];
        var incoming = (JsonObject)JsonSerializer.SerializeToNode(product, Options)!;
        foreach (var (key, value) in incoming)
        {
            // A stored member whose name differs from an incoming one only in case is dropped, so
            // the element never holds both. A stored "code" and an incoming "Code" leave only
            // "Code".
            foreach (string name in target.Where(member =>
                member.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && member.Key != key).Select(member => member.Key).ToList())
            {
                target.Remove(name);
            }
            // DeepClone is needed because a node that already belongs to incoming cannot take a
            // second parent.
            target[key] = value?.DeepClone();
        }
        if (index is null)
        {
            tree.Add(target);
        }
        WriteSafely(tree);
    }

    /// <summary>
    /// Removes the product from the catalog file at the row, keeping every other element
    /// where it is, and reads the catalog again; a slot not in the file cannot be deleted.
    /// </summary>
    public void Delete(int index)
    {
        EnsureLoaded();
        if (index < 0 || index >= Products.Count)
        {
            throw new InvalidOperationException("Il prodotto non è presente.");
        }

        JsonArray tree = (JsonArray)_original.DeepClone();
        // Later elements move down one slot, so their slot numbers change after the reload.
        tree.RemoveAt(index);
        WriteSafely(tree);
    }

    private void EnsureLoaded()
    {
        if (!_loaded)
        {
            throw new InvalidOperationException("Il catalogo prodotto non è stato letto.");
        }
    }

    /// <summary>
    /// Writes the array beside the catalog and swaps it over the catalog in one Replace, or
    /// moves it over a catalog that does not exist; reads the catalog again at the end. The
    /// original is checked against its hash first.
    /// </summary>
    private void WriteSafely(JsonArray tree)
    {
        // Refused when the file appeared, disappeared or changed since Load. If it was absent then
        // and is absent now, the write goes ahead.
        string? now = File.Exists(_path) ? InvoiceArchive.FileHash(_path) : null;
        if (now != _originalHash)
        {
            throw new InvalidOperationException("Il catalogo prodotto è stato modificato all'esterno: rileggilo.");
        }

        string directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the catalog's directory, so File.Replace and File.Move stay
        // on one volume.
        string temp = Path.Combine(directory, $".salva-prodotto.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, tree, Options);
                // Forces the bytes to disk before the temporary file takes the catalog's place.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(_path))
            {
                string backups = Path.Combine(directory, "originals");
                Directory.CreateDirectory(backups);
                // The timestamp and GUID keep every backup name unique, so each save keeps the
                // file it replaced.
                File.Replace(temp, _path, Path.Combine(backups, $".salva-prodotto.{DateTime.Now:yyyyMMddHHmmssfff}.{Guid.NewGuid():N}.bak"));
            }
            else
            {
                File.Move(temp, _path);
            }
        }
        finally
        {
            // Removes the temporary file when serializing, Replace or Move failed. After a success
            // it no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }

        // Refreshes Products, the tree and the hash, so the next write checks against the file
        // just written.
        Load();
    }
}
