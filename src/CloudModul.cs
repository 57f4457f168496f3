using System.Text.Json.Nodes;

namespace BriveTia;

// Verknüpfung dieses Geräts mit einem Cloudkonto; Einstellung cloud {adresse, token, konto, gemeldet}
static class CloudModul
{
    static Daten daten = null!;
    static string id = "", fehler = "";
    static Func<bool> darf = () => false;
    public static event Action? Geaendert;

    public static void Einrichten(Daten d, string geraet, Func<bool> erlaubt) { daten = d; id = geraet; darf = erlaubt; }

    static JsonObject? Wolke => daten.Werte["cloud"] as JsonObject;

    public static object Zustand() => new
    {
        verknuepft = Wolke != null, adresse = (string?)Wolke?["adresse"] ?? "", konto = (string?)Wolke?["konto"] ?? "",
        gemeldet = (string?)Wolke?["gemeldet"] ?? "", fehler,
    };

    public static async Task<(bool, string)> Verknuepfen(string adresse, string code)
    {
        adresse = adresse.Trim().TrimEnd('/');
        code = code.Trim();
        if (adresse == "" || code == "") return (false, "Adresse und Code angeben");
        try
        {
            var a = await Helfer.Senden(adresse + "/verknuepfen", new { code, id, rechner = Environment.MachineName, version = Hauptfenster.Version });
            if ((bool?)a["ok"] != true) return (false, (string?)a["fehler"] ?? "");
            daten.Setzen("cloud", new JsonObject { ["adresse"] = adresse, ["token"] = (string?)a["token"], ["konto"] = (string?)a["konto"] });
            fehler = "";
            Geaendert?.Invoke();
            return (true, "");
        }
        catch (Exception e) { return (false, e.Message); }
    }

    public static async Task Melden()
    {
        var w = Wolke;
        if (w == null || !darf()) return;
        try
        {
            var a = await Helfer.Senden((string?)w["adresse"] + "/melden", new { token = (string?)w["token"], id, version = Hauptfenster.Version });
            if ((bool?)a["ok"] != true) throw new InvalidOperationException((string?)a["fehler"] ?? "abgelehnt");
            w = (JsonObject)w.DeepClone();
            w["gemeldet"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            daten.Setzen("cloud", w);
            fehler = "";
        }
        catch (Exception e) { fehler = e.Message; Start.Protokoll("Cloud melden: " + e.Message); }
        Geaendert?.Invoke();
    }

    public static async Task Trennen()
    {
        var w = Wolke;
        if (w == null) return;
        try { await Helfer.Senden((string?)w["adresse"] + "/trennen", new { token = (string?)w["token"] }); }
        catch (Exception e) { Start.Protokoll("Cloud trennen: " + e.Message); }
        daten.Werte.Remove("cloud");
        daten.Speichern();
        fehler = "";
        Geaendert?.Invoke();
    }
}
