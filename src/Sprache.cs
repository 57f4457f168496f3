/*
 * Lists the names of winmm wave input and output devices in device-index order, so entry i of the
 * result belongs to device i.
 */
using System.Runtime.InteropServices;

namespace BriveTia;

// Audiogeräte aus winmm für die Auswahl von Mikrofon und Lautsprecher
static class Sprache
{
    /// <summary>
    /// Sequential Unicode layout with the name as an inline 32-character buffer, which the winmm
    /// capability calls fill in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Faehigkeiten
    {
        public ushort hersteller, produkt;
        public uint treiber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name;
        public uint formate;
        public ushort kanaele, reserviert;
        public uint unterstuetzt;
    }

    public static string[] Mikrofone() => Namen(waveInGetNumDevs(), waveInGetDevCaps);
    public static string[] Lautsprecher() => Namen(waveOutGetNumDevs(), waveOutGetDevCaps);

    delegate int Abfrage(IntPtr geraet, ref Faehigkeiten f, int groesse);
    static string[] Namen(int anzahl, Abfrage abfrage) => Enumerable.Range(0, anzahl).Select(i =>
    {
        var f = new Faehigkeiten();
        // A nonzero return is an error code; such a device is listed as ? so that the indexes stay
        // aligned.
        return abfrage((IntPtr)i, ref f, Marshal.SizeOf(f)) == 0 ? f.name : "?";
    }).ToArray();

    [DllImport("winmm.dll")] static extern int waveInGetNumDevs();
    [DllImport("winmm.dll")] static extern int waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int waveInGetDevCaps(IntPtr geraet, ref Faehigkeiten f, int groesse);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int waveOutGetDevCaps(IntPtr geraet, ref Faehigkeiten f, int groesse);
}
