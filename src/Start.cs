/*
 * Entry point: handles the service switches, allows only one instance through a named event, and
 * otherwise runs the main window. It also appends timestamped lines to the log files in the data
 * folder.
 */
using System.ServiceProcess;

namespace BriveTia;

static class Start
{
    public static readonly string Ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriveTia Client");

    [STAThread]
    static void Main(string[] args)
    {
        Directory.CreateDirectory(Ordner);
        // Dienst: einrichten, entfernen (beides mit Adminrechten) oder als Dienst laufen
        if (args.Contains("--dienst-an") || args.Contains("--dienst-aus")) { Environment.Exit(Dienst.Einrichten(args.Contains("--dienst-an"))); return; }
        if (args.Contains("--dienst")) { ServiceBase.Run(new Dienst()); return; }
        // nur eine Instanz: ein weiterer Start weckt die laufende
        var wecker = new EventWaitHandle(false, EventResetMode.AutoReset, "BriveTia Client", out bool neu);
        // With --neustart, a start waits up to 40 × 250 ms = 10 s for the old instance to release
        // the event. Without that switch, a second start only signals the first and exits.
        for (int i = 0; !neu && args.Contains("--neustart") && i < 40; i++)
        {
            wecker.Dispose();
            Thread.Sleep(250);
            wecker = new EventWaitHandle(false, EventResetMode.AutoReset, "BriveTia Client", out neu);
        }
        // The running instance holds the event and is woken by Set; the winning instance passes
        // its handle on to the main window.
        if (!neu) { wecker.Set(); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Hauptfenster(Ordner, wecker, args.Contains("--tray")));
    }

    public static void Protokoll(string text) => Anhaengen("fehler.log", text);
    public static void Sitzungslog(string text) => Anhaengen("sitzungen.log", text);
    static void Anhaengen(string datei, string text)
    {
        // Logging failures are swallowed, so writing a log line never breaks the caller.
        try { File.AppendAllText(Path.Combine(Ordner, datei), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine); }
        catch { }
    }
}
