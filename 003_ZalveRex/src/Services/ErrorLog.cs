using System.IO;
using System.Net.Http;
using System.Windows;

namespace ZalveRex.Services;

/// <summary>
/// Appends desktop failures to a local log file so problems like a crash or a feature that never
/// responds can be diagnosed - and confined, rather than taking the whole window down with them.
/// </summary>
public static class ErrorLog
{
    /// <summary>
    /// Serializes writers so entries from concurrent failures never interleave inside the one file.
    /// </summary>
    private static readonly object Gate = new();
    private static DateTime _lastShown = DateTime.MinValue;

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Daltano", "logs", "desktop-errors.log");

    public static void Write(string where, Exception error)
    {
        try
        {
            lock (Gate)
            {
                // Creates the logs folder on first use; this is a no-op when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past 2,000,000 bytes the whole log is deleted rather than trimmed, so the next
                // entry starts a fresh file and older history is lost.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2_000_000) File.Delete(FilePath);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {error}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch { /* logging must never crash the app it is logging for */ }
    }

    /// <summary>
    /// Tell the cashier at most once every few seconds - a slow server can fault several requests
    /// at once, and a window full of identical popups is worse than one message.
    /// </summary>
    public static void Show(Exception error)
    {
        // Errors within 3 seconds of the last popup are dropped silently, so anything that must be
        // recorded has to go through Write first.
        if (DateTime.Now - _lastShown < TimeSpan.FromSeconds(3)) return;
        _lastShown = DateTime.Now;
        // Server-reported failures keep their own text, while transport faults and timeouts get a
        // fixed plain wording.
        var message = error is ApiRequestException a ? a.Message
            : error is HttpRequestException ? "The server could not be reached."
            : error is TaskCanceledException ? "The server took too long to respond."
            : error.Message;
        MessageBox.Show(
            $"Something went wrong:\n\n{message}\n\nThe app keeps running; try again. Details are saved in {FilePath}.",
            "ZalveRex", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
