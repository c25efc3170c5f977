using System.Globalization;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ZalveRex.Documents;

/// <summary>
/// Renders a code as crisp vector artwork.
/// The WPF images are in BarcodeRenderer.Wpf.cs, so this part builds without WPF.
/// </summary>
public static partial class BarcodeRenderer
{
    // A valid EAN-13 is drawn as EAN-13, anything else as Code 128.
    private static bool[] Modules(string code)
    {
        // Both writers get zero width and height, so each module comes out one unit wide and the
        // row length equals the module count with no quiet zone.
        BitMatrix matrix = Services.Ean13.IsValid(code)
            ? new EAN13Writer().encode(code, ZXing.BarcodeFormat.EAN_13, 0, 1)
            : new Code128Writer().encode(code, ZXing.BarcodeFormat.CODE_128, 0, 1);
        // A one-dimensional code has the same value down every row, so only row 0 is read; true
        // means a dark bar.
        var modules = new bool[matrix.Width];
        for (int x = 0; x < matrix.Width; x++)
            modules[x] = matrix[x, 0];
        return modules;
    }

    /// <summary>Code 128 accepts most printable keyboard text.</summary>
    public static bool CanRender(string code) =>
        !string.IsNullOrWhiteSpace(code) && code.Length <= 40 &&
        code.All(c => c >= 32 && c < 127);

    /// <summary>The same code as a self-contained SVG element fragment.</summary>
    public static string QrToSvg(string text)
    {
        // Medium correction and UTF-8 match the WPF version; only the margin differs, being one
        // module here.
        var hints = new System.Collections.Generic.Dictionary<ZXing.EncodeHintType, object>
        {
            [ZXing.EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M,
            [ZXing.EncodeHintType.MARGIN] = 1,
            [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8",
        };
        BitMatrix code = new QRCodeWriter().encode(
            text, ZXing.BarcodeFormat.QR_CODE, 0, 0, hints);

        // Shape-rendering crisp keeps the squares square when scaled by a
        // printer driver instead of anti-aliased.
        var s = new System.Text.StringBuilder();
        // Invariant culture keeps the numbers as plain digits whatever the till's regional
        // settings.
        s.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {code.Width} {code.Height}\"" +
                 $" shape-rendering=\"crispEdges\">");
        // The white rectangle comes first so the dark cells drawn after it sit on top of it.
        s.Append(CultureInfo.InvariantCulture, $"<rect width=\"{code.Width}\" height=\"{code.Height}\" fill=\"#fff\"/>");
        for (int y = 0; y < code.Height; y++)
            for (int x = 0; x < code.Width; x++)
                if (code[x, y]) s.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y}\" width=\"1\" height=\"1\"/>");
        s.Append("</svg>");
        return s.ToString();
    }

    /// <summary>
    /// The same code as a self-contained SVG element fragment, for embedding
    /// straight into markup.
    /// </summary>
    public static string ToSvg(string code, int height = 50)
    {
        // This is a self-contained SVG element fragment with no background rectangle, so gaps show
        // whatever lies beneath.
        bool[] row = Modules(code);
        var s = new System.Text.StringBuilder();
        // With preserveAspectRatio set to none the bars stretch to fill any box; a 95-module row
        // at height 50 can fill a wide, short slot.
        s.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {row.Length} {height}\"" +
                 $" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\">");
        for (int x = 0; x < row.Length; x++)
            if (row[x]) s.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"0\" width=\"1\" height=\"{height}\"/>");
        s.Append("</svg>");
        return s.ToString();
    }
}
