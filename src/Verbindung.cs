/*
 * Frames packets on a stream as two length-prefixed strings, an Int32 length and that many bytes.
 * Writes are serialized with a lock so several threads can send at once, while reading assumes a
 * single reader.
 */
namespace BriveTia;

// Pakete zwischen zwei Clients: Art, Text, Länge, Bytes
sealed class Verbindung : IDisposable
{
    readonly Stream strom;
    readonly BinaryReader leser;
    readonly BinaryWriter schreiber;
    public bool UeberServer { get; }

    public Verbindung(Stream strom, bool ueberServer = false)
    {
        this.strom = strom;
        UeberServer = ueberServer;
        leser = new BinaryReader(strom);
        schreiber = new BinaryWriter(strom);
    }

    public void Senden(string art, string text, byte[]? daten = null)
    {
        lock (schreiber)
        {
            schreiber.Write(art);
            schreiber.Write(text);
            // Without data, a length of 0 is written, so a null payload arrives as an empty array.
            schreiber.Write(daten?.Length ?? 0);
            if (daten != null) schreiber.Write(daten);
            schreiber.Flush();
        }
    }

    public (string art, string text, byte[] daten) Lesen()
    {
        string art = leser.ReadString(), text = leser.ReadString();
        int laenge = leser.ReadInt32();
        var daten = leser.ReadBytes(laenge);
        // ReadBytes returns fewer bytes at end of stream; throwing here makes reader loops stop
        // instead of handling a truncated packet.
        if (daten.Length < laenge) throw new EndOfStreamException();
        return (art, text, daten);
    }

    public void Dispose() { try { strom.Dispose(); } catch { } }
}
