/*
 * Drives a running Programm through Frage requests and reads back the JSON replies and the files
 * it writes to its own folder. The tests check the start state, how settings and passwords are
 * kept, and that the service attempt is recorded. Reusing the same home for a second instance
 * shows that state and the one-time service attempt survive a restart.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace BriveTia.Tests;

// Aufgaben des Hauptfensters, über die Seite des laufenden Programms
public class ProgrammTests
{
    [Fact]
    public void StartZeigtZustandUndSeite()
    {
        using var p = new Programm();
        var z = p.Frage("bereit")!;
        Assert.Equal("", (string)p.Frage("updateSuchen")!["geprueft"]!);
        // The id is nine digits with a non-zero first digit, and idText groups them in threes, as
        // in "123 456 789".
        Assert.Matches(@"^[1-9]\d{8}$", (string)z["id"]!);
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", (string)z["idText"]!);
        Assert.Equal(8, ((string)z["passwort"]!).Length);
        Assert.Equal("lanvedor", (string)z["design"]!);
        Assert.Contains("chrome.webview", new System.Net.WebClient().DownloadString(p.Url + "index.html"));
    }

    [Fact]
    public void EinstellungenPasswoerterUndAutostart()
    {
        using var p = new Programm();
        var alt = (string)p.Frage("bereit")!["passwort"]!;
        // Each setting is echoed back under its own key, and comparing JSON text covers both
        // string and number values.
        foreach (var (k, w) in new (string, JsonNode)[] { ("design", "hell"), ("sprache", "en"), ("anzeigename", "Anna"), ("fps", 5) })
            Assert.Equal(w.ToJsonString(), p.Frage("setzen", new { k, w })![k]!.ToJsonString());
        var datei = JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!;
        Assert.Equal("hell", (string)datei["design"]!);
        // fps is set through a top-level key but is stored nested under "sitzung" in the file.
        Assert.Equal(5, (int)datei["sitzung"]!["fps"]!);
        Assert.NotEqual(alt, (string)p.Frage("passwortNeu")!["passwort"]!);
        Assert.False((bool)p.Frage("erlauben", new { an = false })!["erlauben"]!);
        Assert.True((bool)p.Frage("erlauben", new { an = true })!["erlauben"]!);
        // A fixed password of five characters is rejected with "kurz", while eight characters are
        // accepted and switch festesPasswort on.
        Assert.Equal("kurz", (string)p.Frage("unbeaufsichtigt", new { passwort = "12345" })!["fehler"]!);
        Assert.True((bool)p.Frage("unbeaufsichtigt", new { passwort = "12345678" })!["festesPasswort"]!);
        Assert.False((bool)p.Frage("unbeaufsichtigt", new { loeschen = true })!["festesPasswort"]!);
        // Turning autostart on with startFenster off must keep both flags as given, and the next
        // call may switch startFenster on separately.
        var z = p.Frage("unbeaufsichtigt", new { autostart = true, startFenster = false })!;
        Assert.True((bool)z["autostart"]! && !(bool)z["startFenster"]!);
        Assert.True((bool)p.Frage("unbeaufsichtigt", new { autostart = true, startFenster = true })!["startFenster"]!);
        Assert.False((bool)p.Frage("unbeaufsichtigt", new { autostart = false })!["autostart"]!);
    }

    [Fact]
    public void DienstWirdEinmalVersuchtUndGemerkt()
    {
        string home;
        using (var p = new Programm())
        {
            home = p.Home;
            // nurMerken only marks the service as asked, so the reply has no error but its state
            // shows dienstGefragt.
            var gemerkt = p.Frage("dienst", new { nurMerken = true })!;
            Assert.Null((string?)gemerkt["fehler"]);
            Assert.True((bool)gemerkt["zustand"]!["dienstGefragt"]!);
            Assert.NotNull((string?)p.Frage("dienst", new { an = true })!["fehler"]);
            var log = Path.Combine(p.Ordner, "sitzungen.log");
            // Waits at most 30 seconds (300 × 100 ms) for the automatic service attempt to show up
            // in the session log.
            for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("Dienst automatisch")); i++) Thread.Sleep(100);
        }
        // The second instance starts on the same home, so it reads the stored flag, and the log
        // must still hold exactly one attempt after four seconds.
        using (var p = new Programm(home: home))
        {
            p.Frage("bereit");
            Thread.Sleep(4000);
            var einstellungen = JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!;
            Assert.True((bool)einstellungen["dienstAutoVersucht"]!);
            Assert.Single(File.ReadAllLines(Path.Combine(p.Ordner, "sitzungen.log")), z => z.Contains("Dienst automatisch"));
        }
    }
}
