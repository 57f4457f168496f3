using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace BriveTia;

// eine Sitzung auf der freigebenden Seite: Bilder hinaus, Maus und Tasten herein
sealed class GastSitzung
{
    public string Name { get; }
    public string Adresse { get; }
    public Verbindung Verbindung { get; }
    public bool Zwischenablage { get; private set; }
    // chat, ablage, datei (Art, Text, Bytes)
    public event Action<string, string, byte[]>? Empfangen;
    int fps = 15, qualitaet = 60;
    volatile bool aus;

    public GastSitzung(Verbindung v, string name, string adresse, JsonObject hallo)
    {
        Verbindung = v;
        Name = name;
        Adresse = adresse;
        Einstellen(hallo);
    }

    void Einstellen(JsonObject h)
    {
        fps = Math.Max(1, (int?)h["fps"] ?? fps);
        qualitaet = (string?)h["qualitaet"] switch { "niedrig" => 30, "mittel" => 60, "hoch" => 85, _ => qualitaet };
        Zwischenablage = (bool?)h["zwischenablage"] ?? Zwischenablage;
    }

    // läuft bis ende oder Verbindungsabbruch
    public async Task Laufen()
    {
        var bilder = Task.Run(async () =>
        {
            while (!aus)
            {
                try { Verbindung.Senden("bild", "", Uebertragung.Bildschirm(qualitaet)); }
                catch (Exception e) { if (!aus) Start.Protokoll("Bild: " + e.Message); aus = true; }
                await Task.Delay(1000 / fps);
            }
        });
        await Task.Run(() =>
        {
            try
            {
                while (!aus)
                {
                    var (art, text, daten) = Verbindung.Lesen();
                    if (art == "ende") break;
                    Anwenden(art, text, daten);
                }
            }
            catch { }
        });
        aus = true;
        Verbindung.Dispose();
        await bilder;
    }

    void Anwenden(string art, string text, byte[] daten)
    {
        var t = text.Split(',');
        switch (art)
        {
            case "maus":
                {
                    var b = Screen.PrimaryScreen!.Bounds;
                    Cursor.Position = new Point(b.X + (int)(double.Parse(t[0], CultureInfo.InvariantCulture) * b.Width),
                        b.Y + (int)(double.Parse(t[1], CultureInfo.InvariantCulture) * b.Height));
                    int f = t[2] switch { "links" => 0x02, "links-auf" => 0x04, "rechts" => 0x08, "rechts-auf" => 0x10, _ => 0 };
                    if (f != 0) mouse_event(f, 0, 0, 0, IntPtr.Zero);
                    break;
                }
            case "rad": mouse_event(0x0800, 0, 0, int.Parse(text), IntPtr.Zero); break;
            case "taste": keybd_event((byte)int.Parse(t[0]), 0, t[1] == "hoch" ? 2 : 0, IntPtr.Zero); break;
            case "hallo": Einstellen(JsonNode.Parse(text)!.AsObject()); break;
            default: Empfangen?.Invoke(art, text, daten); break;
        }
    }

    public Task ChatSenden(string text) => Task.Run(() => Verbindung.Senden("chat", text));

    public void Beenden()
    {
        if (aus) return;
        aus = true;
        try { Verbindung.Senden("ende", ""); } catch { }
        Verbindung.Dispose();
    }

    [DllImport("user32.dll")] static extern void mouse_event(int flags, int x, int y, int daten, IntPtr extra);
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, int flags, IntPtr extra);
}
