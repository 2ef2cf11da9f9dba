/*
 * A WinForms dialog that builds an allocation note against a source invoice, either as a
 * percentage of the whole document or as amounts entered per row in a grid. The constructor hashes
 * the source file and loads the source, from the file or from the ledger base when a cumulative
 * base hash is given, to label the header. It then calls Clear to fill the grid from
 * AllocationNoteLedger.AvailableRows. Preview asks the ledger to prepare the note and shows its
 * totals, and any edit to percent, reason, date or grid discards that preview. Build accepts only
 * a current preview the user has ticked as reviewed, on an unchanged source file, and validates
 * it; Add stores it as Result and closes with OK.
 */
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
    private readonly InvoiceArchive archive;
    private readonly string sourcePath;
    private readonly string noteType;
    /// <summary>
    /// Taken once in the constructor; Build compares the file's current hash against it to detect a
    /// source changed while the dialog was open.
    /// </summary>
    private readonly string sourceHashAtOpen;
    /// <summary>
    /// When non-null, the source is read from the ledger base instead of the file, and Build
    /// validates with ValidateRestoreReviewPart instead of Validate.
    /// </summary>
    private readonly string cumulativeBaseHash;
    /// <summary>
    /// Ranges from 0.01 to 100 with two decimals and defaults to 100; it is read only when
    /// byRowsCheck is unchecked.
    /// </summary>
    private readonly NumericUpDown percentBox = new() { Name = StringTable.aph(624597747), Minimum = .01m, Maximum = 100, DecimalPlaces = 2, Value = 100 };
    private readonly TextBox reasonBox = new() { Name = StringTable.aph(624597714), MaxLength = 120 };
    private readonly DateTimePicker noteDatePicker = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox reviewedCheck = new() { Name = StringTable.aph(624597677), AutoSize = true, Dock = DockStyle.Fill, Text = StringTable.aph(624597640) };
    private readonly TextBox previewBox = new() { Name = StringTable.aph(624597997), Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Null means there is nothing to confirm: DiscardPreview resets it, and Build refuses to run
    /// while it is null.
    /// </summary>
    private FatturaData preview;
    private StampDuty noteStamp;
    private readonly CheckBox byRowsCheck = new() { Name = StringTable.aph(624597961), AutoSize = true, Text = StringTable.aph(624597924) };
    private readonly DataGridView rowsGrid = new() { Name = StringTable.aph(624597858), Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Visible = false, RowHeadersVisible = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize };
    /// <summary>
    /// A row's position in this list is stored as that grid row's Tag, so Clear always rebuilds the
    /// list and the grid together.
    /// </summary>
    private List<AllocationNoteLedger.RowOption> rowOptions = new();
    private FatturaData result;
    /// <summary>
    /// With cumulativePart set, the Add button is not created, so the dialog can only preview.
    /// </summary>
    public AllocationNoteDialog(InvoiceArchive archive,string path,string type,bool cumulativePart=false,DateTime? noteDate=null,string cumulativeBaseHash=null)
    {
        this.archive=archive;sourcePath=path;noteType=type;this.cumulativeBaseHash=cumulativeBaseHash;
        noteDatePicker.Value=noteDate??DateTime.Today;
        // The hash is taken before the source is read, so any later write to the file makes Build
        // fail.
        sourceHashAtOpen=InvoiceArchive.FileHash(path);
        var layout=DisplayClosure.CreateDialogLayout(this,type==StringTable.aph(624597883)?StringTable.aph(624597817):StringTable.aph(624597830),1180,880);
        // Eight rows in order: header, inputs, by-rows checkbox, grid, buttons, preview, review
        // checkbox, action buttons.
        layout.RowCount=8;foreach(var row in new[]{new RowStyle(SizeType.Absolute,125),new RowStyle(SizeType.Absolute,125),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,60),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,40),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize)})layout.RowStyles.Add(row);
        var source=cumulativeBaseHash==null?EditableInvoice.ReadForVariation(path):AllocationNoteLedger.Base(archive,cumulativeBaseHash);
        layout.Controls.Add(new Label{Text=$"{StringTable.aph(624596201)}{source.Documento.Numero}{StringTable.aph(624596215)}{source.Documento.Data.ToString(StringTable.aph(624598246))}{StringTable.aph(624608676)}{source.Cessionario.DisplayName}{StringTable.aph(624596163)}",Dock=DockStyle.Fill},0,0);
        var controls=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));controls.RowStyles.Add(new RowStyle(SizeType.Percent,50));controls.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        DisplayClosure.Add(controls,StringTable.aph(624596229),percentBox,0,0);DisplayClosure.Add(controls,StringTable.aph(624596722),noteDatePicker,1,0);DisplayClosure.Add(controls,StringTable.aph(624596680),reasonBox,0,1);controls.SetColumnSpan(reasonBox.Parent!,2);
        layout.Controls.Add(controls,0,1);layout.Controls.Add(byRowsCheck,0,2);layout.Controls.Add(rowsGrid,0,3);
        // The grid row starts at absolute height 0 and the preview row at 100 percent, matching
        // the hidden grid; the byRowsCheck handler switches these to a 60/40 split and back.
        layout.RowStyles[3].SizeType=SizeType.Absolute;layout.RowStyles[3].Height=0;layout.RowStyles[5].Height=100;
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596669),HeaderText=StringTable.aph(624596623),ReadOnly=true,FillWeight=230});
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596580),HeaderText=StringTable.aph(624596591),ReadOnly=true,FillWeight=40});
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596600),HeaderText=StringTable.aph(624596546),ReadOnly=true,FillWeight=70});
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596565),HeaderText=StringTable.aph(624596575),ReadOnly=true,FillWeight=90});
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596500),HeaderText=StringTable.aph(624596961),ReadOnly=true,FillWeight=65});
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596986),HeaderText=StringTable.aph(624596932),ReadOnly=true,FillWeight=65});
        // Preview maps the second choice to one source value and anything else to the other; Clear
        // starts every row on the first choice.
        rowsGrid.Columns.Add(new DataGridViewComboBoxColumn{Name=StringTable.aph(624596951),HeaderText=StringTable.aph(624596898),DataSource=new[]{StringTable.aph(624597249),StringTable.aph(624596918)},FillWeight=75});
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.aph(624596870),HeaderText=StringTable.aph(624596882),FillWeight=115});
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};DisplayClosure.Button(buttons,StringTable.aph(624596859),Preview);if(!cumulativePart)DisplayClosure.Button(buttons,StringTable.aph(624596824),Add);layout.Controls.Add(buttons,0,4);layout.Controls.Add(previewBox,0,5);layout.Controls.Add(reviewedCheck,0,6);
        // A zero maximum height with a width 40 pixels under the client width lets the auto-sized
        // checkbox wrap its text instead of growing past the form; OnSizeOrCellChanged recomputes
        // it on resize.
        reviewedCheck.MaximumSize=new Size(ClientSize.Width-40,0);
        // Committing a dirty cell at once makes a combo choice raise CellValueChanged immediately,
        // which discards the preview without waiting for the cell to lose focus.
        SizeChanged+=OnSizeOrCellChanged;byRowsCheck.CheckedChanged+=(_,_)=>{rowsGrid.Visible=byRowsCheck.Checked;layout.RowStyles[3].SizeType=byRowsCheck.Checked?SizeType.Percent:SizeType.Absolute;layout.RowStyles[3].Height=byRowsCheck.Checked?60:0;layout.RowStyles[5].Height=byRowsCheck.Checked?40:100;};rowsGrid.CellValueChanged+=OnSizeOrCellChanged;rowsGrid.CurrentCellDirtyStateChanged+=(_,_)=>{if(rowsGrid.IsCurrentCellDirty)rowsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);};rowsGrid.DataError+=(_,_)=>{};
        percentBox.ValueChanged+=DiscardPreview;reasonBox.TextChanged+=DiscardPreview;noteDatePicker.ValueChanged+=DiscardPreview;
        // Clear runs last because it adds grid rows whose values are passed in column order, so
        // every column must already exist.
        var actionButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};DisplayClosure.Button(actionButtons,StringTable.aph(624596749),Clear);var cancel=new Button{Text=StringTable.aph(624609029),AutoSize=true,DialogResult=DialogResult.Cancel};actionButtons.Controls.Add(cancel);layout.Controls.Add(actionButtons,0,7);CancelButton=cancel;Clear();
    }
    /// <summary>
    /// Stays null unless Add succeeds.
    /// </summary>
    public FatturaData Result { get=>result; private set=>result=value; }
    public void Preview()
    {
        // EndEdit pushes any cell still being typed into its value before the amounts are read.
        rowsGrid.EndEdit();if(byRowsCheck.Checked){
            // Amounts are parsed in the current culture with thousands separators allowed, so
            // under it-IT "1.234,50" reads as 1234.50. Blank, unparsable or negative amounts stop
            // the preview, and zero amounts leave that line out. Each row's Tag must hold an
            // invariant-culture key that matches exactly one entry in rowOptions, or Single throws.
            var rows=new List<AllocationNoteRow>();foreach(DataGridViewRow row in rowsGrid.Rows){if(!decimal.TryParse(Convert.ToString(row.Cells[StringTable.aph(624596870)].Value),NumberStyles.Number,CultureInfo.CurrentCulture,out var amount)||amount<0)throw new UserActionException(StringTable.aph(624595189));if(amount==0)continue;var option=rowOptions.Single(item=>rowOptions.IndexOf(item)==long.Parse((string)row.Tag!,CultureInfo.InvariantCulture));string source=Convert.ToString(row.Cells[StringTable.aph(624596951)].Value)==StringTable.aph(624596918)?StringTable.aph(624595083):StringTable.aph(624595134);rows.Add(AllocationNoteLedger.SelectRow(option,source,amount));}
            // The collected rows carry each selected option, its chosen source and its amount.
            preview=AllocationNoteLedger.PrepareRows(archive,sourcePath,noteType,rows,reasonBox.Text,StringTable.aph(624595098),noteDatePicker.Value.Date,cumulativeBaseHash);
        } else preview=AllocationNoteLedger.Prepare(archive,sourcePath,noteType,percentBox.Value,reasonBox.Text,StringTable.aph(624595098),noteDatePicker.Value.Date,cumulativeBaseHash);
        if(noteStamp!=null)preview=AllocationNoteLedger.WithNoteStamp(archive,preview,noteStamp);
        // Each new preview clears the review tick, so the user must confirm again. The totals are
        // formatted with one shared format string and appear twice, around the ledger's notes.
        reviewedCheck.Checked=false;previewBox.Text=StringTable.aph(624595051)+preview.NetPayable.ToString(StringTable.aph(624598546))+StringTable.aph(624595012)+preview.Totale.ToString(StringTable.aph(624598546))+StringTable.aph(624595034)+preview.TotalWithholding.ToString(StringTable.aph(624598546))+StringTable.aph(624594994)+preview.TotaleImponibile.ToString(StringTable.aph(624598546))+StringTable.aph(624594955)+preview.TotaleIva.ToString(StringTable.aph(624598546))+StringTable.aph(624594969)+preview.TotalContributions.ToString(StringTable.aph(624598546))+StringTable.aph(624595438)+string.Join(StringTable.aph(624621018),AllocationNoteLedger.Notes(preview))+StringTable.aph(624595454)+preview.TotaleImponibile.ToString(StringTable.aph(624598546))+StringTable.aph(624595362)+preview.TotaleIva.ToString(StringTable.aph(624598546))+StringTable.aph(624595380)+preview.TotalContributions.ToString(StringTable.aph(624598546))+StringTable.aph(624595341)+preview.Totale.ToString(StringTable.aph(624598546))+StringTable.aph(624595298)+preview.TotalWithholding.ToString(StringTable.aph(624598546))+StringTable.aph(624595321)+preview.NetPayable.ToString(StringTable.aph(624598546))+StringTable.aph(624595277);
    }
    public FatturaData Build()
    {
        // A preview discarded by any edit, or one not ticked as reviewed, cannot be built.
        rowsGrid.EndEdit();if(preview==null||!reviewedCheck.Checked)throw new UserActionException(StringTable.aph(624595621));
        // A differing hash means the file was written after opening, so the prepared note may rest
        // on stale data and is refused.
        if(InvoiceArchive.FileHash(sourcePath)!=sourceHashAtOpen)throw new UserActionException(StringTable.aph(624595560));
        // Reviewed is set on the preview's note before validation; cumulative parts go through
        // ValidateRestoreReviewPart, and other notes go through Validate with a null third
        // argument.
        preview.AllocationNote.Reviewed=true;if(cumulativeBaseHash!=null)AllocationNoteLedger.ValidateRestoreReviewPart(archive,preview);else AllocationNoteLedger.Validate(archive,preview,null);return preview;
    }
    /// <summary>Confirms the reviewed preview as the dialog's result.</summary>
    public void Add(){Result=Build();DialogResult=DialogResult.OK;}
    /// <summary>
    /// A resize keeps the review text wrapped inside the form; a changed grid value discards the
    /// preview.
    /// </summary>
    private void OnSizeOrCellChanged(object? sender,EventArgs e){reviewedCheck.MaximumSize=new Size(ClientSize.Width-40,0);if(sender==rowsGrid)DiscardPreview(sender,e);}
    /// <summary>Discards the preview and reloads the rows still available on the source.</summary>
    public void Clear()
    {
        // The rows are re-queried from the ledger with null as the fourth argument, and the grid
        // is emptied before being refilled.
        DiscardPreview(this,EventArgs.Empty);rowOptions=AllocationNoteLedger.AvailableRows(archive,sourcePath,noteType,null,cumulativeBaseHash);rowsGrid.Rows.Clear();
        // The third column shows the nature when present, otherwise the rate with up to two
        // decimals: 22.00 gives "22%" and, under it-IT, 5.5 gives "5,5%". The amount starts as
        // zero in the current culture, so an untouched row parses as 0 and Preview skips it. The
        // Tag holds the index in invariant culture to match the parse in Preview.
        for(int i=0;i<rowOptions.Count;i++){var option=rowOptions[i];var index=rowsGrid.Rows.Add(option.Description,option.Unit,option.Nature.Length>0?option.Nature:option.Rate.ToString("0.##",CultureInfo.CurrentCulture)+"%",option.Effect,option.Quantity,option.Net,StringTable.aph(624597249),0m.ToString(CultureInfo.CurrentCulture));rowsGrid.Rows[index].Tag=i.ToString(CultureInfo.InvariantCulture);}
    }
    /// <summary>A changed percentage, reason, date or row discards the preview and its review.</summary>
    private void DiscardPreview(object? sender,EventArgs e){preview=null;reviewedCheck.Checked=false;previewBox.Text=string.Empty;}
}
