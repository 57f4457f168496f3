using Microsoft.Win32;

namespace BriveTia;

// Start mit Windows über HKCU\...\Run
static class Autostart
{
    const string Schluessel = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "BriveTia Client";

    static string? Wert()
    {
        using var k = Registry.CurrentUser.OpenSubKey(Schluessel);
        return k?.GetValue(Name) as string;
    }

    public static bool An() => Wert() != null;
    public static bool MitFenster() => Wert() is string w && !w.EndsWith(" --tray");

    public static void Setzen(bool an, bool mitFenster)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Schluessel);
        if (an) k.SetValue(Name, "\"" + Application.ExecutablePath + "\"" + (mitFenster ? "" : " --tray"));
        else k.DeleteValue(Name, false);
    }
}
