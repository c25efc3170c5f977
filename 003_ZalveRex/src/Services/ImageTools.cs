using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalveRex.Services;

/// <summary>Reads pictures and makes the sizes the service keeps for a product.</summary>
public static class ImageTools
{
    /// <summary>Decodes the bytes into a frozen picture; throws when they are not a picture.</summary>
    public static BitmapImage ToBitmap(byte[] bytes)
    {
        var image = new BitmapImage();
        // The stream is disposed on return; OnLoad has decoded it fully during EndInit.
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The picture at most 1200 px and its thumbnail at most 300 px on the long side, both JPEG
    /// (the service takes up to 2 MB and 200 KB).
    /// </summary>
    public static (byte[] Full, byte[] Thumbnail) PrepareForUpload(string path)
    {
        var source = ToBitmap(File.ReadAllBytes(path));
        return (Jpeg(source, 1200, 85), Jpeg(source, 300, 80));
    }

    private static byte[] Jpeg(BitmapSource source, int longSide, int quality)
    {
        var scale = Math.Min(1.0, longSide / (double)Math.Max(source.PixelWidth, source.PixelHeight));
        BitmapSource sized = scale < 1.0 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source;
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(sized));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
