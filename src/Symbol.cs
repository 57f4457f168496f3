/*
 * Builds the program icon from the embedded ui/symbol.ico at the system's large or small icon
 * size, and resets a form's icon when display settings change.
 */
using Microsoft.Win32;

namespace BriveTia;

// Programmsymbol aus der eingebetteten ui/symbol.ico
static class Symbol
{
    static Icon Laden(Size groesse)
    {
        using var s = typeof(Symbol).Assembly.GetManifestResourceStream("ui/symbol.ico")!;
        return new Icon(s, groesse);
    }
    public static Icon Gross() => Laden(SystemInformation.IconSize);
    public static Icon Klein() => Laden(SystemInformation.SmallIconSize);

    // nach geänderter Anzeige (DPI, Bildschirm) das Symbol neu setzen
    public static void Beobachten(Form form)
    {
        EventHandler neu = (_, _) => { try { form.BeginInvoke(new Action(() => form.Icon = Gross())); } catch { } };
        SystemEvents.DisplaySettingsChanged += neu;
        // SystemEvents is static, so without this unsubscription it would keep the closed form
        // alive.
        form.FormClosed += (_, _) => SystemEvents.DisplaySettingsChanged -= neu;
    }
}
