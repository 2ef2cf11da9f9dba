using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>The allocation note as the JSON attachment written by AllocationNoteLedger.Metadata.</summary>
public static class DocumentAccounting
{
    /// <summary>Marks the attachments that hold the note; ReadMetadata and RequireSendable look for it.</summary>
    public const string Marker = "FatturaPA.NotaRiparto:";

    public static string JsonValue(FatturaData d) => JsonSerializer.Serialize(d.AllocationNote);
}

/// <summary>Canonical text of an allocation note, whose hash is written as the note's causale.</summary>
public static class MetadataNote
{
    public static string Canonical(FatturaData d) => DocumentAccounting.JsonValue(d);
}

/// <summary>TipoDato of the AltriDatiGestionali that link note lines to their credits.</summary>
public static class WorkAllocationXmlExtension
{
    public const string TypeName = "NotaLivellamento";
}

/// <summary>Bases and rows of a variation note that carries withholdings or contributions.</summary>
public static class SalLedger
{
    public static decimal PensionContributionBase(FatturaData f, PensionContribution c) => c.Base(f);
    public static decimal WithholdingBase(FatturaData f, Withholding w) => w.Base(f);
    /// <summary>Rows written as invoice lines, as AllocationNoteLedger.BuildLineItems writes them.</summary>
    public static IEnumerable<string> WrittenVatRows(AllocationNote note) =>
        (note.Rows ?? []).Select(r => r.Id).Where(id => !id.StartsWith("advance:") && !id.StartsWith("reusable::"));
    public static decimal TaxBase(AllocationNote note, AllocationNoteRow row) => row.Net;
}

/// <summary>Match between a variation note and the advances it varies.</summary>
public static class InvoiceVariations
{
    public static bool BaseMatch(FatturaData f, InvoicedAdvance a) =>
        a.SellerVat == f.Cedente.PartitaIva && a.BuyerVat == f.Cessionario.PartitaIva;
}

/// <summary>Printed share of a note.</summary>
public static class AgentCommonData
{
    /// <summary>The note's net as a share of its total, e.g. " (100% del totale)".</summary>
    public static string GeneratedPercent(FatturaData f) =>
        f.Totale == 0m ? string.Empty : $" ({f.TotaleImponibile * 100m / f.Totale:0.##}% del totale)";
}
