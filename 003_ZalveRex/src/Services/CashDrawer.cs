/*
 * Sends a five-byte ESC/POS pulse to the receipt printer as a raw print job through the Windows
 * spooler. The steps are: open the printer, start a RAW document and a page, write the bytes, then
 * end the page and the document and close the printer, in reverse order. Failures come back as a
 * message string instead of an exception, and null means every byte was written.
 */
using System.Runtime.InteropServices;

namespace ZalveRex.Services;

/// <summary>
/// Opens the cash drawer that hangs off the receipt printer, with the ESC/POS drawer pulse sent
/// straight to the printer (no driver page).
/// </summary>
public static class CashDrawer
{
    // ESC p 0 25 250: pulse pin 2 for 50 ms on, 500 ms off.
    private static readonly byte[] Pulse = [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>Null when the pulse was sent; otherwise why not.</summary>
    public static string? Open(string? printer)
    {
        // A blank name is caught here, before any spooler call is made.
        if (string.IsNullOrWhiteSpace(printer)) return "no receipt printer is chosen.";
        // The handle is valid only when OpenPrinter succeeds, so this is the one exit that skips
        // ClosePrinter.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) return $"the printer \"{printer}\" was not found.";
        try
        {
            // The RAW data type makes the spooler pass the bytes to the port unchanged, so the
            // printer itself acts on the escape codes.
            var doc = new DocInfo { Name = "Cash drawer", DataType = "RAW" };
            // Returning here still runs ClosePrinter, but not EndDocPrinter, because no document
            // was started.
            if (!StartDocPrinter(handle, 1, doc)) return "the printer did not take the job.";
            try
            {
                StartPagePrinter(handle);
                // A write that succeeds but reports fewer than all five bytes counts as a failure.
                var sent = WritePrinter(handle, Pulse, Pulse.Length, out var written) && written == Pulse.Length;
                EndPagePrinter(handle);
                return sent ? null : "the printer did not take the pulse.";
            }
            finally { EndDocPrinter(handle); }
        }
        catch (Exception ex) { return ex.Message; }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// The fields are laid out in the order of the spooler's level-1 document info: name, output
    /// file, data type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name = "";
        /// <summary>
        /// Left null, so the job goes to the printer's port rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
}
