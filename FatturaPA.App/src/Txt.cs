/*
 * Fixed Italian messages for refusing or reporting the deletion of unsent invoices, plus one
 * version string.
 */
namespace FatturaPA.App;

/// <summary>Messages of the deletion of unsent invoices, and the update check's fallback version.</summary>
public static class Txt
{
    /// <summary>
    /// A four-part version string, so System.Version can parse it.
    /// </summary>
    public const string UpdateZero = "0.0.0.0";
    public const string ArchiveChanged = "L'archivio è cambiato o segnala avvisi: lo ricarichi e riprovi.";
    public const string SelectUnsentToDelete = "Selezioni una fattura non inviata da eliminare.";
    /// <summary>
    /// Each message states one reason a deletion is refused, so a caller can show exactly the rule
    /// that stopped it.
    /// </summary>
    public const string DemoCannotDelete = "Le fatture di simulazione non si eliminano da qui.";
    public const string UnsentRequired = "Si possono eliminare solo fatture non inviate, con il loro file XML ancora presente e non rinominato.";
    public const string RecordedInvoiceNoDelete = "La fattura ha già eventi di invio registrati: non si può eliminare.";
    public const string LinkedCorrectionKept = "La fattura è collegata a una correzione: non si può eliminare.";
    public const string DeleteOutside = "Il file è fuori dalla cartella dei documenti: eliminazione rifiutata.";
    public const string DeleteLink = "Il percorso contiene un collegamento simbolico: eliminazione rifiutata.";
    public const string DeleteChanged = "Il file della fattura è cambiato dopo la conferma: eliminazione annullata.";
    /// <summary>
    /// Ends in a space, and DeleteRestoreEnd begins with a full stop, so text placed between the
    /// two reads as the folder name.
    /// </summary>
    public const string DeleteRestore = "Eliminazione non riuscita e ripristino incompleto: i file restano nella cartella ";
    public const string DeleteRestoreEnd = ". Li riporti a mano nella cartella dei documenti.";
}
