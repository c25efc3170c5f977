/*
 * Previews a QuestPDF document by rasterising its pages to PNG on a background thread and listing
 * the images, then lets the user save, print or open it as a PDF. The document is generated afresh
 * for each of these actions. Only the temporary PDF used by Open is kept, under one path per
 * window, and it is deleted when the window closes. Status text and message boxes, not exceptions,
 * report how each action went.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using IOPath = System.IO.Path;

namespace ZalveRex.Views;

// Shows a document exactly as it prints, then offers print/save/open.
// QuestPDF has no viewer of its own, so we rasterise each page and display the images.
public partial class DocumentPreviewWindow : Window
{
    private readonly IDocument _document;
    private readonly string _suggestedFileName;
    /// <summary>
    /// Set on the first Open and reused afterwards, so repeated opens share one file; it stays null
    /// until then, which TryDelete accepts.
    /// </summary>
    private string? _tempPdfPath;

    public DocumentPreviewWindow(IDocument document, string title, string suggestedFileName)
    {
        InitializeComponent();
        _document = document;
        _suggestedFileName = suggestedFileName;
        Title = title;

        // Rendering waits for Loaded so the window appears first and can show its status text
        // while the pages are produced.
        Loaded += async (_, _) => await RenderAsync();
        Closed += (_, _) => TryDelete(_tempPdfPath);
    }

    private async Task RenderAsync()
    {
        StatusText.Text = "Preparing preview...";
        try
        {
            // Page generation runs off the UI thread; the conversion to images below runs after
            // the await, back on the UI thread that owns PagesList.
            var pages = await Task.Run(() => _document
                .GenerateImages(new ImageGenerationSettings { RasterDpi = 110 })
                .ToList());

            PagesList.ItemsSource = pages.Select(ToImage).ToList();
            StatusText.Text = pages.Count == 1 ? "1 page" : $"{pages.Count} pages";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not create the document: " + ex.Message;
        }
    }

    private static BitmapImage ToImage(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad makes the image read the whole stream during EndInit, which is what allows the
        // using declaration to dispose the stream when this method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();   // readable from any thread, and lighter to keep
        return image;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = _suggestedFileName,
            Filter = "PDF files (*.pdf)|*.pdf",
            DefaultExt = ".pdf"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Writes the PDF straight to the chosen path; on failure the status text is left as it
            // was and a message box shows the error.
            _document.GeneratePdf(dialog.FileName);
            StatusText.Text = "Saved to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the PDF.\n\n" + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the job was sent; any other value is the text explaining why it was
        // not.
        var problem = Services.DocumentPrinter.PrintWithDialog(_document, Title, this);
        StatusText.Text = problem == null ? "Sent to the printer." : "Did not print: " + problem;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var path = CreateTempPdf();
        if (path != null) Open(path);
    }

    private void Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "No PDF viewer is installed, so the document can't be opened or printed. " +
                "Use Save PDF instead.\n\n" + ex.Message,
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private string? CreateTempPdf()
    {
        try
        {
            // The GUID prefix keeps names unique between windows, while the file name still ends
            // with the suggested name.
            _tempPdfPath ??= IOPath.Combine(IOPath.GetTempPath(),
                $"{Guid.NewGuid():N}-{_suggestedFileName}");
            // A file left by an earlier Open is reused as it is rather than generated again.
            if (!File.Exists(_tempPdfPath)) _document.GeneratePdf(_tempPdfPath);
            return _tempPdfPath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not create the PDF.\n\n" + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    private static void TryDelete(string? path)
    {
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { }              // still open in another program; harmless
        catch (UnauthorizedAccessException) { }
    }
}
