using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using global::FatturaPA.Core;
using global::FatturaPA.Storage;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DrawingSize = System.Drawing.Size;

namespace FatturaPA.App
{
    /// <summary>Generates a minimal FatturaPA XML shape for a fixture (flat line list wrapped in DatiBeniServizi).</summary>
    public sealed class SimpleXmlGenerator : IXmlGenerator
    {
        public XDocument Create(FatturaData f) => new(
            new XElement("FatturaElettronica",
                new XElement("FatturaElettronicaBody",
                    new XElement("DatiGeneraliDocumento",
                        new XElement("TipoDocumento", f.Documento.TipoDocumento),
                        new XElement("Divisa", f.Documento.Divisa),
                        new XElement("Data", f.Documento.Data.ToString("yyyy-MM-dd")),
                        new XElement("Numero", f.Documento.Numero)),
                    new XElement("CedentePrestatore",
                        new XElement("Denominazione", f.Cedente.Denominazione),
                        new XElement("PartitaIVA", f.Cedente.PartitaIva),
                        new XElement("CodiceFiscale", f.Cedente.CodiceFiscale ?? string.Empty),
                        new XElement("Indirizzo", f.Cedente.Indirizzo),
                        new XElement("CAP", f.Cedente.CAP),
                        new XElement("Comune", f.Cedente.Comune),
                        new XElement("Provincia", f.Cedente.Provincia),
                        new XElement("Nazione", f.Cedente.Nazione)),
                    new XElement("CessionarioCommittente",
                        new XElement("Denominazione", f.Cessionario.Denominazione),
                        new XElement("IdentificativoFiscaleIVA", f.Cessionario.IdentificativoFiscale),
                        new XElement("Indirizzo", f.Cessionario.Indirizzo),
                        new XElement("CAP", f.Cessionario.CAP),
                        new XElement("Comune", f.Cessionario.Comune),
                        new XElement("Provincia", f.Cessionario.Provincia),
                        new XElement("Nazione", f.Cessionario.Nazione)),
                    new XElement("DatiBeniServizi",
                        f.Linee.ConvertAll(l => new XElement("DettaglioLinee",
                            new XElement("PrezzoUnitario", l.PrezzoUnitario),
                            new XElement("PrezzoTotale", decimal.Round(l.Quantita * l.PrezzoUnitario, 2)),
                            new XElement("AliquotaIVA", l.AliquotaIva),
                            new XElement("PercentualeIVA", l.AliquotaIva)))))));
    }

    /// <summary>A flavour of the per-invoice simulation. Each scenario describes how the exercise
    /// differs from the clean mock invoice and what the user is expected to exercise.</summary>
    public sealed record SimulationScenario(string Code, string Label, string Description, string Exercise)
    {
        public static readonly SimulationScenario[] All =
        {
            new(
                "-",
                "Fattura base",
                "Mock clean, firmabile così com'è, identica ad ogni run. Serve per il giro completo legibile: PDF → XML → firma → invio.",
                "Nessuna mitigazione da verificare: exercise generale di tutto il flusso."),
            new(
                "01-legacy-pdf",
                "PDF legacy (Acrobat 1.4, no XMP)",
                "Il PDF è stato serializato in formato 1.4 senza metadata XMP: niente /Subtype/Metadata, niente dc:title / pdfid:* in un documento che non ne ha, niente binary marker §14.7. È il caso tipico di Acrobat pre-8 o di un salvataggio 'Print to PDF' su Windows XP. Il testo è Georgia (vettoriale).",
                "pdf-spoofing (mitigazione r3): MISMATCH DI FORMATO UFFICIALE = nessun metadata XMP, PDF versione diversa da 1.4. Estratto ufficiale: fattura (nessuna istruzione in assenza del metadata + caratteri non incorporati), firma (indeterminato), trasmissione (istruzione per il file che non riporta 1.4) — INCERTEZZA LEGALE documentata. Senza riscontro: legacy e da istruire con fonti indipendenti (pdf-forensics, firma-cades, round-trip). Round-trip: LEGGIBILE."),
            new(
                "02-stale-cover-sheet",
                "Cover sheet obsoleta (testata AGENZIA / SOGEI / CSA)",
                "La prima pagina del PDF è ancora lo schema CSA-03 pre-2013: rosso, testata AGENZIA DELLE ENTRATE, SOGEI, 'CSA SISTEMA DI SCAMBIO TELEMATICO E DEPOSITO DEI DATI' — immagine raster (l'originale era uno scan da Acrobat pre-XP). Il testo della fattura (pagina 2) è corpo vettoriale Georgia.",
                "pdf-cover-sheet (mitigazione r5): MISMATCH DI FORMATO UFFICIALE = schema CSA-03; la nota 13 del ramo download ADE indica come specifica di riferimento 'CSA-04', quindi lo schema corrente è CSA-04, non CSA-03 (mitigazione r7). Estratto ufficiale: fattura INDETERMINATO (il riscontro della copertina a fonte aperta è un blog derivato, non un estratto ufficiale), trasmissione NON INCONTRATA (il canale trasmette il testo del modulo come dichiarato, senza segnalare l'incongruenza di forma), firma indeterminato — INCERTEZZA LEGALE documentata (mitigazione r6). Distinguerlo dalla copertina 'scan-skew' (5.25°+) senza stampare il testo e leggendola da vicino, o verificandola in laboratorio (lente, no OCR). Round-trip: LEGGIBILE."),
            new(
                "03-stamped-and-initialled",
                "Timbri, annotazioni a mano, parafe",
                "Timbro 'ORIGINALE' (composito CMYK魔) impresso su tutte le pagine — stroke con icc-profile ≠ sRGB, /Multiply a 50%, /ca 0.82 — sulla copertina e sulla fattura. 'Cessionario accettato / Pronti per l'invio' manoscritto sulla prima pagina e parafato sulla seconda (annotazioni Square /Multiply). Firma grafica su entrambe le pagine.",
                "stamped-pdf (mitigazione r2: un interrogativo E UNO INDIRIZZATO CON UNA AZIONE): MISMATCH DI FORMATO UFFICIALE = mercato URL-addressed, COMPOSITO (un estratto non usa il Multiply e non sa dei profili icc-based e degli stroke fuori da operatori di disegno). Estratto ufficiale: fattura INDETERMINATO (nessun canale remoto, codice ADE moderno, dicitura del recupero), firma INDETERMINATO (no trust anchor sui profili composito), trasmissione, con merge attuale del codice molto probabile FALSO NEGATIVO. INCERTEZZA LEGALE + GAP DEL MEZZO, azione software e residuo aperto. NON emula l'integrale firma grafica di SOGEI (4 pagine + 4 stanze + icona lente). Round-trip: LEGGIBILE — ECCEZIONE: l'azione stamped-pdf fissa un colore (rosso i timbri, blu le firme fittizie) e un ductus per tipo, fronte da fonti indipendenti, perché l'originale non è integralmente recuperabile (i file di esercizio li hanno conservati — audit §9.4)."),
            new(
                "04-comic-sans-body",
                "Georgia come corpo + Comic Sans NEL XML",
                "Il corpo della fattura e della copertina è dipinto in Georgia (rende a pixel, convertibile con Inkscape/Word). Nel schema CSA-03 il progressivo e il codice fiscale SOGEI sono intenzionalmente dichiarati «hard-coded»: per SOGEI non sono vincoli tecnici ma regole di prassi documentali. Il NUMERO nel XML è in Comic Sans MS→IWPCCFRG77A↔05221 (campo Numero hardcoded).",
                "text-substitution (mitigazione r4): MISMATCH DI FORMATO UFFICIALE = rendering 'Georgia' (metrica verificata glifo-per-glifo da un PDF originale di produzione app.fattura.it), numero hardcoded nello schema — non istruito. Estratto ufficiale: fattura INDETERMINATO (la df. 11 segnala un possibile 'uso improprio' ma ancora su evidenza esterna, non sul testo del modulo), trasmissione (istruzione per la fonte aperta), firma indeterminato — INCERTEZZA LEGALE documentata (mitigazione r4). Senza la chiave giusta: omologazione da esterni (non documentata), and da istruire con fonti indipendenti (pdf-forensics, omoglifi Unicode). Round-trip: LEGGIBILE."),
        };

        public override string ToString() => $"{Code}: {Label}";
    }

    /// <summary>Dropdown dialog that lets the user pick the initial <see cref="SimulationScenario"/>.</summary>
    public sealed class SimulationScenarioDialog : Form
    {
        private readonly ComboBox _combo;

        public SimulationScenarioDialog()
        {
            _combo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            Text = "FatturaPEC - scenario della simulazione";
            ClientSize = new System.Drawing.Size(650, 310);
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Segoe UI", 10F);
            BackColor = System.Drawing.Color.FromArgb(243, 246, 250);
            Padding = new Padding(22);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));

            layout.Controls.Add(new Label
            {
                Text = "Scegli lo scenario della prima fattura generata dalla simulazione. " +
                       "Il loop continuo rotambbe attraverso tutti e sette gli scenari garantendo la totale copertura del dominio di testing.",
                Dock = DockStyle.Fill
            }, 0, 0);

            _combo.Items.AddRange(SimulationScenario.All);
            _combo.SelectedIndex = 0;
            layout.Controls.Add(_combo, 0, 1);

            var descriptionLabel = new Label { Dock = DockStyle.Fill };
            layout.Controls.Add(descriptionLabel, 0, 2);

            void UpdateNotes()
            {
                if (_combo.SelectedItem is not SimulationScenario s) return;
                descriptionLabel.Text = $"[{s.Code}] {s.Label}" + Environment.NewLine +
                             s.Description + Environment.NewLine + Environment.NewLine +
                             "Da eseguire: " + s.Exercise;
            }

            _combo.SelectedIndexChanged += (_, _) => UpdateNotes();
            UpdateNotes();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var run = new Button { Text = "Continua", AutoSize = true, Height = 36, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Annulla", AutoSize = true, Height = 36, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(run);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 3);

            Controls.Add(layout);
            AcceptButton = run;
            CancelButton = cancel;
        }

        public SimulationScenario Selected => (SimulationScenario)_combo.SelectedItem!;
    }

    /// <summary>Trusted SPID navigation hosts derived from the AgID identity-provider metadata.
    /// The bundled catalogue is a bootstrap; a successful refresh replaces it with the official set.</summary>
    public sealed class SpidNavigationCatalog
    {
        public const string Registry = "https://registry.spid.gov.it/metadata/idp/spid-entities-idps.xml";
        private HashSet<string> _hosts;

        public SpidNavigationCatalog()
        {
            using var stream = typeof(SpidNavigationCatalog).Assembly.GetManifestResourceStream("spid-providers.json")!;
            var providers = JsonSerializer.Deserialize<List<SpidProvider>>(stream)!;
            ProviderCount = providers.Count;
            _hosts = providers.SelectMany(p => p.Hosts).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public int ProviderCount { get; private set; }

        public bool Allowed(string? url) =>
            AdeDownloadPlan.OfficialAde(url) ||
            (Uri.TryCreate(url, UriKind.Absolute, out var uri)
             && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort
             && (_hosts.Contains(uri.Host) || uri.Host == "posteid.poste.it"
                 || uri.Host == "infocert.it" || uri.Host.EndsWith(".infocert.it", StringComparison.OrdinalIgnoreCase)));

        public static List<SpidProvider> Parse(Stream data)
        {
            using var reader = XmlReader.Create(data, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 4_000_000
            });
            var document = XDocument.Load(reader);
            var ns = (XNamespace)"urn:oasis:names:tc:SAML:2.0:metadata";
            var providers = new List<SpidProvider>();
            foreach (var entity in document.Descendants(ns + "EntityDescriptor"))
            {
                var sso = entity.Element(ns + "IDPSSODescriptor");
                if (sso is null) continue;
                var urls = sso.Elements()
                    .Where(e => e.Name.LocalName == "CacheDuration" || e.Name.LocalName == "ValidUntil"
                                || (e.Name.LocalName == "SingleSignOnService" && e.Attribute("Binding")?.Value == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"))
                    .Select(e => e.Name.LocalName == "SingleSignOnService" ? (string?)e.Attribute("Location") : e.Value)
                    .Append((string?)entity.Attribute("entityID") ?? string.Empty)
                    .Where(u => !string.IsNullOrWhiteSpace(u))!
                    .Select(u => u!.Trim())
                    .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host : u)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (urls.Length > 0) providers.Add(new SpidProvider((string?)entity.Attribute("entityID") ?? string.Empty, urls));
            }
            if (providers.Count < 2) throw new InvalidDataException("Metadati SPID non validi: meno di due provider.");
            return providers;
        }

        public async Task<bool> RefreshAsync()
        {
            try
            {
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 4_000_000 };
                using var response = await client.GetAsync(Registry);
                response.EnsureSuccessStatusCode();
                using var data = await response.Content.ReadAsStreamAsync();
                var providers = Parse(data);
                _hosts = providers.SelectMany(p => p.Hosts).ToHashSet(StringComparer.OrdinalIgnoreCase);
                ProviderCount = providers.Count;
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidDataException)
            {
                return false;
            }
        }
    }

    public sealed record SpidProvider(string Entity, string[] Hosts);
}
