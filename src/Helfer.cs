using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

// Verbindungsaufbau zu anderen Geräten (LAN und Vermittlungsserver) und kleine gemeinsame Hilfen
static class Helfer
{
    public static Func<string> DesignQuelle = () => "lanvedor";
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public sealed record Ergebnis(Verbindung? Verbindung, string Fehler, string Id = "", string Name = "", string Typ = "", string Adresse = "");

    public static async Task<Ergebnis> Verbinden(IPAddress adresse, string passwort, string name, string id)
    {
        var tcp = new TcpClient(adresse.AddressFamily);
        var auf = tcp.ConnectAsync(adresse, Freigabe.Port);
        if (await Task.WhenAny(auf, Task.Delay(5000)) != auf || auf.IsFaulted) { tcp.Close(); return new(null, "nichtErreichbar"); }
        return await Handschlag(new Verbindung(tcp.GetStream()), adresse.ToString(), passwort, name, id);
    }

    public static async Task<Ergebnis> VerbindenUeberServer(string server, string ziel, string passwort, string name, string id)
    {
        Stream strom;
        try
        {
            strom = await Oeffnen(server);
            Schreiben(strom, "verbinden " + ziel);
            if (Zeile(strom) != "ok") { strom.Dispose(); return new(null, "offline"); }
        }
        catch { return new(null, "server"); }
        return await Handschlag(new Verbindung(strom, true), "", passwort, name, id);
    }

    // hallo senden, willkommen oder fehler abwarten
    static Task<Ergebnis> Handschlag(Verbindung v, string adresse, string passwort, string name, string id) => Task.Run(() =>
    {
        try
        {
            v.Senden("hallo", JsonSerializer.Serialize(new { name, id, passwort }));
            var (art, text, _) = v.Lesen();
            if (art == "willkommen")
            {
                var w = JsonNode.Parse(text)!;
                return new Ergebnis(v, "", (string?)w["id"] ?? "", (string?)w["name"] ?? "", (string?)w["typ"] ?? "", adresse);
            }
            v.Dispose();
            return new Ergebnis(null, art == "fehler" ? text : "client");
        }
        catch { v.Dispose(); return new Ergebnis(null, "nichtErreichbar"); }
    });

    // Rechnername per UDP-Rundruf suchen, die erste Antwort in 2 s zählt
    public static async Task<(IPAddress, string)?> SucheNachName(string ziel, string name, string id)
    {
        using var udp = new UdpClient { EnableBroadcast = true };
        var frage = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { suche = ziel, name, id }));
        await udp.SendAsync(frage, frage.Length, new IPEndPoint(IPAddress.Broadcast, Freigabe.Port));
        var antwort = udp.ReceiveAsync();
        if (await Task.WhenAny(antwort, Task.Delay(2000)) != antwort || antwort.IsFaulted) return null;
        var a = JsonNode.Parse(Encoding.UTF8.GetString(antwort.Result.Buffer))!;
        return (antwort.Result.RemoteEndPoint.Address, (string?)a["id"] ?? "");
    }

    // "rechner:port" öffnen, höchstens 5 s warten
    public static async Task<Stream> Oeffnen(string adresse)
    {
        int i = adresse.LastIndexOf(':');
        var tcp = new TcpClient();
        var auf = tcp.ConnectAsync(adresse[..i], int.Parse(adresse[(i + 1)..]));
        if (await Task.WhenAny(auf, Task.Delay(5000)) != auf) { tcp.Close(); throw new TimeoutException(adresse); }
        await auf;
        return tcp.GetStream();
    }

    public static void Schreiben(Stream strom, string zeile)
    {
        var b = Encoding.UTF8.GetBytes(zeile + "\n");
        strom.Write(b, 0, b.Length);
    }

    // eine Zeile Byte für Byte, damit danach nichts Gepuffertes fehlt
    public static string? Zeile(Stream strom)
    {
        var b = new List<byte>();
        for (int c; (c = strom.ReadByte()) != '\n'; b.Add((byte)c))
            if (c < 0) return null;
        return Encoding.UTF8.GetString(b.ToArray()).TrimEnd('\r');
    }

    // JSON an den Herstellerserver schicken; Fehler des Servers werfen
    public static async Task<JsonNode> Senden(string url, object inhalt)
    {
        using var antwort = await http.PostAsync(url, new StringContent(JsonSerializer.Serialize(inhalt), Encoding.UTF8, "application/json"));
        antwort.EnsureSuccessStatusCode();
        return JsonNode.Parse(await antwort.Content.ReadAsStringAsync())!;
    }
}
