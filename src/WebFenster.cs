/*
 * Base for forms that host an embedded page in WebView2. Requests under the fixed app address are
 * answered from the subclass's Eigene or from the embedded ui/ resources. Page messages {m, p, r}
 * go to Nachricht, and the result is posted back as an antwort event carrying the same r. All open
 * windows are tracked so that design changes reach each of them. Helpers share the clipboard over
 * a connection on a one-second timer and send or store files.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BriveTia;

// Grundlage der kleinen Webfenster (Gast, Sitzung): eingebettete Seite, Nachrichten {m, p, r}
class WebFenster : Form
{
    const string Adresse = "https://app.vendor.example/";
    /// <summary>
    /// One environment task serves all windows; it is created on first use with its user data
    /// folder under Start.Ordner.
    /// </summary>
    static Task<CoreWebView2Environment>? umgebung;
    static readonly List<WebFenster> offen = new();

    public static Task<CoreWebView2Environment> Umgebung() =>
        umgebung ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Start.Ordner, "WebView2"));

    public static void DesignAnAlle(string design, Color hg)
    {
        foreach (var f in offen.ToArray()) { f.BackColor = f.web.DefaultBackgroundColor = hg; f.Senden("design", design); }
    }

    public static void OrdnerZeigen(string ordner)
    {
        Directory.CreateDirectory(ordner);
        try { Process.Start(new ProcessStartInfo(ordner) { UseShellExecute = true }); } catch { }
    }

    protected readonly WebView2 web = new() { Dock = DockStyle.Fill };

    protected WebFenster(string seite, string design, Color hg)
    {
        BackColor = web.DefaultBackgroundColor = hg;
        Icon = Symbol.Gross();
        Controls.Add(web);
        offen.Add(this);
        FormClosed += (_, _) => offen.Remove(this);
        Load += async (_, _) =>
        {
            // CoreWebView2 exists only after this completes, so the filter and handlers are
            // attached afterwards and the page is navigated last.
            await web.EnsureCoreWebView2Async(await Umgebung());
            var kern = web.CoreWebView2;
            kern.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
            kern.WebResourceRequested += (_, e) =>
            {
                string pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
                var s = Eigene(pfad) ?? typeof(WebFenster).Assembly.GetManifestResourceStream("ui/" + pfad);
                // A missing resource gives 404. The content type follows the extension, and
                // anything that is not html, js or css is sent as JPEG.
                e.Response = kern.Environment.CreateWebResourceResponse(s, s == null ? 404 : 200, s == null ? "Not Found" : "OK",
                    "Cache-Control: no-store\nContent-Type: " + (pfad.EndsWith(".html") ? "text/html; charset=utf-8"
                        : pfad.EndsWith(".js") ? "text/javascript" : pfad.EndsWith(".css") ? "text/css" : "image/jpeg"));
            };
            kern.WebMessageReceived += (_, e) =>
            {
                var n = JsonNode.Parse(e.TryGetWebMessageAsString())!.AsObject();
                string m = (string?)n["m"] ?? "";
                var p = n["p"] as JsonObject ?? new JsonObject();
                object? antwort;
                // For bereit, the window's own info is wrapped together with the design source; an
                // exception becomes {fehler} so the page still gets an answer.
                try { antwort = m == "bereit" ? new { design = Helfer.DesignQuelle(), info = Nachricht(m, p) } : Nachricht(m, p); }
                catch (Exception f) { antwort = new { fehler = f.Message }; }
                if (n["r"] != null) Senden("antwort", new { r = (int?)n["r"], d = antwort });
            };
            kern.Navigate(Adresse + seite + "?design=" + design);
        };
    }

    // eigene Pfade eines Fensters (etwa bild.jpg), sonst die eingebetteten Dateien
    protected virtual Stream? Eigene(string pfad) => null;
    protected virtual object? Nachricht(string m, JsonObject p) => null;

    protected void Senden(string e, object? d)
    {
        var json = JsonSerializer.Serialize(new { e, d });
        // Runs on the UI thread; the message is dropped if the window is already disposed or if
        // BeginInvoke fails.
        try { BeginInvoke(new Action(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); })); }
        catch { }
    }

    // Zwischenablage jede Sekunde prüfen und Änderungen schicken, solange an() gilt
    string ablage = "";
    protected void AblageTeilen(Verbindung v, Func<bool> an)
    {
        var takt = new System.Windows.Forms.Timer { Interval = 1000 };
        takt.Tick += (_, _) =>
        {
            // Only text that differs from the last one seen is sent, at most once per tick.
            try { if (an() && Clipboard.ContainsText() && Clipboard.GetText() is var t && t != ablage) { ablage = t; v.Senden("ablage", t); } }
            catch { }
        };
        takt.Start();
        FormClosed += (_, _) => takt.Dispose();
    }
    protected void AblageSetzen(string text) =>
        BeginInvoke(new Action(() => { ablage = text; try { if (text != "") Clipboard.SetText(text); } catch { } }));

    protected void DateiSenden(Verbindung v)
    {
        using var d = new OpenFileDialog();
        if (d.ShowDialog(this) == DialogResult.OK) v.Senden("datei", Path.GetFileName(d.FileName), File.ReadAllBytes(d.FileName));
    }
    protected static void DateiSpeichern(Daten daten, string name, byte[] inhalt) =>
        File.WriteAllBytes(Path.Combine(Sitzungsfenster.Empfangsordner(daten), Path.GetFileName(name)), inhalt);
}
