/*
 * Exercises the purchases side of the application end to end. Helpers build invoice XML,
 * openssl-signed .xml.p7m containers, zips made with Python's zipfile module and SdI metadata
 * files, all inside one work folder per run. The UI tests open the purchases page of the main
 * window, press buttons and answer every other window through a polling timer in WithWindows.
 * OnPurchasesPage saves a company whose VAT number is the invoices' buyer and deletes the default
 * purchases archive afterwards, so each page test starts empty. The archive-level theories each
 * use a fresh PurchasesArchive folder, and invoice numbers come from one shared counter.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Schema;
using FatturaPA.App;
using FatturaPA.Core;
using FatturaPA.Storage;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>Purchases: the archive page (folder import, list, search, sort, details), the mailbox and the AdE form.</summary>
public class PurchasesTests
{
    /// <summary>
    /// Reading TestRoots.Root makes its setup run before every test; the value itself is discarded.
    /// </summary>
    public PurchasesTests() => _ = TestRoots.Root;

    /// <summary>
    /// The buyer VAT number is written into each generated invoice and into Company(), which is
    /// what lets the archive accept the invoices; the "other buyer" case swaps in the supplier's
    /// number instead.
    /// </summary>
    const string Buyer = "01234567897";
    /// <summary>
    /// Holds the signing key and certificate, every generated folder and each theory's private
    /// archive for the whole run.
    /// </summary>
    static readonly string Work = Path.Combine(TestRoots.Root, "purchases-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The counter starts at a random value between 1000 and 8999, so a run's numbers are unlikely
    /// to repeat those of an earlier run left on disk.
    /// </summary>
    static int sequence = new Random().Next(1000, 9000);

    /// <summary>
    /// Interlocked.Increment returns the new value, so parallel tests never share a number; with a
    /// seed of 4210 the first call gives "P4211".
    /// </summary>
    static string Number() => "P" + Interlocked.Increment(ref sequence);

    /// <summary>
    /// The number fills both ProgressivoInvio and Numero, and the date is today. The single line is
    /// 100.00 plus 22% VAT, which matches the 122.00 total. Changing only description yields a
    /// different file with the same number, which is how the changed-resend case is built.
    /// </summary>
    static byte[] Invoice(string number, string buyer = Buyer, string description = "Carta") => System.Text.Encoding.UTF8.GetBytes($"""
        <?xml version="1.0" encoding="UTF-8"?>
        <p:FatturaElettronica versione="FPR12" xmlns:p="http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2">
        <FatturaElettronicaHeader>
        <DatiTrasmissione><IdTrasmittente><IdPaese>IT</IdPaese><IdCodice>11111111115</IdCodice></IdTrasmittente><ProgressivoInvio>{number}</ProgressivoInvio><FormatoTrasmissione>FPR12</FormatoTrasmissione><CodiceDestinatario>0000000</CodiceDestinatario></DatiTrasmissione>
        <CedentePrestatore><DatiAnagrafici><IdFiscaleIVA><IdPaese>IT</IdPaese><IdCodice>11111111115</IdCodice></IdFiscaleIVA><Anagrafica><Denominazione>Fornitore Prova Srl</Denominazione></Anagrafica><RegimeFiscale>RF01</RegimeFiscale></DatiAnagrafici></CedentePrestatore>
        <CessionarioCommittente><DatiAnagrafici><IdFiscaleIVA><IdPaese>IT</IdPaese><IdCodice>{buyer}</IdCodice></IdFiscaleIVA><Anagrafica><Denominazione>Ditta Prova</Denominazione></Anagrafica></DatiAnagrafici></CessionarioCommittente>
        </FatturaElettronicaHeader>
        <FatturaElettronicaBody>
        <DatiGenerali><DatiGeneraliDocumento><TipoDocumento>TD01</TipoDocumento><Divisa>EUR</Divisa><Data>{DateTime.Today:yyyy-MM-dd}</Data><Numero>{number}</Numero><ImportoTotaleDocumento>122.00</ImportoTotaleDocumento></DatiGeneraliDocumento></DatiGenerali>
        <DatiBeniServizi><DettaglioLinee><NumeroLinea>1</NumeroLinea><Descrizione>{description}</Descrizione><Quantita>1.00</Quantita><PrezzoUnitario>100.00</PrezzoUnitario><PrezzoTotale>100.00</PrezzoTotale><AliquotaIVA>22.00</AliquotaIVA></DettaglioLinee>
        <DatiRiepilogo><AliquotaIVA>22.00</AliquotaIVA><ImponibileImporto>100.00</ImponibileImporto><Imposta>22.00</Imposta></DatiRiepilogo></DatiBeniServizi>
        </FatturaElettronicaBody>
        </p:FatturaElettronica>
        """);

    /// <summary>The SdI's metadata file for a delivered file, as the SdI (and the mail stand-in) writes it.</summary>
    static byte[] Metadata(string sdiId, string file, byte[] content) => System.Text.Encoding.UTF8.GetBytes(
        $"""<types:FileMetadati xmlns:types="http://www.fatturapa.gov.it/sdi/messaggi/v1.0" versione="1.0"><IdentificativoSdI>{sdiId}</IdentificativoSdI><NomeFile>{file}</NomeFile><Hash>{InvoiceArchive.Hash(content).ToLowerInvariant()}</Hash><CodiceDestinatario>0000000</CodiceDestinatario></types:FileMetadati>""");

    /// <summary>
    /// Runs a tool without the shell and returns its standard error on exit code 0; any other exit
    /// code throws with that text. Standard output is not redirected.
    /// </summary>
    static string Run(string file, string arguments, string? directory = null)
    {
        // An empty WorkingDirectory leaves the child in the test process's current directory.
        var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = directory ?? "" })!;
        // Standard error is read to its end before waiting, so a full pipe cannot leave the child
        // blocked while the test waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? error : throw new InvalidOperationException(file + ": " + error);
    }

    /// <summary>An .xml.p7m (CAdES attached) signed with a test certificate made by openssl.</summary>
    static byte[] Signed(byte[] xml)
    {
        // Signed needs the work folder to exist before openssl writes the key into it.
        Directory.CreateDirectory(Work);
        var key = Path.Combine(Work, "firma.key");
        // The key and self-signed certificate are made once per work folder and reused by every
        // later signature; they carry the digitalSignature and nonRepudiation key usages.
        if (!File.Exists(key))
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=Fornitore -keyout {key} -out {Path.Combine(Work, "firma.crt")} -addext keyUsage=critical,digitalSignature,nonRepudiation");
        // Each payload gets its own GUID name, and openssl writes its container beside it with a
        // .p7m suffix.
        var input = Path.Combine(Work, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(input, xml);
        // -nodetach embeds the XML in the signature (attached CAdES), -binary signs the bytes
        // unchanged instead of converting line endings, and DER is the container form read back.
        Run("openssl", $"cms -sign -nodetach -binary -in {input} -signer {Path.Combine(Work, "firma.crt")} -inkey {key} -outform DER -out {input}.p7m");
        return File.ReadAllBytes(input + ".p7m");
    }

    /// <summary>
    /// Writes the entries into a new folder and zips them from inside it, so the archive holds bare
    /// file names. The names are joined with spaces on the command line, so they must not contain
    /// spaces themselves.
    /// </summary>
    static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        var folder = Folder(entries);
        Run("python3", "-m zipfile -c lotto.zip " + string.Join(" ", entries.Select(e => e.Name)), folder);
        return File.ReadAllBytes(Path.Combine(folder, "lotto.zip"));
    }

    static string Folder(params (string Name, byte[] Bytes)[] files)
    {
        // Each call gets a fresh GUID folder, so files of different tests never meet; a repeated
        // name within one call overwrites the earlier file.
        var folder = Path.Combine(Work, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return folder;
    }

    // Sent as the SdI sends files, so that no line ending of the XML is changed on the way.
    static readonly ContentType Binary = new("application", "octet-stream");

    /// <summary>
    /// Its PartitaIva equals Buyer, so the invoices from Invoice() are this company's purchases
    /// unless a test passes another buyer.
    /// </summary>
    static Company Company() => new() { Denominazione = "Ditta Prova", PartitaIva = Buyer, Nazione = "IT" };

    /// <summary>
    /// Returns the first control with that Name in the order MainWindowTests.All yields them, and
    /// throws if there is none.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control => MainWindowTests.All(root).OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// Joins the window caption, every control's Text and every private string field of the form
    /// with "|", turning null fields into empty strings. Tests can then look for a message even
    /// when the form keeps it in a field rather than in a control.
    /// </summary>
    static string Texts(Form form) => string.Join("|", new[] { form.Text }.Concat(MainWindowTests.All(form).Select(c => c.Text))
        .Concat(form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string?)f.GetValue(form) ?? "")));

    /// <summary>Runs <paramref name="act"/> while every other window is handed to <paramref name="handle"/> (closed when it returns true).</summary>
    static void WithWindows(Action act, Func<Form, bool> handle)
    {
        // A WinForms timer ticks on the UI thread only while messages are pumped, that is during
        // act or a DoEvents loop inside it.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // The open forms are copied with ToList because closing a form changes
        // Application.OpenForms during the loop. A form whose handler returns false stays open and
        // is offered again on the next tick, 200 ms later.
        timer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is not MainForm).ToList()) if (handle(f)) f.Close(); };
        timer.Start();
        // The timer stops even when act throws, so it cannot keep handling windows of a later
        // test.
        try { act(); } finally { timer.Stop(); }
    }

    /// <summary>Opens the purchases page of a main window whose company buys the test invoices; the purchases archive is emptied afterwards, as it must match the company.</summary>
    static void OnPurchasesPage(Action<MainForm> act) => MainWindowTests.Run(form =>
    {
        // The company is saved before the page opens, so the page loads the purchases of the buyer
        // the invoices name.
        MainWindowJobsTests.SaveCompany();
        try
        {
            // The button found under the name from StringDecoder opens the purchases page;
            // DoEvents lets the page finish building before act runs.
            Find<Button>(form, StringDecoder.Get(624453161) + StringDecoder.Get(624453343)).PerformClick();
            Application.DoEvents();
            act(form);
        }
        finally { if (Directory.Exists(PurchasesArchive.Default().Root)) Directory.Delete(PurchasesArchive.Default().Root, true); }
    });

    /// <summary>
    /// Takes a snapshot of the grid's bound rows, so it reflects whatever search filter and sort
    /// are currently applied.
    /// </summary>
    static List<PurchaseInvoice> Rows(MainForm form) =>
        ((IEnumerable<PurchaseInvoice>)Find<DataGridView>(form, StringDecoder.Get(624446729)).DataSource).ToList();

    [Fact]
    public void FolderImportListsSearchesSortsAndReportsABrokenFile()
    {
        // The folder mixes a plain XML file, a signed container, a zip holding an invoice and a
        // truncated XML file that cannot be parsed.
        string a = Number(), b = Number(), c = Number();
        var folder = Folder(($"IT11111111115_{a}.xml", Invoice(a)), ($"IT11111111115_{b}.xml.p7m", Signed(Invoice(b))),
            ($"lotto_{c}.zip", Zip(($"IT11111111115_{c}.xml", Invoice(c)))), ("rotto.xml", System.Text.Encoding.UTF8.GetBytes("<p:FatturaElettronica")));
        var report = "";
        OnPurchasesPage(form =>
        {
            // The import button's folder dialog hands the chosen folder's files to this method.
            var import = typeof(MainForm).GetMethod("ImportPurchaseFilesAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            WithWindows(() =>
            {
                // The private method gets the button and the folder's file list, and its returned
                // Task is awaited by hand below.
                var task = (Task)import.Invoke(form, [Find<Button>(form, StringDecoder.Get(624448506)), PurchaseFiles.InFolder(folder)])!;
                // Pumping messages while waiting lets continuations that run on the UI thread, and
                // the window timer, proceed. GetResult rethrows any failure of the import.
                while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); }
                task.GetAwaiter().GetResult();
            }, f => { report += Texts(f); return true; });
            // The handler collected the text of every window shown during the import, so the
            // summary must report three imports and one error that names the broken file.
            Assert.Contains("Importate 3", report);
            Assert.Contains("errori: 1", report);
            Assert.Contains("rotto.xml", report);
            Assert.Equal(new[] { a, b, c }.OrderBy(n => n), Rows(form).Select(r => r.Number).OrderBy(n => n));
            // The container signed with the openssl test certificate is expected to be reported as
            // verified.
            Assert.Equal("verificata", Rows(form).Single(r => r.Number == b).SignatureSummary);

            var grid = Find<DataGridView>(form, StringDecoder.Get(624446729));
            // One click on that column header is expected to leave the rows in descending order of
            // invoice number.
            MainWindowJobsTests.ClickHeader(grid, StringDecoder.Get(624599969));
            Assert.Equal(new[] { a, b, c }.OrderByDescending(n => n, StringComparer.CurrentCultureIgnoreCase), Rows(form).Select(r => r.Number));

            // Typing into the only TextBox beside that button filters the list down to invoice b,
            // which then becomes the grid's current row, and its details name the document type
            // and number.
            Find<Button>(form, StringDecoder.Get(624446627)).Parent!.Controls.OfType<TextBox>().Single().Text = b;
            Assert.Equal(b, Assert.Single(Rows(form)).Number);
            Assert.Contains($"TD01 n. {b}", ((PurchaseInvoice)grid.CurrentRow!.DataBoundItem).Details);
        });
    }

    [Fact]
    public void MailboxFormImportsAnSdiDeliveryAndAZipWithTheirMetadata()
    {
        // Reading the Lazy value starts the mail servers once for every test that needs them.
        _ = PecSdiTests.Started.Value;
        string a = Number(), b = Number();
        byte[] xml = Invoice(a, description: "Consegna SdI"), zipped = Invoice(b, description: "Lotto zip");
        // The eight-digit random id keeps this delivery's subject and metadata apart from messages
        // left in the mailbox by earlier runs.
        var sdiId = new Random().Next(10000000, 99999999).ToString();
        var message = new MimeMessage { Subject = "Invio File " + sdiId };
        message.From.Add(MailboxAddress.Parse("fatture@pec.localhost"));
        message.To.Add(MailboxAddress.Parse("cliente@pec.localhost"));
        var body = new BodyBuilder { TextBody = "Il Sistema di Interscambio le recapita il file." };
        body.Attachments.Add($"IT11111111115_{a}.xml", xml, Binary);
        // The metadata names the first attachment and carries its lowercase hash, so it can bind
        // the SdI id to that invoice; the zip has no metadata.
        body.Attachments.Add($"IT11111111115_{a}_MT_001.xml", Metadata(sdiId, $"IT11111111115_{a}.xml", xml), Binary);
        body.Attachments.Add($"fatture_{b}.zip", Zip(($"IT11111111115_{b}.xml", zipped)), Binary);
        message.Body = body.ToMessageBody();
        using (var smtp = new SmtpClient())
        {
            // Port 465 with SslOnConnect means TLS from the first byte, not STARTTLS.
            smtp.Connect("localhost", 465, SecureSocketOptions.SslOnConnect);
            smtp.Authenticate("fatture@pec.localhost", "fatture-pec");
            smtp.Send(message);
            smtp.Disconnect(true);
        }
        var account = new SdiConfig { Host = "localhost", User = "cliente@pec.localhost", From = "cliente@pec.localhost" };
        account.SetPassword("cliente-pec");
        SdiConfigManager.Save(account);
        // The mailbox settings are saved with the automatic startup check off, so the inbox is
        // read through the button click below.
        new ReceiptMailbox { Host = "localhost", Port = 993, Folder = "INBOX", AutoCheckOnStartup = false }.Save();
        var log = "";
        OnPurchasesPage(form =>
        {
            // Only the mailbox form is worked; any other window is closed straight away.
            WithWindows(() => Find<Button>(form, StringDecoder.Get(624448506)).Parent!.Controls.OfType<Button>().Single(x => x.Text == StringDecoder.Get(624658368)).PerformClick(), f =>
            {
                if (f is not PurchaseMailboxForm) return true;
                var run = MainWindowTests.All(f).OfType<Button>().Single(x => x.Text == "Scarica email");
                log = MainWindowTests.All(f).OfType<TextBox>().Single().Text;
                // "Scarica email" is pressed only while it is enabled and no result has appeared
                // yet, so repeated ticks do not start a second download. The form closes once the
                // log shows "Messaggi:" or starts with "Errore".
                if (run.Enabled && !log.Contains("Messaggi:") && !log.StartsWith("Errore")) run.PerformClick();
                return log.Contains("Messaggi:") || log.StartsWith("Errore");
            });
            Assert.Contains($"IT11111111115_{a}.xml: 1 nuove", log);
            // An invoice read from a zip is logged as zip name, "!", then entry name.
            Assert.Contains($"fatture_{b}.zip!IT11111111115_{b}.xml: 1 nuove", log);
            var received = Rows(form).Single(r => r.Number == a);
            Assert.Contains(Rows(form), r => r.Number == b);
            // The metadata attached beside the invoice must resolve to the SdI id that was sent;
            // Resolve's message becomes the failure text.
            var resolution = PurchaseSdiMetadata.Resolve(PurchasesArchive.Default(), received, new JsonAppStorage().LoadCompany());
            Assert.True(sdiId == resolution.Id, resolution.Message);
            // Evidence must be kept for the invoice that came in by mail.
            Assert.NotNull(PurchaseMailboxReader.Evidence(PurchasesArchive.Default(), received));
        });
    }

    [Fact]
    public void AdeFormPreparesSchemaValidRequestsKeepsTheirHistoryAndImportsADelivery()
    {
        // A delivered zip of the AdE: an invoice with its metadata and a signed one.
        string a = Number(), b = Number();
        // The zip delivers invoice a with metadata carrying id 7700001, plus the signed invoice b
        // without metadata.
        var xml = Invoice(a);
        var delivery = Path.Combine(Folder(("consegna.zip", Zip(($"IT11111111115_{a}.xml", xml), ($"IT11111111115_{a}_MT_001.xml", Metadata("7700001", $"IT11111111115_{a}.xml", xml)),
            ($"IT11111111115_{b}.xml.p7m", Signed(Invoice(b)))))), "consegna.zip");
        string? prepared = null;
        var logs = new List<string>();
        OnPurchasesPage(form =>
        {
            // The search button opens the form; the first preparation writes the requests, the second finds them in
            // the history, then the delivery is imported through the form's own file dialog.
            var prepares = 0;
            var importing = false;
            WithWindows(() => Find<Button>(form, StringDecoder.Get(624446627)).PerformClick(), f =>
            {
                // While importing, a file dialog answered by OpenFile with the delivery path is
                // left for the dialog to close itself. Every other window's text is logged and
                // then closed.
                if (f is not AdePurchasesForm ade) { if (importing && MainWindowJobsTests.OpenFile(f, delivery)) return false; logs.Add(Texts(f)); return true; }
                var activity = Find<TextBox>(ade, "adeActivity").Text;
                // A finished import closes the AdE form after its activity text has been logged.
                if (activity.Contains("Importate:")) { logs.Add(activity); return true; }
                // Once a preparation finds nothing new, the request folder is recorded and the
                // import is started, only once because of the importing flag.
                if (activity.Contains("Nessuna nuova richiesta preparata.") && !importing)
                {
                    prepared = ade.PreparedDirectory;
                    importing = true;
                    ade.BeginInvoke(new Action(MainWindowTests.All(ade).OfType<Button>().Single(x => x.Text == "Importa consegnati…").PerformClick));
                }
                // Clicked from the message loop, so the dialogs it opens are handed here too.
                if (prepares == 0 || (prepares == 1 && activity.Contains("Spezzate in")))
                {
                    prepares++;
                    ade.BeginInvoke(new Action(Find<Button>(ade, "prepareAdeRequests").PerformClick));
                }
                return false;
            });
            // The second button opens the AdE form for registering the address; only its caption
            // and recipient summary are logged.
            WithWindows(() => Find<Button>(form, StringDecoder.Get(624446769)).PerformClick(), f =>
            {
                if (f is AdePurchasesForm) logs.Add(f.Text + "|" + Find<Label>(f, "recipientSummary").Text);
                return true;
            });
            // The metadata inside the delivered zip must bind id 7700001 to invoice a.
            Assert.Equal("7700001", PurchaseSdiMetadata.Resolve(PurchasesArchive.Default(), Rows(form).Single(i => i.Number == a), Company()).Id);
            Assert.Equal("verificata", Rows(form).Single(i => i.Number == b).SignatureSummary);
        });
        Assert.NotNull(prepared);
        var schemas = new XmlSchemaSet();
        // The request schema is an embedded resource of the application assembly, registered under
        // the urn:ade.mass.richiesta namespace.
        schemas.Add("urn:ade.mass.richiesta", System.Xml.XmlReader.Create(typeof(AdeDownloadPlan).Assembly.GetManifestResourceStream("FatturaPEC.App.RichiestaMassiva.xsd")!));
        var requests = Directory.GetFiles(prepared!, "*.xml");
        Assert.NotEmpty(requests);
        foreach (var request in requests)
        {
            var errors = new List<string>();
            // The validation handler gathers errors instead of throwing, so one assertion can
            // report them all.
            XDocument.Load(request).Validate(schemas, (_, e) => errors.Add(e.Message));
            Assert.Empty(errors);
        }
        Assert.Contains(logs, l => l.Contains("Ricerche abilitate (broker)"));
        // Three files read: the invoice, its metadata and the signed invoice.
        Assert.Contains(logs, l => l.Contains("Nessuna nuova richiesta preparata.") && l.Contains("Importate: 3"));
        Assert.Contains(logs, l => l.StartsWith("Invio registrazione indirizzo telematico|") && l.Contains(Buyer));
    }

    [Fact]
    public void RequestChosenInTheHistoryIsTheOneReused()
    {
        string? first = null, reused = null;
        var step = 0;
        // BeginInvoke queues the click on the message loop, so dialogs it opens reach the timer
        // handler instead of blocking inside the tick.
        static void Press(Form owner, string name) => owner.BeginInvoke(new Action(Find<Button>(owner, name).PerformClick));
        OnPurchasesPage(form => WithWindows(() => Find<Button>(form, StringDecoder.Get(624446627)).PerformClick(), f =>
        {
            switch (f)
            {
                // Each case runs only at its own step, so a window offered again on a later tick
                // does nothing twice.
                case AdePurchasesForm ade when step == 0: step = 1; Press(ade, "prepareAdeRequests"); break;
                case { Name: "AdeRequestHistoryDialog" } history when step == 1: Press(history, "AdeRequestHistoryOpen"); break;
                // Then an overlapping shorter period: the history offers the first request and a new one is created beside it.
                case AdePurchasesForm ade when step == 1 && ade.PreparedDirectory != null:
                    (first, step) = (ade.PreparedDirectory, 2);
                    Find<DateTimePicker>(ade, "adePeriodStart").Value = DateTime.Today.AddDays(-1);
                    Press(ade, "prepareAdeRequests");
                    break;
                case { Name: "AdeRequestHistoryDialog" } history when step == 2: step = 3; Press(history, "AdeRequestHistoryConfirm"); break;
                // At step 3 the next window that is neither the AdE form nor the history dialog is
                // the message to acknowledge; "&" is stripped from the captions because it marks a
                // keyboard shortcut.
                case not (AdePurchasesForm or { Name: "AdeRequestHistoryDialog" }) when step == 3: step = 4; MainWindowTests.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "OK").PerformClick(); break;
                // Prepared once more: the history lists the new request first and the first one second, which the user picks.
                case AdePurchasesForm ade when step == 4 && ade.PreparedDirectory != first: step = 5; Press(ade, "prepareAdeRequests"); break;
                case { Name: "AdeRequestHistoryDialog" } history when step == 5:
                    step = 6;
                    var grid = Find<DataGridView>(history, "AdeRequestHistoryGrid");
                    // Row 1 is the older, first request, since the history lists the newest
                    // request first.
                    grid.CurrentCell = grid.Rows[1].Cells[0];
                    Press(history, "AdeRequestHistoryOpen");
                    break;
                // Returning true closes the AdE form once it reports that the chosen request will
                // be reused.
                case AdePurchasesForm ade when step == 6 && Find<TextBox>(ade, "adeActivity").Text.Contains("verrà riutilizzata"): reused = ade.PreparedDirectory; return true;
            }
            return false;
        }));
        // The prepared requests are removed, as another test prepares the same period with none in its history.
        Directory.Delete(Path.GetDirectoryName(first)!, true);
        // The folder reused after picking it in the history must be the one prepared first.
        Assert.Equal(first, reused);
    }

    /// <summary>Import rules: another buyer's invoice and a changed resend are refused; an identical resend adds nothing.</summary>
    [Theory]
    [InlineData("other buyer")]
    [InlineData("changed resend")]
    [InlineData("identical resend")]
    public void ArchiveAcceptsOnlyTheCompanysInvoicesOnce(string kind)
    {
        // Each case gets its own empty archive, and the first import adds exactly one invoice.
        var archive = new PurchasesArchive(Path.Combine(Work, Guid.NewGuid().ToString("N")));
        var number = Number();
        Assert.Equal(1, archive.ImportBytes(Invoice(number), Company()));
        var again = kind switch
        {
            "other buyer" => Invoice(Number(), buyer: "11111111115"),
            "changed resend" => Invoice(number, description: "Toner"),
            _ => Invoice(number)
        };
        // Record.Exception captures a refusal. Refused cases must throw InvalidDataException, and
        // an identical resend must instead return 0 without an exception.
        var error = Record.Exception(() => Assert.Equal(0, archive.ImportBytes(again, Company())));
        Assert.Equal(kind != "identical resend", error is InvalidDataException);
        // In every case the archive still holds only the first invoice.
        Assert.Single(archive.Load(Company()));
    }

    /// <summary>The SdI id is bound by the metadata's file name and hash, or by the hash alone through the archived copy; a wrong hash binds nothing (here both files inside one zip attached to a mail).</summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, false, false)]
    public void MetadataBindsOnlyToTheFileItNames(bool sameName, bool sameHash, bool found)
    {
        var archive = new PurchasesArchive(Path.Combine(Work, Guid.NewGuid().ToString("N")));
        var number = Number();
        var xml = Invoice(number);
        var name = $"IT11111111115_{number}.xml";
        var body = new BodyBuilder();
        // The metadata's name and hash are altered separately. A wrong hash comes from the invoice
        // numbered with an extra "X", and a wrong name points at IT11111111115_X.xml.
        body.Attachments.Add("lotto.zip", Zip((name, xml), ($"IT11111111115_{number}_MT_001.xml", Metadata("123456", sameName ? name : "IT11111111115_X.xml", sameHash ? xml : Invoice(number + "X")))));
        var report = new PurchaseMailReport();
        new PurchaseMailboxReader(archive, Company()).ImportMessage(new MimeMessage { Body = body.ToMessageBody() }, report);
        // Only the invoice counts as imported; the metadata file beside it in the zip does not.
        Assert.Equal(1, report.Imported);
        // A right hash binds the id even under a wrong name, while a wrong hash binds nothing and
        // Resolve gives an empty id.
        Assert.Equal(found ? "123456" : "", PurchaseSdiMetadata.Resolve(archive, Assert.Single(archive.Load(Company())), Company()).Id);
    }

    /// <summary>A stored signature verdict is shown only while its container still hashes to its name.</summary>
    [Fact]
    public void SignatureVerdictFollowsTheStoredContainer()
    {
        var archive = new PurchasesArchive(Path.Combine(Work, Guid.NewGuid().ToString("N")));
        // The signed container is stored under the archive's .files folder, named after its hash.
        PurchaseFiles.Include(archive, Company(), "IT11111111115_S1.xml.p7m", Signed(Invoice(Number())));
        Assert.Equal("verificata", Assert.Single(archive.Load(Company())).SignatureSummary);
        // Appending a space changes every stored file's hash, so the container no longer matches
        // its name and the stored verdict is no longer shown.
        foreach (var container in Directory.GetFiles(Path.Combine(archive.Root, ".files"))) File.AppendAllText(container, " ");
        Assert.Equal("non indicata", Assert.Single(archive.Load(Company())).SignatureSummary);
    }
}
