namespace BriveTia;

// Anmeldung dieses Geräts am Vermittlungsserver; Gäste kommen über eigene Verbindungen (annehmen)
sealed class Fernzugang(string adresse, string id, string geheimnis, Func<Stream, Task> gast)
{
    readonly SemaphoreSlim wach = new(0);
    Stream? aktuell;
    bool laeuft, aktiv, verbunden;
    string id = id;

    public string Adresse { get; } = adresse;
    public string Id { get => id; set { id = value; Neu(); } }
    public bool Aktiv { get => aktiv; set { aktiv = value; Neu(); } }
    public bool Verbunden
    {
        get => verbunden;
        private set { if (verbunden == value) return; verbunden = value; Geaendert?.Invoke("server"); }
    }
    public event Action<string>? Geaendert;

    // die laufende Anmeldung beenden und gleich neu anmelden (oder abmelden)
    void Neu()
    {
        try { aktuell?.Dispose(); } catch { }
        wach.Release();
    }

    public void Starten()
    {
        if (laeuft) return;
        laeuft = true;
        Task.Run(Schleife);
    }

    public void Stoppen() { laeuft = false; Neu(); }

    async Task Schleife()
    {
        while (laeuft)
        {
            string angemeldet = Id;
            if (Aktiv)
            {
                try
                {
                    using var strom = aktuell = await Helfer.Oeffnen(Adresse);
                    Helfer.Schreiben(strom, $"anmelden {angemeldet} {geheimnis}");
                    string? zeile = Helfer.Zeile(strom);
                    if (zeile == "belegt") Geaendert?.Invoke("idBelegt");
                    else if (zeile == "ok")
                    {
                        Verbunden = true;
                        while ((zeile = Helfer.Zeile(strom)) != null)
                            if (zeile.StartsWith("gast ")) _ = Annehmen(zeile.Substring(5));
                    }
                }
                catch { }
                Verbunden = false;
            }
            if (Id == angemeldet || !Aktiv) await wach.WaitAsync(10_000);
        }
    }

    async Task Annehmen(string kennung)
    {
        try
        {
            var strom = await Helfer.Oeffnen(Adresse);
            Helfer.Schreiben(strom, "annehmen " + kennung);
            await gast(strom);
        }
        catch (Exception e) { Start.Protokoll("Fernzugang: " + e.Message); }
    }

    // welche der IDs am Server angemeldet sind; null, wenn er nicht erreichbar ist
    public static async Task<string[]?> Online(string adresse, string[] ids)
    {
        try
        {
            using var strom = await Helfer.Oeffnen(adresse);
            Helfer.Schreiben(strom, "online " + string.Join(",", ids));
            return (Helfer.Zeile(strom) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
        catch { return null; }
    }
}
