using ZalveRex.Documents;
using ZalveRex.Services;
using SWMedia = System.Windows.Media;

namespace ZalveRex.ViewModels;

/// <summary>
/// One place on the QR page's sheet, with its code.
/// </summary>
public sealed class QrPlaceRow
{
    /// <summary>Rendered once, when the row is made, not on
    /// every render.</summary>
    public SWMedia.ImageSource Qr { get; }

    /// <summary>All selected at first.</summary>
    public bool IsSelected { get; set; } = true;

    /// <summary>
    /// The code is drawn once here from the place's URL and reused for the life of the row.
    /// </summary>
    public QrPlaceRow(QrPlaceDto place)
    {
        Place = place;
        Qr = BarcodeRenderer.QrToImage(place.Url);
    }

    public QrPlaceDto Place { get; }
}
