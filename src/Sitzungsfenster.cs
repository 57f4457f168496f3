/*
 * Shows the other device's screen in a web page and relays input, chat, files and clipboard over
 * the connection held by the result. The constructor sends a hallo packet with quality, frame rate
 * and clipboard setting, then starts a background reader. Incoming bild packets replace the last
 * frame, which the page fetches as bild.jpg. Page messages are forwarded as packets. Closing the
 * window sends ende, saves the last frame as the preview and disposes the connection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

// Fenster mit dem Bildschirm des anderen Geräts
sealed class Sitzungsfenster : WebFenster
{
    readonly Helfer.Ergebnis ergebnis;
    readonly Verbindung v;
    readonly Daten daten;
    readonly bool zwischenablage;
    byte[]? bild;

    public Sitzungsfenster(Helfer.Ergebnis ergebnis, Daten daten, Color hg, Func<string> design) : base("sitzung.html", design(), hg)
    {
        this.ergebnis = ergebnis;
        this.daten = daten;
        // Verbindung must be set in the result; from here the window owns it and disposes it on
        // close.
        v = ergebnis.Verbindung!;
        Text = ergebnis.Name + " – " + Daten.Formatiert(ergebnis.Id);
        Size = new Size(1200, 800);
        StartPosition = FormStartPosition.CenterScreen;
        var sitzung = daten.Werte["sitzung"] as JsonObject;
        // Without sitzung settings, clipboard sharing is off and the frame rate is 15.
        zwischenablage = (bool?)sitzung?["zwischenablage"] ?? false;
        v.Senden("hallo", JsonSerializer.Serialize(new { qualitaet = daten.Text("qualitaet", "mittel"), fps = (int?)sitzung?["fps"] ?? 15, zwischenablage }));
        if (daten.Schalter("sitzungVollbild")) Vollbild();
        AblageTeilen(v, () => zwischenablage);
        new Thread(Empfangen) { IsBackground = true }.Start();
        FormClosed += (_, _) =>
        {
            try { v.Senden("ende", ""); } catch { }
            // Failures while sending ende or writing the preview are ignored, so the connection is
            // always disposed.
            try { if (bild != null) File.WriteAllBytes(daten.VorschauDatei(ergebnis.Id), bild); } catch { }
            v.Dispose();
        };
    }

    public static string Empfangsordner(Daten daten)
    {
        string o = daten.Text("dateiOrdner", "");
        if (o == "") o = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "BriveTia");
        Directory.CreateDirectory(o);
        return o;
    }

    void Empfangen()
    {
        try
        {
            while (true)
            {
                var (art, text, inhalt) = v.Lesen();
                if (art == "ende") break;
                // The page is only told that a frame arrived; the bytes are served through Eigene
                // as bild.jpg.
                if (art == "bild") { bild = inhalt; Senden("bild", null); }
                if (art == "chat") Senden("chat", text);
                // Text from the peer is applied to the local clipboard only while sharing is on.
                if (art == "ablage" && zwischenablage) AblageSetzen(text);
                if (art == "datei") { DateiSpeichern(daten, text, inhalt); Senden("datei", text); }
            }
        }
        catch { }
        // An ende packet or any read failure ends the loop and closes the window on the UI thread;
        // BeginInvoke can throw once the window is gone, hence the catch.
        try { BeginInvoke(new Action(Close)); } catch { }
    }

    void Vollbild()
    {
        // Toggles the mode: a bordered window becomes borderless and maximized, and a borderless
        // one becomes sizable and normal again.
        bool an = FormBorderStyle != FormBorderStyle.None;
        FormBorderStyle = an ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = an ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    protected override Stream? Eigene(string pfad) => pfad == "bild.jpg" && bild != null ? new MemoryStream(bild) : null;

    protected override object? Nachricht(string m, JsonObject p)
    {
        switch (m)
        {
            case "bereit": return new { titel = Text, chat = (bool?)(daten.Werte["sitzung"] as JsonObject)?["chatOffen"] ?? false };
            case "maus" or "rad" or "taste" or "chat": v.Senden(m, (string?)p["t"] ?? ""); break;
            case "vollbild": Vollbild(); break;
            case "datei": DateiSenden(v); break;
            case "trennen": Close(); break;
            case "screenshot":
                {
                    if (bild == null) return null;
                    // The file is named by local time to the second and saved in the Pictures
                    // screenshot folder; its path goes back to the page.
                    string datei = Path.Combine(Uebertragung.Screenshotordner(), DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".jpg");
                    File.WriteAllBytes(datei, bild);
                    return datei;
                }
        }
        return null;
    }
}
