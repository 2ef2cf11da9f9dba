/*
 * Keeps received electronic invoices as whole XML files, each named by the SHA-256 of its bytes.
 * Parse reads a batch with DTDs prohibited and a size cap, checks that the buyer is the active
 * company, and turns every FatturaElettronicaBody into a PurchaseInvoice that carries a key
 * (supplier, type, year, number) and a content fingerprint. Load re-reads every archived file,
 * checks each name against its hash, and rejects keys that repeat across files. ImportBytes parses
 * first, then holds an exclusive lock file while it compares keys and fingerprints with Load's
 * result. It writes the batch only when none of its keys exists yet, and returns 0 when every one
 * already matches.
 */
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

/// <summary>
/// Archivio locale delle fatture ricevute importate: ogni file conserva l'XML
/// intero (FatturaElettronica con uno o più FatturaElettronicaBody) così come
/// arriva, senza conversioni.
/// </summary>
public sealed class PurchasesArchive
{
    /// <summary>
    /// The same cap applies to the byte count of archive files and to the reader's character count.
    /// </summary>
    private const int MaxXmlBytes = 20_000_000;

    public PurchasesArchive(string root) => Root = Path.GetFullPath(root);
    public string Root { get; }

    public static PurchasesArchive Default() =>
        new(Path.Combine(Paths.BaseDir, "Fatture ricevute"));

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Null becomes empty, so a missing value compares equal to an empty one; "it 012 " becomes "IT
    /// 012".
    /// </summary>
    private static string Norm(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Returns an empty string when the element or the named child is missing, so callers test
    /// Length rather than null.
    /// </summary>
    private static string Text(XElement? element, string name) => element?.Element(name)?.Value.Trim() ?? string.Empty;

    // Copia normalizzata dell'albero: senza dichiarazioni di namespace e con
    // gli attributi ordinati, così l'impronta non dipende dalla formattazione.
    private static XElement CloneElement(XElement element) => new(
        element.Name,
        element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString())
            .Select(a => new XAttribute(a.Name, a.Value)),
        element.HasElements ? element.Elements().Select(CloneElement) : (object)element.Value);

    /// <summary>
    /// La fattura ricevuta deve indicare come cessionario/committente l'azienda
    /// attiva: in caso contrario l'importazione e la lettura dell'archivio
    /// falliscono.
    /// </summary>
    private static void CheckOwnership(XElement registry, Company company)
    {
        // When the buyer has a VAT code, the VAT code must match and the country must equal
        // company.Nazione, and the fiscal codes are compared only when both are present. Without a
        // VAT code, the fiscal code must be present on both sides and equal. Example: buyer
        // "IT"/"01234567890" against a company with an empty PartitaIva is rejected.
        var vatId = registry.Element("IdFiscaleIVA");
        var ownVatCode = Norm(Text(vatId, "IdCodice"));
        var ownTaxCode = Norm(Text(registry, "CodiceFiscale"));
        if (ownVatCode.Length > 0)
        {
            if (Norm(company.PartitaIva).Length == 0
                || ownVatCode != Norm(company.PartitaIva)
                || Norm(Text(vatId, "IdPaese")) != Norm(company.Nazione))
                throw new InvalidDataException("Il cessionario/committente della fattura ricevuta non corrisponde all'azienda attiva.");
            if (ownTaxCode.Length > 0 && Norm(company.CodiceFiscale).Length > 0 && ownTaxCode != Norm(company.CodiceFiscale))
                throw new InvalidDataException("Il cessionario/committente della fattura ricevuta non corrisponde all'azienda attiva.");
        }
        else if (ownTaxCode.Length == 0 || Norm(company.CodiceFiscale).Length == 0 || ownTaxCode != Norm(company.CodiceFiscale))
            throw new InvalidDataException("Il cessionario/committente della fattura ricevuta non corrisponde all'azienda attiva.");
    }

    // Analizza l'XML intero delle fatture ricevute (più FatturaElettronicaBody)
    // e ne ricava i prospetti per la lista. Usa gli stessi limiti sicuri degli
    // altri XML fiscali (DTD/external entity disabilitati, documento limitato).
    internal static List<PurchaseInvoice> Parse(byte[] bytes, Company company, bool validateSchema = true)
    {
        // The size is checked before any parsing, so oversized input never reaches the XML reader.
        if (bytes.Length > MaxXmlBytes)
            throw new InvalidDataException("L'XML supera la dimensione massima supportata.");
        using var stream = new MemoryStream(bytes);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxXmlBytes
        });
        var doc = XDocument.Load(reader);
        // Both the local name and the namespace must match; a FatturaElettronica element in any
        // other namespace is rejected.
        if (doc.Root?.Name.LocalName != "FatturaElettronica" ||
            doc.Root.Name.NamespaceName != SdiPec.FatturaPaNs)
            throw new InvalidDataException("File non valido: non è una FatturaElettronica.");
        if (validateSchema)
        {
            // Import validates against the schema; Load passes false and re-reads archived files
            // without this step.
            var errors = FatturaSchemaValidator.Validate(doc, FatturaSchemaValidator.DefaultFolder);
            if (errors.Count > 0)
                throw new InvalidDataException("XML non conforme allo schema ufficiale: " + string.Join(" ", errors.Take(3)));
        }
        var header = doc.Root.Element("FatturaElettronicaHeader") ?? throw new InvalidDataException("Documento ricevuto senza FatturaElettronicaHeader.");
        var buyer = header.Element("CessionarioCommittente")?.Element("DatiAnagrafici")
                    ?? throw new InvalidDataException("Documento ricevuto senza dati anagrafici del cessionario/committente.");
        CheckOwnership(buyer, company);
        var supplierNode = header.Element("CedentePrestatore") ?? throw new InvalidDataException("Documento ricevuto senza CedentePrestatore.");
        var supplierData = supplierNode.Element("DatiAnagrafici");
        var supplierVat = supplierData?.Element("IdFiscaleIVA");
        // Example: IdPaese "it", IdCodice "0123" gives "IT-0123". Only when both are empty does
        // the result become "-", and the fiscal code form "CF-..." is used instead.
        var supplierCode = Norm(Text(supplierVat, "IdPaese")) + "-" +
                           Norm(Text(supplierVat, "IdCodice"));
        if (supplierCode == "-") supplierCode = "CF-" + Norm(Text(supplierData, "CodiceFiscale"));
        var registry = supplierData?.Element("Anagrafica");
        var supplier = Text(registry, "Denominazione");
        // A supplier without Denominazione is shown as "Nome Cognome", trimmed so that one missing
        // part leaves no stray space.
        if (supplier.Length == 0)
            supplier = (Text(registry, "Nome") + " " + Text(registry, "Cognome")).Trim();
        var invoices = new List<PurchaseInvoice>();
        foreach (var body in doc.Root.Elements("FatturaElettronicaBody"))
        {
            var data = body.Element("DatiGenerali")?.Element("DatiGeneraliDocumento");
            var number = Text(data, "Numero");
            var type = Text(data, "TipoDocumento");
            // A missing or malformed Data throws FormatException, which rejects the whole batch.
            var date = DateTime.ParseExact(Text(data, "Data"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Anything that does not parse under invariant culture with a point and an optional
            // sign leaves Total null rather than failing. Example: "1234.50" parses, "1.234,50"
            // does not.
            decimal? total = decimal.TryParse(Text(data, "ImportoTotaleDocumento"), System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var importo) ? importo : null;
            // The key ignores the day and month: two bodies from the same supplier with the same
            // type, year and normalised number collide. The check at the end of Parse and Load
            // depends on that collision.
            var key = Sha256(System.Text.Encoding.UTF8.GetBytes(string.Join("|",
                supplierCode, type, date.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), Norm(number))));
            // The fingerprint covers the supplier, buyer and this body after CloneElement
            // normalisation. ImportBytes uses it to tell a repeated import from a different
            // document under the same key.
            var fingerprint = Sha256(System.Text.Encoding.UTF8.GetBytes(
                CloneElement(supplierNode).ToString(SaveOptions.DisableFormatting) +
                CloneElement(header.Element("CessionarioCommittente")!).ToString(SaveOptions.DisableFormatting) +
                CloneElement(body).ToString(SaveOptions.DisableFormatting)));
            var details = new System.Text.StringBuilder();
            details.AppendLine($"{supplier} - {supplierCode}");
            details.AppendLine($"{type} n. {number} del {date:dd/MM/yyyy}");
            // Marks TD16 and the types accepted by ForeignIntegration.Supported as summary
            // documents in the detail text.
            if (type == "TD16" || ForeignIntegration.Supported(type)) details.AppendLine("Autofattura: documento di riepilogo, non un acquisto originale.");
            foreach (var line in body.Element("DatiBeniServizi")!.Elements("DettaglioLinee"))
                details.AppendLine($"  {Text(line, "Descrizione")}: {Text(line, "Quantita")} x {Text(line, "PrezzoUnitario")}  IVA {Text(line, "AliquotaIVA")}% {Text(line, "Natura")}");
            foreach (var summary in body.Element("DatiBeniServizi")!.Elements("DatiRiepilogo"))
                details.AppendLine($"  Riepilogo IVA {Text(summary,"AliquotaIVA")}% {Text(summary,"Natura")}: imponibile €{Text(summary,"ImponibileImporto")} IVA €{Text(summary,"Imposta")}");
            foreach (var payment in body.Elements("DatiPagamento").Elements("DettaglioPagamento"))
                details.AppendLine($"  Pagamento mod. {Text(payment,"ModalitaPagamento")} scadenza {Text(payment,"DataScadenzaPagamento")}: €{Text(payment,"ImportoPagamento")}");
            invoices.Add(new PurchaseInvoice
            {
                Key = key,
                Fingerprint = fingerprint,
                Supplier = supplier,
                SupplierId = supplierCode,
                Number = number,
                Type = type,
                Date = date,
                Currency = Text(data, "Divisa"),
                Total = total,
                Details = details.ToString()
            });
        }
        // An empty batch, or one whose bodies share a key, is rejected as a whole, so no part of
        // it is returned.
        if (invoices.Count == 0 || invoices.Select(x => x.Key).Distinct().Count() != invoices.Count)
            throw new InvalidDataException("Lotto ricevuto vuoto o ambiguo: chiavi fattura duplicate nell'XML.");
        return invoices;
    }

    // Legge dall'archivio locale i file reali: ogni file contiene il proprio lotto
    // intero e il suo nome è l'hash del contenuto.
    public List<PurchaseInvoice> Load(Company company)
    {
        var result = new List<PurchaseInvoice>();
        // A root folder that does not exist yet means an empty archive, not an error.
        if (!Directory.Exists(Root)) return result;
        // Temporary files written by ImportBytes end in .tmp, so this "*.xml" enumeration does not
        // pick them up.
        foreach (var xmlPath in Directory.EnumerateFiles(Root, "*.xml"))
        {
            var bytes = ReadArchiveFile(xmlPath);
            // Contratto di integrità: il nome del file deve essere l'hash del
            // contenuto, così un file alterato non viene accettato.
            if (Path.GetFileNameWithoutExtension(xmlPath) != Sha256(bytes))
                throw new InvalidDataException("Archivio ricevute non integro: l'hash del contenuto non corrisponde al nome del file.");
            // The batch is parsed with the caller's company, so an archive read under a different
            // active company fails the ownership check.
            foreach (var invoice in Parse(bytes, company, validateSchema: false))
            {
                invoice.XmlPath = xmlPath;
                invoice.Signatures = PurchaseSignatures.Read(this, xmlPath);
                result.Add(invoice);
            }
        }
        // Keys must be unique across all files, not only within one batch.
        if (result.Select(x => x.Key).Distinct().Count() != result.Count)
            throw new InvalidDataException("Archivio ricevute incoerente: stesso cedente, numero e anno su più fatture.");
        // Newest first; ties are ordered by supplier and then by number.
        return result.OrderByDescending(x => x.Date).ThenBy(x => x.Supplier).ThenBy(x => x.Number).ToList();
    }

    private static byte[] ReadArchiveFile(string path)
    {
        // Lunghezza e contenuto arrivano dallo stesso handle.
        using var source = File.OpenRead(path);
        if (source.Length > MaxXmlBytes)
            throw new InvalidDataException("L'XML supera la dimensione massima supportata.");
        // The checked cast cannot overflow after the size test; it only makes the conversion
        // explicit.
        var buffer = new byte[checked((int)source.Length)];
        source.ReadExactly(buffer);
        return buffer;
    }

    public int Import(string path, Company company) => ImportBytes(ReadArchiveFile(path), company);

    /// <summary>
    /// Importa un lotto ricevuto come unità atomica: si analizzano tutti i
    /// documenti, si confrontano le chiavi con l'archivio e si pubblica un solo
    /// file solo dopo il successo completo. Un lotto già archiviato identico
    /// non viene importato di nuovo.
    /// </summary>
    public int ImportBytes(byte[] bytes, Company company)
    {
        var incoming = Parse(bytes, company);
        Directory.CreateDirectory(Root);
        // FileShare.None gives exclusive access, so a second importer opening the same lock file
        // fails with an IOException instead of interleaving. The lock is held until the method
        // returns.
        using var writeLock = new FileStream(Path.Combine(Root, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Load runs inside the lock so the keys seen here match the archive at write time. Any
        // file that fails its checks aborts the import.
        var existing = Load(company).ToDictionary(x => x.Key);
        var sameDocuments = 0;
        // A key that exists with a different fingerprint aborts the import; a matching one is
        // counted.
        foreach (var document in incoming)
        {
            if (!existing.TryGetValue(document.Key, out var current)) continue;
            if (current.Fingerprint != document.Fingerprint)
                throw new InvalidDataException($"Fattura già archiviata con contenuto diverso: {document.Supplier}, {document.Type} n. {document.Number} dell'anno {document.Date.Year}.");
            sameDocuments++;
        }
        // Example: a batch of 3 with 3 matches returns 0 and writes nothing.
        if (sameDocuments == incoming.Count) return 0; // ripetizione idempotente dello stesso lotto
        // A batch that only partly matches the archive is refused rather than merged, so each key
        // stays in one file.
        if (sameDocuments > 0)
            throw new InvalidDataException("Lotto ricevuto incoerente: alcune fatture della stessa chiave esistono già con contenuto diverso.");
        // The name is the content hash that Load verifies. The bytes go to a unique temporary file
        // first and are renamed only when complete, so a partially written .xml never appears.
        var finalPath = Path.Combine(Root, Sha256(bytes) + ".xml");
        // A random GUID gives each attempt its own temporary name, and FileMode.CreateNew fails
        // rather than reuse an existing file.
        var temporaryPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                destination.Write(bytes);
                // The data is flushed to disk before the rename, so the final name only ever
                // points at complete bytes.
                destination.Flush(flushToDisk: true);
            }
            // With overwrite set to false, an existing file of that hash name makes the move
            // throw; the finally block then removes the temporary file.
            File.Move(temporaryPath, finalPath, overwrite: false);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        // The count of documents added, which is never 0 on this path.
        return incoming.Count;
    }
}
