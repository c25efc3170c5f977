/*
 * Decides once whether this computer is a till by reading the role from a JSON file under the
 * common application data folder; any missing file or read or parse failure means not a till.
 */
using System.IO;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>
/// Which job this computer does, from %ProgramData%\Daltano\client.json.
/// </summary>
public static class ComputerRole
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Daltano", "client.json");

    private static bool ReadIsTill()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }
            using var json = JsonDocument.Parse(File.ReadAllText(FilePath));
            // The role must be a JSON string equal to Till ignoring case; a null value gives
            // false, and a non-string value throws and is caught below.
            return json.RootElement.TryGetProperty("role", out var role)
                && string.Equals(role.GetString(), "Till", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Read once, on first use.</summary>
    public static bool IsTill { get; } = ReadIsTill();
}
