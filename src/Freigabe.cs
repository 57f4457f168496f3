using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

// Freigabe dieses Bildschirms: nimmt Gäste über das LAN (TCP 47821) und über den Vermittlungsserver an
sealed class Freigabe(string id, string passwort, Func<string, string, Task<bool>> fragen, Action<string, string> melden)
{
    public const int Port = 47821;
    public string Id { get; set; } = id;
    public string Passwort { get; set; } = passwort;
    public string FestesPasswort { get; set; } = "";
    public bool Aktiv { get; set; }
    public GastSitzung? Sitzung { get; private set; }
    public event Action<GastSitzung>? Begonnen;

    public void Starten()
    {
        try
        {
            var tcp = new TcpListener(IPAddress.Any, Port);
            tcp.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var k = await tcp.AcceptTcpClientAsync();
                    _ = Task.Run(() => Annehmen(k.GetStream(), ((IPEndPoint)k.Client.RemoteEndPoint).Address.ToString()));
                }
            });
        }
        catch (Exception e) { Start.Protokoll("Freigabe TCP " + Port + ": " + e.Message); }
        try
        {
            var udp = new UdpClient(Port);
            Task.Run(async () => { while (true) await Suche(udp, await udp.ReceiveAsync()); });
        }
        catch (Exception e) { Start.Protokoll("Freigabe UDP " + Port + ": " + e.Message); }
    }

    // Namenssuche: antworten, wenn dieser Rechner gemeint ist und die Frage nicht von hier kommt
    async Task Suche(UdpClient udp, UdpReceiveResult frage)
    {
        try
        {
            var f = JsonNode.Parse(Encoding.UTF8.GetString(frage.Buffer))!;
            if (!string.Equals((string?)f["suche"], Environment.MachineName, StringComparison.OrdinalIgnoreCase) || (string?)f["id"] == Id) return;
            var a = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id = Id, name = Environment.MachineName }));
            await udp.SendAsync(a, a.Length, frage.RemoteEndPoint);
        }
        catch { }
    }

    public Task UeberServer(Stream strom) => Task.Run(() => Annehmen(strom, "Server"));

    public void Trennen() => Sitzung?.Beenden();

    async Task Annehmen(Stream strom, string adresse)
    {
        var v = new Verbindung(strom, adresse == "Server");
        try
        {
            var (art, text, _) = v.Lesen();
            if (art != "hallo") { v.Dispose(); return; }
            var hallo = JsonNode.Parse(text)!.AsObject();
            string name = (string?)hallo["name"] ?? "?", pw = (string?)hallo["passwort"] ?? "";
            string? fehler = !Aktiv ? "aus"
                : Sitzung != null ? "besetzt"
                : FestesPasswort != "" && pw == FestesPasswort ? null
                : pw != Passwort ? "passwort"
                : await fragen(name, adresse) ? null : "abgelehnt";
            if (fehler != null)
            {
                Start.Sitzungslog($"Abgewiesen: {name} ({adresse}): {fehler}");
                v.Senden("fehler", fehler);
                v.Dispose();
                return;
            }
            v.Senden("willkommen", JsonSerializer.Serialize(new { id = Id, name = Environment.MachineName, typ = Environment.OSVersion.VersionString }));
            var s = Sitzung = new GastSitzung(v, name, adresse, hallo);
            s.Empfangen += (a, t, _) => { if (a == "chat") melden("chat", t); };
            Start.Sitzungslog($"Verbunden: {name} ({adresse})");
            melden("verbunden", name);
            Begonnen?.Invoke(s);
            await s.Laufen();
            Sitzung = null;
            Start.Sitzungslog($"Getrennt: {name} ({adresse})");
            melden("getrennt", name);
        }
        catch (Exception e) { v.Dispose(); Start.Protokoll("Freigabe: " + e.Message); }
    }
}
