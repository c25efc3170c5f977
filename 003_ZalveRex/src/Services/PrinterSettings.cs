using System;
using System.IO;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>
/// Which printer each station's tickets go to: ReceiptPrinter for this
/// till, Bar/Kitchen for the stations, by name as Windows spells it.
/// </summary>
public sealed class PrinterSettings
{
	public string? ReceiptPrinter { get; set; }

	public int PaperWidthMm { get; set; } = 80;
	public int TearOffMm { get; set; } = 15;
	public bool AutoPrintReceipt { get; set; } = true;

	/// <summary>Open the till's cash drawer after a cash sale.</summary>
	public bool OpenDrawerOnCash { get; set; }

	public string? BarPrinter { get; set; }
	public string? KitchenPrinter { get; set; }

	/// <summary>A station's printer, or null when none is set.</summary>
	public string? PrinterFor(string station) => station switch
	{
		"Bar" => BarPrinter,
		"Kitchen" => KitchenPrinter,
		_ => null,
	};

	private static string FilePath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"ZalveRex", "printers.json");

	public static PrinterSettings Load()
	{
		try
		{
			// A missing, empty or unreadable file gives defaults rather than failing startup.
			return File.Exists(FilePath)
				? JsonSerializer.Deserialize<PrinterSettings>(File.ReadAllText(FilePath)) ?? new()
				: new();
		}
		catch (Exception)
		{
			return new();
		}
	}

	public void Save()
	{
		// The folder may not exist on first save.
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		// Serialises public properties only; FilePath is static and not written.
		File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
	}
}
