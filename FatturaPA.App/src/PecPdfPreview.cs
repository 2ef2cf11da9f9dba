/*
 * Shows a PDF attachment inside an embedded WebView2 browser, with a label laid over it for the
 * empty, invalid, loading and failure states. ShowPdfAsync clears the view, checks the attachment
 * and starts one shared browser initialization on first use. It then serves the bytes from a
 * request handler at a new random URL under a fixed prefix, and navigation is limited to that URL.
 * A generation counter, raised by ClearPreview and Dispose, lets a pending load see that it has
 * been replaced and drop its result.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FatturaPA.App;

public sealed class PecPdfPreview : UserControl {
  private readonly WebView2 browser=new WebView2 { Dock=DockStyle.Fill };
  private readonly Label helper=new Label { Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Text="Nessun PDF disponibile" };
  private readonly string root;
  private Task? initialization;
  /// <summary>
  /// Raised on every clear and on dispose; an async load captures it and goes on only if it is
  /// unchanged after each await.
  /// </summary>
  private int generation;
  private string? documentUrl;
  private byte[]? pdf;
  /// <summary>
  /// Browser profile data lives in a WebView2 subfolder of the given root, made absolute. The label
  /// is added last and brought to front, so it covers the browser until a navigation completes.
  /// </summary>
  public PecPdfPreview(string profileRoot) { root=Path.GetFullPath(Path.Combine(profileRoot,"WebView2")); Controls.Add(browser); Controls.Add(helper); helper.BringToFront(); }
  public static bool IsPdf(PecAttachment attachment)=>attachment!=null&&Path.GetExtension(attachment.Name).Equals(".pdf",StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// The marker may appear anywhere in the first 1024 bytes, not only at offset 0; a 3-byte array
  /// fails the length check outright.
  /// </summary>
  public static bool HasPdfHeader(byte[] bytes)=>bytes.Length>=5&&System.Text.Encoding.ASCII.GetString(bytes,0,Math.Min(bytes.Length,1024)).Contains("%PDF-",StringComparison.Ordinal);
  /// <summary>
  /// Raising generation first makes any ShowPdfAsync still in progress discard its result. Navigate
  /// runs only once the core exists, that is, after initialization.
  /// </summary>
  public void ClearPreview() { generation++; pdf=null; documentUrl=null; if(browser.CoreWebView2!=null) browser.CoreWebView2.Navigate("about:blank"); helper.Text="Nessun PDF disponibile"; helper.Visible=true; helper.BringToFront(); }
  /// <summary>
  /// Runs at most once per control through the cached task, and each IsDisposed check stops setup
  /// if the control was disposed during an await. Scripts, downloads, new windows and permissions
  /// are refused, as is navigation to anything but about:blank or the current document URL. The
  /// filter and handler answer only the exact current URL, with the held bytes, and a completed
  /// navigation hides the label.
  /// </summary>
  private async Task InitializeAsync() { Directory.CreateDirectory(root); var environment=await CoreWebView2Environment.CreateAsync(null,root,null); if(IsDisposed) return; await browser.EnsureCoreWebView2Async(environment); if(IsDisposed) return; var core=browser.CoreWebView2; core.Settings.AreDevToolsEnabled=false;core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsGeneralAutofillEnabled=false;core.Settings.AreHostObjectsAllowed=false;core.Settings.IsScriptEnabled=false;core.Settings.HiddenPdfToolbarItems=CoreWebView2PdfToolbarItems.Save|CoreWebView2PdfToolbarItems.SaveAs;core.NewWindowRequested+=(_,e)=>e.Handled=true;core.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;core.DownloadStarting+=(_,e)=>e.Cancel=true;core.NavigationStarting+=(_,e)=>{if(e.Uri!="about:blank"&&(documentUrl==null||e.Uri!=documentUrl)) e.Cancel=true;}; core.AddWebResourceRequestedFilter("https://example.invalid/pec-preview/*",CoreWebView2WebResourceContext.All);core.WebResourceRequested+=(_,e)=>{if(documentUrl==null||pdf==null||e.Request.Uri!=documentUrl) return;var stream=new MemoryStream(pdf,false);e.Response=environment.CreateWebResourceResponse(stream,200,"OK","Content-Type: application/pdf\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");};core.NavigationCompleted+=(_,_)=>helper.Visible=false; }
  public async Task ShowPdfAsync(PecAttachment attachment) {
    ClearPreview();
    var version=generation;
    if(!IsPdf(attachment)) return;
    if(!HasPdfHeader(attachment.Content)){helper.Text="Questo file non contiene un PDF valido";return;}
    helper.Text="Caricamento preview PDF...";
    try {
      // The task is created once and reused; if it faulted, later calls await the same faulted
      // task and end up in the catch.
      initialization??=InitializeAsync();
      await initialization;
      // A newer call or ClearPreview changed generation during the await, so this load is stale.
      if(IsDisposed || version!=generation) return;
      pdf=attachment.Content;
      // A fresh random segment for each document makes every URL unique, so the handler and the
      // navigation guard match only this load.
      documentUrl=string.Concat("https://example.invalid/pec-preview/",Guid.NewGuid().ToString("N"),"/document.pdf");
      browser.CoreWebView2.Navigate(documentUrl);
    } catch { if(!IsDisposed && version==generation) { helper.Text="Preview non disponibile. Apri il file esternamente."; helper.Visible=true; helper.BringToFront();} }
  }
  protected override void Dispose(bool disposing) { if(disposing) { generation++;pdf=null;browser.Dispose(); } base.Dispose(disposing); }
}
