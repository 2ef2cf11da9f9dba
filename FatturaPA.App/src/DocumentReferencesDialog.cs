/*
 * Edits an invoice's document references in a grid, one row per reference, and exposes them
 * through Result only after they pass DocumentReferenceRules.Validate. The confirm handler
 * rebuilds references from the cell text and validates them on a clone of the invoice. It then
 * either closes with OK or writes the error into the warning label and keeps the dialog open, so
 * the invoice passed in is not changed by it.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed partial class DocumentReferencesDialog : Form
{
    /// <summary>
    /// Starts as a new list of the invoice's current references and is replaced only by a
    /// successful confirm.
    /// </summary>
    public List<InvoiceDocumentReference> Result { get; private set; }

    public DocumentReferencesDialog(FatturaData invoice)
    {
        Result = invoice.DocumentReferences.Select(r => r).ToList();
        Text = "Riferimenti interni ai documenti"; Size = new(1140, 570); MinimumSize = new(960,450);
        StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 10);
        var root = new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(18),ColumnCount=1,RowCount=4};
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,66)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,50)); Controls.Add(root);
        root.Controls.Add(new Label{Text="Riferimenti nazionali Art.1 c.2-sexies, lett.a-d CAD: normali o variazione interna. Le righe 2.1 obbligatorie nel file restano fisse.",Dock=DockStyle.Fill},0,0);
        var Grid = new DataGridView{Name="grid",Dock=DockStyle.Fill,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=true,BackgroundColor=Color.White};
        // The cell stores the kind code through ValueMember while showing code and description, so
        // Cell("kind") yields a value that Validate can match against Kinds.
        var col=new DataGridViewComboBoxColumn{Name="kind",HeaderText="Tipo",DataSource=DocumentReferenceRules.Kinds.Select(k=>new CodeLabelPair<string,string>(k.tipo,k.tipo+" - "+k.descrizione)).ToArray(),DisplayMember="Label",ValueMember="Code",FillWeight=130}; Grid.Columns.Add(col);
        foreach(var x in new[]{("id","Identificativo",115),("data","Data",100),("item","Codice articolo",60),("project","Progetto",100),("cig","CIG",105),("cup","CUP",130),("righe","Righe",65)}) Grid.Columns.Add(new DataGridViewTextBoxColumn{Name=x.Item1,HeaderText=x.Item2,FillWeight=x.Item3});
        // New rows start with the purchase-order kind, so the combo cell is never empty.
        Grid.DefaultValuesNeeded += (_,e)=> e.Row.Cells["kind"].Value=DocumentReferenceRules.Kinds[0].tipo;
        // Values go in column order; dates are shown as yyyy-MM-dd and line numbers joined as "1,
        // 3".
        foreach(var r in Result) Grid.Rows.Add(r.Kind,r.Id,r.Date?.ToString("yyyy-MM-dd"),r.Item,r.Project,r.Cig,r.Cup,string.Join(", ",r.LineNumbers));
        root.Controls.Add(Grid,0,1);
        var Warning=new Label{Name="warning",Dock=DockStyle.Fill,ForeColor=Color.Firebrick}; root.Controls.Add(Warning,0,2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};
        var ok=new Button{Name="ok",Text="Conferma",AutoSize=true}; var extra=new Button{Text="Azioni",AutoSize=true}; var cancel=new Button{Text="Annulla",AutoSize=true,DialogResult=DialogResult.Cancel}; buttons.Controls.Add(ok); buttons.Controls.Add(extra); buttons.Controls.Add(cancel); root.Controls.Add(buttons,0,3); CancelButton=cancel;
        extra.Click += Extra_Click;
        ok.Click += (_,_)=>{
            // The new-row placeholder is skipped. "1, 3" becomes [1, 3] once blank pieces are
            // dropped, while a non-numeric piece or an unparsable date throws and ends up in the
            // warning label. An empty date cell gives a null date.
            try{var refs=new List<InvoiceDocumentReference>();foreach(DataGridViewRow row in Grid.Rows){if(row.IsNewRow)continue;var lines=(Cell("righe", row)).Split(',').Where(x=>x.Trim().Length>0).Select(int.Parse).ToList();refs.Add(new InvoiceDocumentReference(Cell("kind",row),Cell("id",row),Cell("data",row).Length==0?null:DateTime.Parse(Cell("data",row)),Cell("item",row),Cell("project",row),Cell("cig",row),Cell("cup",row),lines));}
            // References replace those on a clone before validation, and Result receives copies
            // with their own LineNumbers lists.
            var test=(FatturaData)invoice.Clone(); test.DocumentReferences.Clear(); test.DocumentReferences.AddRange(refs); DocumentReferenceRules.Validate(test); Result=test.DocumentReferences.Select(r=>r with {LineNumbers=r.LineNumbers.ToList()}).ToList(); DialogResult=DialogResult.OK;}catch(Exception x){Warning.Text=x.Message;}
        };
    }
    /// <summary>
    /// The grid is a local of the constructor, so this handler finds it by its Name through a
    /// recursive search of child controls.
    /// </summary>
    private void Extra_Click(object? sender, EventArgs e)
    {
        // Removes the current reference row; the new-row placeholder stays.
        var grid = (DataGridView)Controls.Find("grid", true)[0];
        if (grid.CurrentRow is { IsNewRow: false } row) grid.Rows.Remove(row);
    }
    /// <summary>
    /// A null cell value gives an empty string, and the text is trimmed.
    /// </summary>
    private static string Cell(string name, DataGridViewRow row) => (Convert.ToString(row.Cells[name].Value) ?? "").Trim();
}
