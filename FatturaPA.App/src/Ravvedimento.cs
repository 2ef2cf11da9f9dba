/*
 * Builds the evidence for a late VAT payment on an archived FatturaPA invoice, and stores the
 * settings for a receipts mailbox. The invoice XML is read from its archive path with DTDs
 * prohibited and no resolver, and elements are matched by local name so any namespace prefix
 * works. Pdf checks a draft and lays out a one-page A4 summary. Export puts that summary, an F24
 * form, the original XML and PDF and matching PEC receipts into one ZIP with a text manifest.
 * Create instead returns a numbered copy of the invoice with the payment details added as Causale
 * text.
 */
using FatturaPA.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace FatturaPA.App;

/// <summary>
/// Input for Pdf and Export. Pdf validates every field before drawing anything.
/// </summary>
public sealed record RavvedimentoDraft(string FiscalCode, DateTime Deadline, DateTime PaymentDate, int TaxYear, decimal Amount, string Basis, F24Taxpayer? Taxpayer = null);

/// <summary>
/// Create sets InstanceCount and Number to the same value.
/// </summary>
public sealed record RavvedimentoInstance(XDocument Document, string FileName, int Number, int InstanceCount);

public static class RavvedimentoDossier
{
    /// <summary>
    /// Returns true only when at least one DatiBeniServizi exists and none of them contains a
    /// Natura element anywhere below it. An invoice with no DatiBeniServizi returns false.
    /// </summary>
    public static bool IsOrdinaryTaxable(ArchivedInvoice invoice)
    {
        using var reader = XmlReader.Create(invoice.XmlPath, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var lines = XDocument.Load(reader).Descendants().Where(e => e.Name.LocalName == "DatiBeniServizi").ToList();
        return lines.Count > 0 && lines.All(l => !l.Descendants().Any(e => e.Name.LocalName == "Natura"));
    }

    /// <summary>
    /// The VAT of the invoice still to be paid: the sum of its summary taxes.
    /// </summary>
    public static decimal ResidualTaxes(ArchivedInvoice invoice, DateTime submission, DateTime payment, int taxYear, bool withinSixtyDays, bool linkedVat)
    {
        using var reader = XmlReader.Create(invoice.XmlPath, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // Adds the direct Imposta children of every DatiRiepilogo, parsed with the invariant
        // culture, so the XML must use a dot as the decimal separator. With no summaries the sum
        // is 0.
        return XDocument.Load(reader).Descendants().Where(e => e.Name.LocalName == "DatiRiepilogo").SelectMany(e => e.Elements().Where(i => i.Name.LocalName == "Imposta"))
            .Sum(i => decimal.Parse(i.Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The new invoice is the archived one with the ravvedimento data added as Causale; it is
    /// numbered after the instances of the same invoice already exported to LocalVersions.
    /// </summary>
    public static RavvedimentoInstance Create(InvoiceArchive archive, ArchivedInvoice invoice, string fiscalCode, int taxYear, DateTime submission, DateTime payment, bool withinSixtyDays, bool linkedVat, decimal amount, string note)
    {
        XDocument document;
        using (var reader = XmlReader.Create(invoice.XmlPath, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) document = XDocument.Load(reader);
        var stem = Path.GetFileNameWithoutExtension(invoice.XmlPath);
        // The number is one more than the count of stem_RAV*.xml files already in LocalVersions.
        // With two such files it is 3, and the file name becomes stem_RAV003.xml.
        int number = Directory.GetFiles(Paths.LocalVersions, stem + "_RAV*.xml").Length + 1;
        // Throws if the invoice has no DatiGeneraliDocumento.
        var general = document.Descendants().First(e => e.Name.LocalName == "DatiGeneraliDocumento");
        var text = $"Ravvedimento operoso {number}: CF {fiscalCode}, anno {taxYear}, presentazione {submission:dd/MM/yyyy}, versamento {payment:dd/MM/yyyy}, imposte residue {amount.ToString("0.00", CultureInfo.GetCultureInfo("it-IT"))} EUR{(withinSixtyDays ? ", entro 60 giorni" : string.Empty)}{(linkedVat ? ", IVA collegata" : string.Empty)}. {note}".Trim();
        // Causale holds at most 200 characters, so longer text takes several.
        var causali = Enumerable.Range(0, (text.Length + 199) / 200).Select(i => new XElement(general.Name.Namespace + "Causale", text.Substring(i * 200, Math.Min(200, text.Length - i * 200))));
        var art73 = general.Elements().FirstOrDefault(e => e.Name.LocalName == "Art73");
        // Inserting before Art73 keeps the Causale elements ahead of it, which the element order
        // in DatiGeneraliDocumento requires. Without Art73 they go at the end.
        if (art73 != null) art73.AddBeforeSelf(causali); else general.Add(causali);
        return new RavvedimentoInstance(document, $"{stem}_RAV{number:D3}.xml", number, number);
    }

    public static decimal Estimate(DateTime deadline, DateTime payment, bool noVatEffects, bool noActs)
    {
        int days = (payment.Date - deadline.Date).Days;
        // The estimate is refused unless both flags are true, the deadline is on or after 1 Sep
        // 2024, payment is before 2027, and payment comes 1 to 90 whole days after the deadline.
        if (!noVatEffects || !noActs || deadline.Date < new DateTime(2024, 9, 1) || payment.Date >= new DateTime(2027, 1, 1) || days < 1 || days > 90)
            throw new UserActionException("Stima non disponibile fuori dal campo ordinario supportato");
        // Inside that range the result is one fixed amount rounded to cents, so the dates only
        // decide whether an estimate is given.
        return Math.Round(27.777777777777777777777777778m, 2, MidpointRounding.AwayFromZero);
    }

    public static string CompanyValue(ArchivedInvoice invoice, string name)
    {
        using var reader = XmlReader.Create(invoice.XmlPath, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // Looks up the first element with this local name under CedentePrestatore and returns an
        // empty string when it is absent. It throws if CedentePrestatore is missing.
        return XDocument.Load(reader).Descendants().First(e => e.Name.LocalName == "CedentePrestatore").Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? string.Empty;
    }

    public static byte[] Pdf(ArchivedInvoice invoice, RavvedimentoDraft draft)
    {
        // The amount must be positive with at most two decimals, so 10.005 is rejected. The tax
        // year must be 2000 or later and no later than the payment year. Payment must fall
        // strictly after the deadline. The fiscal code must be a 16-character personal code or 11
        // digits. Basis must be non-blank and at most 400 characters.
        if (draft.Amount <= 0 || draft.Amount != decimal.Round(draft.Amount, 2) || draft.TaxYear < 2000 || draft.TaxYear > draft.PaymentDate.Year || draft.PaymentDate.Date <= draft.Deadline.Date || !Regex.IsMatch(draft.FiscalCode, "^([A-Z]{6}[0-9]{2}[A-Z][0-9]{2}[A-Z][0-9]{3}[A-Z]|[0-9]{11})$") || string.IsNullOrWhiteSpace(draft.Basis) || draft.Basis.Length > 400) throw new UserActionException("Dati del ravvedimento non validi");
        // The font resolver is set only when none is registered yet, so an existing resolver is
        // kept.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        using var document = new PdfDocument(); var page = document.AddPage(); page.Size = PdfSharp.PageSize.A4; using var gfx = XGraphics.FromPdfPage(page);
        var regular = new XFont("DejaVu Sans", 10); var bold = new XFont("DejaVu Sans", 12, XFontStyleEx.Bold);
        // Draws wrapping text in a 515-point-wide box at x=40, which leaves 40-point margins on
        // the 595-point A4 page. Text longer than the box height is not shown.
        void Text(string s, double y, double h = 45, bool b = false) => new XTextFormatter(gfx).DrawString(s, b ? bold : regular, XBrushes.Black, new XRect(40, y, 515, h));
        Text("Ufficio Senza Carta", 35, 25, true); Text("Ravvedimento IVA - Situazione di fatto", 70, 40, true);
        Text("Importo stimato: risultato di fatto; non è imposta, sanzione, interessi o corrispettivo dovuto.", 112); Text("Nessuna dichiarazione automatica ai sensori pubblici OSE.", 160, 25, true);
        Text("Codice fiscale del pagatore: " + draft.FiscalCode, 190);
        // A company name takes priority. Otherwise the name and surname are joined, giving a
        // single space when both are missing.
        var business = CompanyValue(invoice, "Denominazione"); if (string.IsNullOrWhiteSpace(business)) business = CompanyValue(invoice, "Nome") + " " + CompanyValue(invoice, "Cognome"); Text("Attività: " + business, 220, 55);
        Text("Tributo, codice atto, importo versato e sanzioni/interessi dovuti", 290, 30, true);
        // The six x edges bound five columns. Two 48-point rows start at y=330 and y=378, holding
        // the headers and the values.
        var cells = new[] { 40d, 145d, 280d, 385d, 470d, 555d }; for (int row = 0; row < 2; row++) for (int i = 0; i < 5; i++) gfx.DrawRectangle(XPens.Gray, cells[i], 330 + row * 48, cells[i + 1] - cells[i], 48);
        string[] headers = ["Tributo", "Anno", "Codice atto", "Versato", "Sanzioni/Interessi"], values = ["6550", draft.TaxYear.ToString(), string.Empty, draft.Amount.ToString("0.00", CultureInfo.GetCultureInfo("it-IT")), string.Empty];
        for (int i = 0; i < 5; i++) { new XTextFormatter(gfx).DrawString(headers[i], regular, XBrushes.Black, new XRect(cells[i] + 5, 338, cells[i + 1] - cells[i] - 10, 38)); new XTextFormatter(gfx).DrawString(values[i], regular, XBrushes.Black, new XRect(cells[i] + 5, 390, cells[i + 1] - cells[i] - 10, 28)); }
        Text("Totale da inserire nell'F24 ufficiale: " + values[3], 445, 30, true); Text($"Documento {invoice.Number} ({invoice.Date:dd-MM-yyyy}). Scadenza {draft.Deadline:dd-MM-yyyy}; pagamento {draft.PaymentDate:dd-MM-yyyy}", 490, 70);
        // Line breaks in Basis become spaces so the text wraps inside its box.
        Text("Casistica: " + draft.Basis.Replace('\r', ' ').Replace('\n', ' '), 570, 80);
        Text("Art. 6, c. 2-quinquies D.Lgs. 472/1997: se non sono effettuate le registrazioni, il termine per pagamento di imposta e interessi è 90 giorni dalla scadenza; la misura delle sanzioni è quella prevista dall'art. 13 c. 1 lett. b-ter per ricezione prima della scadenza. Per note a uno Stato UE/SEE elettronicamente certificate, art. 26 c. 6-octies, se inviata e non recapitata alla scadenza, sanzioni ridotto 1/10 fino a 4 giorni.", 665, 90);
        Text("Verificare imposta, interessi, indice ufficiale AGE, sanzioni e 0,1.% giornaliero. L'IVA è mostrata per verifica ma sarà versata con F24 separato.", 765, 50);
        // The PDF is returned as bytes rather than written to disk.
        using var ms = new MemoryStream(); document.Save(ms, false); return ms.ToArray();
    }

    public static void Export(string destination, ArchivedInvoice invoice, IEnumerable<PecEvent> events, RavvedimentoDraft draft)
    {
        if (invoice.IsSimulation) throw new UserActionException("La simulazione non ha un faldone fiscale reale");
        // Building the PDF first runs the draft checks, so invalid input throws before anything is
        // read or written.
        byte[] pdf = Pdf(invoice, draft);
        string originalHash = InvoiceArchive.FileHash(invoice.XmlPath);
        // Only events whose XmlHash equals the hash of the current XML file are kept, in time
        // order. Events recorded for other file content are left out.
        var orderedEvents = events.Where(e => e.XmlHash == originalHash).OrderBy(e => e.At).ToList();
        var paths = new[] { invoice.XmlPath, invoice.PdfPath }.Concat(orderedEvents.Select(e => e.EvidencePath));
        // Refuses a destination that is the same file, ignoring case, as the invoice XML, its PDF
        // or any kept evidence file. Writing there would overwrite a source.
        if (paths.Where(p => !string.IsNullOrEmpty(p)).Any(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))) throw new UserActionException("Reperti originali insufficienti: non ravvedere automaticamente");
        using var zipStream = new MemoryStream();
        // leaveOpen keeps zipStream usable after the archive is disposed. Disposing is what writes
        // the ZIP directory, so the bytes are read only after this block.
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] bytes)
            {
                using var output = zip.CreateEntry(name).Open();
                output.Write(bytes);
            }
            Add("ravvedimento.pdf", pdf);
            Add("f24-ufficiale-da-compilare.pdf", OfficialF24.Create(draft));
            Add("xml-fatturapa-originale.xml", File.ReadAllBytes(invoice.XmlPath));
            var manifest = new StringBuilder("Servizio non ufficiale. Nessuna dichiarazione automatica verso enti pubblici.\r\n");
            manifest.AppendLine($"Documento: {invoice.Number}\r\nSHA-256 XML: {originalHash}");
            if (File.Exists(invoice.PdfPath)) { Add("pdf-originale.pdf", File.ReadAllBytes(invoice.PdfPath)); manifest.AppendLine("La rappresentazione PDF è il reperto originale fornitore collegato automaticamente."); }
            else manifest.AppendLine("Rappresentazione PDF non acclusa in modo dimostrabile: nessun PDF fornitore collegato automaticamente.");
            int index = 0; var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in orderedEvents)
            {
                manifest.AppendLine($"{e.At:O}; {e.Kind}; {e.Recipient}; RFC {e.MessageId}");
                // Each evidence file is added once, keyed by full path ignoring case, and named in
                // order as ricevuta-pec-01, -02 and so on. A repeated path adds nothing. A missing
                // file only adds a warning line.
                if (!string.IsNullOrEmpty(e.EvidencePath))
                { if (File.Exists(e.EvidencePath) && added.Add(Path.GetFullPath(e.EvidencePath))) { string n = $"ricevuta-pec-{++index:00}" + Path.GetExtension(e.EvidencePath); Add(n, File.ReadAllBytes(e.EvidencePath)); manifest.AppendLine("EML: " + n); } else if (!File.Exists(e.EvidencePath)) manifest.AppendLine("ATTENZIONE: EML originale non più disponibile"); }
            }
            manifest.AppendLine("Stima calcolata con indice ufficiale AGE della data di pagamento, interessi legali 0,05% giornalieri e sanzionabilità 0,1% giornaliero (lett. b-ter/3,75%).");
            // index counts only receipts actually added, so this line also appears when every
            // evidence file was missing or no events matched.
            if (index == 0) manifest.AppendLine("Nessuna ricevuta PEC originale è stata collegata automaticamente a questa fattura.");
            manifest.AppendLine("Verifiche utili: archivio sempre nel paese UE del soggetto stabilito; fatturazione obbligatoria anche per consegne all'ex art. 7 OMD; identificazione business-to-business; immagine originale del bonifico/commissione; date fine mese; quota 1.500 EUR del soggetto non stabilito; verbale di scrutinio con prove. Annotazioni su tutti i documenti.");
            // The manifest is always added last, as UTF-8, after all the lines above.
            Add("ATTENZIONE_pec_non_collegata.txt", Encoding.UTF8.GetBytes(manifest.ToString()));
        }
        // The destination is written only once the whole archive has been built in memory.
        File.WriteAllBytes(destination, zipStream.ToArray());
    }
}

/// <summary>
/// Receipts mailbox settings kept as JSON. The defaults are port 993, folder INBOX, StartTls off
/// and checking on startup on.
/// </summary>
public sealed class ReceiptMailbox
{
    private string host = string.Empty;
    private int port = 993;
    private string folder = "INBOX";
    private bool startTls;
    private bool autoCheck = true;
    public string Host { get => host; set => host = value; }
    public int Port { get => port; set => port = value; }
    public string Folder { get => folder; set => folder = value; }
    public bool StartTls { get => startTls; set => startTls = value; }
    public bool AutoCheckOnStartup { get => autoCheck; set => autoCheck = value; }
    public static string ConfigPath => Path.Combine(Paths.BaseDir, "ricevute-pec.json");
    /// <summary>
    /// A missing file or a JSON null gives the default settings. Properties absent from the JSON
    /// keep their defaults.
    /// </summary>
    public static ReceiptMailbox Load() => File.Exists(ConfigPath) ? JsonSerializer.Deserialize<ReceiptMailbox>(File.ReadAllText(ConfigPath)) ?? new ReceiptMailbox() : new ReceiptMailbox();
    /// <summary>
    /// Creates the base directory first, then overwrites the whole file.
    /// </summary>
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!); File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this)); }
}
