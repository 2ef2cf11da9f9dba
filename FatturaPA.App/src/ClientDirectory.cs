/*
 * Holds a JSON client file in two aligned forms: the raw JsonArray, from which writes start so
 * properties unknown to Client survive, and the deserialized Clients list used for checks. Load
 * must succeed before Save, SaveByTaxIdentity or Delete; each write edits a clone, refuses if the
 * file changed since the last load, replaces the file keeping a backup and then reloads.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public sealed class ClientDirectory
{
    private readonly string filePath;
    private JsonArray rawClients = new();
    /// <summary>Impronta del file su disco all'ultima lettura: Save lavora su JsonArray, non conosce il raw.</summary>
    private string? loadedHash;
    private bool isLoaded;

    public ClientDirectory(string? path = null) { filePath = path ?? Paths.ClientsJson; }

    /// <summary>Clienti caricati.</summary>
    public List<Client> Clients { get; private set; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>Legge l'intero file. Se è corrotto o non è un array lancia, lasciando la vista precedente intatta.</summary>
    public void Load()
    {
        // Cleared first so a failed load blocks writes through EnsureLoaded while the previous
        // lists stay in place.
        isLoaded = false;
        // File assente → primo avvio, file vuoto.
        byte[]? raw = File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
        var node = JsonNode.Parse(raw is null ? FatturaPA.App.StringTable.aph(624618975) : Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'))
                   as JsonArray ?? throw new InvalidDataException(FatturaPA.App.StringTable.aph(624575027));
        // A null item becomes an empty Client, keeping each index in Clients equal to its index in
        // rawClients.
        var clients = node.Select(item => item?.Deserialize<Client>(JsonOptions) ?? new Client()).ToList();
        // With no file the hash stays null, matching the null stamp WriteAtomic reads for a
        // missing file.
        rawClients = node; Clients = clients; loadedHash = raw is null ? null : InvoiceArchive.Hash(raw);
        isLoaded = true;
    }

    /// <summary>Inserisce (index == null) o sostituisce l'elemento grezzo di quella posizione. Errore se l'editor è rimasto aperto su un file più antico.</summary>
    public void Save(int? index, Client client)
    {
        EnsureLoaded();
        var problems = ClientValidator.ValidateName(client); problems.AddRange(ClientValidator.ValidateDestination(client));
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
        var fiscalProblems = FiscalIdentifierValidator.Validate(client);
        if (fiscalProblems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, fiscalProblems.Select(static issue => issue.Message)));
        // On insert index is null, and both lifted comparisons with null are false, so the check
        // passes.
        if (index < 0 || index >= Clients.Count) throw new InvalidOperationException(FatturaPA.App.StringTable.aph(624575470));
        // On insert i != null holds for every i, so all clients are compared.
        if (Clients.Where((c, i) => i != index && string.Equals(c.DisplayName, client.DisplayName, StringComparison.OrdinalIgnoreCase)).Any())
            throw new InvalidOperationException(FatturaPA.App.StringTable.aph(624575398));
        var array = (JsonArray)rawClients.DeepClone();
        var node = index.HasValue ? (JsonObject)array[index.Value]! : new JsonObject();
        // An existing object is edited in place so unknown properties remain; a stored key
        // differing only in case is removed first, since loading matches keys ignoring case, and
        // values are cloned because a JsonNode has one parent.
        foreach (var entry in (JsonObject)JsonSerializer.SerializeToNode(client, JsonOptions)!) {
            foreach (string victim in node.Select(static child => child.Key).Where(key => string.Equals(key, entry.Key, StringComparison.OrdinalIgnoreCase)).ToList()) node.Remove(victim);
            node[entry.Key] = entry.Value?.DeepClone();
        }
        if (index is null) array.Add(node);
        WriteAtomic(array);
    }

    public void SaveByTaxIdentity(Client client)
    {
        EnsureLoaded();
        // No match inserts, one replaces that entry, more than one throws.
        var matches = Clients.Select((item, index) => (item, index)).Where(item => item.item.MatchesTaxIdentity(client)).ToList();
        if (matches.Count > 1) throw new InvalidOperationException(FatturaPA.App.StringTable.aph(624575339));
        Save(matches.Count == 0 ? null : matches[0].index, client);
    }

    public void Delete(int index)
    {
        EnsureLoaded();
        if (index < 0 || index >= Clients.Count) throw new InvalidOperationException(FatturaPA.App.StringTable.aph(624575246));
        var array = (JsonArray)rawClients.DeepClone(); array.RemoveAt(index);
        WriteAtomic(array);
    }

    private void EnsureLoaded()
    {
        if (!isLoaded) throw new InvalidOperationException(FatturaPA.App.StringTable.aph(624573687));
    }

    /// <summary>Salva atomico su configurazione versionata; rilegge poi il file.</summary>
    private void WriteAtomic(JsonArray a)
    {
        // Controllo testa–coda: se l'editor è rimasto aperto mentre un'altra finestra ha
        // scritto il file, sovrascrivere su template stale distruggerebbe l'aggiornamento.
        var currentStamp = File.Exists(filePath) ? InvoiceArchive.FileHash(filePath) : null;
        // A file written elsewhere since Load hashes differently, and so does one created or
        // deleted meanwhile.
        if (currentStamp != loadedHash) throw new InvalidOperationException(FatturaPA.App.StringTable.aph(624573613));
        string dir = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        Directory.CreateDirectory(dir);
        // Kept in the target directory so Replace and Move stay on one volume; CreateNew never
        // reuses an existing file.
        string temporary = Path.Combine(dir, FatturaPA.App.StringTable.aph(624573506) + Guid.NewGuid().ToString(FatturaPA.App.StringTable.aph(624619492)) + FatturaPA.App.StringTable.aph(624603079));
        // The finally block removes the temporary file whenever the swap did not consume it.
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, a, JsonOptions); output.Flush(true); }
            if (File.Exists(filePath))
            {
                string previous = Path.Combine(dir, FatturaPA.App.StringTable.aph(624573521)); Directory.CreateDirectory(previous);
                File.Replace(temporary, filePath, Path.Combine(previous, FatturaPA.App.StringTable.aph(624573506) + DateTime.Now.ToString(FatturaPA.App.StringTable.aph(624573478)) + FatturaPA.App.StringTable.aph(624573500) + Guid.NewGuid().ToString(FatturaPA.App.StringTable.aph(624619492)) + FatturaPA.App.StringTable.aph(624621234)));
            }
            else File.Move(temporary, filePath);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Reloading refreshes both lists and the hash that the next write compares against.
        Load();
    }
}
