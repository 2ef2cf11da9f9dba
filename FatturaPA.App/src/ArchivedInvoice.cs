/*
 * Records one archived invoice: its identity, document type, date, customer, total, stored XML and
 * PDF paths, and flags for simulated runs and corrections. Plain fields back the settable
 * properties, while DisplayType and DisplayTotal turn the type code and the total into display
 * text.
 */
using System.Globalization;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;
public sealed class ArchivedInvoice
{
    /// <summary>
    /// Status starts with a fixed message and MetadataAvailable starts as true, so a newly built
    /// record shows its total until the flag is cleared.
    /// </summary>
    private string id=string.Empty; private string number=string.Empty; private string documentType=string.Empty; private DateTime date; private string customer=string.Empty; private decimal total; private string xmlPath=string.Empty; private string pdfPath=string.Empty; private string note=string.Empty; private bool metadataAvailable=true; private bool isSimulation; private bool simulationRemoved; private string correctionOfId=string.Empty; private string status="\u00c8 registrato stato della ricezione.";
    public string Id { get => id; set => id = value; }
    public string Number { get => number; set => number = value; }
    public string DocumentType { get => documentType; set => documentType = value; }
    /// <summary>
    /// Only TD04, TD01 and the empty code get labels; any other code is shown unchanged.
    /// </summary>
    public string DisplayType => DocumentType switch { "TD04" => "Nota di accredito", "TD01" => "Fattura", "" => "Da decodificare", _ => DocumentType };
    public DateTime Date { get => date; set => date = value; }
    public string Customer { get => customer; set => customer = value; }
    public decimal Total { get => total; set => total = value; }
    public string XmlPath { get => xmlPath; set => xmlPath = value; }
    public string PdfPath { get => pdfPath; set => pdfPath = value; }
    public string Note { get => note; set => note = value; }
    public bool MetadataAvailable { get => metadataAvailable; set => metadataAvailable = value; }
    /// <summary>
    /// With metadata, the total gets two decimals in Italian culture, so 1234.5 becomes 1.234,50;
    /// without metadata, a placeholder replaces the number.
    /// </summary>
    public string DisplayTotal => MetadataAvailable ? Total.ToString("N2", CultureInfo.GetCultureInfo("it-IT")) : "Da decodificare";
    public bool IsSimulation { get => isSimulation; set => isSimulation = value; }
    public bool SimulationRemoved { get => simulationRemoved; set => simulationRemoved = value; }
    public string CorrectionOfId { get => correctionOfId; set => correctionOfId = value; }
    /// <summary>For a correction, the XML of the document it corrects.</summary>
    public string? TargetFile { get; set; }
    /// <summary>The simulated XML this record stands for; empty outside simulations.</summary>
    public string SimulationParentPath { get; set; } = string.Empty;
    public string ClientTaxId { get; set; } = string.Empty;
    public string? SupplierKey { get; set; }
    public DateTime ArchivedAt { get; set; }
    public string Status { get => status; set => status = value; }
}
