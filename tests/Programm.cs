/*
 * Test harness: Programm starts the built exe under mono with its own HOME and config folder,
 * reads the page address printed by the WebView2 stub and subscribes to its event stream.
 * Questions are posted to /nachricht with a running r and answered by the matching antwort event.
 * Server starts stubs/server.py on two free ports. Tests run one after another because each
 * process and server holds ports and files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTia.Tests;

// startet BriveTia.exe unter Mono in einem eigenen HOME und spricht mit seiner Seite über den WebView2-Stand-in
sealed class Programm : IDisposable
{
    public readonly string Home;
    public string Ordner => Path.Combine(Home, ".config", "BriveTia Client");
    public readonly List<JsonNode> Ereignisse = new();
    readonly Process p;
    public readonly string Url;
    int nr;

    public Programm(object? einstellungen = null, string? home = null)
    {
        Home = home ?? Path.Combine(Path.GetTempPath(), "bt" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Ordner);
        // ohne eigene Angabe zeigen Vermittlung und Herstellerserver auf geschlossene Ports dieses Rechners
        var e = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(einstellungen ?? new { }))!.AsObject();
        e["erlauben"] ??= true;
        e["vermittlung"] ??= "127.0.0.1:" + FreierPort();
        e["server"] ??= $"http://127.0.0.1:{FreierPort()}/";
        // Settings are written for a fresh home or when they are given explicitly; reusing a home
        // without settings keeps its existing file.
        if (einstellungen != null || home == null) File.WriteAllText(Path.Combine(Ordner, "einstellungen.json"), e.ToJsonString());
        var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48/BriveTia.exe"));
        var si = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        si.EnvironmentVariables["HOME"] = Home;
        si.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        // The stub takes its first port from WEBVIEW2_PORT, so each run gets its own port.
        si.EnvironmentVariables["WEBVIEW2_PORT"] = FreierPort().ToString();
        p = Process.Start(si)!;
        Url = Seite();
        Lauschen(Url);
    }

    // die nächste Seitenadresse, die der Stand-in ausgibt
    public string Seite()
    {
        for (string? z; (z = p.StandardOutput.ReadLine()) != null;)
            if (z.StartsWith("WebView2: ")) return z.Substring(10, z.IndexOf('/', 30) - 9);
        throw new Exception("kein WebView2");
    }

    public void Lauschen(string adresse)
    {
        var offen = new ManualResetEventSlim();
        new Thread(() =>
        {
            // The stream counts as open once the response arrives; the constructor waits up to 10
            // s for this so early events are not missed.
            using var leser = new StreamReader(WebRequest.Create(adresse + "ereignisse").GetResponse().GetResponseStream());
            offen.Set();
            for (string? z; (z = leser.ReadLine()) != null;)
                if (z.StartsWith("data: ")) lock (Ereignisse) Ereignisse.Add(JsonNode.Parse(z.Substring(6))!);
        }) { IsBackground = true }.Start();
        offen.Wait(10000);
    }

    public static void Posten(string adresse, string m, object? p = null, int? r = null) =>
        new WebClient().UploadData(adresse + "nachricht", Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { m, p = p ?? new { }, r })));

    public JsonNode? Frage(string m, object? p = null)
    {
        int r = ++nr;
        Posten(Url, m, p, r);
        // The event's d holds {r, d}; the inner d is the handler's answer, or null when it
        // returned nothing.
        return Ereignis("antwort", d => (int?)d!["r"] == r)?["d"];
    }

    // Zustand erfragen, bis er passt
    public JsonNode Zustand(Func<JsonNode, bool> bis)
    {
        // Polls bereit every 100 ms up to 150 times, about 15 s in all.
        for (int i = 0; i < 150; i++, Thread.Sleep(100)) if (Frage("bereit") is { } z && bis(z)) return z;
        throw new TimeoutException("Zustand");
    }

    public void Sende(string m, object? p = null) => Posten(Url, m, p);

    public JsonNode? Ereignis(string e, Func<JsonNode?, bool>? passt = null, int sekunden = 30)
    {
        for (var ende = DateTime.Now.AddSeconds(sekunden); DateTime.Now < ende; Thread.Sleep(50))
            lock (Ereignisse)
            {
                // Takes the oldest matching event and removes it, so each event is consumed once;
                // an event without d comes back as true.
                var x = Ereignisse.FirstOrDefault(x => (string?)x["e"] == e && (passt == null || passt(x["d"])));
                if (x != null) { Ereignisse.Remove(x); return x["d"] ?? JsonValue.Create(true); }
            }
        throw new TimeoutException(e);
    }

    public static int FreierPort()
    {
        // Port 0 lets the system pick a port; the listener is stopped at once so the caller can
        // bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { p.Kill(); p.WaitForExit(5000); } catch { }
    }
}

// stubs/server.py auf freien Ports
sealed class Server : IDisposable
{
    public readonly int Vermittlung = Programm.FreierPort(), Http = Programm.FreierPort();
    public string Relay => "127.0.0.1:" + Vermittlung;
    public string Url => $"http://127.0.0.1:{Http}/";
    readonly Process p;

    public Server(string argumente = "")
    {
        var skript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server.py");
        p = Process.Start(new ProcessStartInfo("python3", $"\"{skript}\" --relay {Vermittlung} --http {Http} {argumente}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Waits for the script's first output line before tests talk to it.
        p.StandardOutput.ReadLine();
    }

    public void Dispose() { try { p.Kill(); } catch { } }
}
