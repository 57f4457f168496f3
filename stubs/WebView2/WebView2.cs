// Stand-in for the WebView2 WinForms control (no WebView2 runtime under Mono): an empty control whose
// CoreWebView2 serves the page over HTTP on 127.0.0.1, to be opened in any browser.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (!IsHandleCreated) CreateHandle();
        CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
        return Task.CompletedTask;
    }
}
