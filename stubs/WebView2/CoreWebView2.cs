// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core) under Mono: each CoreWebView2 serves its page on
// http://127.0.0.1:PORT/ (WEBVIEW2_PORT, default 47900, then the next); messages go through /nachricht and /ereignisse.
using System.Net;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

/// <summary>
/// These settings are only stored here and have no effect, unlike in the real control.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
}

public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } = ""; }
public class CoreWebView2WebResourceResponse { internal Stream? Inhalt; internal int Status; internal string Kopf = ""; }
public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = new();
    public CoreWebView2WebResourceResponse? Response { get; set; }
}
public class CoreWebView2WebMessageReceivedEventArgs(string text) : EventArgs { public string TryGetWebMessageAsString() => text; }
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; } = ""; public bool Handled { get; set; } }
public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } = ""; public bool Cancel { get; set; } }
/// <summary>
/// Always reports success, whereas the real event reflects whether navigation succeeded.
/// </summary>
public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess => true; }

public class CoreWebView2Environment
{
    /// <summary>
    /// Returns fixed text; the real call reports the installed runtime version.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => "Stand-in (HTTP)";
    /// <summary>
    /// Both folders are ignored in this stub; the real environment uses them to find the runtime
    /// and store profile data.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new() { Inhalt = Content, Status = StatusCode, Kopf = Headers };
}

public class CoreWebView2
{
    const string Skript = "<script>(function(){var l=[],q=new EventSource('/ereignisse'),o=new Promise(function(r){q.onopen=r});"
        + "q.onmessage=function(m){l.forEach(function(f){f({data:m.data})})};window.chrome=window.chrome||{};chrome.webview={"
        + "postMessage:function(s){o.then(function(){fetch('/nachricht',{method:'POST',body:s})})},"
        + "addEventListener:function(t,f){l.push(f)}}})()</script>";
    static int naechster = int.TryParse(System.Environment.GetEnvironmentVariable("WEBVIEW2_PORT"), out var p) ? p : 47900;
    readonly Control ui;
    readonly int port = Interlocked.Increment(ref naechster) - 1;
    readonly List<Stream> stroeme = new();
    readonly List<string> filter = new();
    string ursprung = "", seite = "";

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067
    /// <summary>
    /// Never raised in this stub, unlike the real control, which raises it when a page opens a new
    /// window.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

    internal CoreWebView2(Control ui, CoreWebView2Environment umgebung)
    {
        this.ui = ui;
        Environment = umgebung;
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        new Thread(() => { while (true) { var k = http.GetContext(); Task.Run(() => Bedienen(k)); } }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The resource context is ignored here, and only a trailing * acts as a wildcard.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => filter.Add(uri);

    /// <summary>
    /// Only records origin and path and prints the local address; nothing loads until a client
    /// requests it, unlike the real control, which loads the page itself.
    /// </summary>
    public void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel) return;
        var u = new Uri(uri);
        ursprung = u.GetLeftPart(UriPartial.Authority);
        seite = u.PathAndQuery;
        Console.WriteLine($"WebView2: http://127.0.0.1:{port}{seite}");
    }

    public void PostWebMessageAsString(string webMessageAsString)
    {
        var b = Encoding.UTF8.GetBytes("data: " + webMessageAsString + "\n\n");
        lock (stroeme)
            foreach (var s in stroeme.ToArray())
                try { s.Write(b, 0, b.Length); s.Flush(); } catch { stroeme.Remove(s); }
    }

    void Bedienen(HttpListenerContext k)
    {
        var a = k.Response;
        string pfad = k.Request.Url.PathAndQuery;
        try
        {
            if (k.Request.HttpMethod == "POST" && pfad == "/nachricht")
            {
                var text = new StreamReader(k.Request.InputStream, Encoding.UTF8).ReadToEnd();
                a.Close();
                ui.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new(text))));
                return;
            }
            if (pfad == "/ereignisse")
            {
                a.ContentType = "text/event-stream";
                a.SendChunked = true;
                var b = Encoding.UTF8.GetBytes(": offen\n\n");
                a.OutputStream.Write(b, 0, b.Length);
                a.OutputStream.Flush();
                lock (stroeme) stroeme.Add(a.OutputStream);
                return;
            }
            var e = new CoreWebView2WebResourceRequestedEventArgs();
            e.Request.Uri = ursprung + pfad;
            if (filter.Any(f => f.EndsWith("*") ? e.Request.Uri.StartsWith(f.TrimEnd('*')) : e.Request.Uri == f))
                ui.Invoke(new Action(() => WebResourceRequested?.Invoke(this, e)));
            var r = e.Response ?? new CoreWebView2WebResourceResponse { Status = 404 };
            a.StatusCode = r.Status;
            foreach (var zeile in r.Kopf.Split('\n').Where(z => z.Contains(':')))
            {
                string name = zeile[..zeile.IndexOf(':')].Trim(), wert = zeile[(zeile.IndexOf(':') + 1)..].Trim();
                if (name == "Content-Type") a.ContentType = wert; else a.Headers[name] = wert;
            }
            var inhalt = new MemoryStream();
            r.Inhalt?.CopyTo(inhalt);
            var bytes = inhalt.ToArray();
            if (a.ContentType?.StartsWith("text/html") == true)
                bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("</head>", Skript + "</head>"));
            a.ContentLength64 = bytes.Length;
            a.OutputStream.Write(bytes, 0, bytes.Length);
            a.Close();
            if (pfad == seite) ui.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new())));
        }
        catch { try { a.Abort(); } catch { } }
    }
}
