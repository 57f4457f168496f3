/*
 * Checks version comparison, the update flow and cloud linking by driving the program through its
 * page against the Python test server.
 */
using Xunit;

namespace BriveTia.Tests;

// Updates und Cloud gegen stubs/server.py
public class HerstellerTests
{
    [Fact]
    public void NeuerVergleichtZahlenteile()
    {
        Assert.True(Aktualisierung.Neuer("0.10.0", "0.9.9"));
        Assert.True(Aktualisierung.Neuer("1.0", "0.9.9.9"));
        Assert.False(Aktualisierung.Neuer("0.3.6", "0.3.6"));
        Assert.False(Aktualisierung.Neuer("0.3.5", "0.3.6.0"));
    }

    [Fact]
    public void UpdateSuchenHolenUndTakt()
    {
        var datei = Path.GetTempFileName();
        File.WriteAllBytes(datei, new byte[300_000]);
        using var server = new Server($"--version 9.1.0 --datei \"{datei}\"");
        using var p = new Programm(new { server = server.Url });
        var info = p.Frage("updateSuchen")!;
        Assert.Equal("9.1.0", (string)info["server"]!);
        Assert.True((bool)info["neuer"]! && (bool)info["beglaubigt"]! && (string)info["geprueft"]! != "");
        Assert.True((bool)p.Frage("updateHolen")!);
        // Waits for the progress event whose a reached 300000 and expects its b to be 300000 as
        // well.
        Assert.Equal(300_000, (long)p.Ereignis("updateFortschritt", d => (long)d!["a"]! == 300_000)!["b"]!);
        Assert.Equal(300_000, new FileInfo(Directory.GetFiles(Path.Combine(p.Ordner, "update")).Single()).Length);
        // Once the served file shrinks to 10 bytes, the next download must report an error and
        // leave no file in the update folder.
        File.WriteAllBytes(datei, new byte[10]);
        Assert.NotNull((string?)p.Frage("updateHolen")!["fehler"]);
        Assert.Empty(Directory.GetFiles(Path.Combine(p.Ordner, "update")));
        // A request for 20000 minutes is capped at 10080, which is one week, while 0 is kept.
        Assert.Equal(10080, (int)p.Frage("updateTakt", new { minuten = 20000 })!["takt"]!);
        Assert.Equal(0, (int)p.Frage("updateTakt", new { minuten = 0 })!["takt"]!);
        Assert.Equal("9.1.0", (string)p.Frage("updateSpaeter", new { version = "9.1.0" })!["spaeter"]!);
    }

    [Fact]
    public void CloudVerknuepfenMeldenTrennen()
    {
        using var server = new Server("--code 4711");
        string home;
        using (var p = new Programm())
        {
            home = p.Home;
            var falsch = p.Frage("cloudVerknuepfen", new { adresse = server.Url, code = "0000" })!;
            Assert.False((bool)falsch["ok"]!);
            Assert.Equal("Code ungültig", (string)falsch["fehler"]!);
            Assert.Equal("konto-4711", (string)p.Frage("cloudVerknuepfen", new { adresse = server.Url, code = "4711" })!["zustand"]!["cloud"]!["konto"]!);
        }
        // A second run on the same home writes no new settings, so it starts from the link state
        // the first run left behind.
        using (var p = new Programm(home: home))
        {
            p.Zustand(z => (string)z["cloud"]!["gemeldet"]! != "");
            Assert.False((bool)p.Frage("cloudTrennen")!["cloud"]!["verknuepft"]!);
        }
    }
}
