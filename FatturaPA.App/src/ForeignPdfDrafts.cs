/*
 * Keeps a per-company queue of foreign PDF invoices being turned into FatturaPA integration
 * documents, one JSON file per draft under a root folder. ImportAsync fingerprints the PDF, stores
 * a copy in an "_input" folder, reads its text natively or by OCR, and builds a proposal refined
 * by the saved supplier and format memories. The user then reviews it: Approve locks the reviewed
 * data by its hash, and Generate assigns the next local number and saves the final document.
 * Drafts are checked against the active company whenever they are loaded or saved. An approval
 * counts only while the serialized data still matches ApprovedHash and the PDF still matches
 * SourceHash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// One imported PDF with its reading, the proposed invoice data and its review state; the getters
/// without a setter are derived from that state and from Proposal.Data.
/// </summary>
public sealed class ForeignPdfDraft
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = string.Empty;
    public string SourceHash { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public int OcrPages { get; set; }
    public double? OcrConfidence { get; set; }
    /// <summary>
    /// Zero or fewer OCR pages means the text came from the PDF itself; with 2 pages and confidence
    /// 0.873 this gives "OCR pagine 2, confidenza 87.3%", the separator following the current
    /// culture.
    /// </summary>
    public string Reading => OcrPages <= 0 ? "testo nativo" : $"OCR pagine {OcrPages}, confidenza {OcrConfidence:0.0%}";
    public ForeignPdfProposal Proposal { get; set; } = new();
    public string ApprovedHash { get; set; } = string.Empty;
    public bool Excluded { get; set; }
    public string GeneratedPath { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    /// <summary>
    /// Not serialized, so it is empty again on every draft returned by Load.
    /// </summary>
    [JsonIgnore] public string DuplicateHint { get; set; } = string.Empty;
    public const string FormatInvoice = "invoice";
    /// <summary>
    /// Reads the stored PDF from disk on each access and is never written into the draft JSON.
    /// </summary>
    [JsonIgnore] public byte[] FileBytes => File.ReadAllBytes(SourcePath);
    public DateTime? OriginalDate => Proposal.Data.ForeignIntegration?.OriginalDate;
    public string Supplier => Proposal.Data.Cedente.Denominazione;
    public string DocumentKind => Proposal.Data.ForeignIntegration?.Variation?.Label ?? "Fattura";
    public string Number => Proposal.Data.ForeignIntegration?.OriginalNumber ?? string.Empty;
    /// <summary>
    /// Empty when the proposal has no lines. For a non-EUR source, e.g. 100 USD not yet approved,
    /// it shows "100.00 USD / da convertire in EUR"; after approval the EUR taxable total replaces
    /// the placeholder.
    /// </summary>
    public string DisplayNet => Proposal.Data.Linee.Count == 0 ? string.Empty
        : Proposal.Data.ForeignIntegration is { } f && f.SourceCurrency != "EUR"
        ? $"{f.CurrencyConversion?.OriginalNet:0.00} {f.SourceCurrency} / " + (Approved ? $"{Proposal.Data.TotaleImponibile:0.00} EUR" : "da convertire in EUR")
        : $"{Proposal.Data.TotaleImponibile:0.00} EUR";
    /// <summary>
    /// Checked in priority order: generated, then excluded, blocked, likely duplicate, approved;
    /// only a draft matching none of these is "da rivedere".
    /// </summary>
    public string State => GeneratedPath.Length > 0 ? "generata" : Excluded ? "esclusa da questo lotto" : Proposal.Block.Length > 0 ? "da completare" : DuplicateHint.Length > 0 ? "probabile duplicato" : Approved ? "pronta da generare" : "da rivedere";
    /// <summary>
    /// Recomputed on each read, so any change to Proposal.Data after approval makes this false even
    /// though ApprovedHash is still set.
    /// </summary>
    public bool Approved => ApprovedHash.Length > 0 && ApprovedHash == DataHash(Proposal.Data);
    /// <summary>
    /// Hashes the default JSON serialization, so any change to any serialized property of the data
    /// changes the result.
    /// </summary>
    public static string DataHash(FatturaData f) =>
        InvoiceArchive.Hash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(f)));
}

/// <summary>
/// Draft store bound to one root folder and one local company; every draft it accepts must name
/// that company's partita IVA as both issuer and recipient.
/// </summary>
public sealed class ForeignPdfDrafts
{
    private readonly Company company;
    private readonly InvoiceArchive invoiceArchive;
    public ForeignPdfDrafts(string root, Company company, InvoiceArchive invoiceArchive)
    {
        // Validate matches drafts by this partita IVA, so a non-Italian company or an invalid
        // number is refused before any folder is created.
        if (company.Nazione != "IT" || FiscalIdentifierValidator.PartitaIvaError(company.PartitaIva) is not null)
            throw new UserActionException("Il numero di partita IVA dell'azienda locale non è trattabile per l'abbinamento.");
        Root = Path.GetFullPath(root);
        this.company = company;
        this.invoiceArchive = invoiceArchive;
        Directory.CreateDirectory(Root);
    }
    public string Root { get; }
    public string OwnerLabel => company.Denominazione + " · " + company.PartitaIva;
    /// <summary>
    /// A new memory object on each access, so every use works from what is currently on disk.
    /// </summary>
    public ForeignSupplierMemory Suppliers => new(Root, company);
    public ForeignPdfFormatMemory Formats => new(Root, company);
    private List<ForeignPdfFormatProfile> Profiles => Formats.Load();
    public List<ForeignPdfDraft> Load()
    {
        var result = new List<ForeignPdfDraft>();
        // Sorted by path so the list order is stable; a single unreadable or foreign file makes
        // the whole Load throw.
        foreach (var item in Directory.EnumerateFiles(Root, "*.json").OrderBy(f => f))
        {
            // Files over 4,000,000 bytes are refused before being read or deserialized.
            if (new FileInfo(item).Length > 4_000_000) throw new UserActionException("Una rilettura locale PDF è anomala.");
            var d = JsonSerializer.Deserialize<ForeignPdfDraft>(File.ReadAllText(item)) ?? throw new UserActionException("Una rilettura locale PDF è vuota.");
            // The file name must be the draft Id as 32 hex digits without dashes, so a copied or
            // renamed file is refused.
            if (!Guid.TryParseExact(d.Id, "N", out _) || Path.GetFileNameWithoutExtension(item) != d.Id) throw new UserActionException("Una rilettura locale PDF usa un'identità non valida.");
            Validate(d); result.Add(d);
        }
        return result;
    }
    private void Validate(ForeignPdfDraft draft)
    {
        // A missing ForeignIntegration yields null, which never equals the company number, so such
        // drafts are refused too.
        if (draft.Proposal.Data.ForeignIntegration?.Issuer.PartitaIva != company.PartitaIva ||
            draft.Proposal.Data.Cessionario.PartitaIva != company.PartitaIva)
            throw new UserActionException("Una rilettura estero PDF non appartiene all'azienda locale attiva.");
    }
    public void Save(ForeignPdfDraft d)
    {
        Validate(d);
        if (!Guid.TryParseExact(d.Id, "N", out _)) throw new InvalidDataException("Identificativo rilettura PDF non valido.");
        var destination = Path.Combine(Root, d.Id + ".json");
        // Writing to a uniquely named temp file and then replacing the destination in one move
        // means the ".json" file is not left half-written; temp names end in ".tmp" and are not
        // picked up by Load.
        var temporary = destination + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(d));
        File.Move(temporary, destination, true);
    }
    public async Task<bool> ImportAsync(string file, CancellationToken cancel)
    {
        if (!Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Indica un PDF estero.");
        // Size is checked on disk and again on the bytes read, because the file may change between
        // the two steps.
        if (new FileInfo(file).Length > 20_000_000) throw new InvalidDataException("Il PDF da leggere è troppo grande.");
        var bytes = await File.ReadAllBytesAsync(file, cancel);
        if (bytes.Length > 20_000_000 || !PecPdfPreview.HasPdfHeader(bytes)) throw new InvalidDataException("Il file indicato non è un PDF valido.");
        var sourceHash = InvoiceArchive.Hash(bytes);
        // Same PDF content already queued: nothing is written and false tells the caller it was
        // skipped.
        if (Load().Any(f => f.SourceHash == sourceHash))
            return false;
        var input = Path.Combine(Root, "_input"); Directory.CreateDirectory(input);
        string? partial = null;
        // The copy is named by its content hash, so an existing copy is reused and a new one is
        // written via a temp file and moved without overwriting.
        var source = Path.Combine(input, sourceHash + ".pdf");
        if (!File.Exists(source))
        {
            partial = source + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
            try { await File.WriteAllBytesAsync(partial, bytes, cancel); File.Move(partial, source); partial = null; }
            finally { if (partial is not null && File.Exists(partial)) File.Delete(partial); }
        }
        // Re-hashing the stored copy makes sure a pre-existing file with that name really holds
        // these bytes.
        if (InvoiceArchive.FileHash(source) != sourceHash) throw new IOException("Il PDF sorgente non corrisponde all'impronta risultante.");
        var draft = new ForeignPdfDraft { FileName = Path.GetFileName(file), SourceHash = sourceHash, SourcePath = source };
        // Any reading failure except cancellation still records the import as a blocked draft. A
        // cancelled read saves no draft, but the copy in "_input" stays.
        try
        {
            var read = await ForeignPdfText.ReadResultAsync(source, Root, cancel);
            ApplyReading(draft, read);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // An InvalidDataException message is shown as the block reason, while other errors get
            // a generic one. The placeholder data uses TD01, an empty number, today's dates and an
            // empty supplier with RF01, so that Validate and Save accept it.
            draft.Proposal = new ForeignPdfProposal { Block = ex is InvalidDataException ? ex.Message : "Questo PDF non è un estero/variazione trattabile.",
                Data = ForeignIntegrationDocuments.Create(company, new Company { RegimeFiscale = "RF01" }, "TD01", string.Empty, DateTime.Today,
                    new ForeignIntegration { SourcePath = source, SourceHash = sourceHash, OriginalDate = DateTime.Today, ReceivedAt = DateTime.Today, OperationAt = DateTime.Today }, [])
            };
        }
        Save(draft);
        return true;
    }
    /// <summary>
    /// Replaces text and proposal and clears any approval and error; reader warnings go before the
    /// parser's own. Only unblocked proposals get supplier recall and saved formats, and format
    /// errors only become warnings.
    /// </summary>
    private void ApplyReading(ForeignPdfDraft draft, ForeignPdfReadResult read)
    {
        draft.Text = read.Text;
        draft.OcrPages = read.OcrPages;
        draft.OcrConfidence = read.OcrConfidence;
        draft.Proposal = ForeignPdfProposal.Parse(draft.Text, company, draft.SourcePath, draft.SourceHash);
        draft.Proposal.Warnings.InsertRange(0, read.Warnings);
        draft.ApprovedHash = string.Empty;
        draft.LastError = string.Empty;
        if (draft.Proposal.Block.Length == 0)
        {
            Recall(draft);
            try { Formats.Apply(draft); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or RegexMatchTimeoutException)
            {
                draft.Proposal.Warnings.Add("Il formato salvato non è leggibile o è troppo lento per questa rilettura.");
            }
        }
    }
    /// <summary>
    /// Returns false and changes nothing for drafts that are approved, generated, excluded or
    /// blocked; otherwise it returns whether a saved supplier matched, and read errors become a
    /// warning instead of failing.
    /// </summary>
    public bool Recall(ForeignPdfDraft d)
    {
        Validate(d);
        if (d.Approved || d.GeneratedPath.Length > 0 || d.Excluded || d.Proposal.Block.Length > 0) return false;
        try { return Suppliers.ApplyMatching(d); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            d.Proposal.Warnings.Add("Il profilo sorgente non è leggibile: usare la revisione completa fornitore.");
            return false;
        }
    }
    public void UseSupplier(ForeignPdfDraft d, ForeignSupplierProfile profile)
    {
        Validate(d);
        // The generated check uses the stored copy, not the caller's object, which may be stale.
        var saved = Load().Single(f => f.Id == d.Id);
        if (saved.GeneratedPath.Length > 0) throw new UserActionException("Una fattura generata non può essere cambiata di provenienza.");
        Suppliers.Apply(d, profile);
        try { Formats.Apply(d); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or RegexMatchTimeoutException)
        {
            d.Proposal.Warnings.Add("Il formato salvato non è leggibile o è troppo lento per questo tipo di documento.");
        }
        Save(d);
    }
    /// <summary>
    /// The approval is cleared and a progress message saved before reading, so an interrupted
    /// reread leaves the draft unapproved with a visible note.
    /// </summary>
    public async Task RereadAsync(string id, bool forceOcr, CancellationToken cancel)
    {
        var draft = Load().Single(f => f.Id == id);
        if (draft.GeneratedPath.Length > 0 || draft.Excluded) throw new UserActionException("Questa voce non può essere riletta.");
        if (InvoiceArchive.FileHash(draft.SourcePath) != draft.SourceHash) throw new UserActionException("La proposta PDF precedente non corrisponde alla sorgente bloccata.");
        draft.ApprovedHash = string.Empty;
        draft.LastError = "Rilettura PDF in corso...";
        Save(draft);
        try
        {
            var read = await ForeignPdfText.ReadResultAsync(draft.SourcePath, Root, cancel, forceOcr);
            ApplyReading(draft, read);
            Save(draft);
        }
        catch
        {
            draft.LastError = "Rilettura fallita; il precedente stato di revisione non è stato approvato.";
            Save(draft);
            throw;
        }
    }
    /// <summary>
    /// Returns an empty string when no duplicate is found, otherwise the reason. Checks in order: a
    /// local invoice already generated from the same PDF, the archive's uniqueness rule without the
    /// local number, then the other drafts in the batch.
    /// </summary>
    public string DuplicateReason(ForeignPdfDraft d, IEnumerable<ForeignPdfDraft>? batch = null)
    {
        Validate(d);
        foreach (var previous in invoiceArchive.Load(false).Where(f => f.XmlPath.EndsWith(".fatturapec.json", StringComparison.Ordinal)))
        {
            var editable = previous.XmlPath + ".edit.json";
            if (!File.Exists(editable)) continue;
            var snapshot = JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(editable));
            // A snapshot whose stored hash no longer matches the archived file is ignored, as is
            // one from another source PDF.
            if (snapshot?.Hash != InvoiceArchive.FileHash(previous.XmlPath) ||
                snapshot.Data?.ForeignIntegration?.SourceHash != d.SourceHash) continue;
            return "La sorgente estera risulta già generata localmente.";
        }
        var data = d.Proposal.Data;
        var fx = data.ForeignIntegration;
        // Without the supplier's country, its VAT number and the original number, there is no
        // identity to compare, so no duplicate is reported.
        if (!(data.Cedente.Nazione.Length > 0 && data.Cedente.PartitaIva.Length > 0 && fx.OriginalNumber.Length > 0)) return string.Empty;
        try { ForeignIntegrationDocuments.RequireUnique(invoiceArchive, data, checkNumber: false); }
        catch (UserActionException ex) { return ex.Message; }
        // Callers may pass an in-memory batch so its unsaved state is compared; otherwise the
        // stored drafts are used.
        var queue = batch ?? Load();
        foreach (var previous in queue)
        {
            // Skips the draft itself and any excluded or blocked drafts, which will not be
            // generated.
            if (previous.Id == d.Id || previous.Excluded || previous.Proposal.Block.Length > 0) continue;
            if (ForeignIntegrationDocuments.Identity(previous.Proposal.Data) == ForeignIntegrationDocuments.Identity(data))
                return "Questa fattura estera/variazione è già prevista nel lotto.";
        }
        return string.Empty;
    }
    public void Approve(ForeignPdfDraft d, FatturaData reviewed)
    {
        Validate(d);
        // Checks run from cheapest to costliest: state, the source PDF still matching its
        // fingerprint, business rules, the variation ledger, then full XML validation of a
        // generated FatturaPA 1.2 document.
        if (d.GeneratedPath.Length > 0 || d.Excluded || d.Proposal.Block.Length > 0) throw new UserActionException("Questa fattura non può essere approvata in recupero.");
        if (reviewed.ForeignIntegration?.SourceHash != d.SourceHash ||
            reviewed.ForeignIntegration.SourcePath != d.SourcePath ||
            InvoiceArchive.FileHash(d.SourcePath) != d.SourceHash)
            throw new UserActionException("La revisione riguarda una sorgente errata.");
        ForeignIntegration.Validate(reviewed);
        ForeignVariationLedger.Validate(invoiceArchive, reviewed);
        var review = InvoiceXmlValidator.Validate(XmlGenerator.CreateFatturaPA12(reviewed));
        if (!review.IsValid) throw new UserActionException(review.Describe());
        var previousData = d.Proposal.Data;
        // The reviewed data is swapped in so Validate and DuplicateReason judge it, and the old
        // data is restored if either throws.
        d.Proposal.Data = reviewed;
        try
        {
            Validate(d);
            var duplicate = DuplicateReason(d);
            if (duplicate.Length > 0) throw new UserActionException(duplicate);
        }
        catch { d.Proposal.Data = previousData; throw; }
        // Taken from the same object now held in Proposal.Data, so Approved reads true right after
        // this.
        d.ApprovedHash = ForeignPdfDraft.DataHash(reviewed);
        d.LastError = string.Empty;
        Save(d);
        // The approval is already saved; failures to update the supplier or format memories are
        // only recorded in LastError.
        try { Suppliers.Remember(reviewed); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            d.LastError = "Revisione approvata, ma il profilo sorgente non è stato aggiornato.";
            Save(d);
        }
        try { Formats.Remember(d, reviewed); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or RegexMatchTimeoutException)
        {
            d.LastError = "Revisione approvata, ma il formato sorgente non è stato aggiornato.";
            Save(d);
        }
    }
    /// <summary>
    /// Approves the reviewed data on the queued draft whose source PDF has the given fingerprint.
    /// </summary>
    public void LearnApproved(FatturaData reviewed, FatturaData proposed, string sourceFingerprint)
        => Approve(Load().Single(f => f.SourceHash.Equals(sourceFingerprint, StringComparison.OrdinalIgnoreCase)), reviewed);
    public string Generate(ForeignPdfDraft d, string outputRoot)
    {
        // Reloads from disk, so unsaved changes on the caller's object are ignored and the
        // approval is checked against the stored data.
        Validate(d); d = Load().Single(f => f.Id == d.Id);
        if (d.GeneratedPath.Length > 0) throw new UserActionException("Questa fattura è già stata generata.");
        if (d.Excluded || d.Proposal.Block.Length > 0 || !d.Approved) throw new UserActionException("La revisione di questa fattura non è stata approvata.");
        if (InvoiceArchive.FileHash(d.SourcePath) != d.SourceHash) throw new UserActionException("La sorgente PDF è cambiata dopo l'approvazione.");
        var duplicate = DuplicateReason(d);
        if (duplicate.Length > 0) throw new UserActionException(duplicate);
        // The JSON round trip gives a separate copy of the approved data to rebuild from.
        var toCreate = JsonSerializer.Deserialize<FatturaData>(JsonSerializer.Serialize(d.Proposal.Data))!;
        // The local number is assigned only here, from the next free number in the year of the
        // document date.
        toCreate = ForeignIntegrationDocuments.Create(company, toCreate.Cedente, toCreate.Documento.TipoDocumento,
            ForeignIntegrationDocuments.NextNumber(invoiceArchive, toCreate.Documento.Data.Year),
            toCreate.Documento.Data, toCreate.ForeignIntegration!, toCreate.Linee);
        var path = ForeignIntegrationDocuments.Save(invoiceArchive, toCreate, outputRoot);
        // The generated data and path are saved, so State becomes "generata" and a second Generate
        // is refused.
        d.Proposal.Data = toCreate; d.GeneratedPath = path; d.LastError = string.Empty; Save(d);
        return path;
    }
}
