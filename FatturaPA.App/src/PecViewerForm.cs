/*
 * Shows PEC messages that were downloaded to a local cache, and lets the user filter them, fetch
 * new ones and inspect each one. PecViewerReader.ReadAsync fills a PecMessageCache. ApplyFilter
 * reads that cache and binds the matching messages to the grid. Selecting a grid row loads that
 * message's cached file into the summary text and the attachment list. Selecting an attachment
 * enables the open and save buttons and may show a PDF preview. The nullable cts is set only while
 * a fetch runs, and closing the window checks it. Most handlers go through Run, so an exception
 * becomes a warning box and does not escape the event.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FatturaPA.App;

public sealed class PecViewerForm:Form{
readonly ReceiptMailbox mailbox;readonly SdiConfig config;readonly PecMessageCache cache;readonly ComboBox kindBox=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=265},folderBox=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=160};readonly DateTimePicker sinceDate=new(){Format=DateTimePickerFormat.Short,Width=115,Value=DateTime.Today.AddMonths(-1)};
readonly TextBox searchBox=new(){AccessibleDescription="Cerca mittente, oggetto o causale",Width=220};readonly Label statusLabel=new(){Dock=DockStyle.Fill,AutoEllipsis=true};readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoGenerateColumns=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White,ColumnHeadersHeight=36};readonly TextBox summaryBox=new(){Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=true};readonly PecPdfPreview pdfPreview;
readonly TabControl tabs=new(){Dock=DockStyle.Fill};readonly TabPage summaryTab=new("Riepilogo");readonly TabPage pdfTab=new("PDF");readonly ListBox attachmentList=new(){Dock=DockStyle.Fill,HorizontalScrollbar=true};readonly Button openButton=new(){Text="Apri",AutoSize=true,Enabled=false},saveButton=new(){Text="Salva",AutoSize=true,Enabled=false};readonly Label attachmentsLabel=new(){Text="No allegati",Dock=DockStyle.Top,Height=27};
/// <summary>
/// cts is non-null only between the start of FetchAsync and its finally block; the Annulla button
/// and FormClosing cancel through it.
/// </summary>
readonly Button fetchButton=new(){Text="Scarica e Aggiorna",AutoSize=true},cancelButton=new(){Text="Annulla",AutoSize=true,Enabled=false};CancellationTokenSource? cts;
/// <summary>
/// The cache is keyed by root, mailbox host, port and PEC user. It must be built before pdfPreview,
/// which is given cache.Root.
/// </summary>
public PecViewerForm(ReceiptMailbox options,SdiConfig smtp,string root,string company){mailbox=options;config=smtp;cache=new(root,options.Host,options.Port,smtp.User);pdfPreview=new(cache.Root){Dock=DockStyle.Fill};summaryTab.Controls.Add(summaryBox);pdfTab.Controls.Add(pdfPreview);tabs.TabPages.AddRange(new[]{summaryTab,pdfTab});Text="Viewer PEC - "+company;Size=new(1150,800);MinimumSize=new(850,650);StartPosition=FormStartPosition.CenterParent;Font=new("Segoe UI",10F);BackColor=Color.FromArgb(243,246,250);var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new(16)};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
// The rows are a fixed 48 px header label, an 82 px toolbar, the grid/detail split taking the
// rest, 45 px of action buttons and a 58 px status line; the Controls.Add row indices follow this
// order.
foreach(var r in new[] {48,82})layout.RowStyles.Add(new RowStyle(SizeType.Absolute,r));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,45));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58));Controls.Add(layout);layout.Controls.Add(new Label{Text="PEC: "+smtp.User+" | ruolo destinatario/ricevente per ricevute, artigiano della firma",Dock=DockStyle.Fill},0,0);
// kindBox index 0 means PEC events, 1 means SDI only and 2 means other receipts, as read by
// ApplyFilter. folderBox index 0 shows either the configured folder or a placeholder, and
// ApplyFilter treats it as no folder filter.
var toolbar=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};kindBox.Items.AddRange(["Eventi PEC dello script","Solo messaggi SDI","Altre ricevute PEC"]);kindBox.SelectedIndex=0;folderBox.Items.Add(string.IsNullOrWhiteSpace(options.Folder)?"Tutte le cartelle":options.Folder);
// Folders found in earlier cached messages are offered before any fetch; the Contains check skips
// duplicates, including one equal to the index 0 text.
foreach(var folder in cache.Load().Select(x=>x.Folder).Distinct())if(!folderBox.Items.Contains(folder))folderBox.Items.Add(folder);folderBox.SelectedIndex=0;toolbar.Controls.AddRange([kindBox,searchBox,new Label{Text="Cartella:",AutoSize=true},folderBox,new Label{Text="Dal:",AutoSize=true},sinceDate,fetchButton,cancelButton]);layout.Controls.Add(toolbar,0,1);
// Columns are bound by property name, and AutoGenerateColumns is off, so only these three appear;
// the fill weights 22:35:60 split the grid width.
foreach(var(property,header,weight)in new[]{(nameof(PecMessageItem.DateText),"Data",22),(nameof(PecMessageItem.From),"Mittente",35),(nameof(PecMessageItem.Subject),"Oggetto",60)})grid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=property,HeaderText=header,FillWeight=weight});grid.Columns[0].DefaultCellStyle.Format="dd/MM/yyyy HH:mm";
var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal};split.Panel1.Controls.Add(grid);var detail=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));detail.RowStyles.Add(new RowStyle(SizeType.Percent,100));detail.Controls.Add(tabs,0,0);
// Docked children are laid out starting from the last added, so the buttons (bottom) and label
// (top) claim their space first and the list, added first, fills what remains.
var attachmentPanel=new Panel{Dock=DockStyle.Fill,Padding=new(8,0,0,0)};var attachmentButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65,AutoScroll=true};attachmentButtons.Controls.AddRange([openButton,saveButton]);attachmentPanel.Controls.Add(attachmentList);attachmentPanel.Controls.Add(attachmentsLabel);attachmentPanel.Controls.Add(attachmentButtons);detail.Controls.Add(attachmentPanel,1,0);split.Panel2.Controls.Add(detail);attachmentList.SelectedIndexChanged+=OnAttachmentSelected;openButton.Click+=(_,_)=>OpenSelectedAttachment();
// Saving goes through Run, so a write error shows a warning instead of throwing from the click.
attachmentList.DoubleClick+=(_,_)=>OpenSelectedAttachment();saveButton.Click+=(_,_)=>Run(SaveAttachment);layout.Controls.Add(split,0,2);var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};var previewButton=new Button{Text="Vedi anteprima",AutoSize=true};var emlButton=new Button{Text="Scarica messaggio EML",AutoSize=true};actions.Controls.AddRange([previewButton,emlButton]);layout.Controls.Add(actions,0,3);layout.Controls.Add(statusLabel,0,4);statusLabel.Text="Cache comune: ";
// Every filter control rebuilds the list from the cache; any grid selection change reloads the
// detail panes.
kindBox.SelectedIndexChanged+=(_,_)=>RefreshList();searchBox.TextChanged+=(_,_)=>RefreshList();folderBox.SelectedIndexChanged+=(_,_)=>RefreshList();sinceDate.ValueChanged+=(_,_)=>RefreshList();grid.SelectionChanged+=(_,_)=>ShowSelectedMessageSafe();fetchButton.Click+=async(_,_)=>await FetchAsync();cancelButton.Click+=(_,_)=>cts?.Cancel();previewButton.Click+=(_,_)=>Run(PreviewMessage);emlButton.Click+=(_,_)=>Run(SaveMessage);
// Closing during a fetch cancels it and keeps the window open; once the finally block clears cts,
// a second close succeeds. The final RefreshList shows cached messages before any fetch.
FormClosing+=(_,e)=>{if(cts!=null){cts.Cancel();e.Cancel=true;statusLabel.Text="Annullamento in corso...";}};RefreshList();}
/// <summary>
/// Exceptions are reduced to their Message text in a warning box.
/// </summary>
void Run(Action action){try{action();}catch(Exception e){MessageBox.Show(this,e.Message,"PEC",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// Null when no row is current or the row is not bound to a PecMessageItem.
/// </summary>
PecMessageItem? SelectedMessage()=>grid.CurrentRow?.DataBoundItem as PecMessageItem;
void RefreshList()=>Run(ApplyFilter);
void OpenSelectedAttachment()=>Run(OpenAttachment);
void ShowSelectedMessageSafe()=>Run(ShowSelectedMessage);
/// <summary>
/// Index 0 keeps only PecEvent messages; 1 keeps non-events that are Sdi; 2 keeps all non-events.
/// The date check uses midnight of the picked day, so picking the 10th keeps a message from the
/// 10th at 00:05. An empty trimmed query skips the case-insensitive text match. The result is
/// ordered newest first, and rebinding changes the selection, which reloads the detail.
/// </summary>
void ApplyFilter(){var q=searchBox.Text.Trim();grid.DataSource=cache.Load().Where(m=>(kindBox.SelectedIndex==0)==m.PecEvent&&(kindBox.SelectedIndex!=1||m.Sdi)&&(folderBox.SelectedIndex==0||m.Folder==(string)folderBox.SelectedItem)&&m.LocalDate>=sinceDate.Value.Date&&(q.Length==0||m.Search.Contains(q,StringComparison.OrdinalIgnoreCase))).OrderByDescending(m=>m.LocalDate).ToList();}
/// <summary>
/// The fetch button and folder box stay disabled while reading, so the folder passed in cannot
/// change mid-run. The reader's folders then replace those after index 0, which the form set when it
/// opened, and the previous choice is reselected (index 0 when it is gone).
/// </summary>
async Task FetchAsync(){cts=new();fetchButton.Enabled=false;cancelButton.Enabled=true;folderBox.Enabled=false;var selected=(string?)folderBox.SelectedItem;try{var folders=await PecViewerReader.ReadAsync(mailbox,config,cache,selected,sinceDate.Value,new Progress<string>(SetStatus),cts.Token);while(folderBox.Items.Count>1)folderBox.Items.RemoveAt(1);foreach(var folder in folders)if(!folderBox.Items.Contains(folder))folderBox.Items.Add(folder);folderBox.SelectedItem=selected;if(folderBox.SelectedIndex<0)folderBox.SelectedIndex=0;}catch(OperationCanceledException){statusLabel.Text="Operazione annullata";}catch(Exception e){statusLabel.Text="Errore: "+e.Message;}finally{cts.Dispose();cts=null;fetchButton.Enabled=true;cancelButton.Enabled=false;folderBox.Enabled=true;RefreshList();}}
/// <summary>
/// Open needs CanOpen, while any attachment can be saved. The preview is cleared first so a non-PDF
/// selection never leaves an earlier PDF showing.
/// </summary>
async void OnAttachmentSelected(object? sender,EventArgs e){openButton.Enabled=attachmentList.SelectedItem is PecAttachment a&&a.CanOpen;saveButton.Enabled=attachmentList.SelectedItem is PecAttachment;pdfPreview.ClearPreview();if(attachmentList.SelectedItem is PecAttachment file&&PecPdfPreview.IsPdf(file)){tabs.SelectedTab=pdfTab;await pdfPreview.ShowPdfAsync(file);}else tabs.SelectedTab=summaryTab;}
/// <summary>
/// Cancelling the dialog writes nothing; the bytes are written as held in Content.
/// </summary>
void SaveAttachment(){if(attachmentList.SelectedItem is not PecAttachment a)return;using var d=new SaveFileDialog{FileName=a.Name,Filter="Tutti i file|*.*",OverwritePrompt=true};if(d.ShowDialog(this)==DialogResult.OK)File.WriteAllBytes(d.FileName,a.Content);}
/// <summary>
/// The attachment is written to a file first and then opened with the shell's file association,
/// with that file's folder as working directory.
/// </summary>
void OpenAttachment(){if(attachmentList.SelectedItem is not PecAttachment a||!a.CanOpen)return;var path=PecAttachments.WriteForOpening(a);Process.Start(new ProcessStartInfo(path){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(path)});}
/// <summary>
/// Everything is reset before the null check, so an empty selection leaves blank panes. Selecting
/// the first attachment raises OnAttachmentSelected, which may switch to the PDF tab before the
/// preview text is appended below the kind and note. Preview parts are separated by a blank line,
/// and a missing cache file leaves only the kind and note.
/// </summary>
void ShowSelectedMessage(){pdfPreview.ClearPreview();tabs.SelectedTab=summaryTab;summaryBox.Clear();attachmentList.Items.Clear();openButton.Enabled=saveButton.Enabled=false;attachmentsLabel.Text="No allegati";var m=SelectedMessage();if(m==null)return;summaryBox.Text=(m.Sdi?"Messaggio SDI":"Ricevuta PEC")+Environment.NewLine+m.Note+Environment.NewLine+Environment.NewLine;if(File.Exists(cache.MessagePath(m.Key))){var att=PecAttachments.Load(cache.MessagePath(m.Key));attachmentList.Items.AddRange(att.Cast<object>().ToArray());attachmentsLabel.Text=$"{att.Count} allegato/i";if(att.Count>0)attachmentList.SelectedIndex=0;}if(File.Exists(cache.MessagePath(m.Key)))summaryBox.AppendText(string.Join(Environment.NewLine+Environment.NewLine,ReceiptPreview.Load(cache.MessagePath(m.Key)).Select(p=>p.Text)));}
/// <summary>
/// Passed to Progress&lt;string&gt;, which was created on the UI thread, so reader updates are
/// posted back to it.
/// </summary>
void SetStatus(string text)=>statusLabel.Text=text;
/// <summary>
/// Does nothing when no message is selected or its cached file is missing.
/// </summary>
void PreviewMessage(){var m=SelectedMessage();if(m!=null&&File.Exists(cache.MessagePath(m.Key)))ReceiptPreview.Show(this,cache.MessagePath(m.Key));}
/// <summary>
/// The cached message file is copied as is, replacing any existing target; the suggested name is
/// just ".eml".
/// </summary>
void SaveMessage(){var m=SelectedMessage();if(m==null||!File.Exists(cache.MessagePath(m.Key)))return;using var d=new SaveFileDialog{Filter="File EML|*.eml",FileName=".eml",OverwritePrompt=true};if(d.ShowDialog(this)==DialogResult.OK)File.Copy(cache.MessagePath(m.Key),d.FileName,true);}
}
