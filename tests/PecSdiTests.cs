/*
 * Integration tests that run PEC and SdI work end to end against a local mail server, which a
 * shell script under stubs/mail starts once per test process. Helpers build an SMTP account and an
 * IMAP mailbox on localhost, write small FatturaPA files named IT<vat>_<progressive>.xml, and find
 * delivered mail by scanning the Maildir files under MailDir. They also sign files with openssl as
 * CMS. SaveAndSend drives the main window through MainWindowTests.Run to save and send an invoice,
 * then hands that same window to a callback. Drive runs a single form under two timers, one acting
 * on it and one closing other windows. Most tests then check events and statuses in an
 * InvoiceArchive.
 */
using System.Diagnostics;
using FatturaPA.App;
using FatturaPA.Pec;
using FatturaPA.Storage;
using MimeKit;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>
/// PEC and SdI jobs against the stand-in provider of stubs/mail (started here): account, wizard,
/// transport, receipts, viewer, rejection, conservation, simulation, signature and the library client.
/// </summary>
public class PecSdiTests
{
    /// <summary>
    /// The company's PEC address and password, and the SdI address that sends go to; Stored reads
    /// mail from the Maildir named after each address.
    /// </summary>
    const string Company = "fatture@pec.localhost", Password = "fatture-pec", Sdi = "sdi01@pec.fatturapa.it";
    /// <summary>
    /// The mail server's root: the Maildir folders under mail/&lt;account&gt; and the signing
    /// certificate and key under ca.
    /// </summary>
    static readonly string MailDir = Environment.GetEnvironmentVariable("FATTURAPA_MAIL_DIR") ?? "/tmp/fatturapa-mail";
    /// <summary>
    /// Lazy runs start.sh only once, however many test classes read Started. A non-zero exit
    /// becomes an exception, and Lazy caches it, so every later read throws as well.
    /// </summary>
    internal static readonly Lazy<bool> Started = new(() =>
    {
        var start = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root(), "stubs", "mail", "start.sh")) { UseShellExecute = false })!;
        start.WaitForExit();
        return start.ExitCode == 0 ? true : throw new InvalidOperationException("PEC stand-in not started");
    });

    /// <summary>
    /// Reading both values ensures the test root and the mail server are ready before any test body
    /// runs.
    /// </summary>
    public PecSdiTests() { _ = TestRoots.Root; _ = Started.Value; }

    /// <summary>
    /// Walks up from the test binaries' folder until it finds one that contains a stubs directory.
    /// </summary>
    static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    static SdiConfig Account(string password = Password)
    {
        // Implicit TLS on port 465 with the PEC address as both login and sender. PecSdi is where
        // invoices are sent.
        var config = new SdiConfig { Host = "localhost", Port = 465, Ssl = true, User = Company, From = Company, PecSdi = Sdi };
        // The password goes through SetPassword and not a plain field; the account test checks
        // that the saved file does not hold it in clear.
        config.SetPassword(password);
        return config;
    }

    /// <summary>
    /// The IMAP mailbox that receipts are read from, over TLS on 993.
    /// </summary>
    static ReceiptMailbox Mailbox() => new() { Host = "localhost", Port = 993, Folder = "INBOX" };

    /// <summary>A FatturaPA file named as the SdI wants; a 6-character code makes the SdI reject it (00311).</summary>
    static string Invoice(string code = "0000000")
    {
        var folder = Path.Combine(TestRoots.Root, "pec", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Five upper-cased hex characters from a fresh GUID serve as the file suffix,
        // ProgressivoInvio and Numero, so every call gives a name the SdI has not seen.
        var progressive = Guid.NewGuid().ToString("N")[..5].ToUpperInvariant();
        var path = Path.Combine(folder, $"IT01234567890_{progressive}.xml");
        File.WriteAllText(path, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <p:FatturaElettronica xmlns:p="http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2" versione="FPR12">
              <FatturaElettronicaHeader>
                <DatiTrasmissione><IdTrasmittente><IdPaese>IT</IdPaese><IdCodice>01234567890</IdCodice></IdTrasmittente>
                  <ProgressivoInvio>{progressive}</ProgressivoInvio><FormatoTrasmissione>FPR12</FormatoTrasmissione><CodiceDestinatario>{code}</CodiceDestinatario></DatiTrasmissione>
                <CedentePrestatore><DatiAnagrafici><IdFiscaleIVA><IdPaese>IT</IdPaese><IdCodice>01234567890</IdCodice></IdFiscaleIVA><Anagrafica><Denominazione>Fornitore Srl</Denominazione></Anagrafica><RegimeFiscale>RF01</RegimeFiscale></DatiAnagrafici></CedentePrestatore>
                <CessionarioCommittente><DatiAnagrafici><CodiceFiscale>RSSMRA80A01H501U</CodiceFiscale><Anagrafica><Denominazione>Cliente {progressive}</Denominazione></Anagrafica></DatiAnagrafici></CessionarioCommittente>
              </FatturaElettronicaHeader>
              <FatturaElettronicaBody><DatiGenerali><DatiGeneraliDocumento><TipoDocumento>TD01</TipoDocumento><Divisa>EUR</Divisa><Data>{DateTime.Today:yyyy-MM-dd}</Data><Numero>{progressive}</Numero><ImportoTotaleDocumento>122.00</ImportoTotaleDocumento></DatiGeneraliDocumento></DatiGenerali></FatturaElettronicaBody>
            </p:FatturaElettronica>
            """);
        return path;
    }

    /// <summary>The transport the program's send context calls: MailSender.SendAsync with the invoice bytes.</summary>
    static Task Transport(SdiConfig config, string xmlPath, string messageId) =>
        (Task)typeof(InvoiceArchive).Assembly.GetType("MailSender")!.GetMethod("SendAsync")!.Invoke(null,
            [config, File.ReadAllBytes(xmlPath), null, config.From, config.PecSdi, "Invio fattura", messageId, null, Path.GetFileName(xmlPath)])!;

    /// <summary>The program wrote the send event of the invoice of that XML.</summary>
    static bool Sent(string xml) => InvoiceArchive.Default().Load().SingleOrDefault(i => i.XmlPath == xml) is { } invoice && InvoiceArchive.Default().Events().Any(e => e.InvoiceId == invoice.Id && e.Kind == PecProtocol.Submitted);

    /// <summary>Answers the send's windows as the user: the terms accepted the first time, the send confirmed.</summary>
    static bool ConfirmSend(Form dialog)
    {
        // Every dialog other than the terms form is answered by MainWindowJobsTests.Yes. Returning
        // true marks the dialog as handled.
        if (dialog.GetType().Name != "TermsAcceptanceForm") return MainWindowJobsTests.Yes(dialog);
        // Both consent boxes must be ticked before the confirm button is clicked.
        Find<CheckBox>(dialog, "TermsConsent").Checked = Find<CheckBox>(dialog, "PrivacyConsent").Checked = true;
        Find<Button>(dialog, "ConfirmButton").PerformClick();
        return true;
    }

    /// <summary>Clicks <paramref name="button"/>, answering the send's windows, until the XML is sent and the editor's page is enabled again.</summary>
    static void Send(MainForm form, Button button, Func<string> xml)
    {
        // The editor's page is disabled from the confirmation until the send has ended.
        var page = MainWindowJobsTests.Find<Panel>(form, "page-" + StringDecoder.Get(624474070));
        // Click keeps answering dialogs until the XML has a Submitted event and the page is
        // enabled again. The dialog texts it returns become the failure message when the send
        // never arrives.
        var seen = MainWindowJobsTests.Click(button, () => xml() is { } path && Sent(path) && page.Enabled, ConfirmSend);
        Assert.True(xml() is { } path && Sent(path), string.Join("\n", seen));
    }

    /// <summary>
    /// An invoice sent as the user sends it, behind the gate: the SdI account and a client saved, an invoice saved in the
    /// editor and sent with its send button (<paramref name="beforeSend"/> runs on the saved XML first),
    /// then <paramref name="then"/> in the same window; returns the XML sent.
    /// </summary>
    internal static string SaveAndSend(string label, Action<MainForm, string>? then = null, Action<string>? beforeSend = null)
    {
        // The SdI account is saved before the window opens, so the send finds a configured
        // account.
        SdiConfigManager.Save(Account());
        var client = MainWindowJobsTests.NewClient(label);
        string xml = null!;
        MainWindowTests.Run(form =>
        {
            // The issue date is set one hour past midnight of today.
            MainWindowJobsTests.Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            xml = MainWindowJobsTests.SaveNewInvoice(form, client);
            beforeSend?.Invoke(xml);
            // The send is driven through the button named DeleteButton.
            Send(form, MainWindowJobsTests.Find<Button>(form, "DeleteButton"), () => xml);
            then?.Invoke(form, xml);
        }, interactive: false);
        return xml;
    }

    /// <summary>
    /// Returns every file in the account's Maildir, searched recursively, whose text contains the
    /// given string. Tests use it to find mail by message id, subject, header or attachment name.
    /// </summary>
    static string[] Stored(string account, string text) =>
        Directory.EnumerateFiles(Path.Combine(MailDir, "mail", account, "Maildir"), "*", SearchOption.AllDirectories).Where(f => File.ReadAllText(f).Contains(text)).ToArray();

    /// <summary>Shows <paramref name="form"/>, runs <paramref name="act"/> once it is up, closing any message box it opens.</summary>
    static void Drive(Form form, Func<Form, bool> act)
    {
        Exception? failure = null;
        var started = DateTime.Now;
        // Async work started by the form resumes on this thread's message loop.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Mono does not run a timer again while its handler waits in a modal box: a second one closes it.
        var closer = new System.Windows.Forms.Timer { Interval = 200 };
        // Every 200 ms this closes every open form except the driven one and MainForm.
        closer.Tick += (_, _) => { foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form && f is not MainForm).ToList()) other.Close(); };
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // act is not called until the form is shown.
            if (!form.Visible) return;
            // The form closes once act returns true or 60 seconds have passed. A timeout records
            // no failure, so the assertions after Drive are what catch it.
            try { if (act(form) || DateTime.Now - started > TimeSpan.FromSeconds(60)) { timer.Stop(); form.Close(); } }
            catch (Exception error) { failure = error; timer.Stop(); form.Close(); }
        };
        timer.Start();
        closer.Start();
        Application.Run(form);
        timer.Dispose();
        closer.Dispose();
        if (failure != null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    /// <summary>The file signed as the SdI signs (CAdES attached, DER) with the stand-in's SdI certificate.</summary>
    static byte[] Sign(string path)
    {
        var ca = Path.Combine(MailDir, "ca");
        // openssl cms -sign -nodetach -binary -outform DER wraps the file with the certificate and
        // key under MailDir/ca. The signed bytes are written to standard output.
        var openssl = Process.Start(new ProcessStartInfo("openssl", $"cms -sign -nodetach -binary -outform DER -in {path} -signer {ca}/sdi.crt -inkey {ca}/sdi.key") { RedirectStandardOutput = true, UseShellExecute = false })!;
        using var output = new MemoryStream();
        // Standard output is read to the end before WaitForExit, so a full pipe cannot leave the
        // process waiting forever.
        openssl.StandardOutput.BaseStream.CopyTo(output);
        openssl.WaitForExit();
        return output.ToArray();
    }

    /// <summary>
    /// First throws if no control of that type carries the name.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control => MainWindowTests.All(root).OfType<T>().First(c => c.Name == name);

    [Fact]
    public void SdiAccountIsSavedAndReloaded()
    {
        using var form = new ConfigSdiForm();
        var step = 0;
        Drive(form, f =>
        {
            // The first tick fills the form and clicks save; each later tick only checks whether
            // the form has ended with OK.
            if (step++ > 0) return f.DialogResult == DialogResult.OK;
            Find<TextBox>(f, "sdiHost").Text = "localhost";
            Find<TextBox>(f, "sdiUser").Text = Company;
            Find<TextBox>(f, "sdiPass").Text = Password;
            Find<CheckBox>(f, "sdiTls").Checked = true;
            Find<Button>(f, "saveButton").PerformClick();
            return false;
        });
        var saved = SdiConfigManager.Load();
        // Ticking sdiTls is saved as STARTTLS on port 587 without implicit SSL, and the sender
        // defaults to the user name.
        Assert.Equal(("localhost", 587, false, true, Company, Company, Password), (saved.Host, saved.Port, saved.Ssl, saved.StartTls, saved.User, saved.From, saved.GetPassword()));
        Assert.DoesNotContain(Password, File.ReadAllText(SdiConfigManager.GetConfigPath()));
    }

    // Under xunit on Mono the wizard's awaited work never resumes on the form's loop: this drives the
    // services the form calls (the form was run by hand against the stand-in).
    [Theory]
    [InlineData(Password, true)]
    [InlineData("sbagliata", false)]
    public async Task PecWizardChecksTheServersAndSavesOnlyVerifiedSettings(string password, bool verified)
    {
        var setup = new PecSetup();
        var profile = new PecServerProfile("Personalizzato", "localhost", "localhost");
        var smtp = Path.Combine(TestRoots.Root, Guid.NewGuid().ToString("N") + ".json");
        // VerifyAsync checks the SMTP and IMAP servers of the profile with the given address and
        // password.
        var check = setup.VerifyAsync(Company, Company, password, profile, "INBOX", true, new SdiConfig(), null!, CancellationToken.None);
        if (!verified)
        {
            // A wrong password fails at the SMTP stage, and Explain turns the exception into the
            // Italian message for the user. Save then throws InvalidOperationException because
            // nothing was verified.
            Assert.Equal("Account o password rifiutati dal server: controlla.", PecSetup.Explain(await Assert.ThrowsAnyAsync<Exception>(() => check)));
            Assert.Equal(("smtp", false), (setup.Stage, setup.Verified));
            Assert.Throws<InvalidOperationException>(() => setup.Save(smtp, smtp + ".box"));
            return;
        }
        await check;
        // After a successful check, Save writes the SMTP account as JSON to the first path and the
        // receipt mailbox as JSON to the second.
        setup.Save(smtp, smtp + ".box");
        var saved = System.Text.Json.JsonSerializer.Deserialize<SdiConfig>(File.ReadAllText(smtp))!;
        Assert.Equal(("localhost", 465, true, Company, Password), (saved.Host, saved.Port, saved.Ssl, saved.From, saved.GetPassword()));
        Assert.Equal(("localhost", 993), (System.Text.Json.JsonSerializer.Deserialize<ReceiptMailbox>(File.ReadAllText(smtp + ".box"))!.Host, 993));
        await Assert.ThrowsAsync<ArgumentException>(() => setup.VerifyAsync(Company, Company, password, profile with { ImapHost = "127.0.0.1" }, "INBOX", true, new SdiConfig(), null!, CancellationToken.None));
    }

    [Fact]
    public void PecWizardChecksTheManualSettingsWhenNoProviderIsFound()
    {
        var detections = 0;
        PecSetup? saved = null;
        // The detector counts its calls and finds no provider. Persistence keeps the saved setup
        // in place of writing it.
        using var wizard = new PecSetupWizard(new SdiConfig(), new ReceiptMailbox(), detector: (_, _) => { detections++; return Task.FromResult<PecServerProfile>(null!); }, persistence: setup => saved = setup);
        var step = 0;
        Drive(wizard, f =>
        {
            var verify = Find<Button>(f, "PecSetupWizard.VerifyButton");
            // The first tick fills address and password and verifies. With nothing detected the
            // manual fields appear, and they are filled and verified again in the same tick.
            if (step++ == 0)
            {
                Find<TextBox>(f, "PecSetupWizard.AddressTextBox").Text = Company;
                Find<TextBox>(f, "PecSetupWizard.PasswordTextBox").Text = Password;
                verify.PerformClick();
                // No provider found: the manual fields are shown, the user fills them and verifies again.
                Find<TextBox>(f, "PecSetupWizard.HostTextBox").Text = Find<TextBox>(f, "PecSetupWizard.ReceiptHostTextBox").Text = "localhost";
                verify.PerformClick();
                return false;
            }
            var connect = MainWindowTests.All(f).OfType<Button>().Single(b => b.Text == "Apri la ricezione");
            // Later ticks click "Apri la ricezione" once it is enabled and stop when the setup has
            // been persisted.
            if (connect.Enabled) connect.PerformClick();
            return saved != null;
        });
        // Detection ran only once, so the second verify used the manual fields, and what was
        // persisted was verified.
        Assert.Equal((1, true), (detections, saved?.Verified));
    }

    [Fact]
    public async Task InvoiceTransportDeliversTheXmlToTheSdi()
    {
        var xml = Invoice();
        var messageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        await Transport(Account(), xml, messageId);
        // Exactly one message with this id reaches the SdI mailbox. The server delivers it as an
        // envelope whose body carries the original message as a MessagePart, and the invoice is
        // attached to that inner message.
        var received = MimeMessage.Load(Stored(Sdi, messageId).Single());
        var sent = received.BodyParts.OfType<MessagePart>().Single().Message;
        var attachment = sent.Attachments.OfType<MimePart>().Single();
        Assert.Equal((Path.GetFileName(xml), "application/xml"), (attachment.FileName, attachment.ContentType.MimeType));
        // The company receives one acceptance receipt, with a subject beginning "ACCETTAZIONE:
        // Invio fattura", that refers to this message id.
        Assert.Single(Stored(Company, "ACCETTAZIONE: Invio fattura"), f => File.ReadAllText(f).Contains(messageId));
        // With an empty password the transport throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Transport(Account(string.Empty), xml, messageId));
    }

    [Fact]
    public void InvoiceSavedInTheEditorIsSentToTheSdiAndDeliveredByPec()
    {
        var xml = SaveAndSend("Send");
        var archive = InvoiceArchive.Default();
        var invoice = archive.Load().Single(i => i.XmlPath == xml);
        var events = archive.Events().Where(e => e.InvoiceId == invoice.Id).ToList();
        // The send leaves two events in this order: DestinatoAccettato, then Submitted.
        Assert.Equal(["DestinatoAccettato", PecProtocol.Submitted], events.Select(e => e.Kind));
        var sent = events[1];
        // The Submitted event records sender and recipient, and its payload file holds exactly the
        // XML text. The invoice's status becomes "Certificata inviata".
        Assert.Equal((Company, Sdi, File.ReadAllText(xml), "Certificata inviata"), (sent.Sender, sent.Recipient, File.ReadAllText(sent.PayloadPath), invoice.Status));
        var received = MimeMessage.Load(Stored(Sdi, sent.MessageId).Single()).BodyParts.OfType<MessagePart>().Single().Message;
        Assert.Equal(Path.GetFileName(xml), received.Attachments.OfType<MimePart>().Single().FileName);
        // The delivery receipt is matched by its X-Ricevuta header and by the message id it
        // mentions. Importing it changes the status to "Consegna PEC confermata".
        var delivery = Stored(Company, "X-Ricevuta: avvenuta-consegna").Single(f => File.ReadAllText(f).Contains(sent.MessageId));
        new PecReceiptReader(archive).Import(MimeMessage.Load(delivery));
        Assert.Equal("Consegna PEC confermata", archive.Load().Single(i => i.Id == invoice.Id).Status);
    }

    [Fact]
    public async Task MailboxReceiptsMoveTheArchiveToDelivered()
    {
        var xml = SaveAndSend("Receipt");
        var archive = InvoiceArchive.Default();
        // Reads the mailbox from today's date and returns a summary that starts "Lettura
        // completata".
        var summary = await new PecReceiptReader(archive).ReadMailboxAsync(Mailbox(), Account(), DateTime.Today, CancellationToken.None);
        Assert.StartsWith("Lettura completata", summary);
        var invoice = archive.Load().Single(i => i.XmlPath == xml);
        // The two send events are left out, and the rest are sorted so the check does not depend
        // on the order the mail was read in.
        Assert.Equal([PecProtocol.Recapito, "RicevutaPec.Accettazione", "RicevutaPec.Consegna"], archive.Events().Where(e => e.InvoiceId == invoice.Id && e.Kind is not ("DestinatoAccettato" or PecProtocol.Submitted)).Select(e => e.Kind).OrderBy(k => k));
        Assert.Equal("Avvenuto recapito ricevuto", invoice.Status);
    }

    [Fact]
    public async Task SdiRejectionIsImportedFromAFileAndOpensTheCorrection()
    {
        // A six-character CodiceDestinatario makes the SdI reject the file with code 00311.
        var xml = Invoice("ABC123");
        // An archive of its own: the hand-made file is not one the editor of the program's archive can read back.
        var archive = new InvoiceArchive(Path.Combine(Path.GetDirectoryName(xml)!, "Archivio"));
        var invoice = archive.Register(xml);
        // The archive's SendTrackedAsync gives the message id to the transport, so the notice can
        // be tied back to this invoice.
        await archive.SendTrackedAsync(invoice, Company, Sdi, messageId => Transport(Account(), xml, messageId));
        var notice = Stored(Company, Path.GetFileNameWithoutExtension(xml) + "_NS_001.xml.p7m").Single();
        var result = new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(notice), Account());
        Assert.StartsWith("Archived SdI rejection 00311", result);
        Assert.Equal(FatturaPaStatus.Problematic, archive.Load().Single(i => i.Id == invoice.Id).Status);
        // Importing the same notice twice archives it once; the second result's first line reports
        // it as already archived.
        Assert.Equal("SdI notification already archived", new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(notice), Account()).Split('\n')[0]);
        // RequireRejected passes here, so the archive holds the invoice as rejected and open to
        // correction.
        EditableInvoice.RequireRejected(archive, xml);
    }

    [Fact]
    public void RejectedFileNameIsCorrectedAndSentAgain()
    {
        SaveAndSend("Rejection", (form, xml) =>
        {
            var archive = InvoiceArchive.Default();
            var invoice = archive.Load().Single(i => i.XmlPath == xml);
            var notice = Stored(Company, Path.GetFileNameWithoutExtension(xml) + "_NS_001.xml.p7m").Single();
            Assert.StartsWith("Archived SdI rejection 00002", new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(notice), Account()));
            // Selects the rejected invoice in the archive view so the correction button acts on
            // it.
            MainWindowJobsTests.SelectArchived(form, xml);
            // The correction takes the next file name and is sent at once.
            Send(form, MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Decode(624463282)), () => archive.Load().SingleOrDefault(i => i.CorrectionOfId == invoice.Id)?.XmlPath!);
            var correction = archive.Load().Single(i => i.CorrectionOfId == invoice.Id);
            var progressive = System.Xml.Linq.XDocument.Load(correction.XmlPath).Descendants("ProgressivoInvio").Single().Value;
            // The correction takes a new file name, and its ProgressivoInvio matches that name's
            // suffix and differs from the rejected file's.
            Assert.Equal(Path.GetFileNameWithoutExtension(correction.XmlPath).Split('_')[1], progressive);
            Assert.NotEqual(System.Xml.Linq.XDocument.Load(xml).Descendants("ProgressivoInvio").Single().Value, progressive);
            // A delivery receipt (_RC_001) arriving for the correction shows the SdI accepted the
            // new name.
            Assert.Single(Stored(Company, Path.GetFileNameWithoutExtension(correction.XmlPath) + "_RC_001.xml.p7m"));
        }, beforeSend: xml =>
        {
            // The SdI already received a file of this name (from another installation): it rejects this one (00002).
            var other = Invoice();
            // A second invoice is given the exact file name of the one about to be sent and
            // reaches the SdI first, so the program's send is rejected with 00002.
            var taken = Path.Combine(Path.GetDirectoryName(other)!, Path.GetFileName(xml));
            File.Move(other, taken);
            var sent = Transport(Account(), taken, MimeKit.Utils.MimeUtils.GenerateMessageId());
            // The test waits until that send has completed before the program sends.
            LicenceClientsTests.Until(() => sent.IsCompleted);
        });
    }

    [Fact]
    public void RejectedInvoiceIsCorrectedInTheEditorAsANewTransmission()
    {
        SaveAndSend("Rejection", (form, xml) =>
        {
            var archive = InvoiceArchive.Default();
            var invoice = archive.Load().Single(i => i.XmlPath == xml);
            // The stand-in SdI rejects only file names and formats the program does not write: a rejection of the content, as the SdI words it.
            var notice = Path.Combine(TestRoots.Root, Path.GetFileNameWithoutExtension(xml) + "_NS_001.xml");
            File.WriteAllText(notice, $"""
                <types:NotificaScarto xmlns:types="{WebServiceSubmitter.SdiNamespace}" versione="1.0"><IdentificativoSdI>{Guid.NewGuid():N}</IdentificativoSdI><NomeFile>{Path.GetFileName(xml)}</NomeFile>
                <HashFile>{archive.Events().Single(e => e.InvoiceId == invoice.Id && e.Kind == PecProtocol.Submitted).PayloadHash}</HashFile>
                <ListaErrori><Errore><Codice>00423</Codice><Descrizione>2.2.1.11 PrezzoTotale non calcolato secondo le specifiche</Descrizione></Errore></ListaErrori></types:NotificaScarto>
                """);
            Assert.Equal("Archived SdI rejection 00423", new SdiRejectionReader(archive).ImportFile(notice));
            MainWindowJobsTests.SelectArchived(form, xml);
            // Correcting opens the rejected invoice in the editor, with every dialog answered yes.
            var seen = MainWindowJobsTests.Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Decode(624463282)), answer: MainWindowJobsTests.Yes);
            // The quantity or price cell of the first line is changed so the corrected totals
            // differ.
            MainWindowJobsTests.Find<DataGridView>(form, "linesGrid").Rows[0].Cells[3].Value = "120";
            // The save has ended when the send button is enabled again for the saved file.
            seen.AddRange(MainWindowJobsTests.Click(MainWindowJobsTests.Find<Button>(form, "actionButton"), () => archive.Load().Any(i => i.CorrectionOfId == invoice.Id) && MainWindowJobsTests.Find<Button>(form, "DeleteButton").Enabled));
            var correction = archive.Load().SingleOrDefault(i => i.CorrectionOfId == invoice.Id);
            Assert.True(correction != null, string.Join("\n", seen));
            var (before, after) = (System.Xml.Linq.XDocument.Load(xml), System.Xml.Linq.XDocument.Load(correction!.XmlPath));
            // The document total goes from 296.00 to 344.80.
            Assert.Equal(("296.00", "344.80"), (before.Descendants("ImportoTotaleDocumento").Single().Value, after.Descendants("ImportoTotaleDocumento").Single().Value));
            // The invoice keeps its number, while ProgressivoInvio and the file name change, so
            // the SdI sees a new transmission.
            Assert.Equal(before.Descendants("Numero").First().Value, after.Descendants("Numero").First().Value);
            Assert.Equal(Path.GetFileNameWithoutExtension(correction.XmlPath).Split('_')[1], after.Descendants("ProgressivoInvio").Single().Value);
            Assert.NotEqual(before.Descendants("ProgressivoInvio").Single().Value, after.Descendants("ProgressivoInvio").Single().Value);
            Send(form, MainWindowJobsTests.Find<Button>(form, "DeleteButton"), () => correction.XmlPath);
            Assert.Single(Stored(Company, Path.GetFileNameWithoutExtension(correction.XmlPath) + "_RC_001.xml.p7m"));
        });
    }

    [Fact]
    public void SignedSdiReceiptIsImported()
    {
        var xml = SaveAndSend("Signed");
        var archive = InvoiceArchive.Default();
        var invoice = archive.Load().Single(i => i.XmlPath == xml);
        var notice = Path.Combine(TestRoots.Root, Path.GetFileNameWithoutExtension(xml) + "_RC_001.xml");
        // A delivery receipt written by hand for the sent file, with HashFile from the Submitted
        // event and the current time with its offset.
        File.WriteAllText(notice, $"""
            <types:RicevutaConsegna xmlns:types="{WebServiceSubmitter.SdiNamespace}" versione="1.0"><IdentificativoSdI>{Guid.NewGuid():N}</IdentificativoSdI><NomeFile>{Path.GetFileName(xml)}</NomeFile>
            <HashFile>{archive.Events().Single(e => e.InvoiceId == invoice.Id && e.Kind == PecProtocol.Submitted).PayloadHash}</HashFile><DataOraRicezione>{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:sszzz}</DataOraRicezione></types:RicevutaConsegna>
            """);
        // The SdI signs its notifications: the .p7m is a CMS envelope (CAdES), not plain XML.
        var receipt = new MimeMessage { Body = new MimePart("application", "pkcs7-mime") { FileName = Path.GetFileName(notice) + ".p7m", Content = new MimeContent(new MemoryStream(Sign(notice))) } };
        // Routing recognises the signed receipt and adds a Recapito event to the invoice.
        Assert.StartsWith("Archived SdI acknowledged", new PecReceiptReader(archive).ImportWithRouting(receipt, Account()));
        Assert.Contains(archive.Events(), e => e.InvoiceId == invoice.Id && e.Kind == PecProtocol.Recapito);
    }

    [Fact]
    public void ChosenPecNotificationOfAnInvoiceIsShown()
    {
        SaveAndSend("Archive", (form, xml) =>
        {
            var archive = InvoiceArchive.Default();
            var sent = archive.Events().Single(e => e.InvoiceId == archive.Load().Single(i => i.XmlPath == xml).Id && e.Kind == PecProtocol.Submitted);
            // Imports the acceptance and delivery receipts of the sent message, so the invoice has
            // two PEC receipts to choose from.
            foreach (var receipt in new[] { "accettazione", "avvenuta-consegna" })
                new PecReceiptReader(archive).Import(MimeMessage.Load(Stored(Company, "X-Ricevuta: " + receipt).Single(f => File.ReadAllText(f).Contains(sent.MessageId))));
            // The receipt chosen is the one that is not the latest of the message.
            var (kind, text) = archive.Events().Last(e => e.MessageId == sent.MessageId && File.Exists(e.EvidencePath)).Kind == "RicevutaPec.Consegna"
                ? ("RicevutaPec.Accettazione", "Ricevuta di accettazione") : ("RicevutaPec.Consegna", "Ricevuta di avvenuta consegna");
            MainWindowJobsTests.SelectArchived(form, xml);
            var (chosen, shown) = (false, "");
            MainWindowJobsTests.Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Decode(624463170)), () => shown.Length > 0, dialog =>
            {
                // Once the preview opens, the text of all its controls is gathered and the loop
                // stops.
                if (dialog is ReceiptPreviewForm) { shown = string.Join("|", MainWindowTests.All(dialog).Select(c => c.Text)); return false; }
                if (chosen) return false;
                var list = MainWindowTests.All(dialog).OfType<ListBox>().Single();
                // The list item whose text contains " - <kind> - " is selected. The selection
                // happens only once, and any later list dialog is left alone.
                list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(item => item.Contains(" - " + kind + " - "));
                chosen = true;
                // The dialog's only button is clicked through BeginInvoke, so the click runs on
                // the message loop after this handler has returned.
                dialog.BeginInvoke(new Action(MainWindowTests.All(dialog).OfType<Button>().Single().PerformClick));
                return true;
            });
            Assert.Contains(text, shown);
        });
    }

    [Fact]
    public void PecViewerListsTheMailboxAndTheSdiMessages()
    {
        var xml = SaveAndSend("Viewer");
        var root = Path.Combine(TestRoots.Root, Guid.NewGuid().ToString("N"));
        using var form = new PecViewerForm(Mailbox(), Account(), root, "Ditta Prova");
        // The cache reads the same root and account as the viewer, so the messages the viewer
        // downloads can be inspected afterwards.
        var cache = new PecMessageCache(root, "localhost", 993, Company);
        var step = 0;
        Drive(form, f =>
        {
            var fetch = MainWindowTests.All(f).OfType<Button>().Single(b => b.Text == "Scarica e Aggiorna");
            // The first tick starts the download. The button stays disabled until the download has
            // ended, and the later ticks wait for that.
            if (step++ == 0) { fetch.PerformClick(); return false; }
            if (!fetch.Enabled) return false;
            // Filtering to SDI messages must still list the delivery receipt of the sent invoice,
            // found through its cached attachments.
            MainWindowTests.All(f).OfType<ComboBox>().Single(b => b.Items.Contains("Solo messaggi SDI")).SelectedItem = "Solo messaggi SDI";
            var rows = MainWindowTests.All(f).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => (PecMessageItem)r.DataBoundItem).ToList();
            Assert.Contains(rows, m => PecAttachments.Load(cache.MessagePath(m.Key)).Any(a => a.Name == Path.GetFileNameWithoutExtension(xml) + "_RC_001.xml.p7m"));
            return true;
        });
        // The PEC delivery receipt, whose subject begins "CONSEGNA:", carries the daticert
        // attachment.
        var delivery = cache.Load().First(m => m.PecEvent && m.Subject.StartsWith("CONSEGNA:"));
        Assert.Contains(PecAttachments.Load(cache.MessagePath(delivery.Key)), a => a.Name.Contains("daticert"));
    }

    [Fact]
    public void ConservationReminderIsSavedFromTheMainWindow()
    {
        MainWindowTests.Run(form =>
        {
            var button = MainWindowTests.All(form).OfType<Button>().Single(b => b.Name == "menu-campi-cur-esporta-xml");
            // The navigation buttons are clicked in order until the export button becomes visible;
            // TakeWhile is checked before each click.
            foreach (var nav in MainWindowTests.All(form).OfType<Button>().Where(b => b.Name.StartsWith(StringDecoder.Get(624453161))).TakeWhile(_ => !button.Visible)) nav.PerformClick();
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            // The click below opens ConservationForm, so this timer fills it from within its loop
            // and then clicks its only button.
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<ConservationForm>().FirstOrDefault() is not { } dialog) return;
                timer.Stop();
                Find<ComboBox>(dialog, "conservationService").SelectedItem = "Attivo";
                Find<TextBox>(dialog, "conservationNote").Text = "Contratto 2024";
                MainWindowTests.All(dialog).OfType<Button>().Single().PerformClick();
            };
            timer.Start();
            button.PerformClick();
        });
        var saved = ConservationSettings.Load(Paths.StateDir);
        Assert.Equal(("Attivo", "Contratto 2024"), (saved.Service, saved.Note));
        // Saving records when the settings were checked.
        Assert.NotNull(saved.CheckedAt);
    }

    [Fact]
    public void LateInvoiceRejectedBySdiGetsTheDeadlineWarning()
    {
        var invoice = new ArchivedInvoice { Id = "late", Number = "7", DocumentType = DocumentTypes.TD01, Date = DateTime.Today.AddDays(-30) };
        var notice = InvoiceSendDeadline.Evaluate(invoice, [new PecEvent { InvoiceId = "late", Kind = PecProtocol.Scarto }], DateTime.Today, false);
        // The invoice is 30 days old and exceeds the deadline by 18 days, so the window Evaluate
        // applies here is 12 days from the invoice date.
        Assert.Contains("superata di 18 giorni", notice!.Message);
    }

    [Fact]
    public void SimulatedRejectionShowsInTheArchive()
    {
        var archive = InvoiceArchive.Default();
        // Scenario 1 creates a simulated invoice that the SdI has rejected, with a Scarto event
        // carrying the scenario's error code.
        var simulated = SdiSimulation.Create(archive, Path.Combine(TestRoots.Root, "simulation"), SimulationScenario.All[1]);
        Assert.True(simulated.IsSimulation);
        Assert.Equal(FatturaPaStatus.Problematic, simulated.Status);
        Assert.Equal(SimulationScenario.All[1].Code, archive.Events().Single(e => e.InvoiceId == simulated.Id && e.Kind == PecProtocol.Scarto).SdiErrors.Single().Code);
        // A simulated invoice cannot be sent: RequireSendable throws UserActionException.
        Assert.Throws<UserActionException>(() => SdiSimulation.RequireSendable(archive, simulated.XmlPath));
    }

    [Fact]
    public void SignedInvoiceMustHoldTheCurrentXml()
    {
        var xml = Invoice();
        var signed = Sign(xml);
        var check = OutgoingSignedInvoice.Inspect(xml, signed);
        // The check gives the hash of the XML, the hash of the signed bytes and the signer taken
        // from the certificate.
        Assert.Equal((InvoiceArchive.FileHash(xml), InvoiceArchive.Hash(signed), "SdI test"), (check.XmlHash, check.PayloadHash, check.Signers));
        // A signature over a different invoice is refused, and so are unsigned XML bytes.
        Assert.Throws<UserActionException>(() => OutgoingSignedInvoice.Inspect(xml, Sign(Invoice())));
        Assert.Throws<UserActionException>(() => OutgoingSignedInvoice.Inspect(xml, File.ReadAllBytes(xml)));
    }

    [Fact]
    public async Task LibraryClientSendsAMessageWithAttachment()
    {
        var xml = Invoice();
        var subject = "Libreria " + Guid.NewGuid().ToString("N");
        // await using disposes the client after the send. The message goes to a mailbox other than
        // the SdI's.
        await using (IPecClient client = new SmtpPecClient(new PecSettings("localhost", 587, true, Company, Password, "cliente@pec.localhost")))
            await client.SendAsync("cliente@pec.localhost", subject, "Fattura allegata", xml);
        var received = MimeMessage.Load(Stored("cliente@pec.localhost", subject).Single()).BodyParts.OfType<MessagePart>().Single().Message;
        Assert.Equal(Path.GetFileName(xml), received.Attachments.OfType<MimePart>().Single().FileName);
    }
}
