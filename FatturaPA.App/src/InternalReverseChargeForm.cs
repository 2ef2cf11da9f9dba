/*
 * Lets the user review and edit an internal Reverse Charge document seeded from a FatturaData,
 * then validate it or save it to the archive through InternalReverseChargeDocuments. The grid and
 * the fields are the editable state, and Build turns them into a fresh model each time; validating
 * and saving both start from it. Any edit raises InvalidateValidation, which unchecks the review
 * box and clears the log, so results shown in the log always belong to the current values. After a
 * save, the form reloads the stored document and continues in edit mode. An adjustment on the seed
 * changes the layout and, for a "negative-document", locks dates, SDI id, rates and splitting.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Manual review/edit form for an internal Reverse Charge document before signing.</summary>
public sealed class InternalReverseChargeForm : Form
{
    /// <summary>
    /// Mutable on purpose: a successful save replaces data and editable with the reloaded archive
    /// entry and clears isCorrection, so later saves update that entry.
    /// </summary>
    private FatturaData data;
    private EditableInvoice? editable;
    private bool isCorrection;
    private readonly InvoiceArchive archive;
    private readonly string outputRoot;
    /// <summary>
    /// Checked before every save; when it returns false the save click does nothing and writes no
    /// message.
    /// </summary>
    private readonly Func<bool> canGenerate;
    private readonly TextBox numberBox = new() { Name = "nr" };
    private readonly TextBox sdiIdBox = new() { Name = "sdi", MaxLength = 15 };
    private readonly DateTimePicker receivedPicker = new() { Name = "rx", Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker documentDatePicker = new() { Name = "doc", Format = DateTimePickerFormat.Short };
    private readonly DataGridView grid = new() { Name = "rows", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
    private readonly CheckBox reviewedCheck = new() { Name = "rev", Dock = DockStyle.Fill, Text = "Controllo di coerenza" };
    private readonly TextBox logBox = new() { Name = "log", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button saveButton = new() { Name = "save", Text = "Salva in Area Internalizzata", AutoSize = true };

    /// <summary>Opens the review for a new document or for an existing one, optionally as a correction.</summary>
    public InternalReverseChargeForm(InvoiceArchive invoiceArchive, string outputRoot, Func<bool> canGenerate, FatturaData seed, EditableInvoice? edit = null, bool correction = false)
    {
        archive = invoiceArchive;
        this.outputRoot = outputRoot;
        this.canGenerate = canGenerate;
        data = seed;
        editable = edit;
        isCorrection = correction;
        // The seed must carry InternalReverseCharge; the constructor and Build dereference it
        // without a null check.
        var reverseCharge = seed.InternalReverseCharge!;
        Name = "rc-form";
        Text = "Verifica Reverse Charge interno prima della firma";
        Size = new Size(1050, 820);
        MinimumSize = new Size(850, 720);
        Font = new Font("SF Pro Text", 10);
        StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows in order: header label, fields, notice, grid (the only percent row, taking the
        // spare height), review check, actions, log. ApplyAdjustmentLayout relies on the actions
        // being row index 5.
        foreach (var r in new[] { 108, 112, 68, 0, 66, 44, 100 }) layout.RowStyles.Add(new RowStyle(r == 0 ? SizeType.Percent : SizeType.Absolute, r == 0 ? 100 : r));
        Controls.Add(layout);
        layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text=$"Documento originale: {reverseCharge.Issuer.Denominazione} – P.IVA {reverseCharge.Issuer.PartitaIva}\nEmittente fattura dati estratti: {seed.Cedente.Denominazione} – P.IVA {seed.Cedente.PartitaIva}\nRiferimento DDT/originale: {reverseCharge.OriginalType} {reverseCharge.OriginalNumber} del {reverseCharge.OriginalDate:d}\nControllo manuale obbligatorio prima della firma digitale."});
        // Each field goes in a two-row panel with its label; i fills the 2x2 grid row by row, so
        // i=0..3 lands at (0,0), (1,0), (0,1), (1,1).
        var fields = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};fields.RowStyles.Add(new RowStyle(SizeType.Percent,50));fields.RowStyles.Add(new RowStyle(SizeType.Percent,50));fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));int i=0;void AddField(string label,Control control){var panel=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,23));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.Controls.Add(new Label{Text=label,AutoSize=true});control.Dock=DockStyle.Top;panel.Controls.Add(control);fields.Controls.Add(panel,i%2,i/2);i++;}
        AddField("Numero documento interno",numberBox);AddField("ID SDI • riferimento originale",sdiIdBox);AddField("Data ricezione documento originale",receivedPicker);AddField("Data documento interno",documentDatePicker);layout.Controls.Add(fields);
        layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Colonne natura, imponibile e data. Il documento deve riportare data e riferimento del documento originale. Il right di natura è bloccato: modificare il documento prima di ricalcolare."+(reverseCharge.HasExcludedRows?"\nRighe escluse, servizi ed esenzioni non sono convertibili direttamente: usare un\'opzione grafica o creare documento esplicito.":string.Empty)});
        // Only the "date" column is editable; Build reads the rate of each line from it and takes
        // nature and amount from the read-only cells.
        foreach((var name,var header,var weight)in new[]{("nat","Natura",90),("im","Imponibile",120),("date","Data dedotta",100),("err","Stato",110)})grid.Columns.Add(new DataGridViewTextBoxColumn{Name=name,HeaderText=header,FillWeight=weight,ReadOnly=name!="date"});
        // Amounts are shown as absolute values in N2; Build restores the sign from the adjustment.
        // A rate of zero or less starts as an empty cell, which Build rejects until the user fills
        // it.
        foreach(var r in seed.Linee)grid.Rows.Add(r.Natura,Math.Abs(r.NetAmount).ToString("N2"),r.AliquotaIva > 0 ? r.AliquotaIva.ToString(CultureInfo.CurrentCulture) : string.Empty,string.Empty);layout.Controls.Add(grid);
        layout.Controls.Add(reviewedCheck);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true};var validateButton=new Button{Name="rv",Text="Calcolo e validazione",AutoSize=true};actions.Controls.Add(validateButton);actions.Controls.Add(saveButton);var splitButton=new Button{Name="sp",Text="Dividi riga selezionata",AutoSize=true};actions.Controls.Add(splitButton);splitButton.Click+=SplitSelectedRow;var openSourceButton=new Button{Text="Apri PDF chiave",AutoSize=true};openSourceButton.Click+=(_,_)=>{if(File.Exists(data.InternalReverseCharge!.SourcePath))Process.Start(new ProcessStartInfo(data.InternalReverseCharge.SourcePath){UseShellExecute=true});};actions.Controls.Add(openSourceButton);var view=new Button{Text="Mostra PD/A",AutoSize=true};view.Click+=(_,_)=>{if(GeneratedPath!=null)Process.Start(new ProcessStartInfo(Path.ChangeExtension(GeneratedPath,".pdf")){UseShellExecute=true});};actions.Controls.Add(view);
        layout.Controls.Add(actions);layout.Controls.Add(logBox);
        // These values are set before the change handlers are attached below, so filling the form
        // does not trigger InvalidateValidation. An empty seed number is replaced with the next
        // number from the archive for the document year.
        numberBox.Text=seed.Documento.Numero.Length>0?seed.Documento.Numero:InternalReverseChargeDocuments.NextNumber(archive,seed.Documento.Data.Year);sdiIdBox.Text=reverseCharge.OriginalSdiId;receivedPicker.Value=reverseCharge.ReceivedAt;documentDatePicker.Value=seed.Documento.Data;
        // An existing document keeps its number; in a correction its date is frozen as well.
        if(edit!=null){numberBox.ReadOnly=true;documentDatePicker.Enabled=!isCorrection;saveButton.Text=isCorrection?"Firma correzione":"Vedi/modifica/firma";}
        // While the document is new (editable null), the received date is copied into the document
        // date. Validate runs on a built copy marked Reviewed and passes the edited document's
        // path to the validation. Save reloads the stored result so that later saves update it in
        // place.
        numberBox.TextChanged+=(_,_)=>InvalidateValidation();sdiIdBox.TextChanged+=(_,_)=>InvalidateValidation();receivedPicker.ValueChanged+=(_,_)=>{if(editable==null)documentDatePicker.Value=receivedPicker.Value;InvalidateValidation();};documentDatePicker.ValueChanged+=(_,_)=>InvalidateValidation();grid.CellValueChanged+=(_,_)=>InvalidateValidation();validateButton.Click+=(_,_)=>{try{var d=Build();d.InternalReverseCharge!.Reviewed=true;InternalReverseChargeDocuments.Validate(archive,d,editable?.Path);Sync(d);}catch(Exception ex){logBox.Text=ex.Message;}};saveButton.Click+=(_,_)=>{try{if(!this.canGenerate())return;var d=Build();GeneratedPath=InternalReverseChargeDocuments.Save(archive,d,this.outputRoot,editable,isCorrection);editable=EditableInvoice.Load(archive,GeneratedPath);data=editable.Data;isCorrection=false;numberBox.ReadOnly=true;saveButton.Text="Vedi/modifica/firma";Sync(d);logBox.AppendText("\nVerifica e lineage POSEO salvati: l'informazione aggiornata è ora read-only.\n");}catch(Exception ex){logBox.Text=ex.Message;}};ApplyAdjustmentLayout();
        // Runs after ApplyAdjustmentLayout. It writes the starting log: any adjustment notes, then
        // a line that depends on whether an SDI id is present.
        reviewedCheck.Checked=false;logBox.Text=(data.InternalReverseCharge?.Adjustment!=null?string.Join("\n",data.InternalReverseCharge.Adjustment.Notes())+"\n":string.Empty)+(sdiIdBox.Text.Length>0?"Documento di acquisto":"Documento ricevuto da cessione originale")+", natura originale verificata 1 va a 7, 2 va a 6, 1bis va a 6; fiscalmente indifferente ad acquistare. Non inviare manualmente.\n";
    }

    /// <summary>
    /// Casts its way from saveButton up to the actions panel, the layout and its first control (the
    /// header Label), so it must run after the constructor has added them in that order. For
    /// "negative-document" it also disables the split button, which is found by its name "sp".
    /// </summary>
    private void ApplyAdjustmentLayout(){if(data.InternalReverseCharge?.Adjustment is not{} adjustment)return;Text=adjustment.Label+" (Nota di credito)";reviewedCheck.Text="Controllo:";var actions=(FlowLayoutPanel)saveButton.Parent!;actions.WrapContents=true;actions.AutoScroll=false;((TableLayoutPanel)actions.Parent!).RowStyles[5].Height=82;var header=(Label)((TableLayoutPanel)actions.Parent).Controls[0];if(adjustment.IsNote)header.Text=header.Text.Replace(" intere",string.Empty);header.Text+=$"\nRiferimento SDI: documento originale {adjustment.Original.Number} del {adjustment.Original.Date:d} • ID SDI {adjustment.Original.SdiId}";var originalButton=new Button{Name="src",Text="Mostra PDA chiave",AutoSize=true};actions.Controls.Add(originalButton);originalButton.Click+=(_,_)=>{if(File.Exists(adjustment.Original.Path))Process.Start(new ProcessStartInfo(adjustment.Original.Path){UseShellExecute=true});};var view=new Button{Text="Mostra PDF/A",AutoSize=true};view.Click+=(_,_)=>{if(GeneratedPath!=null)Process.Start(new ProcessStartInfo(Path.ChangeExtension(GeneratedPath,".pdf")){UseShellExecute=true});};actions.Controls.Add(view);if(adjustment.Kind=="negative-document"){receivedPicker.Enabled=false;documentDatePicker.Enabled=false;sdiIdBox.ReadOnly=true;grid.Columns["date"]!.ReadOnly=true;((Button)actions.Controls.Find("sp",true).Single()).Enabled=false;}}
    /// <summary>Path of the document produced by the last successful save.</summary>
    public string? GeneratedPath{get;private set;}
    /// <summary>Builds the document model from the current review controls.</summary>
    public FatturaData Build()
    {
        // Commits a cell that is still being edited, so a rate just typed is included.
        grid.EndEdit();
        // The JSON round trip gives a detached copy of data, so Build never changes the form's own
        // model.
        var node=JsonNode.Parse(JsonSerializer.Serialize(data));
        node!["Documento"]!["Numero"]=numberBox.Text.Trim();node["Documento"]!["Data"]=documentDatePicker.Value.Date;node["InternalReverseCharge"]!["ReceivedAt"]=receivedPicker.Value.Date;node["InternalReverseCharge"]!["OriginalSdiId"]=sdiIdBox.Text.Trim();node["InternalReverseCharge"]!["Reviewed"]=reviewedCheck.Checked;
        // Credit notes of kind "negative-document" keep the stored lines, because their grid is
        // read-only.
        if(data.InternalReverseCharge?.Adjustment?.Kind=="negative-document")return JsonSerializer.Deserialize<FatturaData>(node)!;
        // Current culture is used both for the rate and for the N2 amount (thousands separators
        // are accepted). Example: im "100,00", date "22" and Sign -1 give PrezzoUnitario -100 at
        // 22%. The reference is taken from the single original row with the same nature; Single
        // throws if there is none or more than one.
        var lines=new List<Linea>();for(int i=0;i<grid.Rows.Count;i++){if(!decimal.TryParse(Convert.ToString(grid.Rows[i].Cells["date"].Value),NumberStyles.Number,CultureInfo.CurrentCulture,out var rate)||rate<=0||rate>100)throw new UserActionException($"Imponibile non valido alla riga {i+1}.");var nature=Convert.ToString(grid.Rows[i].Cells["nat"].Value)??string.Empty;var net=decimal.Parse(Convert.ToString(grid.Rows[i].Cells["im"].Value)!,CultureInfo.CurrentCulture);lines.Add(new(){Numero=i+1,Descrizione="Reverse charge / intra convertito da "+nature,Quantita=1,PrezzoUnitario=net * (data.InternalReverseCharge?.Adjustment?.Sign??1),AliquotaIva=rate,Natura=nature,Riferimento=data.InternalReverseCharge!.Rows.Single(row=>row.Nature==nature).Reference});}
        // Line numbers follow the grid order, starting from 1.
        node["Linee"]=JsonNode.Parse(JsonSerializer.Serialize(lines));return JsonSerializer.Deserialize<FatturaData>(node)!;
    }
    /// <summary>Splits the row at the given index into two rows with the same total.</summary>
    public void SplitRow(int index,decimal firstPart)
    {
        // Splitting is not allowed on these notes; SplitSelectedRow shows this message in the log.
        if (data.InternalReverseCharge?.Adjustment?.Kind=="negative-document")throw new UserActionException("La nota di credito va compensata con l'aliquota fiscale, non frazionata colonnarmente.");
        // The first part must be strictly between zero and the row amount and have at most two
        // decimals. With 100.00, the values 40.00 and 40.005 are rejected if they break either
        // rule; 40.005 fails on the decimals.
        var row=grid.Rows[index];var current=decimal.Parse(Convert.ToString(row.Cells["im"].Value)!,CultureInfo.CurrentCulture);if(firstPart<=0||firstPart>=current||decimal.Round(firstPart,2)!=firstPart)throw new UserActionException("Parte non divisibile: deve restare maggiore di zero ed a due decimali.");
        // Example: 100.00 split at 40.00 leaves 40.00 here and inserts 60.00 below with the same
        // nature. Both rates are blank, so Build fails until they are entered again. The log is
        // written last, after the cell changes have raised InvalidateValidation.
        row.Cells["im"].Value=firstPart.ToString("N2");row.Cells["date"].Value=string.Empty;row.Cells["err"].Value=string.Empty;grid.Rows.Insert(index+1,row.Cells["nat"].Value,(current-firstPart).ToString("N2"),string.Empty,string.Empty);reviewedCheck.Checked=false;logBox.Text="Riga divisa: indicare le aliquote e ripetere calcolo e validazione.";
    }
    /// <summary>Shows the VAT of each row and the totals of the given model.</summary>
    private void Sync(FatturaData d)
    {
        // Assumes grid row i matches d.Linee[i], which holds because Build creates one line per
        // row in the same order. Setting the cells raises InvalidateValidation, so the log has to
        // be written after this loop.
        for(int i=0;i<d.Linee.Count;i++){var vat=FatturaData.RoundAmount(d.Linee[i].NetAmount*d.Linee[i].AliquotaIva/100);grid.Rows[i].Cells["err"].Value=vat.ToString("N2");}
        logBox.Text=$"Imponibile {d.TotaleImponibile:N2} • IVA {d.TotaleIva:N2} • Totale {d.Totale:N2}. Formato di riferimento: FatturaPA v1.2.3.";
    }
    private void SplitSelectedRow(object? sender,EventArgs e)
    {
        try
        {
            // CurrentRow is null when nothing is selected; that case becomes -1 and is rejected.
            var index=grid.CurrentRow?.Index??-1;if(index<0)throw new UserActionException("Selezionare la riga da dividere.");
            // Each part needs at least 0.01, so amounts under 0.02 cannot be split.
            var amount=decimal.Parse(Convert.ToString(grid.Rows[index].Cells["im"].Value)!,CultureInfo.CurrentCulture);if(amount<0.02m)throw new UserActionException("Imponibile troppo basso per essere diviso.");
            using var dialog=new Form{Text="Dividi riga",Size=new Size(420,190),StartPosition=FormStartPosition.CenterParent,Font=this.Font};
            // The limits keep the chosen value inside the range SplitRow accepts; the default is
            // half the amount, for example 50.00 from 100.00.
            var part=new NumericUpDown{DecimalPlaces=2,Minimum=0.01m,Maximum=amount-0.01m,Value=decimal.Round(amount/2,2),Dock=DockStyle.Top};
            var ok=new Button{Text="OK",DialogResult=DialogResult.OK,Dock=DockStyle.Bottom};
            dialog.Controls.Add(new Label{Text="Imponibile della prima parte:",Dock=DockStyle.Top,Height=48});
            // Docking is turned off here so the control can be placed by hand below the label.
            part.Top=52;part.Dock=DockStyle.None;part.Left=16;part.Width=350;
            dialog.Controls.Add(part);dialog.Controls.Add(ok);
            // Closing the dialog without OK leaves the row unchanged; errors from SplitRow end up
            // in the log.
            if(dialog.ShowDialog(this)==DialogResult.OK)SplitRow(index,part.Value);
        }
        catch(Exception ex){logBox.Text=ex.Message;}
    }
    /// <summary>
    /// Raised by every edit: it drops the review tick and clears the earlier validation output.
    /// </summary>
    private void InvalidateValidation(){reviewedCheck.Checked=false;logBox.Clear();}
}
