using System.Text.Json.Nodes;

namespace BriveTia;

// Verbindung zum Herstellerserver: aktuelle Version und Lizenz, Zustand in lizenz.json
sealed class Lizenz(string ordner)
{
    readonly string server = new Daten(ordner).Text("server", "https://vendor.example/");
    readonly string datei = Path.Combine(ordner, "lizenz.json");
    JsonObject? gespeichert;
    bool bestaetigt;   // nur was der Server in diesem Lauf bestätigt hat

    JsonObject Stand
    {
        get
        {
            if (gespeichert != null) return gespeichert;
            try { gespeichert = JsonNode.Parse(File.ReadAllText(datei)) as JsonObject; } catch { }
            return gespeichert ??= new JsonObject();
        }
    }
    string Token => (string?)Stand["token"] ?? "";
    void Speichern() => File.WriteAllText(datei, Stand.ToJsonString());

    public async Task<bool> VersionHolen()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var a = JsonNode.Parse(await http.GetStringAsync(server + "version"))!;
        foreach (var (ziel, quelle) in new[] { ("serverVersion", "version"), ("versionHinweis", "hinweis"), ("versionHinweisEn", "hinweisEn"),
                     ("downloadUrl", "downloadUrl"), ("datei", "datei"), ("sha256", "sha256") })
            Stand[ziel] = a[quelle]?.DeepClone();
        Speichern();
        return Stand["serverVersion"] != null;
    }

    public JsonObject Zustand()
    {
        var z = (JsonObject)Stand.DeepClone();
        z.Remove("token");
        z["token"] = Token != "";
        z["bestaetigt"] = Darf();
        return z;
    }

    public async Task<(bool, string)> Aktivieren(string token)
    {
        var a = await Helfer.Senden(server + "lizenz", new { token });
        if ((bool?)a["ok"] != true) return (false, (string?)a["fehler"] ?? "");
        Stand["token"] = token;
        bestaetigt = true;
        Speichern();
        return (true, "");
    }

    public async Task Nachpruefen()
    {
        if (Token == "") return;
        try { bestaetigt = (bool?)(await Helfer.Senden(server + "lizenz", new { token = Token }))["ok"] == true; }
        catch { bestaetigt = false; }
    }

    public bool Darf() => bestaetigt && Token != "";

    public void TokenEntfernen()
    {
        Stand.Remove("token");
        bestaetigt = false;
        Speichern();
    }
}
