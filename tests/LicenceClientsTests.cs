/*
 * Drives the app's licence, purchase, renewal, update, terms, support, client lookup, QR import
 * and fiscal code windows. It works largely through reflection, which also reaches non-public
 * types and methods. Types are built by name with New and methods are reached with Call. WhileOpen
 * and Until pump the message loop, so windows that the code under test opens modally can be
 * answered or closed from a timer. Network traffic goes to an in-process HttpMessageHandler, a
 * loopback HttpListener or the mail setup from PecSdiTests, and each test checks the app's visible
 * reaction.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using FatturaPA.App;
using FatturaPA.Core;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>Licence (in force), purchase, renewal, updates, legal terms, support report, client lookup and import, fiscal code.</summary>
public class LicenceClientsTests
{
    public LicenceClientsTests() => _ = TestRoots.Root;

    static readonly Assembly App = typeof(MainForm).Assembly;

    /// <summary>
    /// Builds a FatturaPA.App type from its short name, matching public or non-public constructors
    /// to the arguments. A wrong name makes GetType return null, and CreateInstance then throws.
    /// </summary>
    static object New(string type, params object?[] args) => Activator.CreateInstance(App.GetType("FatturaPA.App." + type)!, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, args, null)!;

    /// <summary>
    /// Invokes an instance method by name whatever its access. The name must be unique on the type,
    /// otherwise GetMethod throws.
    /// </summary>
    static object? Call(object target, string method, params object?[] args) => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    /// <summary>
    /// Raises Click through the protected OnClick, the same handler a real click reaches.
    /// </summary>
    static void Click(Button button) => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, new object[] { EventArgs.Empty });

    /// <summary>
    /// Searches nested controls by Name and requires exactly one match.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    static T Find<T>(Control root, Func<T, bool> match) where T : Control => MainWindowTests.All(root).OfType<T>().First(match);

    /// <summary>Runs <paramref name="act"/>, letting <paramref name="onForm"/> handle (and close) each window that opens meanwhile.</summary>
    static void WhileOpen(Action act, Action<Form> onForm)
    {
        // Forms already open before act go into the set, so only windows opened during act are
        // passed on. seen.Add is true once per form, so each form is handled only once.
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // ToList copies the new forms first, because onForm usually closes them and that would
        // change OpenForms during enumeration. The tick still fires while act waits in a modal
        // loop, since that loop keeps pumping messages.
        timer.Tick += (_, _) => { foreach (var form in Application.OpenForms.Cast<Form>().Where(seen.Add).ToList()) onForm(form); };
        timer.Start();
        // The timer stops even when act throws, so it cannot act on windows from later tests.
        try { act(); } finally { timer.Stop(); }
    }

    /// <summary>Pumps messages until <paramref name="done"/> holds.</summary>
    internal static void Until(Func<bool> done)
    {
        // Gives up after 20 seconds and asserts, so a condition that never holds fails the test
        // instead of hanging it.
        var end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done());
    }

    /// <summary>Answers like the licence stand-in (stubs/licence/licence.py): activation refused, purchase unpaid, cancel confirmed.</summary>
    sealed class LicenceService : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request, which lets a test prove that a malformed code never reached the
        /// service.
        /// </summary>
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            var path = request.RequestUri!.AbsolutePath;
            // Routes on the end of the path. Activation is refused with 403 and code_inactive,
            // status reports unpaid, and cancel confirms. Any other request is treated as a
            // purchase start and answered with a payment address ending in the purchaseId read
            // from the request body.
            var (status, body) = path.EndsWith("/activate") ? (HttpStatusCode.Forbidden, "{\"code\":\"code_inactive\"}")
                : path.EndsWith("/status") ? (HttpStatusCode.OK, "{\"ok\":\"true\",\"status\":\"unpaid\"}")
                : path.EndsWith("/cancel") ? (HttpStatusCode.OK, "{\"ok\":\"true\",\"status\":\"cancelled\"}")
                : (HttpStatusCode.OK, "{\"ok\":\"true\",\"paymentUrl\":\"https://checkout.velmora.example/pay/" + System.Text.RegularExpressions.Regex.Match(request.Content!.ReadAsStringAsync().Result, "\"purchaseId\":\"(\\w+)\"").Groups[1].Value + "\"}");
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Each licence gets a new folder for license.bin, so no test sees another test's saved state.
    /// The trailing slash on the base address keeps relative request paths under /api/.
    /// </summary>
    static object License(LicenceService service) => New("ProductLicense", Path.Combine(TestRoots.Root, "licence-" + Guid.NewGuid().ToString("N"), "license.bin"), "HWID", "", new HttpClient(service) { BaseAddress = new Uri("https://licence.test/api/") });

    [Fact]
    public void WithoutALicenceTheGateRefusesFromTheMainWindow()
    {
        var shown = new List<string>();
        bool? allowed = null;
        MainWindowTests.Run(form =>
        {
            Assert.Contains(MainWindowTests.All(form).OfType<Button>(), b => b.Text == "Licenza non disponibile");
            // EnsureLicensed returns false and, along the way, opens a window titled Premium,
            // which the handler records and closes.
            WhileOpen(() => allowed = (bool)Call(form, "EnsureLicensed")!, dialog => { shown.Add(dialog.Text); dialog.Close(); });
        });
        Assert.False(allowed);
        Assert.Contains("Premium", shown);
    }

    /// <summary>
    /// A well-formed code is sent to the service once and its refusal is shown. A malformed code is
    /// refused locally, with no request made.
    /// </summary>
    [Theory]
    [InlineData("ABCDE12345ABCDE12345", "Codice licenza non valido, disattivato o non emesso da Velmora Suite.", 1)]
    [InlineData("ABC-123", "Inserisci un codice licenza valido.", 0)]
    public void ActivationShowsTheRefusal(string code, string message, int calls)
    {
        var service = new LicenceService();
        using var form = (Form)New("LicenseActivationForm", License(service), null, null);
        form.Show();
        Find<TextBox>(form, "license-code").Text = code;
        Click(Find<Button>(form, b => b.Text == "Attiva"));
        // The label appears only after the asynchronous activation returns, so messages are pumped
        // until it shows.
        Until(() => MainWindowTests.All(form).OfType<Label>().Any(l => l.Text == message));
        Assert.Equal(calls, service.Calls);
    }

    [Fact]
    public void PurchaseIsUnpaidAndCancelled()
    {
        var license = License(new LicenceService());
        // The purchase start must finish without a fault before the form opens, so the form's
        // status check finds a pending purchase, reports it as unpaid and can then cancel it.
        var start = (Task)Call(license, "BeginPurchaseAsync", CancellationToken.None)!;
        Until(() => start.IsCompleted);
        Assert.Null(start.Exception);
        using var form = (Form)New("LicensePurchaseForm", license);
        form.Show();
        Until(() => MainWindowTests.All(form).OfType<Label>().Any(l => l.Text.StartsWith("Pagamento non completato")));
        Click(Find<Button>(form, b => b.Text == "Cancella checkout pendente"));
        Until(() => MainWindowTests.All(form).OfType<Label>().Any(l => l.Text.StartsWith("Checkout cancellato")));
    }

    static SdiConfig MailConfig()
    {
        // Reading PecSdiTests.Started.Value makes sure its one-time setup has run before any
        // message is sent with this config.
        _ = PecSdiTests.Started.Value;
        // Port 465 with Ssl on and StartTls off means TLS from the first byte rather than an
        // upgrade after connecting.
        var config = new SdiConfig { Host = "localhost", Port = 465, Ssl = true, StartTls = false, User = "fatture@pec.localhost", From = "fatture@pec.localhost" };
        config.SetPassword("fatture-pec");
        return config;
    }

    [Fact]
    public void RenewalRequestIsSavedAndSent()
    {
        var folder = Path.Combine(TestRoots.Root, "pagamenti-" + Guid.NewGuid().ToString("N"));
        using var main = (MainForm)New("MainForm", false);
        using var form = (Form)Call(main, "CreateLicenseRenewalDialog", MailConfig(), folder, null)!;
        form.Show();
        Click(Find<Button>(form, "renewalDownload"));
        var status = Find<Label>(form, "renewalStatus");
        // The label starts with its instructions, so any change means the download-and-send step
        // has ended. The next assertion checks that it succeeded.
        Until(() => status.Text != "Prima del download viene creato un backup nella stessa cartella del metodo di pagamento activate.json");
        Assert.Equal("Comunicazione inviata alla casella Premium.", status.Text);
        // Exactly one request folder must exist, holding both the summary with the SMTP acceptance
        // and the message as it was sent.
        var request = Directory.GetDirectories(folder).Single();
        Assert.Contains("ESITO: accettata dal server SMTP", File.ReadAllText(Path.Combine(request, "riepilogo.txt")));
        Assert.Contains("vendor@example.invalid", File.ReadAllText(Path.Combine(request, "richiesta.eml")));
    }

    [Fact]
    public void UpdateFromTheStandInIsNotAuthorised()
    {
        var listener = new HttpListener();
        // Binding to port 0 lets the system pick a free port. The port is read and released so the
        // HttpListener can use it.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0).Let(l => { l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; });
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Points the update check at the local listener.
        Environment.SetEnvironmentVariable("FATTURAPEC_UPDATE_URL", $"http://localhost:{port}");
        string? asked = null;
        // Serves exactly one request. It records the requested path and returns a payload with a
        // signature the app refuses.
        listener.BeginGetContext(result =>
        {
            var context = listener.EndGetContext(result);
            asked = context.Request.Url!.AbsolutePath;
            var body = Encoding.UTF8.GetBytes("{\"payload\":\"e30\",\"signature\":\"AA\"}");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }, null);
        try
        {
            using var dialog = (Form)New("ApplicationUpdateDialog");
            dialog.Show();
            Click(Find<Button>(dialog, "checkUpdates"));
            var status = Find<TextBox>(dialog, "updateStatus");
            // The check must report the update as unavailable and unauthorised, and both the
            // download and install buttons stay disabled.
            Until(() => status.Text.StartsWith("Aggiornamento non disponibile"));
            Assert.Contains("non autorizzata", status.Text);
            Assert.Equal("/fatturapec-update-v2.json", asked);
            Assert.False(Find<Button>(dialog, "downloadUpdate").Enabled);
            Assert.False(Find<Button>(dialog, "installUpdate").Enabled);
        }
        finally { listener.Close(); }
    }

    [Fact]
    public void TermsAreShownAndAcceptedOnce()
    {
        // Acceptance is stored in a new folder, so the first call must ask.
        var store = New("TermsAcceptanceStore", Path.Combine(TestRoots.Root, "legal-" + Guid.NewGuid().ToString("N")), null, null);
        // EnsureAccepted is static and non-public, so it is invoked through reflection with the
        // store and a null second argument.
        var consent = App.GetType("FatturaPA.App.TermsConsent")!.GetMethod("EnsureAccepted", BindingFlags.Static | BindingFlags.NonPublic)!;
        var texts = new List<string>();
        bool accepted = false;
        WhileOpen(() => accepted = (bool)consent.Invoke(null, new[] { store, null })!, form =>
        {
            texts.AddRange(MainWindowTests.All(form).OfType<RichTextBox>().Select(box => box.Text));
            Find<CheckBox>(form, "TermsConsent").Checked = true;
            Find<CheckBox>(form, "PrivacyConsent").Checked = true;
            Click(Find<Button>(form, "ConfirmButton"));
        });
        Assert.True(accepted);
        Assert.Contains(texts, text => text.StartsWith("FatturaPEC - Software license agreement"));
        Assert.Contains(texts, text => text.StartsWith("FatturaPEC - Privacy notice"));
        Assert.Empty((Array)Call(store, "Missing")!);
        // The second call runs with no window handler, so it passes only if it returns true from
        // the stored acceptance without showing the form.
        Assert.True((bool)consent.Invoke(null, new[] { store, null })!);
    }

    [Fact]
    public void SupportReportShowsRecordedErrorsAndIsSentByPec()
    {
        // The recorded error is what the report text must later list with its area and exception
        // type.
        SupportReport.Default.Record(new InvalidDataException("prova"), ErrorArea.Archive);
        string? report = null;
        var shown = new List<string>();
        var drafts = Path.Combine(SupportReport.Default.Folder, "drafts");
        // Drafts already present are counted first, because the folder is shared across runs.
        var before = Directory.Exists(drafts) ? Directory.GetDirectories(drafts).Length : 0;
        // "Apri segnalazione" writes the draft and opens it; where no program opens it, the error is shown and the window stays.
        MainWindowTests.Run(form => WhileOpen(() => Click(Find<Button>(form, "ReportButton")), dialog =>
        {
            shown.Add(dialog.Text);
            // Only the help window is worked on. Any other window, such as the error that follows,
            // is recorded and closed.
            if (dialog.Text != "Aiuto e segnalazioni") { dialog.Close(); return; }
            report = MainWindowTests.All(dialog).OfType<TextBox>().First().Text;
            // BeginInvoke queues the click to run inside the help window's own message loop after
            // this tick returns. The error window it leads to is then picked up by a later tick.
            dialog.BeginInvoke(new Action(() => { Click(Find<Button>(dialog, b => b.Text == "Apri segnalazione")); dialog.Close(); }));
        }));
        Assert.Contains("| Archive | System.IO.InvalidDataException |", report);
        Assert.Equal(before + 1, Directory.GetDirectories(drafts).Count(d => File.Exists(Path.Combine(d, "Segnalazione.eml"))));
        // The order shows the error came after the help window and that no other window opened.
        Assert.Equal(["Aiuto e segnalazioni", "Errore"], shown);
        // The send runs off the UI thread while Until pumps messages. It returns the folder where
        // the sent message and its log are kept.
        var send = Task.Run(() => SupportReport.Default.SendViaPecAsync(MailConfig(), report!));
        Until(() => send.IsCompleted);
        var folder = send.Result;
        Assert.True(File.Exists(Path.Combine(folder, "Segnalazione.eml")));
        Assert.Equal(report, File.ReadAllText(Path.Combine(folder, "error_log.txt")));
        Assert.Contains("conferma SMTP ricevuta", File.ReadAllText(Path.Combine(folder, "messaggio.txt")));
    }

    [Fact]
    public void VatLookupFailureIsReportedOnTheClientPage()
    {
        var messages = new List<string>();
        MainWindowTests.Run(form =>
        {
            var lookup = Find<Button>(form, "btnOnlineLookup");
            // The wait needs both a message and the button's label back at its idle text, so the
            // lookup has fully ended before the handler's record is checked.
            WhileOpen(() => { Click(lookup); Until(() => messages.Count > 0 && lookup.Text == "Cerca dati"); }, dialog => { messages.Add(dialog.Text); dialog.Close(); });
        });
        Assert.Equal(new[] { "Operazione non riuscita" }, messages);
    }

    [Fact]
    public void QrImageFillsTheChosenFields()
    {
        var json = "{\"s624576022\":{\"s624576442\":\"01234567890\",\"s624576398\":\"Rossi S.r.l.\"}}";
        // Encodes the JSON as a 300×300 QR code in raw pixels.
        var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300 } };
        var pixels = writer.Write(json);
        // The raw pixels take four bytes each, matching 32-bit RGB, so they are copied straight
        // into the locked bitmap buffer.
        using var image = new Bitmap(pixels.Width, pixels.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var data = image.LockBits(new Rectangle(0, 0, pixels.Width, pixels.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
        System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, data.Scan0, pixels.Pixels.Length);
        image.UnlockBits(data);
        // The image is decoded and then parsed, so the whole path from picture to fields is
        // covered.
        var result = ClientDataSources.ParseQr(ClientDataSources.DecodeQr(image));
        using var form = new ClientImportForm(result, _ => string.Empty);
        form.Show();
        // Unticks the row whose Tag is that key, so applying leaves that key out while the other
        // fields stay selected.
        Find<DataGridView>(form, "grid").Rows.Cast<DataGridViewRow>().Single(row => (string)row.Tag == "s624601178").Cells[0].Value = false;
        Click(Find<Button>(form, "btnApply"));
        // The selected value is the VAT number carried in the QR's JSON.
        Assert.Equal("01234567890", form.SelectedFields["s624601161"]);
        Assert.False(form.SelectedFields.ContainsKey("s624601178"));
    }

    [Theory]
    [InlineData("Rossi", false, "", "RSSMRA80A01H501U")]
    [InlineData("Rossi", true, "Z404", "RSSMRA80A01Z404R")]
    [InlineData("", false, "", "First name and surname must contain letters.")]
    public void FiscalCodeDialogComputesTheCode(string surname, bool foreign, string foreignCode, string expected)
    {
        using var dialog = new FiscalCodeDialog("Mario", surname);
        dialog.Show();
        // Gender index 1 and a birth date of 1 January 1980 are the same in every case. The cases
        // differ only in surname and birthplace.
        Find<ComboBox>(dialog, "gender").SelectedIndex = 1;
        var date = Find<DateTimePicker>(dialog, "birthDate");
        date.Value = new DateTime(1980, 1, 1); date.Checked = true;
        Find<CheckBox>(dialog, "foreignBirthPlaceCheckbox").Checked = foreign;
        Find<TextBox>(dialog, "foreignBirthPlace").Text = foreignCode;
        Find<TextBox>(dialog, "placeSearch").Text = "Roma";
        var grid = Find<DataGridView>(dialog, "municipalityResults");
        // For a birthplace in Italy, searching for Roma must list H501 in the third column of the
        // first row, and that row is chosen.
        if (!foreign) { Assert.Equal("H501", grid.Rows[0].Cells[2].Value); grid.Rows[0].Selected = true; }
        Click(Find<Button>(dialog, "calculateFiscalCode"));
        // An expected value of 16 characters is a code and is read from CalculatedCode. Anything
        // else is compared with the error label's text.
        Assert.Equal(expected, expected.Length == 16 ? dialog.CalculatedCode : Find<Label>(dialog, "fiscalCodeError").Text);
    }
}

static class LetExtension
{
    /// <summary>
    /// Passes the value to f and returns its result, so a statement block can run inside an
    /// expression, as the port probe does.
    /// </summary>
    internal static TResult Let<T, TResult>(this T value, Func<T, TResult> f) => f(value);
}
