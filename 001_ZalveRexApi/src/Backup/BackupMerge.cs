namespace ZalveRex.Api.Backup;

using Npgsql;

/// <summary>
/// The second way a backup is used - bringing part of one DaltaNo computer to
/// another. Where restoring (BackupStorage.cs) copies the whole database, this
/// copies only the things the user picks: pics from another shop's till, a
/// branch's stock, the bar's drinks and choices.
///
/// It is COPYING, not deleting. The latest-version-only rule (see the comment in
/// Program.cs by save_point) is untouched - that is about losing history the user
/// didn't agree to lose, and bringing things over deletes nothing. Anything the
/// user should never see twice is worked out by a constraint the database itself
/// already has: codes and barcodes are unique, two sales can't
/// both get invoice number 104. So a clash gets a number that's genuinely free
/// here, and a row that exists already is matched rather than added twice.
/// </summary>
public static partial class BackupMerge
{
    /// <summary>
    /// What you can ask for. Ticking a group adds what it needs, and on the
    /// other computer whatever that needs itself - done in BackupPage.
    /// </summary>
    public static readonly IReadOnlyList<BackupGroup> Groups =
    [
        new("products", "Products and categories",
            "Categories, products, prices, barcodes, part numbers, pictures.", []),
        new("shops", "Shops", "The shops or branches.", []),
        new("stock", "Stock", "Stock counts and movements, batches and expiry dates.",
            ["products", "shops"]),
        new("customers", "Customers", "Customers, their vehicles and what they owe.", []),
        new("suppliers", "Suppliers and purchases", "Suppliers, purchases and payments to them.",
            ["products", "shops", "stock"]),
        new("users", "Users", "Users, positions and permissions.", ["shops"]),
        new("barsetup", "Bar setup", "Tables, rooms, happy hours, serving points, rewards.",
            ["products"]),
        new("sales", "Sales history",
            "Sales, payments, returns, quotations, job cards, tabs.",
            ["products", "shops", "stock", "customers", "users", "barsetup"]),
    ];

    /// <summary>
    /// What has to come along with what you ticked, so the copy makes sense. A
    /// due payment with no sale behind it is no good to anyone.
    /// </summary>
    public static IReadOnlyList<string> WithRequired(IEnumerable<string> keys)
    {
        // Case is ignored, so "Sales" and "sales" are the same tick; the set also stops a group
        // from being added twice when two groups need it.
        var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A stack, not recursion: requirements of requirements are followed until nothing new
        // turns up, so "sales" pulls in all six groups it names.
        var work = new Stack<string>(keys);
        while (work.Count > 0)
        {
            var key = work.Pop();
            var group = Groups.FirstOrDefault(g => string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase));
            // An unknown key is dropped without complaint, and one already chosen is not walked
            // again, so a loop between groups cannot run forever.
            if (group == null || !chosen.Add(group.Key)) continue;
            foreach (var need in group.Requires) work.Push(need);
        }
        // In the order they are offered, so the list reads the same every time.
        return Groups.Where(g => chosen.Contains(g.Key)).Select(g => g.Key).ToList();
    }

    /// <summary>Every table, grouped. The order inside a group is
    /// worked out from the database's own foreign keys, not from this list.</summary>
    private static readonly Dictionary<string, string[]> Tables = new()
    {
        ["products"] = [
            "tax_categories", "categories", "products", "product_images", "auto_part_details",
            "auto_part_fitments", "vehicle_makes", "vehicle_models", "pharmacy_details",
            "bar_choice_groups", "bar_choice_options", "bar_product_choice_groups",
            "bar_stock_links", "bar_category_stations",
        ],
        ["shops"] = ["shops"],
        ["stock"] = ["stock_movements", "product_batches", "floor_reports"],
        ["customers"] = ["customers", "customer_vehicles"],
        ["suppliers"] = ["suppliers", "purchases", "purchase_lines", "supplier_payments"],
        ["users"] = ["staff_positions", "users", "permission_grants"],
        ["barsetup"] = ["bar_tables", "bar_rooms", "bar_happy_hours", "bar_serving_points",
                        "bar_staff_points", "bar_rewards"],
        ["sales"] = ["sales", "sale_lines", "sale_payments", "sale_prescriptions",
                     "sale_returns", "sale_return_lines", "quotations", "quotation_lines",
                     "job_cards", "job_card_lines", "mobile_money_requests",
                     "bar_tabs", "bar_tab_lines", "bar_kitchen_orders", "bar_kitchen_order_lines",
                     "bar_room_bookings", "bar_reward_redemptions", "staff_handovers", "staff_tips"],
    };

    /// <summary>
    /// Never copied. This computer's users, settings, licence and place in the
    /// numbering don't belong to another one, and the fiscal part is the same
    /// one per branch by law, not two per computer.
    /// </summary>
    private static readonly HashSet<string> Never = new(StringComparer.Ordinal)
    {
        "__EFMigrationsHistory", "business_settings", "licence_state", "tills", "user_sessions",
        "sales_phones", "sales_phone_users", "phone_sales_permits", "bar_qr_order_staff",
        "fiscal_settings", "fiscal_codes", "fiscal_item_classes", "fiscal_shop_branches",
        "fiscal_tax_codes", "fiscal_items", "fiscal_documents",
    };

    private sealed record Column(string Name, string Type, bool Nullable, bool Identity);

    private sealed record ForeignKey(string Child, string Parent, string[] Columns, string[] ParentColumns);

    private sealed record UniqueKey(string Table, string[] Columns);

    /// <summary>
    /// Copies the chosen groups from <paramref name="source"/> - a second live
    /// computer, or one restored into a scratch database - into
    /// <paramref name="live"/>, as one transaction, and says what was added.
    /// </summary>
    public static async Task<string> RunAsync(NpgsqlConnection live, NpgsqlConnection source,
        IReadOnlyList<string> groupKeys, ILogger log)
    {
        // Structure is read from the live side, because rows must fit here; the source's columns
        // only limit which of those can be filled.
        var chosen = WithRequired(groupKeys);
        var columns = await ColumnsAsync(live);
        var sourceColumns = await ColumnsAsync(source);
        var primaryKeys = await PrimaryKeysAsync(live);
        var foreignKeys = await ForeignKeysAsync(live);
        var uniqueKeys = await UniqueKeysAsync(live);

        // Which tables actually have something to bring over, and which group
        // each belongs to (for the report, and for the order things must be
        // brought in - a product's category first, the child last).
        var owner = new Dictionary<string, string>();
        // A table missing on either side is left out, so an older or newer backup still merges
        // what the two have in common.
        foreach (var key in chosen)
            foreach (var table in Tables[key])
                if (columns.ContainsKey(table) && sourceColumns.ContainsKey(table))
                    owner.TryAdd(table, key);

        var selected = new HashSet<string>(owner.Keys);

        // A table brought across can point at one that wasn't ticked - a sale
        // line at a product, a barcode's part number at another product. Left
        // alone, that reference turns empty and the row describes the wrong
        // thing (one product, one MORE barcode). So the things pointed at come
        // over too - with the row, so the barcode keeps what it pointed at.
        // Asked of the database's own table list, so a new table is handled
        // without this file being told about it. To a
        // fixpoint, because an item's class has a parent of its own.
        bool grew = true;
        while (grew)
        {
            grew = false;
            // ToList takes a snapshot, because selected changes inside the loop; anything added is
            // looked at again on the next pass.
            foreach (var f in foreignKeys.Where(f => selected.Contains(f.Child) && !selected.Contains(f.Parent)).ToList())
                if (!Never.Contains(f.Parent) && sourceColumns.ContainsKey(f.Parent))
                {
                    selected.Add(f.Parent);
                    // A table pulled in only as a parent is counted under the group of the first
                    // child that needed it.
                    owner.TryAdd(f.Parent, owner[f.Child]);
                    grew = true;
                }
        }

        // Parents come first, so a parent's renumbering is already in merge_map before its
        // children are staged.
        var order = ParentsFirst(selected, foreignKeys);
        var added = new Dictionary<string, int>();
        int updated = 0, matched = 0, renumbered = 0, skipped = 0;

        // Every statement below runs inside this one transaction; if any of them fails, nothing is
        // committed and the live database is left as it was.
        await using var tx = await live.BeginTransactionAsync();

        // What each new row turned into here, when it was the same row as one
        // here already under another number.
        await Exec(live, "CREATE TEMP TABLE merge_map (tbl text, old_id text, new_id text) ON COMMIT DROP");

        foreach (var table in order)
        {
            // Only the columns both sides have; a column only here keeps its default.
            var cols = columns[table].Where(c => sourceColumns[table].Any(s => s.Name == c.Name)).ToList();
            var names = string.Join(", ", cols.Select(c => Q(c.Name)));
            var stage = Q("m_" + table);
            var pk = primaryKeys.TryGetValue(table, out var keys) ? keys : [];
            // With no primary key there is no way to tell a copy from a row already here, so the
            // table is not brought over at all.
            if (pk.Length == 0) continue;

            // Copy to a place of its own first. After the copy there is a
            // table with only this table's rows in it, and everything below
            // works out of that - what a number has to move to, what counts
            // as the same record, and what the unique-code rule will refuse.
            await Exec(live, $"CREATE TEMP TABLE {stage} (LIKE {Q(table)} INCLUDING DEFAULTS) ON COMMIT DROP");
            // The stage has this table's shape, so the binary copy is checked against the live
            // types and not the source's.
            await using (var read = await source.BeginRawBinaryCopyAsync($"COPY (SELECT {names} FROM {Q(table)}) TO STDOUT (FORMAT BINARY)"))
            await using (var write = await live.BeginRawBinaryCopyAsync($"COPY {stage} ({names}) FROM STDIN (FORMAT BINARY)"))
                await read.CopyToAsync(write);

            // A number that moved on, and everything that points at it moves
            // with it. Done in the table each number points at.
            async Task RemapAsync(Func<ForeignKey, bool> which)
            {
                foreach (var fk in foreignKeys.Where(f => f.Child == table && f.Columns.Length == 1 && which(f)))
                {
                    // Only single-column references can be moved through merge_map, which holds one
                    // old and one new value per row.
                    var number = cols.FirstOrDefault(c => c.Name == fk.Columns[0]);
                    if (number == null) continue;
                    // The map is kept as text, so any key type fits; the cast back uses the column's
                    // own type name.
                    await Exec(live, $"UPDATE {stage} s SET {Q(number.Name)} = m.new_id::{number.Type} FROM merge_map m " +
                                     $"WHERE m.tbl = '{fk.Parent}' AND s.{Q(number.Name)}::text = m.old_id");
                }
            }
            await RemapAsync(_ => true);

            // A reference that points at nothing here, or is nothing of its
            // business to copy, is emptied; a row that would be empty is
            // skipped (a payment with no sale, a barcode with no product).
            foreach (var fk in foreignKeys.Where(f => f.Child == table))
            {
                var parent = fk.ParentColumns;
                var ownCols = fk.Columns.Select(c => cols.FirstOrDefault(x => x.Name == c)).ToList();
                if (ownCols.Any(c => c == null)) continue;
                string here = string.Join(" AND ", fk.Columns.Select(c => $"s.{Q(c)} IS NOT NULL"));
                string pointsAt = string.Join(" AND ", fk.Columns.Select((c, i) => $"p.{Q(parent[i])} = s.{Q(c)}"));
                string gone = $"{here} AND NOT EXISTS (SELECT 1 FROM {Q(fk.Parent)} p WHERE {pointsAt})";
                // A row that points at its own table may point at another row in this same copy,
                // which is not in the real table yet.
                if (fk.Parent == table)
                    gone += $" AND NOT EXISTS (SELECT 1 FROM {stage} p WHERE {pointsAt})"; //  ... not among the rows copied this time

                // If every column can be empty, the reference is cleared and the row kept;
                // otherwise the whole row is dropped and counted as skipped.
                if (ownCols.All(c => c!.Nullable))
                    await Exec(live, $"UPDATE {stage} s SET {string.Join(", ", fk.Columns.Select(c => Q(c) + " = NULL"))} WHERE {gone}");
                else
                {
                    skipped += await Exec(live, $"DELETE FROM {stage} s WHERE {gone}");
                }
            }

            // The same row is the same ROW, not the same code: ticking the
            // sales group because one bill exists on both computers must
            // not bring that bill in a second time under a new number.
            // Compared by the primary key.
            string per = string.Join(" AND ", pk.Select(c => $"t.{Q(c)} = s.{Q(c)}"));

            // A row that came over editable again, after being worked on
            // elsewhere. The edit arrives too - without this a product's new
            // name never reached the till it was imported to. Newer here, or
            // here from before first, wins: there is no clock that is right
            // on two computers at once, so a till's row is never stole by one
            // brought across that is merely older.
            if (cols.Any(c => c.Name == "UpdatedAt"))
            {
                // Keys and identity columns are never overwritten; everything else is taken from
                // the copy.
                var setCols = cols.Where(c => !pk.Contains(c.Name) && !c.Identity)
                                 .Select(c => Q(c.Name) + " = s." + Q(c.Name)).ToList();
                if (setCols.Count > 0)
                {
                    // Only a strictly later UpdatedAt wins, so equal times keep the row already
                    // here.
                    updated += await Exec(live,
                        $"UPDATE {Q(table)} t SET {string.Join(", ", setCols)} FROM {stage} s " +
                        $"WHERE {per} AND s.\"UpdatedAt\" > t.\"UpdatedAt\"");
                }
            }

            // What is left in the stage after this is only rows that are new here.
            await Exec(live, $"DELETE FROM {stage} s USING {Q(table)} t WHERE {per}");

            foreach (UniqueKey u in uniqueKeys.Where(u => u.Table == table))
            {
                var cs = u.Columns.Select(c => cols.FirstOrDefault(x => x.Name == c)).ToList();
                if (cs.Any(c => c == null)) continue;
                string col = string.Join(" AND ", u.Columns.Select(c => "t." + Q(c) + " = s." + Q(c)));

                // A lone identity column with its own unique rule is a running number, so a clash
                // is renumbered instead of matched.
                if (u.Columns.Length == 1 && cs[0]!.Identity)
                {
                    // One number per sale, one per quotation: a number that is
                    // taken here already moves on to the next free one.
                    var number = Q(u.Columns[0]);
                    // The sequence is set past both sides' highest number first; otherwise nextval
                    // could hand out a number that some other staged row still holds, for example
                    // 105 when the copy carries 104 and 105.
                    await Exec(live,
                        $"SELECT setval(pg_get_serial_sequence('{table}', '{u.Columns[0]}'), " +
                        $"GREATEST((SELECT COALESCE(max({number}), 0) FROM {Q(table)}), (SELECT COALESCE(max({number}), 0) FROM {stage}), 1))");
                    renumbered += await Exec(live,
                        $"UPDATE {stage} s SET {number} = nextval(pg_get_serial_sequence('{table}', '{u.Columns[0]}')) " +
                        $"WHERE EXISTS (SELECT 1 FROM {Q(table)} t WHERE {col})");
                }
                else if (pk.Length == 1)
                {
                    // One code, different numbers: the same thing brought
                    // twice. Its references move to the number it is here
                    // under, and the copy itself is dropped - a sale is never
                    // left with a line that points at nothing.
                    matched += await Exec(live,
                        $"INSERT INTO merge_map SELECT '{table}', s.{Q(pk[0])}::text, t.{Q(pk[0])}::text " +
                        $"FROM {stage} s JOIN {Q(table)} t ON {col}");
                    // Matched rows leave the stage; their children pick up the mapped id when
                    // those tables are staged later.
                    await Exec(live, $"DELETE FROM {stage} s USING merge_map m WHERE m.tbl = '{table}' AND s.{Q(pk[0])}::text = m.old_id");
                }
                else
                {
                    // A relationship that is already there (this product's
                    // part number, that barcode): the one here stands.
                    skipped += await Exec(live, $"DELETE FROM {stage} s USING {Q(table)} t WHERE {col}");
                }
            }

            // A row can point at another row of its own table that was matched just above, so
            // those references are moved once more, now that the match is in merge_map.
            await RemapAsync(f => f.Parent == table);

            // OVERRIDING SYSTEM VALUE keeps the source's ids, so the children's references still
            // match; ON CONFLICT catches any clash the steps above did not remove.
            int inserted = await Exec(live,
                $"INSERT INTO {Q(table)} ({names}) OVERRIDING SYSTEM VALUE SELECT {names} FROM {stage} ON CONFLICT DO NOTHING");
            string name = owner[table];
            added[name] = added.GetValueOrDefault(name) + inserted;

            // Past any id the sequence never handed out.
            foreach (var c in cols.Where(c => c.Identity))
                await Exec(live,
                    $"SELECT setval(pg_get_serial_sequence('{table}', '{c.Name}'), " +
                    $"GREATEST((SELECT COALESCE(max({Q(c.Name)}), 0) FROM {Q(table)}), 1))");
            log.LogInformation("Merge {Table}: {Count} added", table, inserted);
        }

        await tx.CommitAsync();

        // Groups are listed in the order they are offered, not the order the tables were copied.
        var sb = new System.Text.StringBuilder("Added: ");
        sb.Append(string.Join(", ", Groups.Where(g => added.ContainsKey(g.Key))
                  .Select(g => $"{g.Name.ToLowerInvariant()} {added[g.Key]:N0} records")));
        if (added.Count == 0) sb.Append("nothing new");
        sb.Append('.');
        if (updated > 0) sb.Append($" {updated:N0} records were newer in the backup and updated.");
        if (matched > 0) sb.Append($" {matched:N0} were already here under another code (same barcode, name...) and were matched.");
        if (renumbered > 0) sb.Append($" {renumbered:N0} numbers (sales, quotations...) were taken here already and got the next free number.");
        if (skipped > 0) sb.Append($" {skipped:N0} records needed something that isn't on this computer and were left out.");
        return sb.ToString();
    }

    /// <summary>Tables that point at one another are brought over pointed-at
    /// first, so a reference always lands on a row that is already there - and
    /// a move recorded while a number was being taken still finds its lines.</summary>
    private static List<string> ParentsFirst(HashSet<string> tables, IReadOnlyList<ForeignKey> fks)
    {
        var order = new List<string>();
        var done = new HashSet<string>();
        var visiting = new HashSet<string>();
        void Visit(string t)
        {
            // A table still being visited is a cycle; it is cut here, and that table comes out
            // after the one that led back to it.
            if (done.Contains(t) || !visiting.Add(t)) return;
            // A reference to the table itself is left out; the stage check above lets those rows
            // through.
            foreach (var parent in fks.Where(f => f.Child == t && f.Parent != t && tables.Contains(f.Parent)).Select(f => f.Parent))
                Visit(parent);
            visiting.Remove(t);
            if (done.Add(t)) order.Add(t);
        }
        // Sorted, so the same tables give the same order every run.
        foreach (var t in tables.OrderBy(t => t, StringComparer.Ordinal)) Visit(t);
        return order;
    }
}
