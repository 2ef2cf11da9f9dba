using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

// Invoice numbers must be unique PER YEAR and PER ISSUING SUPPLIER (cedente
// IdPaese + IdCodice), not only for the client already open in the app.
public static class InvoiceNumberUniqueness
{
    /// <summary>
    /// Null becomes empty, and case and surrounding spaces are ignored, so "it123 " equals "IT123".
    /// </summary>
    private static string NormalizeTaxId(string value)
        => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Takes the first descendant with that local name at any depth, whatever its namespace; empty
    /// string when none exists.
    /// </summary>
    private static string LocalValue(XContainer parent, string targetText)
        => parent.Descendants().FirstOrDefault(e => e.Name.LocalName == targetText)?.Value ?? string.Empty;

    public static void RequireAvailable(InvoiceArchive archive, FatturaData data,
        string? updatingPath = null)
    {
        // Any unreadable entry blocks saving, since a duplicate hidden in it could not be
        // detected.
        var existing = archive.Load(true);
        if (archive.Warnings.Count > 0)
            throw new UserActionException(
                "Non posso verificare la numerazione: ci sono fatture illeggibili nell'archivio (vedi la cartella fatture-errore). Le ripristini o cancelli dopo verifica prima di salvare.");

        // Correction-chain exclusion: an invoice in the chain of the one being
        // saved is not a "duplicate".
        var visitedIds = new HashSet<string>();
        // Follows CorrectionOfId from the invoice being updated; every identity reached is
        // excluded. visitedIds.Add returns false on a repeat, so a cyclic chain stops.
        var currentCorrectionId = updatingPath == null ? null : InvoiceArchive.Identity(updatingPath);
        while (!string.IsNullOrEmpty(currentCorrectionId) && visitedIds.Add(currentCorrectionId))
            currentCorrectionId = existing.FirstOrDefault(x => x.Id == currentCorrectionId)?.CorrectionOfId;
        // Candidates share the year and number plus either the client, or, for any document type,
        // the SupplierKey built as normalized VAT, a newline, then normalized country.
        foreach (var x in existing.Where(x => x.Id is not null
            && !visitedIds.Contains(x.Id)
            && x.Date.Year == data.Documento.Data.Year
            && (
                (x.Number == data.Documento.Numero && x.ClientTaxId == data.Cessionario.PartitaIva)
                // Issuing-regime duplicate: whatever the type of the invoice being
                // saved, matched to the other stored invoices by issuer.
                || (x.Number == data.Documento.Numero
                    && x.SupplierKey is not null && data.Cedente.PartitaIva != string.Empty
                    && x.SupplierKey == NormalizeTaxId(data.Cedente.PartitaIva) + "\n" + NormalizeTaxId(data.Cedente.Nazione)))))
        {
            // Missing metadata or XML aborts instead of skipping, because the issuer could not be
            // confirmed.
            if (!x.MetadataAvailable || !File.Exists(x.XmlPath))
                throw new UserActionException(
                    "Impossibile verificare che il numero sia unico per la famiglia fiscale: metadati o XML mancanti nell'archivio. Ripristini l'indice o l'archivio prima di salvare.");
            // A stored XML with no CedentePrestatore throws InvalidDataException, not a user
            // message.
            var storedSupplier = (InvoiceXmlValidator.Read(x.XmlPath)
                .Descendants().FirstOrDefault(e => e.Name.LocalName == "CedentePrestatore")
                    ?? throw new InvalidDataException("Fattura archiviata senza CedentePrestatore."))
                .Descendants().FirstOrDefault(e => e.Name.LocalName == "DatiAnagrafici");
            // Only a stored issuer with the same IdPaese and IdCodice counts; any other issuer may
            // reuse the number.
            if (storedSupplier is null
                || NormalizeTaxId(LocalValue(storedSupplier, "IdPaese")) != NormalizeTaxId(data.Cedente.Nazione)
                || NormalizeTaxId(LocalValue(storedSupplier, "IdCodice")) != NormalizeTaxId(data.Cedente.PartitaIva))
                continue;
            throw new UserActionException(
                $"Il numero {data.Documento.Numero} risulta già presente per il {data.Documento.Data.Year} nell'archivio aziendale per lo stesso cliente e per lo stesso regime di emissione (personale/fattoria o forfait). Le integrazioni devono essere univocamente e progressivamente numerate per anno.");
        }
    }
}
