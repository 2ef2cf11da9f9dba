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
    const string Company = "fatture@pec.localhost", Password = "fatture-pec", Sdi = "sdi01@pec.fatturapa.it";
    static readonly string MailDir = Environment.GetEnvironmentVariable("FATTURAPA_MAIL_DIR") ?? "/tmp/fatturapa-mail";
    internal static readonly Lazy<bool> Started = new(() =>
    {
        var start = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root(), "stubs", "mail", "start.sh")) { UseShellExecute = false })!;
        start.WaitForExit();
        return start.ExitCode == 0 ? true : throw new InvalidOperationException("PEC stand-in not started");
    });

    public PecSdiTests() { _ = TestRoots.Root; _ = Started.Value; }

    static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    static SdiConfig Account(string password = Password)
    {
        var config = new SdiConfig { Host = "localhost", Port = 465, Ssl = true, User = Company, From = Company, PecSdi = Sdi };
        config.SetPassword(password);
        return config;
    }

    static ReceiptMailbox Mailbox() => new() { Host = "localhost", Port = 993, Folder = "INBOX" };

    /// <summary>A FatturaPA file named as the SdI wants; a 6-character code makes the SdI reject it (00311).</summary>
    static string Invoice(string code = "0000000")
    {
        var folder = Path.Combine(TestRoots.Root, "pec", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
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

    /// <summary>
    /// Sends the invoice to the SdI stand-in and records the two events SendTrackedAsync writes around
    /// its transport (the send itself stops there at the hidden-string signature check).
    /// </summary>
    static async Task<(InvoiceArchive Archive, ArchivedInvoice Invoice, string MessageId)> SendAsync(string xmlPath)
    {
        // An archive of its own: the hand-made file is not one the editor of the program's archive can read back.
        var archive = new InvoiceArchive(Path.Combine(Path.GetDirectoryName(xmlPath)!, "Archivio"));
        var invoice = archive.Register(xmlPath);
        var messageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        var hash = InvoiceArchive.FileHash(xmlPath);
        archive.AddEvent(new PecEvent { InvoiceId = invoice.Id, Kind = "DestinatoAccettato", MessageId = messageId, Sender = Company, Recipient = Sdi, XmlHash = hash, PayloadHash = hash, PayloadName = Path.GetFileName(xmlPath) });
        await Transport(Account(), xmlPath, messageId);
        archive.AddEvent(new PecEvent { InvoiceId = invoice.Id, Kind = PecProtocol.Submitted, MessageId = messageId, Sender = Company, Recipient = Sdi, XmlHash = hash, PayloadHash = hash, PayloadName = Path.GetFileName(xmlPath) });
        return (archive, invoice, messageId);
    }

    /// <summary>
    /// Runs <paramref name="save"/> (the main window saving an invoice) and sends the XML it returns as the
    /// program's send does once confirmed: registered, then InvoiceArchive.SendTrackedAsync with the transport
    /// the program's send context hands it (PecSendContext.ReportProgressAsync, which calls MailSender.SendAsync).
    /// </summary>
    static (string Xml, ArchivedInvoice Invoice) SaveAndSend(Func<string> save)
    {
        var xml = save();
        var archive = InvoiceArchive.Default();
        var invoice = archive.Register(xml, Path.ChangeExtension(xml, ".pdf"), null, false);
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        var type = typeof(MainForm).GetNestedType("PecSendContext", System.Reflection.BindingFlags.NonPublic)!;
        var context = Activator.CreateInstance(type, true)!;
        var attachment = OutgoingSignedInvoice.Prepare(xml);
        foreach (var (field, value) in new (string, object)[] { ("config", Account()), ("attachment", attachment), ("subject", Company), ("body", Sdi), ("fileName", "Invio fattura " + invoice.Number) })
            type.GetField(field, flags)!.SetValue(context, value);
        var send = archive.SendTrackedAsync(invoice, Company, Sdi, (Func<string, Task>)type.GetMethod("ReportProgressAsync", flags)!.CreateDelegate(typeof(Func<string, Task>), context), attachment);
        LicenceClientsTests.Until(() => send.IsCompleted);
        send.GetAwaiter().GetResult();
        return (xml, invoice);
    }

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
        closer.Tick += (_, _) => { foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form && f is not MainForm).ToList()) other.Close(); };
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            if (!form.Visible) return;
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

    static T Find<T>(Control root, string name) where T : Control => MainWindowTests.All(root).OfType<T>().First(c => c.Name == name);

    [Fact]
    public void SdiAccountIsSavedAndReloaded()
    {
        using var form = new ConfigSdiForm();
        var step = 0;
        Drive(form, f =>
        {
            if (step++ > 0) return f.DialogResult == DialogResult.OK;
            Find<TextBox>(f, "sdiHost").Text = "localhost";
            Find<TextBox>(f, "sdiUser").Text = Company;
            Find<TextBox>(f, "sdiPass").Text = Password;
            Find<CheckBox>(f, "sdiTls").Checked = true;
            Find<Button>(f, "saveButton").PerformClick();
            return false;
        });
        var saved = SdiConfigManager.Load();
        Assert.Equal(("localhost", 587, false, true, Company, Company, Password), (saved.Host, saved.Port, saved.Ssl, saved.StartTls, saved.User, saved.From, saved.GetPassword()));
        Assert.DoesNotContain(Password, File.ReadAllText(SdiConfigManager.GetConfigPath()));
    }

    // Under xunit on Mono the wizard's and viewer's awaited work never resumes on the form's loop: these
    // two drive the services the forms call (the forms were run by hand against the stand-in).
    [Theory]
    [InlineData(Password, true)]
    [InlineData("sbagliata", false)]
    public async Task PecWizardChecksTheServersAndSavesOnlyVerifiedSettings(string password, bool verified)
    {
        var setup = new PecSetup();
        var profile = new PecServerProfile("Personalizzato", "localhost", "localhost");
        var smtp = Path.Combine(TestRoots.Root, Guid.NewGuid().ToString("N") + ".json");
        var check = setup.VerifyAsync(Company, Company, password, profile, "INBOX", true, new SdiConfig(), null!, CancellationToken.None);
        if (!verified)
        {
            Assert.Equal("Account o password rifiutati dal server: controlla.", PecSetup.Explain(await Assert.ThrowsAnyAsync<Exception>(() => check)));
            Assert.Equal(("smtp", false), (setup.Stage, setup.Verified));
            Assert.Throws<InvalidOperationException>(() => setup.Save(smtp, smtp + ".box"));
            return;
        }
        await check;
        setup.Save(smtp, smtp + ".box");
        var saved = System.Text.Json.JsonSerializer.Deserialize<SdiConfig>(File.ReadAllText(smtp))!;
        Assert.Equal(("localhost", 465, true, Company, Password), (saved.Host, saved.Port, saved.Ssl, saved.From, saved.GetPassword()));
        Assert.Equal(("localhost", 993), (System.Text.Json.JsonSerializer.Deserialize<ReceiptMailbox>(File.ReadAllText(smtp + ".box"))!.Host, 993));
        await Assert.ThrowsAsync<ArgumentException>(() => setup.VerifyAsync(Company, Company, password, profile with { ImapHost = "127.0.0.1" }, "INBOX", true, new SdiConfig(), null!, CancellationToken.None));
    }

    [Fact]
    public async Task InvoiceTransportDeliversTheXmlToTheSdi()
    {
        var xml = Invoice();
        var messageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        await Transport(Account(), xml, messageId);
        var received = MimeMessage.Load(Stored(Sdi, messageId).Single());
        var sent = received.BodyParts.OfType<MessagePart>().Single().Message;
        var attachment = sent.Attachments.OfType<MimePart>().Single();
        Assert.Equal((Path.GetFileName(xml), "application/xml"), (attachment.FileName, attachment.ContentType.MimeType));
        Assert.Single(Stored(Company, "ACCETTAZIONE: Invio fattura"), f => File.ReadAllText(f).Contains(messageId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Transport(Account(string.Empty), xml, messageId));
    }

    [Fact]
    public async Task MailboxReceiptsMoveTheArchiveToDelivered()
    {
        var (archive, invoice, _) = await SendAsync(Invoice());
        Assert.Equal("Certificata inviata", archive.Load().Single(i => i.Id == invoice.Id).Status);
        var summary = await new PecReceiptReader(archive).ReadMailboxAsync(Mailbox(), Account(), DateTime.Today, CancellationToken.None);
        Assert.StartsWith("Lettura completata", summary);
        Assert.Equal(["RicevutaPec.Accettazione", "RicevutaPec.Consegna"], archive.Events().Where(e => e.InvoiceId == invoice.Id && e.Kind.StartsWith("RicevutaPec")).Select(e => e.Kind).OrderBy(k => k));
        Assert.Equal("Consegna PEC confermata", archive.Load().Single(i => i.Id == invoice.Id).Status);
    }

    [Fact]
    public async Task SdiRejectionIsImportedFromAFileAndOpensTheCorrection()
    {
        var xml = Invoice("ABC123");
        var (archive, invoice, _) = await SendAsync(xml);
        var notice = Stored(Company, Path.GetFileNameWithoutExtension(xml) + "_NS_001.xml.p7m").Single();
        var result = new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(notice), Account());
        Assert.StartsWith("Archived SdI rejection 00311", result);
        Assert.Equal(FatturaPaStatus.Problematic, archive.Load().Single(i => i.Id == invoice.Id).Status);
        Assert.Equal("SdI notification already archived", new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(notice), Account()).Split('\n')[0]);
        EditableInvoice.RequireRejected(archive, xml);
    }

    [Fact]
    public void RejectedFileNameIsCorrectedAndSentAgain()
    {
        var name = MainWindowJobsTests.NewClient("J17");
        MainWindowTests.Run(form =>
        {
            MainWindowJobsTests.Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            var (xml, invoice) = SaveAndSend(() =>
            {
                var saved = MainWindowJobsTests.SaveNewInvoice(form, name);
                // The SdI already received a file of this name (from another installation): it rejects this one (00002).
                var other = Invoice();
                var taken = Path.Combine(Path.GetDirectoryName(other)!, Path.GetFileName(saved));
                File.Move(other, taken);
                var sent = Transport(Account(), taken, MimeKit.Utils.MimeUtils.GenerateMessageId());
                LicenceClientsTests.Until(() => sent.IsCompleted);
                return saved;
            });
            var archive = InvoiceArchive.Default();
            var notice = Stored(Company, Path.GetFileNameWithoutExtension(xml) + "_NS_001.xml.p7m").Single();
            Assert.StartsWith("Archived SdI rejection 00002", new PecReceiptReader(archive).ImportWithRouting(MimeMessage.Load(notice), Account()));
            MainWindowJobsTests.SelectArchived(form, xml);
            var seen = MainWindowJobsTests.Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Decode(624463282)), () => archive.Load().Any(i => i.CorrectionOfId == invoice.Id));
            var correction = archive.Load().SingleOrDefault(i => i.CorrectionOfId == invoice.Id);
            Assert.True(correction != null, string.Join("\n", seen));
            var progressive = System.Xml.Linq.XDocument.Load(correction!.XmlPath).Descendants("ProgressivoInvio").Single().Value;
            Assert.Equal(Path.GetFileNameWithoutExtension(correction.XmlPath).Split('_')[1], progressive);
            Assert.NotEqual(System.Xml.Linq.XDocument.Load(xml).Descendants("ProgressivoInvio").Single().Value, progressive);
            SaveAndSend(() => correction.XmlPath);
            Assert.Single(Stored(Company, Path.GetFileNameWithoutExtension(correction.XmlPath) + "_RC_001.xml.p7m"));
        }, interactive: false);
    }

    [Fact]
    public void RejectedInvoiceIsCorrectedInTheEditorAsANewTransmission()
    {
        var name = MainWindowJobsTests.NewClient("J17");
        MainWindowTests.Run(form =>
        {
            MainWindowJobsTests.Find<DateTimePicker>(form, "issueDatePicker").Value = DateTime.Today.AddHours(1);
            var (xml, invoice) = SaveAndSend(() => MainWindowJobsTests.SaveNewInvoice(form, name));
            var archive = InvoiceArchive.Default();
            // The stand-in SdI rejects only file names and formats the program does not write: a rejection of the content, as the SdI words it.
            var notice = Path.Combine(TestRoots.Root, Path.GetFileNameWithoutExtension(xml) + "_NS_001.xml");
            File.WriteAllText(notice, $"""
                <types:NotificaScarto xmlns:types="{WebServiceSubmitter.SdiNamespace}" versione="1.0"><IdentificativoSdI>{Guid.NewGuid():N}</IdentificativoSdI><NomeFile>{Path.GetFileName(xml)}</NomeFile>
                <HashFile>{archive.Events().Single(e => e.InvoiceId == invoice.Id && e.Kind == PecProtocol.Submitted).PayloadHash}</HashFile>
                <ListaErrori><Errore><Codice>00423</Codice><Descrizione>2.2.1.11 PrezzoTotale non calcolato secondo le specifiche</Descrizione></Errore></ListaErrori></types:NotificaScarto>
                """);
            Assert.Equal("Archived SdI rejection 00423", new SdiRejectionReader(archive).ImportFile(notice));
            MainWindowJobsTests.SelectArchived(form, xml);
            var seen = MainWindowJobsTests.Click(MainWindowTests.All(form).OfType<Button>().First(b => b.Text == StringDecoder.Decode(624463282)), answer: MainWindowJobsTests.Yes);
            MainWindowJobsTests.Find<DataGridView>(form, "linesGrid").Rows[0].Cells[3].Value = "120";
            seen.AddRange(MainWindowJobsTests.Click(MainWindowJobsTests.Find<Button>(form, "actionButton"), () => archive.Load().Any(i => i.CorrectionOfId == invoice.Id)));
            var correction = archive.Load().SingleOrDefault(i => i.CorrectionOfId == invoice.Id);
            Assert.True(correction != null, string.Join("\n", seen));
            var (before, after) = (System.Xml.Linq.XDocument.Load(xml), System.Xml.Linq.XDocument.Load(correction!.XmlPath));
            Assert.Equal(("296.00", "344.80"), (before.Descendants("ImportoTotaleDocumento").Single().Value, after.Descendants("ImportoTotaleDocumento").Single().Value));
            Assert.Equal(before.Descendants("Numero").First().Value, after.Descendants("Numero").First().Value);
            Assert.Equal(Path.GetFileNameWithoutExtension(correction.XmlPath).Split('_')[1], after.Descendants("ProgressivoInvio").Single().Value);
            Assert.NotEqual(before.Descendants("ProgressivoInvio").Single().Value, after.Descendants("ProgressivoInvio").Single().Value);
            SaveAndSend(() => correction.XmlPath);
            Assert.Single(Stored(Company, Path.GetFileNameWithoutExtension(correction.XmlPath) + "_RC_001.xml.p7m"));
        }, interactive: false);
    }

    [Fact]
    public async Task PecViewerListsTheMailboxAndItsAttachments()
    {
        await SendAsync(Invoice());
        var cache = new PecMessageCache(Path.Combine(TestRoots.Root, Guid.NewGuid().ToString("N")), "localhost", 993, Company);
        var folders = await PecViewerReader.ReadAsync(Mailbox(), Account(), cache, "INBOX", DateTime.Today, new Progress<string>(), CancellationToken.None);
        Assert.Contains("INBOX", folders);
        var delivery = cache.Load().First(m => m.PecEvent && m.Subject.StartsWith("CONSEGNA:"));
        Assert.Contains(PecAttachments.Load(cache.MessagePath(delivery.Key)), a => a.Name.Contains("daticert"));
    }

    [Fact]
    public void ConservationReminderIsSavedFromTheMainWindow()
    {
        MainWindowTests.Run(form =>
        {
            var button = MainWindowTests.All(form).OfType<Button>().Single(b => b.Name == "menu-campi-cur-esporta-xml");
            foreach (var nav in MainWindowTests.All(form).OfType<Button>().Where(b => b.Name.StartsWith(StringDecoder.Get(624453161))).TakeWhile(_ => !button.Visible)) nav.PerformClick();
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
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
        Assert.NotNull(saved.CheckedAt);
    }

    [Fact]
    public void SimulatedRejectionShowsInTheArchive()
    {
        var archive = InvoiceArchive.Default();
        var simulated = SdiSimulation.Create(archive, Path.Combine(TestRoots.Root, "simulation"), SimulationScenario.All[1]);
        Assert.True(simulated.IsSimulation);
        Assert.Equal(FatturaPaStatus.Problematic, simulated.Status);
        Assert.Equal(SimulationScenario.All[1].Code, archive.Events().Single(e => e.InvoiceId == simulated.Id && e.Kind == PecProtocol.Scarto).SdiErrors.Single().Code);
        Assert.Throws<UserActionException>(() => SdiSimulation.RequireSendable(archive, simulated.XmlPath));
    }

    [Fact]
    public void SignedInvoiceMustHoldTheCurrentXml()
    {
        var xml = Invoice();
        byte[] Sign(string path)
        {
            var ca = Path.Combine(MailDir, "ca");
            var openssl = Process.Start(new ProcessStartInfo("openssl", $"cms -sign -nodetach -binary -outform DER -in {path} -signer {ca}/sdi.crt -inkey {ca}/sdi.key") { RedirectStandardOutput = true, UseShellExecute = false })!;
            using var output = new MemoryStream();
            openssl.StandardOutput.BaseStream.CopyTo(output);
            openssl.WaitForExit();
            return output.ToArray();
        }
        var signed = Sign(xml);
        var check = OutgoingSignedInvoice.Inspect(xml, signed);
        Assert.Equal((InvoiceArchive.FileHash(xml), InvoiceArchive.Hash(signed), "SdI test"), (check.XmlHash, check.PayloadHash, check.Signers));
        Assert.Throws<UserActionException>(() => OutgoingSignedInvoice.Inspect(xml, Sign(Invoice())));
        Assert.Throws<UserActionException>(() => OutgoingSignedInvoice.Inspect(xml, File.ReadAllBytes(xml)));
    }

    [Fact]
    public async Task LibraryClientSendsAMessageWithAttachment()
    {
        var xml = Invoice();
        var subject = "Libreria " + Guid.NewGuid().ToString("N");
        await using (IPecClient client = new SmtpPecClient(new PecSettings("localhost", 587, true, Company, Password, "cliente@pec.localhost")))
            await client.SendAsync("cliente@pec.localhost", subject, "Fattura allegata", xml);
        var received = MimeMessage.Load(Stored("cliente@pec.localhost", subject).Single()).BodyParts.OfType<MessagePart>().Single().Message;
        Assert.Equal(Path.GetFileName(xml), received.Attachments.OfType<MimePart>().Single().FileName);
    }
}
