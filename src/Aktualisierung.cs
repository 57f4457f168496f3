using System.Diagnostics;
using System.Security.Cryptography;

namespace BriveTia;

// Download und Start des Installers, geprüft gegen die SHA-256 des Herstellers
sealed class Aktualisierung(Lizenz konto)
{
    static string Ordner => Path.Combine(Start.Ordner, "update");

    // (Prüfsumme bekannt, Downloadadresse, Version)
    public (bool, string, string) Planung()
    {
        var z = konto.Zustand();
        return (((string?)z["sha256"] ?? "") != "", (string?)z["downloadUrl"] ?? "", (string?)z["serverVersion"] ?? "");
    }

    // a ist neuer als b, Teil für Teil als Zahl
    public static bool Neuer(string a, string b)
    {
        static int[] Teile(string v) => v.Split('.').Select(t => int.TryParse(new string(t.TakeWhile(char.IsDigit).ToArray()), out int n) ? n : 0).ToArray();
        int[] x = Teile(a), y = Teile(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            if (p != q) return p > q;
        }
        return false;
    }

    string Summe => ((string?)konto.Zustand()["sha256"] ?? "").ToLowerInvariant();
    static string Pruefsumme(string datei)
    {
        using var s = File.OpenRead(datei);
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(s).Select(b => b.ToString("x2")));
    }

    public async Task<(bool, string, string)> Holen(Action<long, long> fortschritt)
    {
        var (sicher, url, version) = Planung();
        if (!sicher || url == "") return (false, "Keine geprüfte Version verfügbar", "");
        Directory.CreateDirectory(Ordner);
        string name = Path.GetFileName((string?)konto.Zustand()["datei"] ?? "");
        string datei = Path.Combine(Ordner, name != "" ? name : "BriveTia-Client-" + version + ".exe");
        using (var http = new HttpClient())
        using (var antwort = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            antwort.EnsureSuccessStatusCode();
            long gesamt = antwort.Content.Headers.ContentLength ?? -1, bisher = 0;
            using var quelle = await antwort.Content.ReadAsStreamAsync();
            using var ziel = File.Create(datei);
            var puffer = new byte[81920];
            for (int n; (n = await quelle.ReadAsync(puffer, 0, puffer.Length)) > 0;)
            {
                await ziel.WriteAsync(puffer, 0, n);
                fortschritt(bisher += n, gesamt);
            }
        }
        if (Pruefsumme(datei) != Summe) { File.Delete(datei); return (false, "Prüfsumme stimmt nicht", ""); }
        return (true, "", datei);
    }

    public (bool, string) Starten(string datei)
    {
        if (!File.Exists(datei) || Pruefsumme(datei) != Summe) return (false, "Update fehlt oder ist verändert");
        try { Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true }); return (true, ""); }
        catch (Exception e) { return (false, e.Message); }
    }

    public static void AltesUpdateAufraeumen()
    {
        if (!Directory.Exists(Ordner)) return;
        foreach (var datei in Directory.GetFiles(Ordner))
            if (File.GetLastWriteTime(datei) < DateTime.Now.AddDays(-1)) try { File.Delete(datei); } catch { }
    }
}
