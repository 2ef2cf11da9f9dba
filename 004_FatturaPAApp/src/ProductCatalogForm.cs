namespace FatturaPA.App;

public sealed class ProductCatalogForm : Form
{
    public ProductCatalogForm() => throw new NotImplementedException();
    public CatalogProduct? SelectedProduct { get; private set; }
}
