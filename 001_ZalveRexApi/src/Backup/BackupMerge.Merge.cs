namespace ZalveRex.Api.Backup;

using Npgsql;

public static partial class BackupMerge
{
    private static async Task<int> Exec(NpgsqlConnection conn, string sql)
    {
        // A whole table goes through one statement, so the timeout is ten minutes, not the usual
        // short default.
        await using var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 600 };
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>A table's or column's name in quotes, with any quote inside it
    /// doubled.</summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
