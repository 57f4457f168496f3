/*
 * Tests the connection paths. The Programm acts as host to loopback guests, two Fernzugang clients
 * share one ID on a relay Server, and two Programm instances connect by LAN address and by ID.
 * Guest attempts return either an error code in Fehler or an open Verbindung. The host sees each
 * attempt as an "anfrage" event and answers it with "anfrageAntwort", so guest tasks are started
 * before the host is asked.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace BriveTia.Tests;

// Freigabe, LAN und Vermittlung: das Programm als Gastgeber und als Gast
public class VerbindungTests
{
    /// <summary>
    /// Every guest connects over loopback under the name "Test" with its own id "111111111".
    /// </summary>
    static Task<Helfer.Ergebnis> Gast(string passwort) => Helfer.Verbinden(IPAddress.Loopback, passwort, "Test", "111111111");

    [Fact]
    public void GastgeberRegelnBilderChatUndDatei()
    {
        var empfang = Path.Combine(Path.GetTempPath(), "bt-empfang" + Guid.NewGuid().ToString("N"));
        var p = new Programm(new { dateiOrdner = empfang });
        string pw = (string)p.Frage("bereit")!["passwort"]!;
        // A wrong password fails right away, before any request reaches the host.
        Assert.Equal("passwort", Gast("falsch12").Result.Fehler);
        // The guest task is not awaited here, because the host must first see the request and
        // refuse it.
        var abgelehnt = Gast(pw);
        Assert.Equal("Test", (string)p.Ereignis("anfrage")!["name"]!);
        p.Sende("anfrageAntwort", new { ok = false });
        Assert.Equal("abgelehnt", abgelehnt.Result.Fehler);

        var erlaubt = Gast(pw);
        p.Ereignis("anfrage");
        p.Sende("anfrageAntwort", new { ok = true });
        var v = erlaubt.Result.Verbindung!;
        // The first frame is a JPEG image, and 0xD8 follows 0xFF in the JPEG start marker.
        Assert.Equal(0xD8, v.Lesen().daten[1]);
        v.Senden("chat", "hallo");
        Assert.Equal("hallo", (string)p.Ereignis("zustand", d => (string?)d!["art"] == "chat")!["text"]!);
        v.Senden("datei", "a.txt", Encoding.UTF8.GetBytes("inhalt"));
        // A fixed password is set while a session is open, so a second guest using it is turned
        // away with "besetzt".
        p.Frage("unbeaufsichtigt", new { passwort = "festes12" });
        Assert.Equal("besetzt", Gast("festes12").Result.Fehler);
        // The file sent earlier lands in the folder given as dateiOrdner under its sent name.
        Assert.Equal("inhalt", File.ReadAllText(Path.Combine(empfang, "a.txt")));
        v.Senden("ende", "");
        p.Ereignis("zustand", d => (string?)d!["art"] == "getrennt");

        // Once the session has ended, the fixed password connects without a prompt, and the next
        // line proves no "anfrage" appears within one second.
        Assert.NotNull(Gast("festes12").Result.Verbindung);
        Assert.Throws<TimeoutException>(() => p.Ereignis("anfrage", sekunden: 1));
        p.Frage("erlauben", new { an = false });
        // With access switched off guests get "aus", and after Dispose nothing listens any more,
        // so they get "nichtErreichbar".
        Assert.Equal("aus", Gast(pw).Result.Fehler);
        p.Dispose();
        Assert.Equal("nichtErreichbar", Gast(pw).Result.Fehler);
    }

    [Fact]
    public async Task VermittlungBelegtOnlineUndWeitergabe()
    {
        using var server = new Server();
        // The Freigabe callback approves every request, and the first client hands relayed
        // connections to f.UeberServer.
        var f = new Freigabe("123456789", "passwort1", (_, _) => Task.FromResult(true), (_, _) => { }) { Aktiv = true };
        var erster = new Fernzugang(server.Relay, "123456789", "a", f.UeberServer) { Aktiv = true };
        var zweiter = new Fernzugang(server.Relay, "123456789", "b", _ => Task.CompletedTask) { Aktiv = true };
        var belegt = new TaskCompletionSource<bool>();
        // A second client registering the same ID is told "idBelegt", and stopping it must leave
        // the first one connected.
        zweiter.Geaendert += a => belegt.TrySetResult(a == "idBelegt");
        erster.Starten();
        for (int i = 0; i < 50 && !erster.Verbunden; i++) await Task.Delay(100);
        zweiter.Starten();
        Assert.True(await belegt.Task);
        zweiter.Stoppen();
        Assert.True(erster.Verbunden);
        // Online returns only the registered IDs, and it returns null when nothing listens on the
        // free port.
        Assert.Equal(new[] { "123456789" }, await Fernzugang.Online(server.Relay, new[] { "123456789", "987654321" }));
        Assert.Null(await Fernzugang.Online("127.0.0.1:" + Programm.FreierPort(), new[] { "123456789" }));
        // An unregistered ID gives "offline", while the registered one yields a relayed connection
        // whose first message is an image.
        Assert.Equal("offline", (await Helfer.VerbindenUeberServer(server.Relay, "987654321", "passwort1", "Test", "1")).Fehler);
        var e = await Helfer.VerbindenUeberServer(server.Relay, "123456789", "passwort1", "Test", "1");
        Assert.True(e.Verbindung!.UeberServer);
        Assert.Equal("bild", e.Verbindung.Lesen().art);
        erster.Stoppen();
    }

    [Fact]
    public void ProgrammVerbindetUeberLanUndVermittlung()
    {
        using var server = new Server();
        using var a = new Programm(new { vermittlung = server.Relay });
        var za = a.Zustand(z => (bool)z["server"]!);
        using var b = new Programm(new { vermittlung = server.Relay, favoriten = new[] { new { id = (string)za["id"]! } } });
        // b lists a's id as a favourite, so the periodic online check reports it, and the
        // 40-second limit allows for that interval.
        Assert.Equal((string)za["id"]!, (string)b.Ereignis("online", sekunden: 40)!["ids"]![0]!);   // vom Onlinetakt
        // The LAN connect runs on another task so that a can answer the pending request meanwhile.
        var lan = Task.Run(() => b.Frage("verbinden", new { ziel = "127.0.0.1", passwort = (string)za["passwort"]! }));
        a.Ereignis("anfrage");
        a.Sende("anfrageAntwort", new { ok = true });
        // The reply to a successful connect lists the host's id as the first favourite.
        Assert.Equal((string)za["id"]!, (string)lan.Result!["favoriten"]![0]!["id"]!);
        var sitzung = b.Seite();
        b.Lauschen(sitzung);
        b.Ereignis("bild");
        // The session page serves the current frame as bild.jpg, and posting "trennen" ends the
        // session on both sides.
        Assert.Equal(0xD8, new WebClient().DownloadData(sitzung + "bild.jpg")[1]);
        Programm.Posten(sitzung, "trennen");
        a.Ereignis("zustand", d => (string?)d!["art"] == "getrennt");

        a.Frage("unbeaufsichtigt", new { passwort = "festes12" });
        // This time the target is the ID rather than an address, and the fixed password skips the
        // prompt.
        Assert.True((bool)b.Frage("verbinden", new { ziel = za["id"]!.ToString(), passwort = "festes12" })!["ok"]!);
        a.Ereignis("zustand", d => (string?)d!["art"] == "verbunden");
    }

    [Fact]
    public void BelegteIdWirdWeitergezaehlt()
    {
        using var server = new Server();
        string home, id;
        using (var p = new Programm()) { home = p.Home; id = (string)p.Frage("bereit")!["id"]!; }
        var fremd = new Fernzugang(server.Relay, id, "fremd", _ => Task.CompletedTask) { Aktiv = true };
        fremd.Starten();
        for (int i = 0; i < 50 && !fremd.Verbunden; i++) Thread.Sleep(100);
        using var q = new Programm(new { vermittlung = server.Relay }, home);
        // q reuses the first home, whose stored id is now held on the relay by the foreign client,
        // so q must settle on a different nine-digit id.
        Assert.Matches(@"^[1-9]\d{8}$", (string)q.Zustand(z => (string)z["id"]! != id)["id"]!);
        fremd.Stoppen();
    }
}
