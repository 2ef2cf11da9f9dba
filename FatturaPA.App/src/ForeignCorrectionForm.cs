/*
 * Corrects an official integration already registered for a foreign purchase. The form shows the
 * original integration and takes a reason and a confirmation that VAT is unchanged. On preview it
 * builds the correction through ForeignCorrectionLedger, validates it and lists its notes. Saving
 * checks the caller's allowed callback and re-runs the preview so the stored document matches the
 * current inputs. It then saves through ForeignIntegrationDocuments and closes with OK and
 * GeneratedPath set. When a rejected edit is passed, its data replaces the rebuilt correction and
 * the reason becomes read-only.
 */
namespace FatturaPA.App;

public sealed partial class ForeignCorrectionForm : Form
{
    readonly TextBox reasonBox; readonly CheckBox noVatConfirmBox; readonly TextBox registerPreviewBox;
    /// <summary>
    /// allowed is asked again before every save; rejectedEdit, when set, supplies the data and
    /// passes its path to ledger validation and saving.
    /// </summary>
    readonly InvoiceArchive archive; readonly string originalPath; readonly string output; readonly Func<bool> allowed; readonly EditableInvoice? rejectedEdit;
    /// <summary>
    /// Holds the last correction that passed validation; any reason edit resets it to null.
    /// </summary>
    FatturaPA.Core.FatturaData? previewed;
    public ForeignCorrectionForm(InvoiceArchive archive,string originalPath,string output,Func<bool> allowed,EditableInvoice? rejectedEdit=null)
    {
        this.archive=archive;this.originalPath=originalPath;this.output=output;this.allowed=allowed;this.rejectedEdit=rejectedEdit;
        reasonBox=new(){Name="foreignCorrectionReason",MaxLength=180,Dock=DockStyle.Fill}; noVatConfirmBox=new(){Name="confirmsNoVatCorrection",Text="Confermo che la correzione non comporta alcun aggiornamento IVA.",Dock=DockStyle.Fill}; registerPreviewBox=new(){Name="foreignRegisterPreview",ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical};
        // Built here with an empty reason only to fill the summary label and prefill the reason
        // box.
        var registered=rejectedEdit?.Data ?? ForeignCorrectionLedger.Reversal(archive,originalPath,string.Empty);var correction=registered.ForeignIntegration.Correction;
        Name="foreignCorrectionDialog";Text="Correzione dell'acquisto estero";Font=new("Segoe UI",10F); Size=new(900,660); MinimumSize=new(740,580); StartPosition=FormStartPosition.CenterParent;
        // Heights 150, 30, 38, 90, 72 and 48 are absolute, and the trailing 0 becomes a 100
        // percent row, so the preview box fills what is left. Controls fill the seven rows in the
        // order they are added.
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(18),ColumnCount=1,RowCount=7}; layout.ColumnStyles.Add(new(SizeType.Percent,100)); foreach(var h in new[]{150,30,38,90,72,48,0}) layout.RowStyles.Add(new(h==0?SizeType.Percent:SizeType.Absolute,h==0?100:h)); Controls.Add(layout);
        var original=new Label{Dock=DockStyle.Fill,Text=$"Integrazione ufficiale da correggere {correction.Original.IntegrationNumber} del {correction.Original.IntegrationDate:d}{Environment.NewLine}{registered.Documento.TipoDocumento} verso {registered.Cedente.Denominazione}{Environment.NewLine}Identificativo SdI {correction.Original.IntegrationSdiId}{Environment.NewLine}Imponibile {registered.TotaleImponibile:0.00}; imposta da reversale {registered.TotaleIva:0.00}; totale documento {registered.Totale:0.00}"};
        layout.Controls.Add(original);layout.Controls.Add(new Label{Text="Motivazione completa (stessa fonte ufficiale disponibile per il file integrato)",Dock=DockStyle.Fill});layout.Controls.Add(reasonBox);layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Per risolvere un messaggio dello SdI, indicare numero e data della notifica. Occorre comunque verificare autonomamente se servano nota di variazione, memoria difensiva o altra rettifica."});layout.Controls.Add(noVatConfirmBox);
        var commands=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true};var preview=new Button{Name="previewForeignCorrectionRegister",Text="Verifica correzione e reversali",AutoSize=true};commands.Controls.Add(preview);var generate=new Button{Text="Scegli cartella ed esporta",AutoSize=true};generate.Click+=(_,_)=>GenerateFolder();commands.Controls.Add(generate);var create=new Button{Text="Scegli dove creare il file",AutoSize=true};create.Click+=(_,_)=>GenerateFile();commands.Controls.Add(create);layout.Controls.Add(commands);layout.Controls.Add(registerPreviewBox);
        reasonBox.TextChanged+=(_,_)=>ClearPreview();
        // The handler is attached first, so this prefill also passes through ClearPreview.
        reasonBox.Text=correction.Reason;
        if(rejectedEdit is not null)reasonBox.ReadOnly=true;
        preview.Click+=(_,_)=>Preview();
    }
    public string? GeneratedPath{get;private set;}
    void ClearPreview(){previewed=null;registerPreviewBox.Clear();}
    /// <summary>
    /// Builds the reversal with the typed reason and the confirmation, validates it against the
    /// ledger and shows its notes; on failure the message is shown instead.
    /// </summary>
    bool Preview()
    {
        try
        {
            var data=rejectedEdit?.Data??ForeignCorrectionLedger.Reversal(archive,originalPath,reasonBox.Text.Trim());
            // The current reason and check box state overwrite the correction's values before
            // either validation, so the result reflects what is on screen now.
            data.ForeignIntegration.Correction!.Reason=reasonBox.Text.Trim();data.ForeignIntegration.Correction.Reviewed=noVatConfirmBox.Checked;
            FatturaPA.Core.ForeignIntegration.Validate(data);ForeignCorrectionLedger.Validate(archive,data,rejectedEdit?.Path);
            registerPreviewBox.Text=string.Join(Environment.NewLine,data.ForeignIntegration.Correction.Notes())+Environment.NewLine+$"Imponibile {data.TotaleImponibile:0.00}; imposta {data.TotaleIva:0.00}; totale {data.Totale:0.00}";
            previewed=data;return true;
        }
        catch(Exception exception){previewed=null;registerPreviewBox.Text=exception.Message;return false;}
    }
    /// <summary>
    /// Saves the previewed reversal under the chosen output folder.
    /// </summary>
    void GenerateFolder()
    {
        using var dialog=new FolderBrowserDialog{SelectedPath=output};
        if(dialog.ShowDialog(this)==DialogResult.OK)Generate(dialog.SelectedPath,null);
    }
    /// <summary>
    /// Saves the previewed reversal in the output folder and copies its XML to the chosen file.
    /// </summary>
    void GenerateFile()
    {
        using var dialog=new SaveFileDialog{Filter="XML FatturaPA (*.xml)|*.xml",InitialDirectory=output};
        if(dialog.ShowDialog(this)==DialogResult.OK)Generate(output,dialog.FileName);
    }
    void Generate(string folder,string? copy)
    {
        // Preview runs only when allowed. Running it again here picks up a changed check box,
        // which does not clear the earlier preview.
        if(!allowed()||!Preview())return;
        try
        {
            // previewed is non-null here because Preview has just returned true.
            GeneratedPath=ForeignIntegrationDocuments.Save(archive,previewed!,folder,rejectedEdit,rejectedEdit!=null);
            // This overwrites an existing file. If copying fails, the saved document stays in the
            // folder, GeneratedPath is already set, and the dialog remains open showing the error.
            if(copy!=null)File.Copy(GeneratedPath,copy,true);
            DialogResult=DialogResult.OK;
        }
        catch(Exception exception){registerPreviewBox.Text=exception.Message;}
    }
}
