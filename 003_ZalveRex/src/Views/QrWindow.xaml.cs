using System.Windows;
using ZalveRex.Documents;

namespace ZalveRex.Views;

/// <summary>A QR code to scan with a phone, with a title, an intro and a footnote.</summary>
public partial class QrWindow : Window
{
    public QrWindow(string title, string intro, string qrText, string footnote)
    {
        InitializeComponent();
        Title = title;
        IntroText.Text = intro;
        QrImage.Source = BarcodeRenderer.QrToImage(qrText);
        FootnoteText.Text = footnote;
    }
}
