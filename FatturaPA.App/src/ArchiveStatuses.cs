namespace FatturaPA.App;

/// <summary>ArchivedInvoice.Status values of documents that no longer count.</summary>
public static class InvoiceStatus
{
    public const string Deleted = "Eliminata";
    public const string Invalidated = "Annullata";
}

/// <summary>ArchivedInvoice.Status of a file SdI has refused for good.</summary>
public static class FatturaPaStatus
{
    public const string Problematic = "Scarto SDI ricevuto";
}

/// <summary>PecEvent.Kind values that show the invoice reached the PEC provider or SdI.</summary>
public static class PecEventType
{
    public const string Accettazione = "RicevutaPec.Accettazione";
    public const string SdiOk = "Esito";
    public const string SdiErrore = "Scartata";
}

/// <summary>PecEvent.Kind of a sending whose certification failed.</summary>
public static class PecEventKind
{
    public const string CertificateError = "NonCertificata";
}

/// <summary>Kind of document a PEC event carries.</summary>
public static class PecDocumentKind
{
    public const string FatturaPa = "FatturaPA";
}
