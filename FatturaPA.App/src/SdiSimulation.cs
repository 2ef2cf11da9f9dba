/*
 * Builds a fake invoice for a chosen rejection scenario, saves its XML, PDF and snapshot, and
 * registers it as a simulation. It records a simulated submission for it, then writes a matching
 * NotificaScarto and runs it through SdiRejectionReader. The rejection therefore passes the same
 * checks as a real one and ends up as a rejection event on the invoice. RequireSendable refuses
 * any path that an archived row names as its SimulationParentPath.
 */
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Creates a simulated invoice and a simulated SdI rejection for acceptance tests.</summary>
public static class SdiSimulation
{
    /// <summary>Reject a new invoice file so one archive row retains a consistent identity.</summary>
    public static ArchivedInvoice Create(InvoiceArchive archive, string folder, SimulationScenario? scenario = null)
    {
        scenario ??= SimulationScenario.All[0];
        // Membership is checked against SimulationScenario.All with Contains.
        if (!SimulationScenario.All.Contains(scenario)) throw new ArgumentException("Unknown simulation scenario");
        Directory.CreateDirectory(folder);
        // Five uppercase hexadecimal characters from a new GUID make the file name and invoice
        // number unique.
        var token = Guid.NewGuid().ToString("N")[..5].ToUpperInvariant();
        var signedPath = Path.Combine(folder, $"IT00000{token}_00001.xml.p7m");
        // When the name is taken, the call retries with a fresh token.
        if (File.Exists(signedPath)) return Create(archive, folder, scenario);
        var data = new FatturaData
        {
            Documento = new DatiDocumento { Numero = $"SIM-{token}-{DateTime.Today.Year}", Data = DateTime.Today },
            Cedente = new Company { Denominazione = "Simulation Supplier SpA", PartitaIva = "12345678903", RegimeFiscale = "RF01", Indirizzo = "Via Roma 1", CAP = "00100", Comune = "Roma", Provincia = "RM" },
            Cessionario = new Client
            {
                Denominazione = "Cliente Simulato Srl", CodiceFiscale = "12345678903", Indirizzo = "Via Milano 2", CAP = "00100", Comune = "Roma", Provincia = "RM",
                CodiceDestinatario = scenario.Code == "00404" ? "ABCDEFG" : "0000000", PartitaIva = scenario.Code == "00311" ? "87654321" : string.Empty
            },
            ModalitaPagamento = "MP05", CondizioniPagamento = "TP02",
            Linee = new() { new Linea { Numero = 1, Descrizione = "Simulation service", Quantita = 1, PrezzoUnitario = 100, AliquotaIva = 22 } }
        };
        ValidatedInvoiceWriter.Save(XmlGenerator.CreateFatturaPA12(data, token), signedPath);
        var pdfPath = Path.ChangeExtension(signedPath, ".pdf");
        PdfGenerator.Generate(data, pdfPath);
        EditableInvoice.WriteSnapshot(signedPath, data);
        var invoice = archive.Register(signedPath, pdfPath, isSimulation: true);
        // The same hash goes into the submission's XmlHash and the notification's HashFile, so the
        // reader's hash checks match.
        var signedHash = InvoiceArchive.FileHash(signedPath);
        // The reader strips the angle brackets from both the Riferimento and the stored id, so the
        // two compare equal.
        var submittedMessageId = "<simulation-" + Guid.NewGuid().ToString("N") + "@fatturapa.local>";
        archive.AddEvent(new PecEvent { InvoiceId = invoice.Id, Kind = PecProtocol.Submitted, MessageId = submittedMessageId, XmlHash = signedHash, Detail = "Simulated submission" });
        XNamespace ns = WebServiceSubmitter.SdiNamespace;
        // Only the root is namespaced, which is enough because the reader matches children by
        // local name.
        var notification = new XDocument(new XElement(ns + "NotificaScarto",
            new XAttribute("versione", "1.0"),
            new XElement("IdentificativoSdI", "SIM-" + DateTime.UtcNow.Ticks),
            new XElement("NomeFile", Path.GetFileName(signedPath)),
            new XElement("HashFile", signedHash),
            new XElement("DataOraRicezione", DateTime.UtcNow.ToString("O")),
            new XElement("ListaErrori", new XElement("Errore", new XElement("Codice", scenario.Code), new XElement("Descrizione", "Invoice simulated by the local application: " + scenario.Description),
                new XElement("Suggerimento", scenario.Exercise + " (simulated)"))),
            new XElement("Note", "Simulated rejection"),
            new XElement("Riferimento", submittedMessageId))
        );
        var xmlPath = Path.Combine(folder, token + "_scarto.xml");
        // The file is plain XML, which the reader's CMS unwrapping passes through unchanged.
        notification.Save(xmlPath);
        var imported = new SdiRejectionReader(archive).ImportFile(xmlPath);
        // Any other status, such as a mismatch, surfaces as the exception message.
        if (!imported.StartsWith("Archived SdI rejection")) throw new InvalidOperationException(imported);
        // Reloaded so the returned row reflects the rejection event just added.
        return archive.Load(false).Single(item => item.Id == invoice.Id);
    }

    public static void RequireSendable(InvoiceArchive archive, string path)
    {
        // Path comparison ignores case.
        if (archive.Load(true).Any(item => item.SimulationParentPath.Equals(path, StringComparison.OrdinalIgnoreCase))) throw new UserActionException("This invoice has already been sent through PEC. Select the next invoice.");
    }
}

/// <summary>Raised after a message may have crossed the wire but the local archive could not be updated.</summary>
public sealed class SentButNotRecordedException(Exception inner) : Exception("The invoice was sent, but its receipt could not be recorded. Review the archive before sending again.", inner);
