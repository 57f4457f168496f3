using System.Text.Json.Nodes;

namespace BriveTia;

// kleines Fenster auf der freigebenden Seite: wer verbunden ist, Datei senden, trennen
sealed class Gastfenster : WebFenster
{
    readonly GastSitzung s;
    readonly Daten daten;
    bool ohneFrage;

    public Gastfenster(GastSitzung s, Daten daten, string design, Color hg) : base("gast.html", design, hg)
    {
        this.s = s;
        this.daten = daten;
        Text = "BriveTia Client – " + s.Name;
        Size = new Size(380, 260);
        StartPosition = FormStartPosition.Manual;
        var a = Screen.PrimaryScreen!.WorkingArea;
        Location = new Point(a.Right - Width - 16, a.Bottom - Height - 16);
        TopMost = true;
        s.Empfangen += Empfangen;
        AblageTeilen(s.Verbindung, () => s.Zwischenablage);
        FormClosing += (_, e) =>
        {
            if (ohneFrage || MessageBox.Show(this, "Verbindung mit " + s.Name + " trennen?", "BriveTia Client", MessageBoxButtons.YesNo) == DialogResult.Yes) s.Beenden();
            else e.Cancel = true;
        };
        FormClosed += (_, _) => s.Empfangen -= Empfangen;
    }

    public void Beenden() { ohneFrage = true; Close(); }

    void Empfangen(string art, string text, byte[] inhalt)
    {
        if (art == "datei") { DateiSpeichern(daten, text, inhalt); Senden("datei", text); }
        if (art == "ablage" && s.Zwischenablage) AblageSetzen(text);
        if (art == "chat") Senden("chat", text);
    }

    protected override object? Nachricht(string m, JsonObject p)
    {
        if (m == "bereit") return new { name = s.Name, adresse = s.Adresse };
        if (m == "datei") DateiSenden(s.Verbindung);
        if (m == "trennen") Beenden();
        return null;
    }
}
