namespace FatturaPA.App;

/// <summary>
/// A value and its display text, for combo box columns (ValueMember "Code", DisplayMember "Label").
/// </summary>
public sealed record CodeLabelPair<TCode, TLabel>(TCode Code, TLabel Label);

/// <summary>
/// Whether a line is subject to withholding.
/// </summary>
public enum WithholdingRecovery { No, Yes }

/// <summary>
/// The DatiGenerali elements read back as document references.
/// </summary>
public enum InvoiceDocumentReferenceType { DatiFattureCollegate, DatiOrdineAcquisto, DatiContratto, DatiConvenzione, DatiRicezione, DatiFattureCollegateOrigine }

public static class Logic
{
    public static string? TourismProviderId(string? provider) => string.IsNullOrWhiteSpace(provider) ? null : provider!.Trim();
}
