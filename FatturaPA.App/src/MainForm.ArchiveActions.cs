/*
 * Handles the main window's actions on archived invoices and on the invoice-line grid. The
 * archive-side methods start from SelectedInvoice and the shared archive's event records. They
 * show a text summary, open files through the shell, list PEC notifications or open the
 * receipt-mailbox and signing dialogs. The grid-side methods keep per-row data in Tags:
 * withholding on the row, and price adjustments or pricing data on cells. Those methods recompute
 * totals after changes. Dialog results are applied to the form's fields only after the user
 * confirms with OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm
{
    /// <summary>
    /// Builds the detail text from the selected invoice: a prefix for simulations, file names of
    /// PDF and XML (or "non disponibile" when missing on disk), the note, a storno marker when
    /// CorrectionOfId is non-empty, and its events. Note and CorrectionOfId are read through
    /// Length, so they must not be null.
    /// </summary>
    void RefreshSummary()
    {
        var invoice = SelectedInvoice;
        if (invoice == null)
        {
            DetailBox.Text = "Seleziona una fattura per vedere attestazioni e lettura AdE.";
            return;
        }

        // Newest events come first because of the descending sort on At.
        var events = archive.Events()
            .Where(e => e.InvoiceId == invoice.Id)
            .OrderByDescending(e => e.At)
            .ToList();
        DetailBox.Text = (invoice.IsSimulation ? StringDecoder.aph(624450489) : string.Empty) +
                         $"PDF: {(File.Exists(invoice.PdfPath) ? Path.GetFileName(invoice.PdfPath) : "non disponibile")}\r\n" +
                         $"XML: {(File.Exists(invoice.XmlPath) ? Path.GetFileName(invoice.XmlPath) : "non disponibile")}\r\n" +
                         (invoice.Note.Length > 0 ? invoice.Note + "\r\n" : string.Empty) +
                         (invoice.CorrectionOfId.Length > 0 ? "Documento di storno\r\n" : string.Empty) +
                         (events.Count == 0 ? "Nessun evento registrato." : string.Join("\r\n", events.Select(PecFormatting.Describe)));
    }

    /// <summary>
    /// Throws when nothing is selected, when the XML file is missing, or when its extension is not
    /// .xml, compared case-insensitively so ".XML" also passes. Only the seven listed fields are
    /// copied into the new ArchivedInvoice; the rest keep their defaults.
    /// </summary>
    ArchivedInvoice CopyArchivedInvoice()
    {
        var invoice = SelectedInvoice ?? throw new InvalidOperationException("Nessuna fattura selezionata.");
        if (!File.Exists(invoice.XmlPath) ||
            !string.Equals(Path.GetExtension(invoice.XmlPath), ".xml", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Per l'invio serve un file XML FatturaPA firmato con estensione .xml.");
        }
        return new ArchivedInvoice
        {
            Id = invoice.Id,
            XmlPath = invoice.XmlPath,
            PdfPath = invoice.PdfPath,
            Number = invoice.Number,
            Customer = invoice.Customer,
            Date = invoice.Date,
            Total = invoice.Total
        };
    }

    void OpenInvoiceFile(bool xml)
    {
        var invoice = SelectedInvoice ?? throw new InvalidOperationException("Nessuna fattura selezionata.");
        // The flag picks which of the invoice's two stored paths is opened.
        OpenFile(xml ? invoice.XmlPath : invoice.PdfPath);
    }

    /// <summary>
    /// A missing file raises FileNotFoundException before any process starts. UseShellExecute lets
    /// the system open the file with its associated program, and GetFullPath resolves a relative
    /// path against the current directory.
    /// </summary>
    static void OpenFile(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("File non disponibile.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true });
    }

    void ShowPecEvents()
    {
        var invoice = SelectedInvoice ?? throw new InvalidOperationException("Nessuna fattura selezionata.");
        // Only events with a non-blank MessageId count as PEC notifications; if none remain the
        // method throws instead of showing an empty chooser.
        var events = archive.Events()
            .Where(e => e.InvoiceId == invoice.Id && !string.IsNullOrWhiteSpace(e.MessageId))
            .OrderByDescending(e => e.At)
            .ToList();
        if (events.Count == 0) throw new InvalidOperationException("Nessuna notifica PEC disponibile.");

        using var chooser = new Form { Text = "Scegli notifica PEC", Size = new Size(720, 360), StartPosition = FormStartPosition.CenterParent };
        var list = new ListBox { Dock = DockStyle.Fill };
        // Items are added in the same order as events, so a list index is also an index into
        // events.
        foreach (var item in events) list.Items.Add($"{item.At:G} - {item.Kind} - {item.Recipient}");
        list.SelectedIndex = 0;
        // Math.Max turns a SelectedIndex of -1 (no selection) into 0, so the newest notification
        // is opened.
        var open = CreateActionButton("Apri messaggio", async () => await OpenPecMessageForSelectedInvoiceAsync(events[Math.Max(list.SelectedIndex, 0)]), false);
        open.Dock = DockStyle.Bottom;
        chooser.Controls.Add(list);
        chooser.Controls.Add(open);
        chooser.ShowDialog(this);
    }

    void ShowReceiptMailbox()
    {
        using var dialog = new ReceiptMailboxForm(archive);
        dialog.ShowDialog(this);
        // The archive is reloaded after the mailbox dialog closes, whatever the dialog result.
        LoadArchiveAsync(false, null);
    }

    void ConfigureInvoiceSeries()
    {
        // This check sits outside the try, so its exception reaches the caller rather than the
        // warning box below.
        if (editableInvoice != null)
            throw new UserActionException("Concludi o annulla la modifica della fattura in corso prima di cambiare serie.");

        try
        {
            // The dialog gets the issue year, the current and known prefixes, and
            // PeekNextInvoiceNumber as a callback for previewing numbers.
            using var dialog = new InvoiceSeriesForm(issueDatePicker.Value.Year, InvoiceNumberManager.SelectedPrefix,
                InvoiceNumberManager.GetKnownPrefixes(),
                PeekNextInvoiceNumber);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The prefix is stored first, so the refreshed preview uses the new series.
            InvoiceNumberManager.SetPrefix(dialog.Prefix);
            RefreshInvoiceNumberPreview(issueDatePicker.Value);
        }
        catch (Exception exception)
        {
            // Any failure from the dialog or from SetPrefix is shown as a warning and not
            // rethrown.
            MessageBox.Show(this, exception.Message, "Serie fatture non valida",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void EditDocumentReferences()
    {
        // The dialog works on a draft built from the current form contents.
        using var dialog = new DocumentReferencesDialog(BuildDraft());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Each reference is copied, so the stored list does not share objects with the dialog's
        // result.
        documentReferences = dialog.Result.Select(reference => reference.Copy()).ToList();
        ClearSelection();
    }

    static void OpenHelpPage()
    {
        Process.Start(new ProcessStartInfo("https://myinvoice-fatturapa.sogei.it/") { UseShellExecute = true });
    }

    void SignInvoice(bool attachXml)
    {
        // With attachXml the selected archived invoice's XML is used, otherwise the last generated
        // XML. The checks below run in order and any failure throws before the dialog opens.
        var path = attachXml ? SelectedInvoice?.XmlPath : generatedXmlPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new UserActionException(StringDecoder.aph(624449198));
        if (requiresCompanyCheck)
            RequireInvoiceCompany(path, appStorage.LoadCompany());
        if (!OutgoingSignedInvoice.RequiresSignature(path))
            throw new UserActionException("Il file scelto e gia firmato.");
        EditableInvoice.RequireUnsent(archive, path);
        using var dialog = new PaSignatureDialog(path);
        dialog.ShowDialog(this);
    }

    void LoadPaymentOptions()
    {
        try
        {
            // Returns quietly when the combo box has not been created yet; binding errors are
            // logged, not raised.
            if (paymentComboBox == null) return;
            PaymentHelpers.BindTo(paymentComboBox, null);
        }
        catch (Exception e)
        {
            DiagnosticLogger.Append(StringDecoder.aph(624447753) + e);
        }
    }

    /// <summary>
    /// Returns copies, or a new empty list when the cell's Tag holds no adjustment list, so callers
    /// can change the result without touching the row.
    /// </summary>
    static List<PriceAdjustment> GetRowAdjustments(DataGridViewRow row)
    {
        if (row.Cells[StringDecoder.aph(624467045)].Tag is not List<PriceAdjustment> adjustments)
            return new List<PriceAdjustment>();
        return adjustments.Select(adjustment => adjustment.Copy()).ToList();
    }

    /// <summary>
    /// Stores copies in the cell's Tag. A non-empty list gets a pale yellow background and a
    /// tooltip listing each adjustment; an empty list clears both.
    /// </summary>
    void SetRowAdjustments(DataGridViewRow row, List<PriceAdjustment> adjustments)
    {
        var cell = row.Cells[StringDecoder.aph(624467045)];
        cell.Tag = adjustments.Select(adjustment => adjustment.Copy()).ToList();
        cell.Style.BackColor = adjustments.Count > 0 ? Color.FromArgb(255, 246, 211) : Color.Empty;
        cell.ToolTipText = adjustments.Count > 0
            ? StringDecoder.aph(624448246) + string.Join(StringDecoder.aph(624637280), adjustments.Select(adjustment => adjustment.ToString()))
            : string.Empty;
    }

    void AddInvoiceLine(Linea line)
    {
        // Values follow the grid's column order; a null Natura or Riferimento becomes an empty
        // string.
        var row = linesGrid.Rows.Add(line.Descrizione, line.Quantita, line.UnitaMisura, line.PrezzoUnitario,
            line.AliquotaIva, line.Natura ?? string.Empty, line.Riferimento ?? string.Empty);
        // The row Tag carries the line's withholding data, separate from the adjustments kept on a
        // cell.
        linesGrid.Rows[row].Tag = line.Withholding;
        SetRowAdjustments(linesGrid.Rows[row], line.Adjustments);
    }

    void EditPriceAdjustments(bool wholeDocument)
    {
        if (allocationNote != null)
            throw new UserActionException(StringDecoder.aph(624448220));
        // Commits any pending cell edit so BuildDraft sees the value being typed.
        linesGrid.EndEdit();
        var invoice = BuildDraft();
        if (invoice.Linee.Count == 0)
            throw new UserActionException(StringDecoder.aph(624462035));

        int? lineIndex = null;
        DataGridViewRow? row = null;
        if (!wholeDocument)
        {
            row = linesGrid.CurrentRow;
            if (row == null || row.IsNewRow)
                throw new UserActionException(StringDecoder.aph(624448125));
            // The index counts only real rows, matching the draft's line positions: a current row
            // that is the third data row gives 2.
            lineIndex = linesGrid.Rows.Cast<DataGridViewRow>().Where(item => !item.IsNewRow).ToList().IndexOf(row);
            if (lineIndex < 0)
                throw new UserActionException(StringDecoder.aph(624448047));
        }

        using var dialog = new PriceAdjustmentsDialog(invoice, lineIndex);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Document-wide results replace documentAdjustments and documentRounding; per-line results
        // go into the row's cell Tag.
        if (wholeDocument)
        {
            documentAdjustments = dialog.Result;
            documentRounding = dialog.Rounding;
        }
        else
        {
            SetRowAdjustments(row!, dialog.Result);
        }
        UpdateTotals();
        ClearSelection();
    }

    void ReplaceNatureColumn()
    {
        // The combo column is inserted at the old index with the same name, so column order and
        // lookups by name keep working.
        var column = linesGrid.Columns[StringDecoder.aph(624467010)];
        var index = column.Index;
        linesGrid.Columns.Remove(column);
        linesGrid.Columns.Insert(index, new DataGridViewComboBoxColumn
        {
            Name = StringDecoder.aph(624467010),
            HeaderText = StringDecoder.aph(624562269),
            DataSource = VatNatureOptions.All,
            DisplayMember = StringDecoder.aph(624687153),
            ValueMember = StringDecoder.aph(624687165),
            DropDownWidth = 950,
            FlatStyle = FlatStyle.Flat,
            FillWeight = 130f
        });
        // The grid's edit and recalculation handlers are attached here, after the column swap.
        linesGrid.CellValueChanged += OnAmountCellChanged;
        linesGrid.RowsAdded += OnRowsAddedRecalculate;
        linesGrid.CellBeginEdit += OnLineCellValidating;
        linesGrid.CurrentCellDirtyStateChanged += OnLinesCurrentCellDirty;
    }

    /// <summary>
    /// The nature cell is editable only when the VAT cell parses as exactly 0 in the current
    /// culture. "22" makes it read-only, grey and cleared; "0" enables the drop-down; unparseable
    /// text makes it read-only but keeps its value, since clearing needs a parsed rate above 0.
    /// </summary>
    void UpdateRowState(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= linesGrid.Rows.Count) return;
        var row = linesGrid.Rows[rowIndex];
        if (row.IsNewRow) return;

        var hasVat = decimal.TryParse(Convert.ToString(row.Cells[StringDecoder.aph(624467061)].Value),
            NumberStyles.Number, CultureInfo.CurrentCulture, out var vat);
        var nature = (DataGridViewComboBoxCell)row.Cells[StringDecoder.aph(624467010)];
        nature.ReadOnly = !hasVat || vat != 0m;
        nature.DisplayStyle = nature.ReadOnly
            ? DataGridViewComboBoxDisplayStyle.Nothing
            : DataGridViewComboBoxDisplayStyle.DropDownButton;
        nature.Style.BackColor = nature.ReadOnly ? Color.FromArgb(238, 240, 243) : Color.White;
        if (hasVat && vat > 0m && !string.IsNullOrEmpty(Convert.ToString(nature.Value)))
            nature.Value = string.Empty;
    }

    void AddCatalogProduct()
    {
        using var dialog = new ProductCatalogForm();
        // A row is added only on OK and when a product was actually chosen.
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedProduct != null)
        {
            AddProductRow(dialog.SelectedProduct);
        }
    }

    void AddProductRow(CatalogProduct p)
    {
        // Validate runs before the grid is touched, so an invalid product leaves the lines
        // unchanged.
        p.Validate();
        linesGrid.EndEdit();
        // When IsSmallBusinessRegime holds, the row gets a 0 rate whatever the product's own rate is. The
        // quantity always starts at 1.
        var row = linesGrid.Rows.Add(p.Description, 1m, p.Unit, p.NetPrice,
            IsSmallBusinessRegime() ? 0m : p.Vat,
            IsSmallBusinessRegime() ? StringDecoder.aph(624588978) : p.Nature,
            IsSmallBusinessRegime() ? GetDefaultNature() : string.Empty);
        // For VAT-inclusive prices the gross price, net price, rate and nature are kept in the
        // cell Tag; in the small-business regime this is skipped.
        if (p.PriceIncludesVat && !IsSmallBusinessRegime())
        {
            linesGrid.Rows[row].Cells[StringDecoder.aph(624474632)].Tag = new RowPricingTag(p.Price, p.NetPrice,
                p.Vat, p.Nature);
        }
        // Focus moves to the new row, then the page is shown and totals are updated.
        linesGrid.CurrentCell = linesGrid.Rows[row].Cells[StringDecoder.aph(624467084)];
        ShowPage(StringDecoder.aph(624474070));
        UpdateTotals();
    }
}
