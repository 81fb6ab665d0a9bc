using TowBill.Models;

namespace TowBill.Ui;

public static class PhotoHelper
{
    /// <summary>The stored path of the first photo whose file is still there, or null.</summary>
    public static string? FirstPhotoPath(IEnumerable<CaseDocument> photos) =>
        photos.Select(p => p.StoredPath).FirstOrDefault(File.Exists);

    /// <summary>
    /// The image scaled to fit inside width × height, keeping its proportions; null when the file
    /// can't be read as an image. The file is not left locked.
    /// </summary>
    public static Image? LoadFitted(string path, int width, int height)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var source = Image.FromStream(stream);
            var scale = Math.Min((double)width / source.Width, (double)height / source.Height);
            var w = Math.Max(1, (int)(source.Width * scale));
            var h = Math.Max(1, (int)(source.Height * scale));
            var fitted = new Bitmap(w, h);
            using var g = Graphics.FromImage(fitted);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, w, h);
            return fitted;
        }
        catch
        {
            return null;
        }
    }

    public static Image Placeholder(int width, int height)
    {
        var bmp = new Bitmap(width, height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(226, 232, 240));
        using var font = Theme.FontUi(10f);
        using var brush = new SolidBrush(Theme.TextMuted);
        var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("No photo", font, brush, new RectangleF(0, 0, width, height), format);
        return bmp;
    }
}
