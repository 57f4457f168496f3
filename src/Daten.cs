using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BriveTia;

// Einstellungen in einstellungen.json und die Gerätekennung
sealed class Daten
{
    public string Ordner { get; }
    public JsonObject Werte { get; }
    string Datei => Path.Combine(Ordner, "einstellungen.json");

    public Daten(string ordner)
    {
        Ordner = ordner;
        Directory.CreateDirectory(ordner);
        // ohne Datei: Zugriff erlaubt
        try { Werte = JsonNode.Parse(File.ReadAllText(Datei)) as JsonObject ?? new JsonObject(); }
        catch { Werte = new JsonObject { ["erlauben"] = true }; }
    }

    public JsonArray Favoriten => Werte["favoriten"] as JsonArray ?? (JsonArray)(Werte["favoriten"] = new JsonArray())!;

    public string Text(string name, string standard) =>
        Werte[name] is JsonValue w && w.TryGetValue<string>(out var s) ? s : standard;

    public bool Schalter(string name) => Werte[name] is JsonValue w && w.TryGetValue<bool>(out var b) && b;

    public void Setzen(string name, JsonNode? wert)
    {
        lock (Werte) Werte[name] = wert?.DeepClone();
        Speichern();
    }

    public void Speichern()
    {
        lock (Werte)
        {
            File.WriteAllText(Datei + ".neu", Werte.ToJsonString());
            File.Move(Datei + ".neu", Datei, true);
        }
    }

    public string VorschauDatei(string id)
    {
        Directory.CreateDirectory(Path.Combine(Ordner, "vorschau"));
        return Path.Combine(Ordner, "vorschau", id + ".jpg");
    }

    // nach einer Verbindung den Favoriten anlegen oder auffrischen
    public void Verbunden(string id, string name, string typ, string adresse)
    {
        var fav = Favoriten.OfType<JsonObject>().FirstOrDefault(f => (string?)f["id"] == id);
        if (fav == null) Favoriten.Add(fav = new JsonObject { ["id"] = id, ["name"] = name });
        fav["geraetename"] = name;
        fav["typ"] = typ;
        fav["zuletzt"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        if (adresse != "") fav["adresse"] = adresse;
        Speichern();
    }

    // 9 Ziffern, die erste nicht 0, aus Gerätegeheimnis und Versuch
    public static string LanvedorId(int versuch)
    {
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(Geraetegeheimnis() + ":" + versuch));
        return (BitConverter.ToUInt64(h, 0) % 900_000_000 + 100_000_000).ToString();
    }

    public static string Geraetegeheimnis()
    {
        string datei = Path.Combine(Start.Ordner, "geraet.key");
        if (File.Exists(datei)) return File.ReadAllText(datei).Trim();
        var zufall = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(zufall);
        string geheimnis = string.Concat(zufall.Select(b => b.ToString("x2")));
        Directory.CreateDirectory(Start.Ordner);
        File.WriteAllText(datei, geheimnis);
        return geheimnis;
    }

    public static string Formatiert(string id) => System.Text.RegularExpressions.Regex.Replace(id, @"(\d{3})(?=\d)", "$1 ");

    // ohne 0/O/1/l/I, damit nichts verwechselt wird
    public static string NeuesPasswort()
    {
        const string zeichen = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var zufall = new byte[8];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(zufall);
        return new string(zufall.Select(b => zeichen[b % zeichen.Length]).ToArray());
    }
}
