using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using FatturaPA.Core;

namespace FatturaPA.App;
public sealed partial class AllocationNoteDialog : Form
{
    private readonly InvoiceArchive bic;
    private readonly string bid;
    private readonly string bie;
    private readonly string bif;
    private readonly string big;
    /// <summary>
    /// The minimum of 0.01 keeps the percentage above zero, and it can never exceed 100.
    /// </summary>
    private readonly NumericUpDown bih = new() { Name = StringTable.aph(624597747), Minimum = .01m, Maximum = 100, DecimalPlaces = 2, Value = 100 };
    private readonly TextBox bii = new() { Name = StringTable.aph(624597714), MaxLength = 120 };
    private readonly DateTimePicker bij = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox bik = new() { Name = StringTable.aph(624597677), AutoSize = true, Dock = DockStyle.Fill, Text = StringTable.aph(624597640) };
    private readonly TextBox bil = new() { Name = StringTable.aph(624597997), Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
    private FatturaData bim;
    private StampDuty bin;
    private readonly CheckBox bio = new() { Name = StringTable.aph(624597961), AutoSize = true, Text = StringTable.aph(624597924) };
    private readonly DataGridView bip = new() { Name = StringTable.aph(624597858), Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Visible = false, RowHeadersVisible = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize };
    private List<AllocationNoteLedger.RowOption> biq = new();
    private FatturaData bir;
    public AllocationNoteDialog(InvoiceArchive archive,string path,string type,bool cumulativePart=false,DateTime? noteDate=null,string cumulativeBaseHash=null)
    {
        bic=archive;bid=path;bie=type;big=cumulativeBaseHash;
        bij.Value=noteDate??DateTime.Today;
        // The hash of the source file is taken when the dialog opens, so Build can refuse a note
        // if that file changed while the dialog was open.
        bif=InvoiceArchive.FileHash(path);
        var layout=DisplayClosure.afk(this,type==StringTable.aph(624597883)?StringTable.aph(624597817):StringTable.aph(624597830),1180,880);
        layout.RowCount=8;foreach(var row in new[]{new RowStyle(SizeType.Absolute,125),new RowStyle(SizeType.Absolute,125),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,60),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,40),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize)})layout.RowStyles.Add(row);
        // With a cumulative base hash the header comes from the ledger base rather than from the
        // file at path.
        var source=cumulativeBaseHash==null?EditableInvoice.ReadForVariation(path):AllocationNoteLedger.Base(archive,cumulativeBaseHash);
        layout.Controls.Add(new Label{Text=$"{StringTable.aph(624596201)}{source.Documento.Numero}{StringTable.aph(624596215)}{source.Documento.Data.ToString(StringTable.aph(624598246))}{StringTable.aph(624608676)}{source.Cessionario.DisplayName}{StringTable.aph(624596163)}",Dock=DockStyle.Fill},0,0);
        var controls=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));controls.RowStyles.Add(new RowStyle(SizeType.Percent,50));controls.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        DisplayClosure.afk(controls,StringTable.aph(624596229),bih,0,0);DisplayClosure.afk(controls,StringTable.aph(624596722),bij,1,0);DisplayClosure.afk(controls,StringTable.aph(624596680),bii,0,1);controls.SetColumnSpan(bii.Parent!,2);
        layout.Controls.Add(controls,0,1);layout.Controls.Add(bio,0,2);layout.Controls.Add(bip,0,3);
        // The grid row starts at zero height. The preview text row then takes the whole remaining
        // percentage share.
        layout.RowStyles[3].SizeType=SizeType.Absolute;layout.RowStyles[3].Height=0;layout.RowStyles[5].Height=100;
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596669),HeaderText=StringTable.aph(624596623),ReadOnly=true,FillWeight=230});
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596580),HeaderText=StringTable.aph(624596591),ReadOnly=true,FillWeight=40});
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596600),HeaderText=StringTable.aph(624596546),ReadOnly=true,FillWeight=70});
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596565),HeaderText=StringTable.aph(624596575),ReadOnly=true,FillWeight=90});
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596500),HeaderText=StringTable.aph(624596961),ReadOnly=true,FillWeight=65});
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596986),HeaderText=StringTable.aph(624596932),ReadOnly=true,FillWeight=65});
        bip.Columns.Add(new DataGridViewComboBoxColumn{Name=StringTable.aph(624596951),HeaderText=StringTable.aph(624596898),DataSource=new[]{StringTable.aph(624597249),StringTable.aph(624596918)},FillWeight=75});
        bip.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596870),HeaderText=StringTable.aph(624596882),FillWeight=115});
        // The Add button is left out when the dialog edits a cumulative part.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};DisplayClosure.afk(buttons,StringTable.aph(624596859),Preview);if(!cumulativePart)DisplayClosure.afk(buttons,StringTable.aph(624596824),Add);layout.Controls.Add(buttons,0,4);layout.Controls.Add(bil,0,5);layout.Controls.Add(bik,0,6);
        // Capping the width makes the long confirmation text wrap inside the form.
        bik.MaximumSize=new Size(ClientSize.Width-40,0);
        // Committing a dirty cell at once makes CellValueChanged fire as soon as a combo value is
        // picked, without leaving the cell. The empty DataError handler keeps the grid from
        // showing its default error dialog.
        SizeChanged+=Add;bio.CheckedChanged+=(_,_)=>{bip.Visible=bio.Checked;layout.RowStyles[3].SizeType=bio.Checked?SizeType.Percent:SizeType.Absolute;layout.RowStyles[3].Height=bio.Checked?60:0;layout.RowStyles[5].Height=bio.Checked?40:100;};bip.CellValueChanged+=Add;bip.CurrentCellDirtyStateChanged+=(_,_)=>{if(bip.IsCurrentCellDirty)bip.CommitEdit(DataGridViewDataErrorContexts.Commit);};bip.DataError+=(_,_)=>{};
        bih.ValueChanged+=Clear;bii.TextChanged+=Clear;bij.ValueChanged+=Clear;
        var actionButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};DisplayClosure.afk(actionButtons,StringTable.aph(624596749),Clear);var cancel=new Button{Text=StringTable.aph(624609029),AutoSize=true,DialogResult=DialogResult.Cancel};actionButtons.Controls.Add(cancel);layout.Controls.Add(actionButtons,0,7);CancelButton=cancel;Clear();
    }
    public FatturaData Result { get=>bir; private set=>bir=value; }
    public void Preview()
    {
        bip.EndEdit();if(bio.Checked){
            // Amounts are parsed in the current culture with thousands separators allowed, so
            // under it-IT "1.234,50" reads as 1234.50. Blank, unparsable or negative amounts stop
            // the preview, and zero amounts leave that line out. Each row's Tag must hold an
            // invariant-culture key that matches exactly one entry in biq, or Single throws.
            var rows=new List<AllocationNoteRow>();foreach(DataGridViewRow row in bip.Rows){if(!decimal.TryParse(Convert.ToString(row.Cells[StringTable.aph(624596870)].Value),NumberStyles.Number,CultureInfo.CurrentCulture,out var amount)||amount<0)throw new UserActionException(StringTable.aph(624595189));if(amount==0)continue;var option=biq.Single(item=>biq.IndexOf(item)==long.Parse((string)row.Tag!,CultureInfo.InvariantCulture));string source=Convert.ToString(row.Cells[StringTable.aph(624596951)].Value)==StringTable.aph(624596918)?StringTable.aph(624595083):StringTable.aph(624595134);rows.Add(AllocationNoteLedger.SelectRow(option,source,amount));}
            bim=AllocationNoteLedger.PrepareRows(bic,bid,bie,rows,bii.Text,StringTable.aph(624595098),bij.Value.Date,big);
        } else bim=AllocationNoteLedger.Prepare(bic,bid,bie,bih.Value,bii.Text,StringTable.aph(624595098),bij.Value.Date,big);
        if(bin!=null)bim=AllocationNoteLedger.WithNoteStamp(bic,bim,bin);
        // Each new preview clears the review check, so Build needs a fresh confirmation of the
        // totals now shown.
        bik.Checked=false;bil.Text=StringTable.aph(624595051)+bim.NetPayable.ToString(StringTable.aph(624598546))+StringTable.aph(624595012)+bim.Totale.ToString(StringTable.aph(624598546))+StringTable.aph(624595034)+bim.TotalWithholding.ToString(StringTable.aph(624598546))+StringTable.aph(624594994)+bim.TotaleImponibile.ToString(StringTable.aph(624598546))+StringTable.aph(624594955)+bim.TotaleIva.ToString(StringTable.aph(624598546))+StringTable.aph(624594969)+bim.TotalContributions.ToString(StringTable.aph(624598546))+StringTable.aph(624595438)+string.Join(StringTable.aph(624621018),AllocationNoteLedger.Notes(bim))+StringTable.aph(624595454)+bim.TotaleImponibile.ToString(StringTable.aph(624598546))+StringTable.aph(624595362)+bim.TotaleIva.ToString(StringTable.aph(624598546))+StringTable.aph(624595380)+bim.TotalContributions.ToString(StringTable.aph(624598546))+StringTable.aph(624595341)+bim.Totale.ToString(StringTable.aph(624598546))+StringTable.aph(624595298)+bim.TotalWithholding.ToString(StringTable.aph(624598546))+StringTable.aph(624595321)+bim.NetPayable.ToString(StringTable.aph(624598546))+StringTable.aph(624595277);
    }
    public FatturaData Build()
    {
        // EndEdit commits any cell still being edited. A preview must exist and the review box
        // must be checked.
        bip.EndEdit();if(bim==null||!bik.Checked)throw new UserActionException(StringTable.aph(624595621));
        // The file must hash the same as it did when the dialog opened, otherwise the note would
        // rest on content the user never previewed.
        if(InvoiceArchive.FileHash(bid)!=bif)throw new UserActionException(StringTable.aph(624595560));
        // Reviewed is set before validation so the validators see the confirmed state. A
        // cumulative part uses its own validation.
        bim.AllocationNote.Reviewed=true;if(big!=null)AllocationNoteLedger.ValidateRestoreReviewPart(bic,bim);else AllocationNoteLedger.Validate(bic,bim,null);return bim;
    }
    /// <summary>Confirms the reviewed preview as the dialog's result.</summary>
    public void Add(){Result=Build();DialogResult=DialogResult.OK;}
    /// <summary>
    /// A resize keeps the review text wrapped inside the form; a changed grid value discards the
    /// preview.
    /// </summary>
    private void Add(object? sender,EventArgs e){bik.MaximumSize=new Size(ClientSize.Width-40,0);if(sender==bip)Clear(sender,e);}
    /// <summary>Discards the preview and reloads the rows still available on the source.</summary>
    public void Clear()
    {
        Clear(this,EventArgs.Empty);biq=AllocationNoteLedger.AvailableRows(bic,bid,bie,null,big);bip.Rows.Clear();
        for(int i=0;i<biq.Count;i++){var option=biq[i];var index=bip.Rows.Add(option.Description,option.Unit,option.Nature.Length>0?option.Nature:option.Rate.ToString("0.##",CultureInfo.CurrentCulture)+"%",option.Effect,option.Quantity,option.Net,StringTable.aph(624597249),0m.ToString(CultureInfo.CurrentCulture));bip.Rows[index].Tag=i.ToString(CultureInfo.InvariantCulture);}
    }
    /// <summary>A changed percentage, reason, date or row discards the preview and its review.</summary>
    private void Clear(object? sender,EventArgs e){bim=null;bik.Checked=false;bil.Text=string.Empty;}
}
