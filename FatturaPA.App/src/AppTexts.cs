/*
 * Holds the fixed strings of the foreign-integration flow: the euro currency code, Italy's country
 * code, the RF19 regime code, the separators and domain markers used in document ids, the snapshot
 * extension and drafts folder name, and the Italian messages shown when a purchase document cannot
 * be integrated. Every member is a compile-time constant, so callers read the values directly and
 * no state is kept here.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Codes, keys and messages of the foreign integration documents.</summary>
public static class AppTexts
{
    /// <summary>
    /// Both values come from Core constants and are inlined at compile time, so a change in Core
    /// reaches this class only after this project is rebuilt.
    /// </summary>
    public const string Euro = Constants.Euro;
    public const string Italy = FatturaPaDefaults.ItalyCountryCode;
    public const string ForeignIntegrationRegime = "RF19";
    /// <summary>
    /// IdCorrectionDomain and IdVariationDomain both begin with IdSep, so appending one to an id
    /// keeps a separator between the parts. Only the correction marker also ends with one.
    /// </summary>
    public const string IdSep = "|";
    public const string IdCorrectionDomain = "|correzione|";
    public const string IdVariationDomain = "|variazione";
    public const string SnapshotExtension = ".data";
    public const string DraftsFolder = "Bozze";
    public const string ForeignIntegrationLocalWithholding = "La fattura d'acquisto non è intestata alla partita IVA italiana dell'azienda.";
    public const string ForeignIntegrationEntry = "Questo tipo di documento d'acquisto non si integra: scelga una fattura di un fornitore estero.";
    public const string ForeignIntegrationEuro = "Il documento d'acquisto deve essere in euro.";
    public const string ForeignIntegrationOssSupplier = "Il regime fiscale del fornitore non è quello di un soggetto estero (RF19).";
    public const string ForeignIntegrationCredit = "Il fornitore è italiano: l'integrazione vale solo per fornitori esteri.";
    public const string ForeignIntegrationLiquid = "Il paese dell'identificativo IVA del fornitore non coincide con la nazione della sua sede.";
    public const string ForeignIntegrationMainInvoice = "Documenti collegati a una fattura principale non gestiti.";
    public const string ForeignIntegrationDuplicate = "Numero già usato nello stesso anno da un altro documento dell'archivio.";
    public const string ForeignIntegrationDuplicateDocument = "Per questo documento estero esiste già un'integrazione nell'archivio.";
    public const string ForeignIntegrationReplaceBeforeTD27 = "Il documento sostituito ha già un'integrazione non derivata da questa correzione: la annulli prima di emettere la sostituzione.";
    public const string InvalidCorrectedDataXml = "Data del documento collegato non valida nell'XML dell'archivio.";
    public const string InvalidManagedData = "Dati gestiti dell'integrazione non validi o modificati fuori dal programma.";
    public const string ForeignIntegrationSourceLimit = "Il documento d'origine deve essere un file XML o PDF di al più 20 MB.";
    public const string ForeignIntegrationSourceCreation = "Copia immutabile del documento d'origine non riuscita.";
}
