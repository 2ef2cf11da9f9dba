/*
 * A Windows Forms dialog edits a transport note on a JSON deep copy, and a static renderer writes
 * a note as a paged PDF. The constructor clones or creates the note, fills the header fields and
 * the row grid, and disables editing when the note is locked or cancelled. The PDF button checks
 * the license callback, then rebuilds a validated copy from the controls through Build and hands
 * it to the store with the hash taken at opening. The renderer's local helpers share one graphics
 * context and a vertical cursor, wrapping text and adding pages as the cursor nears the bottom.
 */
using System.Text.Json;
using FatturaPA.Core;
using FatturaPA.Storage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FatturaPA.App;

public sealed partial class DeliveryDocumentEditor : Form
{
    readonly DeliveryDocumentStore store;
    /// <summary>
    /// Working copy of the note; Build clones it again, so edits in the controls never reach it.
    /// </summary>
    readonly DeliveryDocument document;
    readonly Company owner;
    /// <summary>
    /// Null for new notes and for duplicates; otherwise the store's hash of the saved note when the
    /// editor opened, passed to Save unchanged.
    /// </summary>
    readonly string? originalHash;
    /// <summary>
    /// When this returns false, the PDF button does nothing.
    /// </summary>
    readonly Func<bool> license;
    readonly TextBox number = new(), destination = new(), carrier = new(), packages = new(), notes = new();
    readonly ComboBox customer = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(Client.DisplayName) };
    readonly DateTimePicker date = new() { Format = DateTimePickerFormat.Short }, departure = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true };
    readonly DataGridView rows = new() { Name = "delivery_rows", Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

    public DeliveryDocumentEditor(DeliveryDocumentStore store, Company owner, List<Client> clients, DeliveryDocument? existing, bool locked, Func<bool> license)
    {
        this.store = store; this.owner = owner; this.license = license;
        // The JSON round trip deep-copies an existing note, so the caller's object stays untouched
        // until Save; a new note takes the store's next number for the current year.
        document = existing is null ? new DeliveryDocument
        {
            Seller = owner,
            Number = store.NextNumber(owner, DateTime.Today.Year)
        } : JsonSerializer.Deserialize<DeliveryDocument>(JsonSerializer.Serialize(existing))!;
        // An empty Id marks a duplicate: it is saved as a new note with the next number and new row ids.
        if (document.Id.Length == 0) { document.Id = Guid.NewGuid().ToString(); document.Number = store.NextNumber(owner, DateTime.Today.Year); document.Date = DateTime.Today; document.Cancelled = false; foreach (var row in document.Rows) row.Id = Guid.NewGuid().ToString(); }
        // Only a stored note with a real id gets a hash; a duplicate arrives with an empty id and
        // is saved as new.
        originalHash = existing is null || existing.Id.Length == 0 ? null : store.Hash(existing.Id);
        Text = locked ? "Consultazione DDT" : "DDT";
        Size = new Size(1160, 820); MinimumSize = new Size(900, 700); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); foreach (var rs in new[] { new RowStyle(SizeType.Absolute, 40), new RowStyle(SizeType.Absolute, 230), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) }) layout.RowStyles.Add(rs);
        Controls.Add(layout); layout.Controls.Add(new Label { Text = $"DDT emesso da {owner.Denominazione}; viene generato un PDF autonomo con tutti i dati.", Dock = DockStyle.Fill });
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 }; form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.Controls.Add(form);
        for (var i = 0; i < 4; i++) form.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        Field("Numero", number, 0, 0); Field("Data", date, 1, 0); Field("Cliente", customer, 0, 1); Field("Destinazione", destination, 1, 1); Field("Trasportatore", carrier, 0, 2); Field("Partenza", departure, 1, 2); Field("Colli", packages, 0, 3); Field("Note", notes, 1, 3);
        // The stored customer is inserted first, so the note can show its own customer record even
        // if the list has changed; the handler is attached after clearing the selection so that
        // clearing does not fill the destination.
        var clientList = clients.ToList(); if (existing is not null) clientList.Insert(0, existing.Customer); customer.DataSource = clientList; customer.SelectedIndex = -1; customer.SelectedIndexChanged += LoadCustomer;
        number.Text = document.Number; date.Value = document.Date; number.ReadOnly = existing is not null; date.Enabled = existing is null; departure.Value = document.Departure; carrier.Text = document.Carrier; packages.Text = document.Packages; notes.Text = document.Notes;
        // Selecting index 0 fires LoadCustomer, which overwrites the destination with the
        // customer's address; the stored destination must therefore be restored after it.
        if (existing is not null) { customer.SelectedIndex = 0; destination.Text = document.Destination; }
        foreach (var (name, header) in new[] { ("description", "Descrizione"), ("quantity", "Quantità"), ("unit", "UM"), ("price", "Prezzo"), ("vat", "IVA %"), ("nature", "Natura"), ("reference", "Riferimento") }) rows.Columns.Add(name, header);
        rows.Columns["description"]!.FillWeight = 280; rows.Columns["unit"]!.FillWeight = 45; rows.Columns["nature"]!.ToolTipText = "Richiesta per addebiti non imponibili, ad es. N4";
        // New grid rows start with quantity 1 and VAT 0 for owners in the exemption regime,
        // otherwise 22.
        GridStyler.ConfigureAccessibility(rows); layout.Controls.Add(rows); rows.DefaultValuesNeeded += (_, e) => { e.Row.Cells["quantity"].Value = 1m; e.Row.Cells["vat"].Value = owner.ClientRegime == DefaultClientRegime.ExemptionN3_4_or_N3_5 ? 0m : 22m; };
        // The row id travels in Tag, so Build keeps ids of existing rows; rows typed in the grid
        // have no Tag and get a fresh Guid.
        foreach (var row in document.Rows) { var index = rows.Rows.Add(row.Description, row.Quantity, row.Unit, row.UnitPrice, row.VatRate, row.Nature, row.Reference); rows.Rows[index].Tag = row.Id; }
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true }; layout.Controls.Add(actions);
        var addRow = new Button { Text = "+ Riga", AutoSize = true }; actions.Controls.Add(addRow); addRow.Click += (_, _) => rows.Rows.Add();
        var actionsRight = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var pdf = new Button { Text = "Genera PDF", AutoSize = true, Enabled = !locked }; var cancel = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel }; actionsRight.Controls.Add(pdf); actionsRight.Controls.Add(cancel); CancelButton = cancel;
        pdf.Click += GeneratePdf;
        // A cancelled note opens read-only just like a locked one.
        if (locked || document.Cancelled) { form.Enabled = false; rows.ReadOnly = true; rows.AllowUserToAddRows = rows.AllowUserToDeleteRows = false; addRow.Enabled = pdf.Enabled = false; }
        layout.Controls.Add(actionsRight);

        // Places a label above the input in the given cell of the header table.
        void Field(string label, Control input, int column, int row)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 12, 0) };
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Top, Height = 23 }); input.Dock = DockStyle.Bottom; panel.Controls.Add(input); form.Controls.Add(panel, column, row);
        }
    }

    public DeliveryDocument Build()
    {
        // Commits a cell still being edited; without it, the last typed value would be missing
        // from the rows read below.
        rows.EndEdit();
        // Building on a fresh clone leaves the working copy intact when a parse or validation
        // error aborts midway.
        var result = JsonSerializer.Deserialize<DeliveryDocument>(JsonSerializer.Serialize(document))!;
        // Departure keeps the time from its picker but takes the day from the note date, so both
        // fields always fall on the same day.
        result.Number = number.Text.Trim(); result.Date = date.Value.Date; result.Departure = result.Date + departure.Value.TimeOfDay;
        // A missing customer throws a UserActionException, which GeneratePdf shows as a warning.
        result.Customer = customer.SelectedItem as Client ?? throw new UserActionException("Cliente DDT mancante."); result.Destination = destination.Text.Trim(); result.Carrier = carrier.Text.Trim(); result.Packages = packages.Text.Trim(); result.Notes = notes.Text.Trim(); result.Rows.Clear();
        foreach (DataGridViewRow row in rows.Rows)
        {
            // Skips the empty placeholder row that AllowUserToAddRows keeps at the bottom.
            if (row.IsNewRow) continue;
            // Nature is upper-cased, so "n4" is stored as "N4".
            result.Rows.Add(new DeliveryDocumentRow { Id = row.Tag as string ?? Guid.NewGuid().ToString(), Description = CellText(row, "description"), Quantity = Money(row, "quantity"), Unit = CellText(row, "unit"), UnitPrice = Money(row, "price"), VatRate = Money(row, "vat"), Nature = CellText(row, "nature").ToUpperInvariant(), Reference = CellText(row, "reference") });
        }
        result.Validate(); return result;
    }

    /// <summary>
    /// The destination follows the picked customer's address.
    /// </summary>
    void LoadCustomer(object? sender, EventArgs e)
    {
        if (customer.SelectedItem is Client client) destination.Text = $"{client.Indirizzo}, {client.CAP} {client.Comune} ({client.Provincia})";
    }

    /// <summary>
    /// Saving writes the JSON and its PDF together; a refused note keeps the editor open.
    /// </summary>
    void GeneratePdf(object? sender, EventArgs e)
    {
        // Build or Save failures are shown without closing; DialogResult becomes OK only after
        // Save returns.
        if (!license()) return;
        try { store.Save(Build(), originalHash); DialogResult = DialogResult.OK; }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// An empty cell yields an empty string rather than null.
    /// </summary>
    static string CellText(DataGridViewRow row, string name) => Convert.ToString(row.Cells[name].Value)?.Trim() ?? string.Empty;
    /// <summary>
    /// Parses with the current culture, so under an Italian culture "1.234,5" becomes 1234.5; a
    /// blank cell fails too, and a failure at grid index 2 reports "Riga DDT 3" with the column
    /// header.
    /// </summary>
    decimal Money(DataGridViewRow row, string name) { if (!decimal.TryParse(CellText(row, name), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var value)) throw new UserActionException($"Riga DDT {row.Index + 1}, {rows.Columns[name].HeaderText}: valore numerico non valido."); return value; }
}

public static class DeliveryDocumentPdf
{
    /// <summary>
    /// Validates before touching disk, then makes sure the target folder exists.
    /// </summary>
    public static void Generate(DeliveryDocument d, string path)
    {
        d.Validate(); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The graphics context, the vertical cursor and the page count are shared by the NewPage
        // and Line helpers below.
        var document = new PdfDocument(); XGraphics? graphics = null; double top = 0; int page = 0;
        try
        {
        document.Info.Creator = "FatturaPA imperiale";
        document.Info.Title = "Documento di trasporto " + d.Number;
        // Sets a font resolver only when none is set yet.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        var normal = new XFont("Arial", 10); var bold = new XFont("Arial", 10, XFontStyleEx.Bold); var title = new XFont("Arial", 16, XFontStyleEx.Bold);
        // Disposes the previous page's graphics, draws the title and the number line, and leaves
        // the cursor at 95 (45 + 25 + 25); the creator and page number are drawn as a footer at
        // 810.
        void NewPage() { graphics?.Dispose(); var p = document.AddPage(); graphics = XGraphics.FromPdfPage(p); page++; top = 45; graphics.DrawString("DOCUMENTO DI TRASPORTO", title, XBrushes.Black, 40, top); top += 25; graphics.DrawString($"Numero {d.Number} del {d.Date:dd/MM/yyyy}" + (d.Cancelled ? " ANNULLATO" : string.Empty), bold, XBrushes.Black, 40, top); top += 25; graphics!.DrawString(document.Info.Creator, normal, XBrushes.Gray, 40, 810); graphics.DrawString("Pagina " + page, normal, XBrushes.Gray, 480, 810); }
        // Wraps each paragraph to 490 points, starting with words longer than the width, which are
        // cut into character chunks; each line advances 15 points, and a cursor past 775 opens a
        // new page first. An empty paragraph still uses one line.
        void Line(string text, bool isBold = false) { var f = isBold ? bold : normal; foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n')) { var current = string.Empty; foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries)) { var tokens = new List<string>(); var x = string.Empty; foreach (var character in word) { if (graphics!.MeasureString(x + character, f).Width > 490) { tokens.Add(x); x = string.Empty; } x += character; } tokens.Add(x); foreach (var token in tokens) { var next = current.Length == 0 ? token : current + " " + token; if (graphics!.MeasureString(next, f).Width > 490 && current.Length > 0) { if (top > 775) NewPage(); graphics!.DrawString(current, f, XBrushes.Black, 40, top); top += 15; current = token; } else current = next; } } if (top > 775) NewPage(); graphics!.DrawString(current, f, XBrushes.Black, 40, top); top += 15; } }
        NewPage();
        Line($"Cedente: {d.Seller.Denominazione}", true); Line($"P.IVA {d.Seller.PartitaIva}; {d.Seller.Indirizzo}; {d.Seller.CAP} {d.Seller.Comune} ({d.Seller.Provincia})"); top += 8;
        Line($"Cliente: {d.Customer.DisplayName}", true); Line(d.Customer.FiscalSummary); Line($"{d.Customer.Indirizzo}; {d.Customer.CAP} {d.Customer.Comune} ({d.Customer.Provincia})"); top += 8;
        Line($"Destinazione: {d.Destination}"); Line("Dati trasporto"); Line("Trasportatore: " + d.Carrier); Line($"Partenza: {d.Departure:dd/MM/yyyy HH:mm}; Colli: {d.Packages}"); top += 12; Line("Righe", true);
        // Each row prints only its position, description, quantity and unit; price, VAT, nature
        // and reference are not drawn.
        for (var i = 0; i < d.Rows.Count; i++)
        {
            var row = d.Rows[i];
            Line($"{i + 1}. {row.Description}"); Line($"Qtà {row.Quantity:0.###} {row.Unit}", true); top += 6;
        }
        if (d.Notes.Length > 0) { top += 8; Line("Note: " + d.Notes); }
        top += 15; Line("Firma conducente: ________________________"); Line("Firma cliente: __________________________");
        // The last page's graphics are disposed before saving.
        graphics?.Dispose(); document.Save(path);
        }
        finally { document?.Dispose(); }
    }
}
