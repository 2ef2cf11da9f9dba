/*
 * Builds a modal window over the products of ProductCatalog: a grid lists them, and the fields
 * below hold one product at a time. Selecting a row copies that product into the fields. Aggiungi,
 * Salva modifiche and Elimina pass a grid row index and the parsed fields to the catalogue, then
 * rebuild the grid with Fill, so a grid row position always equals a catalogue list position. All
 * state is held in the constructor's locals, which the closures share.
 */
namespace FatturaPA.App;

/// <summary>
/// The product catalogue (ProductCatalog, data/catalog.json): products are added, changed and
/// deleted through the fields below the list; "Usa" picks the selected product for the invoice.
/// </summary>
public sealed class ProductCatalogForm : Form
{
    public ProductCatalogForm()
    {
        // Loaded before anything reads Products; the grid is filled only at the end of the
        // constructor.
        var catalog = new ProductCatalog();
        catalog.Load();
        var layout = DisplayClosure.CreateDialogLayout(this, "Catalogo prodotti", 900, 620);
        layout.RowCount = 3;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Two columns are titled "Prezzo": the first shows the amount, the second PriceModeLabel.
        // The column order must match the value order in Fill's Rows.Add.
        var grid = DisplayClosure.Grid(("code", "Codice"), ("description", "Descrizione"), ("unit", "U.M."), ("price", "Prezzo"), ("mode", "Prezzo"), ("vat", "IVA %"), ("nature", "Natura"));
        // With a read-only grid and single full-row selection, CurrentRow names exactly one
        // product.
        grid.Name = "products"; grid.ReadOnly = true; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
        layout.Controls.Add(grid, 0, 0);
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, AutoSize = true };
        for (var i = 0; i < 4; i++) fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        TextBox code = new() { Name = "code" }, description = new() { Name = "description" }, unit = new() { Name = "unit" }, price = new() { Name = "price" }, vat = new() { Name = "vat" }, nature = new() { Name = "nature" };
        var included = new CheckBox { Name = "included", Text = "IVA inclusa", AutoSize = true };
        fields.Add("Codice", code, 0, 0); fields.Add("Descrizione", description, 1, 0); fields.Add("U.M.", unit, 2, 0); fields.Add("Prezzo", price, 3, 0);
        fields.Add("IVA %", vat, 0, 1); fields.Add("Natura (IVA 0)", nature, 1, 1); fields.Add("", included, 2, 1);
        layout.Controls.Add(fields, 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        layout.Controls.Add(buttons, 0, 2);

        // Null when the grid has no current row; otherwise the row position, which is also the
        // index into catalog.Products.
        int? Selected() => grid.CurrentRow?.Index;
        void Fill()
        {
            // The grid is rebuilt from scratch after every change, so it never holds rows the
            // catalogue lacks.
            grid.Rows.Clear();
            foreach (var p in catalog.Products) grid.Rows.Add(p.Code, p.Description, p.Unit, p.Price, p.PriceModeLabel, p.Vat, p.Nature);
        }
        // Prices and rates parse in the current culture, so under an Italian culture "12,50"
        // becomes 12.50. Text that does not parse throws FormatException; Read runs as an
        // argument, so the catalogue is not called at all.
        CatalogProduct Read() => new()
        {
            Code = code.Text.Trim(), Description = description.Text.Trim(), Unit = unit.Text.Trim(),
            Price = decimal.Parse(price.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture),
            PriceIncludesVat = included.Checked,
            Vat = decimal.Parse(vat.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture),
            Nature = nature.Text.Trim()
        };
        grid.SelectionChanged += (_, _) =>
        {
            // Skips selection changes that point past the list, which can happen while rows are
            // cleared and re-added.
            if (Selected() is not int index || index >= catalog.Products.Count) return;
            var p = catalog.Products[index];
            code.Text = p.Code; description.Text = p.Description; unit.Text = p.Unit; price.Text = p.Price.ToString(System.Globalization.CultureInfo.CurrentCulture);
            vat.Text = p.Vat.ToString(System.Globalization.CultureInfo.CurrentCulture); nature.Text = p.Nature; included.Checked = p.PriceIncludesVat;
        };
        // After the rebuild, the last row is made current, which raises SelectionChanged and
        // reloads the fields from that row.
        buttons.Button("Aggiungi", () => { catalog.Save(null, Read()); Fill(); grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[0]; });
        // Arguments are evaluated left to right, so a missing selection throws before Read parses
        // any field.
        buttons.Button("Salva modifiche", () => { catalog.Save(Selected() ?? throw new UserActionException("Seleziona un prodotto."), Read()); Fill(); });
        buttons.Button("Elimina", () => { catalog.Delete(Selected() ?? throw new UserActionException("Seleziona un prodotto.")); Fill(); });
        var use = buttons.Button("Usa", () =>
        {
            SelectedProduct = catalog.Products[Selected() ?? throw new UserActionException("Seleziona un prodotto.")];
            // Setting DialogResult closes the modal form; the caller then reads SelectedProduct.
            DialogResult = DialogResult.OK;
        });
        use.Name = "use";
        // As CancelButton, Esc closes the form with Cancel and leaves SelectedProduct null.
        CancelButton = new Button { Text = Strings.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add((Button)CancelButton);
        // Starts the VAT field at the rate a new CatalogProduct has, so Aggiungi without editing
        // uses that default.
        vat.Text = new CatalogProduct().Vat.ToString(System.Globalization.CultureInfo.CurrentCulture);
        Fill();
    }

    public CatalogProduct? SelectedProduct { get; private set; }
}
