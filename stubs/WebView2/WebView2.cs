// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms and .Core), an embedded
// browser engine that runs on Windows only. It holds only the members FatturaPA.App calls and hands
// the work on to nothing: the control paints a notice that the browser engine is not available,
// EnsureCoreWebView2Async gives it a CoreWebView2 whose Navigate only records Source, no event is
// ever raised (no page loads, no download starts, no window opens) and scripts return "null". The
// rest of the forms that hold it (requests, history, import of delivered files) work without it.
#pragma warning disable CS0067 // The events are never raised, since no page is ever loaded.

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Uri? Source => Uri.TryCreate(CoreWebView2?.Source, UriKind.Absolute, out var uri) ? uri : null;

        /// <summary>
        /// Both arguments are ignored and the task is already complete. The library's method starts
        /// the browser engine with the given environment and options, and throws when the runtime
        /// is missing.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null, CoreWebView2ControllerOptions? controllerOptions = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "Il motore del browser (WebView2) non è disponibile su questo sistema: la pagina non può essere mostrata.", Font, ClientRectangle, SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>
        /// Every argument is ignored here. The library's CreateAsync locates the runtime and uses
        /// the given user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null) => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) => new();
    }

    public sealed class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }

        public bool IsInPrivateModeEnabled { get; set; }

        public string ProfileName { get; set; } = string.Empty;
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new();

        public string Source { get; private set; } = "about:blank";

        public void Navigate(string uri) => Source = uri;

        public void Stop() { }

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<object>? WindowCloseRequested;
    }

    public sealed class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        /// <summary>
        /// All settings start false and affect nothing. In the library, dev tools, scripts, web
        /// messages and default context menus start enabled.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsScriptEnabled { get; set; }
        public CoreWebView2PdfToolbarItems HiddenPdfToolbarItems { get; set; }
    }

    /// <summary>
    /// SaveAs is 2 here, while the library numbers Print 2 and SaveAs 4, so numeric values do not
    /// carry over.
    /// </summary>
    [Flags]
    public enum CoreWebView2PdfToolbarItems { Save = 1, SaveAs = 2 }

    /// <summary>
    /// Deny is 0 here. The library's enum runs Default, Allow, Deny, so Deny is 2 there.
    /// </summary>
    public enum CoreWebView2PermissionState { Deny }

    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2DownloadState { InProgress, Completed }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        internal CoreWebView2Deferral() { }

        public void Dispose() { }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }

        public string Uri { get; internal set; } = string.Empty;
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }

        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs() { }

        public string Uri { get; internal set; } = string.Empty;

        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs() { }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs() { }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }

        public string Uri { get; internal set; } = string.Empty;

        public bool Handled { get; set; }

        public CoreWebView2? NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral() => new();
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs() { }

        public CoreWebView2WebResourceRequest Request { get; internal set; } = new();

        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }

        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; } = new();

        public string ResultFilePath { get; set; } = string.Empty;

        public bool Handled { get; set; }

        public bool Cancel { get; set; }

        public CoreWebView2Deferral GetDeferral() => new();
    }

    public sealed class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation() { }

        public string Uri { get; internal set; } = string.Empty;

        public ulong? TotalBytesToReceive { get; internal set; }

        public long BytesReceived { get; internal set; }

        public string ResultFilePath { get; internal set; } = string.Empty;

        public CoreWebView2DownloadState State { get; internal set; }

        public event EventHandler<object>? BytesReceivedChanged;
        public event EventHandler<object>? StateChanged;

        public void Cancel() { }
    }
}
