using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;

namespace BriveTia;

// Windowsdienst: startet den Client im Infobereich für den angemeldeten Benutzer
sealed class Dienst : ServiceBase
{
    const string Name = "BriveTia Client Dienst";
    System.Threading.Timer? takt;

    public Dienst() { ServiceName = Name; }

    public static string Status()
    {
        try
        {
            using var s = new ServiceController(Name);
            return s.Status == ServiceControllerStatus.Running ? "läuft" : "gestoppt";
        }
        catch { return "fehlt"; }
    }

    // mit UAC-Abfrage --dienst-an / --dienst-aus ausführen; null = gelungen
    public static async Task<string?> AlsAdmin(bool an)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, an ? "--dienst-an" : "--dienst-aus")
                { UseShellExecute = true, Verb = "runas" })!;
            await Task.Run(p.WaitForExit);
            return p.ExitCode == 0 ? null : new System.ComponentModel.Win32Exception(p.ExitCode).Message;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { return "abgebrochen"; }
        catch (Exception e) { return e.Message; }
    }

    // läuft mit Adminrechten: Dienst über sc.exe anlegen und starten oder anhalten und löschen; Ergebnis ist ein Windows-Fehlercode
    public static int Einrichten(bool an)
    {
        static int Sc(string befehl)
        {
            using var p = Process.Start(new ProcessStartInfo("sc.exe", befehl) { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        try
        {
            if (!an) { Sc($"stop \"{Name}\""); return Sc($"delete \"{Name}\""); }
            int code = Sc($"create \"{Name}\" binPath= \"\\\"{Application.ExecutablePath}\\\" --dienst\" start= auto");
            return code != 0 ? code : Sc($"start \"{Name}\"");
        }
        catch (Exception e) { Start.Protokoll("Dienst einrichten: " + e.Message); return (e as System.ComponentModel.Win32Exception)?.NativeErrorCode ?? 1; }
    }

    protected override void OnStart(string[] args) => takt = new System.Threading.Timer(_ => Pruefen(), null, 0, 10_000);
    protected override void OnStop() => takt?.Dispose();

    // angemeldeter Benutzer an der Konsole ohne laufenden Client: Client mit --tray in seiner Sitzung starten
    static void Pruefen()
    {
        try
        {
            uint sitzung = WTSGetActiveConsoleSessionId();
            if (sitzung == 0xFFFFFFFF || !WTSQueryUserToken(sitzung, out var roh)) return;
            using var token = new SafeAccessTokenHandle(roh);
            if (Process.GetProcessesByName("BriveTia").Any(p => p.SessionId == sitzung)) return;
            string exe = Application.ExecutablePath;
            var si = new Startinfo { cb = Marshal.SizeOf<Startinfo>(), desktop = @"winsta0\default" };
            if (CreateProcessAsUser(roh, null, $"\"{exe}\" --tray", IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out var pi))
            {
                new SafeAccessTokenHandle(pi.prozess).Dispose();   // Handles schließen
                new SafeAccessTokenHandle(pi.faden).Dispose();
            }
        }
        catch (Exception e) { Start.Protokoll("Dienst: " + e.Message); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Startinfo
    {
        public int cb;
        public string? reserviert, desktop, titel;
        public int x, y, breite, hoehe, spalten, zeilen, farbe, flags;
        public short anzeigen, reserviert2;
        public IntPtr reserviert3, eingabe, ausgabe, fehler;
    }
    struct Prozessinfo { public IntPtr prozess, faden; public int prozessId, fadenId; }

    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint sitzung, out IntPtr token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessAsUser(IntPtr token, string? anwendung, string befehl, IntPtr prozessAttr, IntPtr fadenAttr,
        bool erben, uint flags, IntPtr umgebung, string? ordner, ref Startinfo si, out Prozessinfo pi);
}
