/*
 * Lets the user choose, for each tax component of an advance, the net amount to fix in a
 * cumulative variation, and turns those amounts into a partial advance. The grid lists the
 * components of available, and only the Net column is editable. Any cell edit clears the
 * confirmation box, so the user must tick it again before OK. On OK, Build passes the Net values
 * in row order to PartialAdvanceLedger.SelectAmounts and stores the returned advance in Result.
 */
using FatturaPA.Core;
using static DisplayClosure;
namespace FatturaPA.App;
public sealed class AdvanceComponentsDialog : Form
{
    private readonly InvoicedAdvance source,available;
    private readonly DataGridView grid=Factory([("Rate","Aliquota"),("Nature","Natura"),("Reference","Riferimento"),("Available","Disponibile"),("Net","Imponibile")]);
    /// <summary>
    /// Build refuses to run unless this box is checked.
    /// </summary>
    private readonly CheckBox copy=new(){Text="Lasciare intatti commessa e variazioni cumulative",AutoSize=true,Dock=DockStyle.Fill};
    /// <summary>
    /// Sorting is disabled so rows keep the order of available.Amounts, which Build relies on when
    /// it passes Net values by position. Net starts from the selected amount with the same rate,
    /// nature, reference and withholding flag, or zero.
    /// </summary>
    public AdvanceComponentsDialog(InvoicedAdvance source,InvoicedAdvance available,InvoicedAdvance selected){this.source=source;this.available=available;var p=Frm(this,"Variazioni cumulative anticipo "+source.Number,1000,650);p.RowCount=4;foreach(var r in new RowStyle[]{new(SizeType.Absolute,55),new(SizeType.Percent,100),new(SizeType.AutoSize),new(SizeType.AutoSize)})p.RowStyles.Add(r);p.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Scegliere i componenti d'imposta da fissare nella variazione (in negativo se ridotti o annullati):"});foreach(DataGridViewColumn c in grid.Columns){c.ReadOnly=c.Name!="Net";c.SortMode=DataGridViewColumnSortMode.NotSortable;}grid.Columns["Net"].DefaultCellStyle.BackColor=Color.LightYellow;foreach(var c in available.Amounts)grid.Rows.Add(c.Rate,c.Nature,c.Reference,c.Net,selected?.Amounts.SingleOrDefault(x=>x.Rate==c.Rate&&x.Nature==c.Nature&&x.Reference==c.Reference&&x.Withholding==c.Withholding)?.Net??0m);p.Controls.Add(grid);p.Controls.Add(copy);grid.CellValueChanged+=(_,_)=>copy.Checked=false;var a=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};Command(a,"OK",()=>{Result=Build();DialogResult=DialogResult.OK;});var cancel=new Button{Text=Strings.Cancel,AutoSize=true,DialogResult=DialogResult.Cancel};a.Controls.Add(cancel);p.Controls.Add(a);CancelButton=cancel;}
    /// <summary>
    /// Stays null unless OK is pressed and Build returns without throwing.
    /// </summary>
    public InvoicedAdvance Result { get; private set; }
    /// <summary>
    /// EndEdit commits any cell still being edited, so the Net value last typed into the grid is
    /// the one read.
    /// </summary>
    public InvoicedAdvance Build(){grid.EndEdit();if(!copy.Checked)throw new UserActionException("Spuntare la conferma delle voci immodificate del documento originale.");return PartialAdvanceLedger.SelectAmounts(source,available,grid.Rows.Cast<DataGridViewRow>().Select(r=>Dec(r,"Net")).ToArray());}
}
