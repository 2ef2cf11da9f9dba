/*
 * Checks a draft invoice against the archived invoices before it is saved or delivered, and
 * supplies a named cross-process mutex that serializes delivery per archive. Validate first hands
 * the draft to several rule and ledger classes. When the draft overwrites an existing file, it
 * then refuses if any other archived invoice references the saved version. For drafts with
 * invoiced advances, or of type TD04/TD05, that carry no allocation note, it reads every archived
 * XML. Each selected advance must then match exactly one unchanged source, and a TD04 with a
 * related invoice has its VAT summaries, totals and line quantities checked against the original.
 * Every rejection is a UserActionException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;
/// <summary>Single-document check used before a draft invoice is saved or delivered.</summary>
public static class InvoiceAllocationLedger
{
    /// <summary>
    /// True when the file has an AltriDatiGestionali whose TipoDato or RiferimentoTesto equals the
    /// extension type name, or has any DatiFattureCollegate element.
    /// </summary>
    public static bool HasManagedLinks(string path)
    {
        var document = InvoiceXmlValidator.Read(path);
        return document.Descendants("AltriDatiGestionali").Any(value => (string?)value.Element("TipoDato") == WorkAllocationXmlExtension.TypeName)
            || document.Descendants("DatiFattureCollegate").Any()
            || document.Descendants("AltriDatiGestionali").Any(value => (string?)value.Element("RiferimentoTesto") == WorkAllocationXmlExtension.TypeName);
    }

    /// <summary>
    /// Searches all descendants, so on a whole document the first match in document order wins. A
    /// missing element yields an empty string, and parsing that as a decimal or date throws.
    /// </summary>
    static string ElementText(XContainer c, string name) => c.Descendants(name).FirstOrDefault()?.Value ?? string.Empty;

    /// <summary>
    /// Matches on IdDocumento and an exact yyyy-MM-dd date; any other date format throws.
    /// </summary>
    static bool HasRelatedReference(XDocument document, string numero, DateTime data) =>
        document.Descendants("DatiFattureCollegate").Any(item => ElementText(item, "IdDocumento") == numero && DateTime.ParseExact(ElementText(item, "Data"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) == data);

    /// <summary>
    /// Groups summaries by (AliquotaIVA, Natura) and sums the taxable amount and tax per group. A
    /// missing Natura becomes the empty-string key. For example, two 22 summaries of 100/22 and
    /// 50/11 give (22, "") → (150, 33).
    /// </summary>
    static Dictionary<(decimal Aliquota, string Natura), (decimal Imponibile, decimal Imposta)> Aggregate(XDocument document) =>
        document.Descendants("DatiRiepilogo").GroupBy(item => (decimal.Parse(ElementText(item, "AliquotaIVA"), System.Globalization.CultureInfo.InvariantCulture), ElementText(item, "Natura"))).ToDictionary(group => group.Key, group => (group.Sum(item => decimal.Parse(ElementText(item, "ImponibileImporto"), System.Globalization.CultureInfo.InvariantCulture)), group.Sum(item => decimal.Parse(ElementText(item, "Imposta"), System.Globalization.CultureInfo.InvariantCulture))));

    /// <summary>
    /// excludePath is the archived file the draft replaces. It is left out of every candidate list
    /// so the draft never matches its own earlier version.
    /// </summary>
    public static void Validate(InvoiceArchive archive, FatturaData fattura, string? excludePath = null)
    {
        decimal Total(XDocument invoice) => decimal.Parse(ElementText(invoice, "ImportoTotaleDocumento"), System.Globalization.CultureInfo.InvariantCulture);
        // The delegated checks run before any archive scan, and each one can throw and stop
        // validation.
        InvoicedAdvanceRules.Validate(fattura, false);
        ProfessionalWorkRules.ValidateSources(archive, fattura);
        AllocationNoteLedger.Validate(archive, fattura, excludePath);
        DeliveryBillingLedger.Validate(archive, fattura, excludePath);
        WorkProgressLedger.Validate(archive, fattura, excludePath, true);
        if (!string.IsNullOrEmpty(excludePath))
        {
            WorkCoverageLedger.RequireNoDependent(archive, excludePath!);
            // Reads the saved version rather than the draft, because other documents reference its
            // Numero and Data.
            var currentXml = InvoiceXmlValidator.Read(excludePath!);
            foreach (var item in archive.Load(false).Where(entry => !string.Equals(entry.XmlPath, excludePath, StringComparison.OrdinalIgnoreCase)))
            {
                // Files missing from disk are skipped here, whereas the allocation path below
                // rejects them.
                if (!File.Exists(item.XmlPath)) continue;
                var xml = InvoiceXmlValidator.Read(item.XmlPath);
                if (HasRelatedReference(xml, ElementText(currentXml, "Numero"), DateTime.ParseExact(ElementText(currentXml, "Data"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
                    throw new UserActionException("La fattura salvata è indicata in una nota di variazione.");
            }
        }

        // Drafts with an allocation note, or with no advances and a type other than TD04/TD05,
        // need no cross-document allocation check.
        if (fattura.AllocationNote is not null) return;
        var relatedAllocation = fattura.InvoicedAdvances.Count > 0 || fattura.Documento.TipoDocumento is "TD04" or "TD05";
        if (!relatedAllocation) return;
        var candidates = archive.Load(false).Where(item => !string.Equals(item.XmlPath, excludePath, StringComparison.OrdinalIgnoreCase)).ToList();
        var validatedCandidates = new List<(ArchivedInvoice Info, XDocument Xml)>();
        foreach (var candidate in candidates)
        {
            // Every archived file must be readable, because a missing one could hide a duplicate
            // match or an earlier note.
            if (!File.Exists(candidate.XmlPath)) throw new UserActionException("Un documento validato non è disponibile: aggiorna l'archivio prima di emettere una nota collegata.");
            validatedCandidates.Add((candidate, InvoiceXmlValidator.Read(candidate.XmlPath)));
        }
        // Builds the draft's XML in memory so its DatiFattureCollegate and summaries can be read
        // the same way as archived documents.
        var generatedXml = XmlGenerator.CreateFatturaPA12(fattura, "PLACEHOLDER", true, true, true, false);
        foreach (var selected in fattura.InvoicedAdvances)
        {
            // Compares Numero and Data as text against the advance. Zero matches or several
            // matches both throw.
            var matches = validatedCandidates.Where(item => ElementText(item.Xml, "Numero") == selected.Number && ElementText(item.Xml, "Data") == selected.Date.ToString("yyyy-MM-dd")).ToList();
            if (matches.Count != 1) throw new UserActionException("Un acconto previsto non è univocamente collegato a una singola fattura validata: " + selected.Number);
            var source = matches[0];
            // The stored hash ties the advance to the exact source file. Any later rewrite of that
            // file changes its hash and blocks the draft.
            if (InvoiceArchive.FileHash(source.Info.XmlPath) != selected.SourceHash) throw new UserActionException("La fattura madre è stata modificata dopo l'acconto.");
            var sourceInvoice = InvoicedAdvanceRules.FromInvoice(EditableInvoice.ReadForVariation(source.Info.XmlPath), selected.SourceHash);
            PartialAdvanceLedger.RequireAvailable(archive, sourceInvoice, selected, excludePath);
        }
        if (fattura.Documento.TipoDocumento == "TD04" && fattura.RelatedInvoice is not null)
        {
            // Finds the archived invoices that the draft's own DatiFattureCollegate point to.
            var relatedMatches = validatedCandidates.Where(item => HasRelatedReference(generatedXml, ElementText(item.Xml, "Numero"), DateTime.ParseExact(ElementText(item.Xml, "Data"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))).ToList();
            if (relatedMatches.Count == 0) throw new UserActionException("La fattura originale collegata è stata archiviata?");
            if (relatedMatches.Count != 1) throw new UserActionException("Più di una fattura validata corrisponde alla fattura collegata indicata.");
            var related = relatedMatches[0];
            var relatedFattura = EditableInvoice.ReadForVariation(related.Info.XmlPath);
            // An invoice counts as already varied when it has work allocations, an allocation
            // note, or is itself a TD04/TD05.
            bool Variato(FatturaData item)
            {
                return item.WorkAllocations?.Count > 0 || item.AllocationNote is not null
                       || item.Documento.TipoDocumento is "TD04" or "TD05";
            }
            if (Variato(relatedFattura)) throw new UserActionException("La fattura originale/collegata non è esposta allo SdI: salda eventuali note collegate prima del riparto.");
            WorkCoverageLedger.RequireNoDependent(archive, related.Info.XmlPath);
            if (ElementText(related.Xml, "TipoDocumento") is "TD04" or "TD05") throw new UserActionException("Una fattura collegata non può essere la fattura madre del riparto.");
            var relatedNumber = ElementText(related.Xml, "Numero");
            var relatedDate = DateTime.ParseExact(ElementText(related.Xml, "Data"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // The set holds every archived note referencing the original plus the draft itself, so
            // all sums below include the draft.
            var candidate = validatedCandidates.Where(item => HasRelatedReference(item.Xml, relatedNumber, relatedDate)).Select(item => item.Xml).Append(generatedXml).ToList();
            var open = Aggregate(related.Xml);
            foreach (var group in candidate.SelectMany(item => Aggregate(item)).GroupBy(pair => pair.Key))
            {
                // Every (rate, nature) key used by the notes must exist in the original and carry
                // some nonzero amount. Its summed base and tax must also stay within the original.
                // For example, an original of 100/22 with an earlier note of 60/13.2 plus a draft
                // of 50/11 gives 110 > 100, which throws.
                if (!open.TryGetValue(group.Key, out var value) || !group.Any(item => item.Value.Imponibile != 0m || item.Value.Imposta != 0m) || group.Sum(item => item.Value.Imponibile) > value.Imponibile || group.Sum(item => item.Value.Imposta) > value.Imposta)
                    throw new UserActionException("Una nota collegata deve leggere esattamente un riepilogo IVA aperto, riducendo solo base imponibile e imposta.");
            }
            if (candidate.Sum(Total) > Total(related.Xml)) throw new UserActionException("Le note collegate superano il totale della fattura collegata.");
            // Lines are keyed by (NumeroLinea, Descrizione) with quantities summed. A note line
            // with a key absent from the original is rejected.
            var relatedLines = related.Xml.Descendants("DettaglioLinee").GroupBy(line => (ElementText(line, "NumeroLinea"), ElementText(line, "Descrizione"))).ToDictionary(group => group.Key, group => group.Sum(line => decimal.Parse(ElementText(line, "Quantita"), System.Globalization.CultureInfo.InvariantCulture)));
            foreach (var group in candidate.SelectMany(item => item.Descendants("DettaglioLinee")).GroupBy(line => (ElementText(line, "NumeroLinea"), ElementText(line, "Descrizione"))))
            {
                if (!relatedLines.TryGetValue(group.Key, out var originalQuantity) || group.Sum(line => decimal.Parse(ElementText(line, "Quantita"), System.Globalization.CultureInfo.InvariantCulture)) > originalQuantity) throw new UserActionException("Una nota collegata supera o non riconosce le quantità della fattura collegata.");
            }
            if (ElementText(related.Xml, "TipoDocumento") is "TD04" or "TD05" && validatedCandidates.Any(item => HasRelatedReference(item.Xml, relatedNumber, relatedDate))) throw new UserActionException("Una nota di variazione non può modificare un'altra nota già variata.");
        }
    }
}

/// <summary>Cross-process lock used to avoid archive-wide delivery races.</summary>
sealed class InvoiceAllocationLock : IDisposable
{
    /// <summary>
    /// Held from construction until Dispose. The caller must dispose the lock to let other
    /// processes proceed.
    /// </summary>
    readonly Mutex owned;

    /// <summary>
    /// The name hashes the upper-cased full root path, so different spellings or casings of the
    /// same root share one mutex. The Local\ prefix limits it to the current session.
    /// </summary>
    internal InvoiceAllocationLock(InvoiceArchive archive)
    {
        var identity = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(archive.Root).ToUpperInvariant())));
        owned = new Mutex(false, @"Local\FatturaPA-ConsegnaArchivio-" + identity);
        try
        {
            // Waits at most 10 seconds. The timeout exception raised inside the try also passes
            // through the general catch below, which disposes the handle before rethrowing.
            if (!owned.WaitOne(TimeSpan.FromSeconds(10))) throw new UserActionException("Un'altra finestra sta emettendo una destinazione condivisa. Riprova tra pochi secondi.");
        }
        catch (AbandonedMutexException)
        {
            // The previous holder exited without releasing; this process now owns the mutex.
        }
        catch
        {
            // Frees the unacquired handle on any failure, so a rejected constructor leaves nothing
            // behind.
            owned.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // A Mutex can only be released by the thread that acquired it, so Dispose must run on the
        // constructing thread.
        owned.ReleaseMutex();
        owned.Dispose();
    }
}
