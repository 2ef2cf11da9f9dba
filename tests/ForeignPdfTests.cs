/*
 * Runs the foreign-PDF intake end to end. Minimal one-page PDFs are built in memory, either as a
 * text layer or as a single JPEG page with no text. They are fed to the batch form or the draft
 * store, and the tests check the drafts, the supplier and format memories, and the XML produced
 * after approval. Each test works in its own GUID-named folder under TestRoots.Root. Async work is
 * waited on by pumping the UI message loop. Message boxes raised by a click are answered by a
 * timer that clicks the matching button.
 */
using System.Reflection;
using System.Text;
using FatturaPA.App;
using FatturaPA.Core;
using Xunit;

namespace FatturaPA.Tests;

public class ForeignPdfTests
{
    /// <summary>
    /// TestRoots.Root is read only for its side effect, so whatever it sets up is in place before
    /// any test builds paths from it.
    /// </summary>
    public ForeignPdfTests() => _ = TestRoots.Root;

    /// <summary>
    /// This is the buyer company shared by both tests. The same number serves as Partita IVA and as
    /// codice fiscale.
    /// </summary>
    static readonly Company Issuer = new() { Denominazione = "Acquirente Srl", PartitaIva = "01234567897", CodiceFiscale = "01234567897", Indirizzo = "Via Roma 1", CAP = "00100", Comune = "Roma", Provincia = "RM", Nazione = "IT", RegimeFiscale = "RF01" };

    /// <summary>
    /// The "N" format gives a GUID without hyphens, so every call gets a new folder and repeated or
    /// parallel runs never see each other's files. FullName is the absolute path of the folder just
    /// created.
    /// </summary>
    static string Work() => Directory.CreateDirectory(Path.Combine(TestRoots.Root, "foreign-pdf-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A one-page PDF: text rows (cells 220 pt apart, Helvetica) or, with jpeg, only that picture over the page.</summary>
    static byte[] Pdf(string[][] rows, byte[]? jpeg = null, int width = 0, int height = 0)
    {
        // Backslashes must be doubled first. Otherwise the backslashes added before parentheses
        // would be doubled again. For example, "a(b" becomes "a\(b".
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        // Each cell gets its own text matrix at x = 60 + 220·column and y = 780 − 16·row, so row
        // 2, column 1 lands at (280, 748). The image branch scales the unit image square to the
        // full 595×842 page and paints Im1.
        var content = jpeg is null
            ? "BT /F1 11 Tf " + string.Concat(rows.Select((row, y) => string.Concat(row.Select((cell, x) => $"1 0 0 1 {60 + 220 * x} {780 - 16 * y} Tm ({Esc(cell)}) Tj ")))) + "ET"
            : "q 595 0 0 842 0 0 cm /Im1 Do Q";
        // Objects are numbered by list position: 1 catalog, 2 page tree, 3 page, 4 font, 5 content
        // stream and 6 the optional image. The references "2 0 R" through "6 0 R" depend on this
        // order. The font is declared even on image pages.
        var objects = new List<byte[]> { Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"), Encoding.ASCII.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Encoding.ASCII.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >>" + (jpeg is null ? "" : " /XObject << /Im1 6 0 R >>") + " >> /Contents 5 0 R >>"),
            Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"), Stream("", Encoding.ASCII.GetBytes(content)) };
        // The JPEG bytes go in unchanged under DCTDecode, so Width and Height must match the
        // encoded picture. Scan passes the bitmap's own size.
        if (jpeg is not null) objects.Add(Stream($"/Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode ", jpeg));
        var pdf = new MemoryStream(); var offsets = new List<long>();
        void Write(string s) { var b = Encoding.ASCII.GetBytes(s); pdf.Write(b, 0, b.Length); }
        Write("%PDF-1.4\n");
        // The offset is recorded before the "n 0 obj" header is written, because the
        // cross-reference entry must point at that header.
        for (var i = 0; i < objects.Count; i++) { offsets.Add(pdf.Position); Write($"{i + 1} 0 obj\n"); pdf.Write(objects[i], 0, objects[i].Length); Write("\nendobj\n"); }
        // startxref must give the byte position of the xref keyword, so the position is taken
        // before the table is written.
        var xref = pdf.Position;
        // The table starts with object 0, the free list head, so both its count and /Size are
        // objects + 1. Each offset is padded to ten digits and each entry ends in space plus
        // newline, keeping the fixed 20-byte entry the PDF format requires.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")) + $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
        // /Length counts only the data bytes. The newline before endstream lies outside it.
        static byte[] Stream(string dictionary, byte[] data) => Encoding.ASCII.GetBytes($"<< {dictionary}/Length {data.Length} >>\nstream\n").Concat(data).Concat(Encoding.ASCII.GetBytes("\nendstream")).ToArray();
    }

    /// <summary>A scanned page: the rows drawn as a picture (150 dpi A4), no text layer.</summary>
    static byte[] Scan(params string[] rows)
    {
        // 1240×1754 pixels is A4 (8.27×11.69 in) at 150 dpi. 24-bit RGB matches the DeviceRGB,
        // 8-bit image dictionary written by Pdf.
        using var bitmap = new Bitmap(1240, 1754, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap)) using (var font = new Font("DejaVu Sans", 14, GraphicsUnit.Pixel))
        {
            // The page is cleared to white so the black text has a plain background for OCR.
            g.Clear(Color.White);
            // Rows are 40 px apart from y = 150 with a 120 px left margin. The fourth row (i = 3),
            // for example, is drawn at y = 270.
            for (var i = 0; i < rows.Length; i++) g.DrawString(rows[i], font, Brushes.Black, 120, 150 + 40 * i);
        }
        var jpeg = new MemoryStream(); bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
        // The empty rows array makes Pdf take the image branch, so the page carries the picture
        // and no text layer.
        return Pdf([], jpeg.ToArray(), bitmap.Width, bitmap.Height);
    }

    /// <summary>Runs act while every other window that opens is answered with the button giving answer.</summary>
    static void Answering(DialogResult answer, Form owner, Action act)
    {
        // A WinForms timer ticks on the UI thread. While act sits in a modal ShowDialog, that
        // dialog's message loop still runs the tick, so the click happens inside the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // Every open form except owner is searched for a button whose DialogResult equals answer,
        // or whose caption without the & mnemonic spells the enum name ("&Yes" matches Yes). Forms
        // with no such button are left alone. The list is copied first because a click can close a
        // form and change OpenForms.
        timer.Tick += (_, _) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != owner).ToList()) MainWindowTests.All(box).OfType<Button>().FirstOrDefault(b => b.DialogResult == answer || b.Text.Replace("&", "") == answer.ToString())?.PerformClick(); };
        timer.Start();
        // finally stops the timer even when act throws, so no clicks carry over into later steps.
        try { act(); } finally { timer.Stop(); }
    }

    /// <summary>
    /// The message loop is pumped while waiting so continuations posted back to the UI thread can
    /// run. GetResult then rethrows the task's own exception instead of an AggregateException.
    /// </summary>
    static void Wait(Task task) { while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); } task.GetAwaiter().GetResult(); }

    /// <summary>
    /// Result is read only after the wait has completed and rethrown any failure.
    /// </summary>
    static T Wait<T>(Task<T> task) { Wait((Task)task); return task.Result; }

    static string Write(string folder, string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }

    /// <summary>What the review form hands to approval: the draft completed with the supplier's address and the document dated as the operation.</summary>
    static FatturaData Reviewed(ForeignPdfDraft draft, InvoiceArchive archive, DateTime date)
    {
        // f and supplier are taken from the draft's own proposal, which LearnApproved later
        // receives next to the completed document.
        var d = draft.Proposal.Data; var f = d.ForeignIntegration!;
        // All three dates are set to the operation date and the scope is confirmed, as a reviewer
        // does in the form.
        f.OriginalDate = f.OperationAt = f.ReceivedAt = date; f.ScopeConfirmed = true;
        // This completes the supplier address. The second test expects this city to come back on
        // the next draft from the same supplier.
        var supplier = d.Cedente; supplier.Indirizzo = "Hauptstrasse 5"; supplier.Comune = "Berlin"; supplier.CAP = "10115";
        // The document is built as TD17, numbered with what NextNumber gives for the operation
        // year.
        return ForeignIntegrationDocuments.Create(Issuer, supplier, "TD17", ForeignIntegrationDocuments.NextNumber(archive, date.Year), date, f, d.Linee);
    }

    [Fact]
    public void BatchReadsATextAndAScannedPdfIntoDraftsAndPreparesTheirXml()
    {
        // The archive and every folder below live under one fresh work directory.
        var work = Work(); var archive = new InvoiceArchive(Path.Combine(work, "Archivio"));
        var folder = Directory.CreateDirectory(Path.Combine(work, "pdf")).FullName;
        // The date is written two days back in ISO form, and both readable drafts must return it
        // as their original date.
        var date = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd");
        // The set holds one native-text PDF, one image-only scan and one file that is not a PDF.
        // The amounts use a decimal point in the text PDF and a decimal comma in the scan.
        var files = new[]
        {
            Write(folder, "muster.pdf", Pdf([["Muster Software GmbH"], ["Software licence for one year"], ["VAT ID: DE123456789"], ["Invoice No: RE-117"], ["Invoice Date: " + date], ["Net amount: 1250.00 EUR"]])),
            Write(folder, "lumiere.pdf", Scan("Atelier Lumiere SARL", "TVA: FR40303265045", "Invoice No: FA-88", "Invoice Date: " + date, "Net amount: 800,00 EUR")),
            Write(folder, "nota.pdf", Encoding.ASCII.GetBytes("not a pdf")),
        };
        // Drafts are kept in bozze and generated files go to out, both under the work folder.
        using var form = new ForeignPdfBatchForm(Issuer, archive, Path.Combine(work, "bozze"), Path.Combine(work, "out"), () => true);
        // Show creates the control handles, so controls can be found and clicked.
        form.Show();
        // The folder button hands the folder's PDFs to this method.
        Wait(((Task)typeof(ForeignPdfBatchForm).GetMethod("BatchReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [files])!));
        // The drafts grid is bound to ForeignPdfDraft items, which are read back through
        // DataBoundItem.
        var grid = (DataGridView)form.Controls.Find("Base", true).Single();
        // Sorting by file name puts lumiere.pdf before muster.pdf, matching the expected order.
        // The non-PDF file yields no row.
        var rows = grid.Rows.Cast<DataGridViewRow>().Select(r => (ForeignPdfDraft)r.DataBoundItem).OrderBy(d => d.FileName).ToList();
        // Reading is cut to its first 12 characters, with Min so that a shorter text does not
        // throw. The scan must report OCR of page 1, and the text PDF its native text. Both nets
        // come out with two decimals and a point.
        Assert.Equal(["FA-88|800.00 EUR|OCR pagine 1", "RE-117|1250.00 EUR|testo nativo"], rows.Select(d => $"{d.Number}|{d.DisplayNet}|{d.Reading[..Math.Min(12, d.Reading.Length)]}"));
        Assert.All(rows, d => Assert.Equal(DateTime.Today.AddDays(-2), d.OriginalDate));
        // Rows are sorted, so index 0 is the scanned supplier.
        Assert.StartsWith("Atelier Lumiere", rows[0].Supplier);
        // The scan carries an FR-prefixed VAT number, and the supplier must come out as French.
        Assert.Equal("FR", rows[0].Proposal.Data.Cedente.Nazione);
        // The file that is not a PDF produces no draft, but its name must appear in the text of
        // the control found here.
        Assert.Contains("nota.pdf", form.Controls.Find("qF8Xv2kH72SQrBmNyWe4QGsHEb3JOEj458oI_HlU6aw", true).Single().Text);
        // Each draft is approved as its review form does, then both are prepared at once.
        var drafts = new ForeignPdfDrafts(Path.Combine(work, "bozze"), Issuer, archive);
        // Each approval is recorded with the SHA-256 hex digest of the original PDF bytes,
        // alongside the draft's unchanged proposal.
        foreach (var draft in rows) drafts.LearnApproved(Reviewed(draft, archive, DateTime.Today.AddDays(-2)), draft.Proposal.Data, FatturaPdfFingerprint.Sha256Hex(draft.FileBytes));
        // Any confirmation raised by the generate button is answered with Yes.
        Answering(DialogResult.Yes, form, () =>
        {
            ((Button)form.Controls.Find("se2tYB9hKI3TaaLQPYxYQuSbFLaqN7wO1bF7sUZ38D0", true).Single()).PerformClick();
            // This waits up to 60 s, pumping messages, until every stored draft has a non-empty
            // GeneratedPath. Load is called on every pass because generation updates the store.
            for (var end = DateTime.Now.AddSeconds(60); drafts.Load().Any(d => d.GeneratedPath.Length == 0) && DateTime.Now < end;) { Application.DoEvents(); Thread.Sleep(20); }
        });
        // On failure, the text of the control looked up here is shown as the message.
        Assert.True(form.Generated, form.Controls.Find("CVWI0IBDlNZN4xL4n7ySlHjVg_O4DMgIu93UbvmppjEjthQWqeunUBPki2QJQ5lp", true).Single().Text);
        // Each generated XML must exist on disk and be registered in the archive under the same
        // path. The draft's LastError is shown otherwise.
        Assert.All(drafts.Load(), d => Assert.True(File.Exists(d.GeneratedPath) && archive.Load().Any(i => i.XmlPath == d.GeneratedPath), d.FileName + ": " + d.LastError));
    }

    [Fact]
    public void ApprovalTeachesSupplierAndFormatUsedOnTheNextPdfUntilForgottenAndBlocked()
    {
        // The test gets a fresh archive and draft store, so no learned supplier or format carries
        // over from other tests.
        var work = Work(); var archive = new InvoiceArchive(Path.Combine(work, "Archivio"));
        var drafts = new ForeignPdfDrafts(Path.Combine(work, "bozze"), Issuer, archive);
        // The date stands on the line under its label, with no colon: the standard reading does not find it.
        ForeignPdfDraft Import(string number, DateTime date)
        {
            var path = Write(work, number + ".pdf", Pdf([["Muster Software GmbH"], ["Software licence for one year"], ["VAT ID: DE123456789"], ["Invoice No: " + number], ["Invoice Date"], [date.ToString("yyyy-MM-dd")], ["Net amount: 1250.00 EUR"]]));
            // ImportAsync must report success. No cancellation token is passed.
            Assert.True(Wait(drafts.ImportAsync(path, default)));
            // Drafts are found by file name, so each invoice number must be unique within the work
            // folder.
            return drafts.Load().Single(d => d.FileName == number + ".pdf");
        }
        var first = Import("RE-1", DateTime.Today.AddDays(-9));
        // With nothing learned yet, the date under its label is missed and the draft's date equals
        // today instead of nine days back.
        Assert.Equal(DateTime.Today, first.OriginalDate);
        // Approval records the completed supplier and the layout of this document.
        drafts.LearnApproved(Reviewed(first, archive, DateTime.Today.AddDays(-9)), first.Proposal.Data, FatturaPdfFingerprint.Sha256Hex(first.FileBytes));
        var second = Import("RE-2", DateTime.Today.AddDays(-1));
        // The second PDF from the same VAT number now gets the city learned on approval.
        Assert.Equal("Berlin", second.Proposal.Data.Cedente.Comune);
        // The learned format also finds the date on the line under its label.
        Assert.Equal(DateTime.Today.AddDays(-1), second.OriginalDate);

        using (var formats = new ForeignPdfFormatMemoryForm(drafts))
        {
            formats.Show();
            var list = (ListBox)formats.Controls.Find("ForeignFormats", true).Single();
            // Selecting the first stored format and pressing the block button blocks it. The using
            // block disposes the form afterwards.
            list.SelectedIndex = 0; ((Button)formats.Controls.Find("ForeignFormatBlock", true).Single()).PerformClick();
        }
        using (var suppliers = new ForeignSupplierMemoryForm(drafts, second))
        {
            suppliers.Show();
            ((ListBox)suppliers.Controls.Find("ForeignSupplierList", true).Single()).SelectedIndex = 0;
            // Forgetting the supplier asks for confirmation, which is answered with OK.
            Answering(DialogResult.OK, suppliers, () => ((Button)suppliers.Controls.Find("ForgetSupplier", true).Single()).PerformClick());
        }
        // The draft is re-read from its PDF, so it reflects the changed memories.
        Wait(drafts.RereadAsync(second.Id, false, default));
        second = drafts.Load().Single(d => d.Id == second.Id);
        // With the supplier forgotten the city is empty again. With the format blocked the date
        // falls back to today, and the supplier store is left empty.
        Assert.Equal("", second.Proposal.Data.Cedente.Comune);
        Assert.Equal(DateTime.Today, second.OriginalDate);
        Assert.Empty(drafts.Suppliers.Load());
    }
}
