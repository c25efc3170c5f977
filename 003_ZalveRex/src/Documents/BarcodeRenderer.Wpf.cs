/*
 * Draws a one-dimensional code and a QR code as vector WPF images: each dark module becomes a
 * rectangle one unit wide over a white rectangle that covers the whole code. Because the drawing
 * is vector geometry, it stays crisp at any size the screen gives it. Each image is frozen before
 * it is returned, so it is read-only and can be shared across threads.
 */
using System.Windows.Media;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ZalveRex.Documents;

/// <summary>The codes as WPF images, for the screens.</summary>
public static partial class BarcodeRenderer
{
    /// <summary>
    /// The image is as many units wide as the row has entries and height units tall; a 95-entry row
    /// at the default height gives a 95×60 drawing that the screen then stretches.
    /// </summary>
    public static ImageSource ToImage(string code, double height = 60)
    {
        bool[] row = Modules(code);
        var bars = new GeometryGroup();
        for (int x = 0; x < row.Length; x++)
            if (row[x]) bars.Children.Add(new RectangleGeometry(new System.Windows.Rect(x, 0, 1, height)));

        var group = new DrawingGroup();
        // Without this background, gaps between bars would be transparent rather than white.
        group.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new System.Windows.Rect(0, 0, row.Length, height))));
        group.Children.Add(new GeometryDrawing(Brushes.Black, null, bars));

        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>Text as a QR code. Medium correction, drawn as crisp
    /// squares.</summary>
    public static ImageSource QrToImage(string text)
    {
        // A margin of 2 puts a quiet zone two modules wide around the code, and UTF-8 lets
        // non-ASCII text be encoded.
        var hints = new System.Collections.Generic.Dictionary<ZXing.EncodeHintType, object>
        {
            [ZXing.EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M,
            [ZXing.EncodeHintType.MARGIN] = 2,
            [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8",
        };
        // Asking for width and height 0 makes ZXing return the matrix at its natural size, one bit
        // per module including the margin, so each cell maps to one unit square below.
        BitMatrix code = new QRCodeWriter().encode(
            text, ZXing.BarcodeFormat.QR_CODE, 0, 0, hints);

        var cells = new GeometryGroup();
        for (int y = 0; y < code.Height; y++)
            for (int x = 0; x < code.Width; x++)
                if (code[x, y])
                    cells.Children.Add(new RectangleGeometry(new System.Windows.Rect(x, y, 1, 1)));

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new System.Windows.Rect(0, 0, code.Width, code.Height))));
        group.Children.Add(new GeometryDrawing(Brushes.Black, null, cells));

        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
