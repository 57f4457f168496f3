/*
 * Keeps license and version state in lizenz.json under the given folder, read once at construction
 * and rewritten whole after each change. VersionHolen copies selected fields of the server's
 * version reply into that state. Aktivieren and Nachpruefen post the token to the lizenz endpoint
 * and set an in-memory confirmation flag, which Darf combines with a stored token. Zustand hands
 * out a copy in which the token is replaced by a flag.
 */
using System.Text.Json.Nodes;

namespace BriveTia;

// Verbindung zum Herstellerserver: aktuelle Version und Lizenz, Zustand in lizenz.json
sealed class Lizenz(string ordner)
{
    readonly string server = new Daten(ordner).Text("server", "https://vendor.example/");
    readonly string datei = Path.Combine(ordner, "lizenz.json");
    readonly JsonObject stand = Laden(Path.Combine(ordner, "lizenz.json"));
    bool bestaetigt;   // nur was der Server in diesem Lauf bestätigt hat

    static JsonObject Laden(string datei)
    {
        // A missing, unreadable or non-object file gives an empty state, so a first start works
        // without lizenz.json.
        try { return JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject(); } catch { return new JsonObject(); }
    }
    string Token => (string?)stand["token"] ?? "";
    void Speichern() => File.WriteAllText(datei, stand.ToJsonString());

    public async Task<bool> VersionHolen()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var a = JsonNode.Parse(await http.GetStringAsync(server + "version"))!;
        foreach (var (ziel, quelle) in new[] { ("serverVersion", "version"), ("versionHinweis", "hinweis"), ("versionHinweisEn", "hinweisEn"),
                     ("downloadUrl", "downloadUrl"), ("datei", "datei"), ("sha256", "sha256") })
            stand[ziel] = a[quelle]?.DeepClone();
        Speichern();
        return stand["serverVersion"] != null;
    }

    public JsonObject Zustand()
    {
        var z = (JsonObject)stand.DeepClone();
        z.Remove("token");
        z["token"] = Token != "";
        z["bestaetigt"] = Darf();
        return z;
    }

    public async Task<(bool, string)> Aktivieren(string token)
    {
        var a = await Helfer.Senden(server + "lizenz", new { token });
        if ((bool?)a["ok"] != true) return (false, (string?)a["fehler"] ?? "");
        stand["token"] = token;
        bestaetigt = true;
        Speichern();
        return (true, "");
    }

    public async Task Nachpruefen()
    {
        if (Token == "") return;
        // Any exception from the request counts as not confirmed, so Darf stays false until a
        // later successful check.
        try { bestaetigt = (bool?)(await Helfer.Senden(server + "lizenz", new { token = Token }))["ok"] == true; }
        catch { bestaetigt = false; }
    }

    public bool Darf() => bestaetigt && Token != "";

    public void TokenEntfernen()
    {
        stand.Remove("token");
        bestaetigt = false;
        Speichern();
    }
}
