/*
 * Captures the primary screen and encodes it as JPEG at a given quality, and creates the
 * screenshot folder under Pictures on demand.
 */
using System.Drawing.Imaging;

namespace BriveTia;

// Bildschirmbilder als JPEG und der Ordner für Screenshots
static class Uebertragung
{
    /// <summary>
    /// Looked up once; First throws if no JPEG encoder is installed.
    /// </summary>
    static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public static byte[] Bildschirm(int qualitaet)
    {
        var b = Screen.PrimaryScreen!.Bounds;
        using var bild = new Bitmap(b.Width, b.Height);
        using (var g = Graphics.FromImage(bild)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
        using var p = new EncoderParameters(1);
        // Quality uses the encoder's 0–100 scale and is passed as long to match this constructor.
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)qualitaet);
        using var m = new MemoryStream();
        bild.Save(m, Jpeg, p);
        return m.ToArray();
    }

    public static string Screenshotordner()
    {
        string o = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BriveTia Screenshots");
        Directory.CreateDirectory(o);
        return o;
    }
}
