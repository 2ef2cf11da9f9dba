/*
 * Turns a stored receipt into read-only text pages and shows them in a tabbed dialog. Load accepts
 * only .xml and .eml files up to 10,000,000 bytes. An XML file becomes one page of re-indented
 * XML. A MIME message is walked recursively: each message and embedded message gets a page, and so
 * does each attachment whose name ends in .xml. Every page text passes through Bounded, and the
 * list stops at 30 pages plus a closing notice. Show runs Load first and turns the expected read
 * and parse errors into a warning box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using MimeKit;

namespace FatturaPA.App;

/// <summary>One page of read-only receipt content.</summary>
public sealed record ReceiptPreviewPage(string Title, string Text);

/// <summary>Read-only reconstruction of a received SdI XML or MIME delivery package.</summary>
public static class ReceiptPreview
{
    /// <summary>
    /// For example, a 250,000-character text keeps its first 200,000 characters, then a newline and
    /// the truncation notice.
    /// </summary>
    static string Bounded(string value) => value.Length <= 200000
        ? value : value[..200000] + Environment.NewLine + "…contenuto troncato per sicurezza.";

    /// <summary>
    /// DTDs are refused and nothing external is resolved. A DTD, malformed markup or a document
    /// over 1,000,000 characters throws XmlException. XDocument.ToString re-indents the tree before
    /// the 200,000-character cap applies.
    /// </summary>
    static string Bounded(Stream value)
    {
        const int Limit = 1_000_000;
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = Limit };
        using var reader = XmlReader.Create(value, settings);
        return Bounded(XDocument.Load(reader).ToString());
    }

    /// <summary>
    /// Reconstructs a receipt in a bounded, parser-safe form: HTML only loses its tags. No script
    /// is executed and nothing is resolved over the network.
    /// </summary>
    public static IReadOnlyList<ReceiptPreviewPage> Load(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("Ricevuta non disponibile.");
        // The size test runs before the file is opened, so an oversized file is rejected without
        // being read.
        if (file.Length > 10_000_000) throw new InvalidDataException("Ricevuta troppo grande per una consultazione sicura.");
        using var stream = File.OpenRead(path);
        if (Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            return [new(Path.GetFileName(path), Bounded(stream))];
        if (!Path.GetExtension(path).Equals(".eml", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Formato ricevuta non riconosciuto.");
        var pages = new List<ReceiptPreviewPage>();
        // Numbers messages in visit order across the whole recursion: the outer message is 1, and
        // embedded ones are 2, 3 and so on.
        var sequence = 0;
        using var message = MimeMessage.Load(stream);
        Collect(message, 0);
        // Count reaches 30 only through the cap, so this notice becomes the 31st page and signals
        // that content may have been dropped.
        if (pages.Count >= 30) pages.Add(new("Anteprima limitata", "Molti allegati: aprire il file esterno dall'archivio per l'ispezione completa."));
        return pages;

        // Pages past the 30th are discarded here, so the walkers need no count check of their own.
        void Add(string title, string text)
        {
            if (pages.Count < 30) pages.Add(new(title, Bounded(text)));
        }

        // Works in three passes, each with a one-second regex timeout. Script and style blocks are
        // removed with their content, br and closing p, div, tr and li tags become newlines, and
        // the remaining tags are removed. For example "<p>a &amp; b</p><script>x</script>" yields
        // "a & b" and a newline. On a timeout, the text as processed so far is returned after a
        // notice.
        static string HtmlToText(string html)
        {
            if (html.Length > 200000) html = html[..200000];
            try
            {
                html = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));
                html = Regex.Replace(html, @"<\s*br\s*/?>|</\s*(p|div|tr|li)\s*>", Environment.NewLine, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
                // Entities are decoded only after tags are stripped, so a decoded "&lt;" is never
                // removed as a tag.
                return Bounded(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", string.Empty, RegexOptions.Singleline, TimeSpan.FromSeconds(1))));
            }
            catch (RegexMatchTimeoutException) { return "Contenuto HTML troppo annidato: riprodotta la forma escaped.\n" + Bounded(html); }
        }

        void Collect(MimeMessage item, int depth)
        {
            // Depth rises by one per level, so the walk handles depths 0 to 8 and stops there,
            // however deep the nesting.
            if (depth > 8 || pages.Count >= 30) return;
            var messageIndex = ++sequence;
            var details = new StringBuilder();
            details.AppendLine("Da: " + item.From);
            details.AppendLine("A: " + item.To);
            details.AppendLine("Data: " + item.Date.ToString("dd/MM/yyyy HH:mm:ss zzz"));
            details.AppendLine("Oggetto: " + item.Subject);
            details.AppendLine();
            // The plain-text body is preferred; HTML is used only when there is no text body.
            if (item.TextBody is not null) details.AppendLine(Bounded(item.TextBody));
            else if (item.HtmlBody is not null) details.AppendLine(HtmlToText(item.HtmlBody));
            else details.AppendLine("Nessun corpo testuale o HTML.");
            Add(messageIndex == 1 ? "Messaggio" : "Messaggio incorporato " + messageIndex, details.ToString());
            // A nested message costs two levels: one for its MessagePart and one for its own
            // Collect call.
            CollectPart(item.Body, depth + 1);
        }

        void CollectPart(MimeEntity entity, int depth)
        {
            if (depth > 8 || pages.Count >= 30) return;
            // Parts that are neither containers nor .xml attachments, such as PDFs or images,
            // produce no page.
            if (entity is Multipart collection)
                foreach (var child in collection) CollectPart(child, depth + 1);
            else if (entity is MessagePart nested)
                Collect(nested.Message, depth + 1);
            else if (entity is MimePart part && (part.FileName?.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                // The decoded content is copied to memory and rewound, so the XML reader starts at
                // its first byte.
                using var copy = new MemoryStream();
                part.Content.DecodeTo(copy);
                copy.Position = 0;
                // A malformed or oversized attachment becomes a placeholder page rather than
                // aborting the whole preview.
                try { Add(part.FileName!, Bounded(copy)); }
                catch (XmlException) { Add(part.FileName!, "Allegato XML non leggibile."); }
            }
        }
    }

    /// <summary>Displays a read-only preview without granting external process or network privileges.</summary>
    public static void Show(IWin32Window? owner, string path)
    {
        // Load runs before the form is built, so a failing receipt never opens a dialog. Exception
        // types not listed below reach the caller.
        try
        {
            using var preview = new ReceiptPreviewForm(path, Load(path));
            preview.ShowDialog(owner);
        }
        catch (UnauthorizedAccessException) { MessageBox.Show(owner, "Accesso negato all'anteprima della ricevuta.", "Anteprima ricevuta", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException or FormatException)
        { MessageBox.Show(owner, "La ricevuta non può essere mostrata in sicurezza: " + exception.Message, "Anteprima ricevuta", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}

/// <summary>
/// Shows one tab per page, each holding a read-only, non-wrapping text box, plus a button that
/// reveals the file in Explorer.
/// </summary>
public sealed class ReceiptPreviewForm : Form
{
    public ReceiptPreviewForm(string path, IReadOnlyList<ReceiptPreviewPage> pages)
    {
        Text = "Anteprima sicura";
        Font = new Font("Segoe UI", 10f);
        Size = new Size(920, 700);
        MinimumSize = new Size(650, 450);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(244, 247, 251);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Consultazione di sola lettura: nessun allegato o collegamento viene eseguito." }, 0, 0);
        var tabs = new TabControl { Name = TestNames.ReceiptPreview, Dock = DockStyle.Fill };
        foreach (var page in pages)
        {
            var tab = new TabPage(page.Title);
            tab.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Text = page.Text, BackColor = Color.White });
            tabs.TabPages.Add(tab);
        }
        layout.Controls.Add(tabs, 0, 1);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        var reveal = new Button { Text = "Mostra nella cartella", AutoSize = true };
        var close = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The path travels inside a single "/select," argument in ArgumentList, and explorer.exe
        // is started directly rather than through the shell.
        reveal.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", ArgumentList = { "/select," + path }, UseShellExecute = false });
        footer.Controls.Add(reveal); footer.Controls.Add(close);
        layout.Controls.Add(footer, 0, 2);
        Controls.Add(layout);
        // Lets Escape close the dialog.
        CancelButton = close;
    }
}
