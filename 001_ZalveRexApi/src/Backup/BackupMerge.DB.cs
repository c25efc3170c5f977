/*
 * Reads the live PostgreSQL schema of the public schema from the catalogs: the copyable columns of
 * each table, each table's primary key, its foreign keys and its unique indexes. Each method runs
 * one query on the connection it is given and reads every row into records. RunAsync calls these
 * on the live database for keys and on both databases for columns, so only the columns the two
 * share get copied.
 */
namespace ZalveRex.Api.Backup;

using Npgsql;

public static partial class BackupMerge
{
    /// <summary>The same places a database's own unique codes are worked out
    /// from, and the same foreign keys its own integrity is.</summary>
    private static async Task<Dictionary<string, List<Column>>> ColumnsAsync(NpgsqlConnection conn)
    {
        // Keyed by table name. Each list is in ordinal_position order because the query sorts by
        // table and then by position. Generated columns are left out.
        var result = new Dictionary<string, List<Column>>();
        await using var cmd = new NpgsqlCommand(
            "SELECT table_name, column_name, udt_name, is_nullable = 'YES', is_identity = 'YES' " +
            "FROM information_schema.columns WHERE table_schema = 'public' AND is_generated = 'NEVER' " +
            "ORDER BY table_name, ordinal_position", conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string table = reader.GetString(0);
            // The first row seen for a table creates its list.
            if (!result.TryGetValue(table, out var cols)) result[table] = cols = [];
            // The two flags come from comparisons in the SQL, so each one is true only when the
            // catalog says 'YES'.
            cols.Add(new Column(reader.GetString(1), reader.GetString(2), reader.GetBoolean(3), reader.GetBoolean(4)));
        }
        return result;
    }

    private static async Task<Dictionary<string, string[]>> PrimaryKeysAsync(NpgsqlConnection conn)
    {
        var result = new Dictionary<string, string[]>();
        // The key columns are unnested WITH ORDINALITY so that a composite key keeps its
        // constraint order rather than attribute-number order.
        await using var cmd = new NpgsqlCommand(
            "SELECT t.relname, array(SELECT a.attname::text FROM unnest(c.conkey) WITH ORDINALITY k(n, o) " +
            "  JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = k.n ORDER BY k.o) " +
            "FROM pg_constraint c JOIN pg_class t ON t.oid = c.conrelid JOIN pg_namespace ns ON ns.oid = t.relnamespace " +
            "WHERE c.contype = 'p' AND ns.nspname = 'public'", conn);
        // This gives one entry per table. A table without a primary key gets no entry, and
        // RunAsync then skips it.
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) result[reader.GetString(0)] = reader.GetFieldValue<string[]>(1);
        return result;
    }

    private static async Task<List<ForeignKey>> ForeignKeysAsync(NpgsqlConnection conn)
    {
        var result = new List<ForeignKey>();
        // The child and parent column arrays are read in the same ordinal order, so Columns[i]
        // pairs with ParentColumns[i]. The merge joins them pairwise.
        await using var cmd = new NpgsqlCommand(
            "SELECT t.relname, p.relname, " +
            "  array(SELECT a.attname::text FROM unnest(c.conkey) WITH ORDINALITY k(n, o) JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = k.n ORDER BY k.o), " +
            "  array(SELECT a.attname::text FROM unnest(c.confkey) WITH ORDINALITY k(n, o) JOIN pg_attribute a ON a.attrelid = c.confrelid AND a.attnum = k.n ORDER BY k.o) " +
            "FROM pg_constraint c JOIN pg_class t ON t.oid = c.conrelid JOIN pg_class p ON p.oid = c.confrelid JOIN pg_namespace ns ON ns.oid = t.relnamespace " +
            "WHERE c.contype = 'f' AND ns.nspname = 'public'", conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        // Each constraint gives one entry, so two foreign keys from one table to the same parent
        // give two entries.
        while (await reader.ReadAsync())
            result.Add(new ForeignKey(reader.GetString(0), reader.GetString(1), reader.GetFieldValue<string[]>(2), reader.GetFieldValue<string[]>(3)));
        return result;
    }

    private static async Task<List<UniqueKey>> UniqueKeysAsync(NpgsqlConnection conn)
    {
        var result = new List<UniqueKey>();
        // Unique indexes other than the primary key are included. Expression indexes are excluded,
        // because their columns can't be compared directly.
        await using var cmd = new NpgsqlCommand(
            "SELECT t.relname, array(SELECT a.attname::text FROM unnest(ix.indkey::int2[]) WITH ORDINALITY k(n, o) " +
            "  JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = k.n ORDER BY k.o) " +
            "FROM pg_index ix JOIN pg_class t ON t.oid = ix.indrelid JOIN pg_namespace ns ON ns.oid = t.relnamespace " +
            "WHERE ns.nspname = 'public' AND ix.indisunique AND NOT ix.indisprimary AND ix.indexprs IS NULL", conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) result.Add(new UniqueKey(reader.GetString(0), reader.GetFieldValue<string[]>(1)));
        return result;
    }
}
