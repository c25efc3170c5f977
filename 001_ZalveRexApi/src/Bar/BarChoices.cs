using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

/// Bar choices: the guest picks from option groups on an item, e.g. nshima or rice, or extras.
///
/// Data: choice groups with their options, linked to products through
/// `bar_product_choice_groups` (product x group pair - the same product may take many groups: nshima/rice +
/// extras), plus a snapshot of the picks on the order line.
/// API: CRUD of groups; the group's products are sent with it (set = replace). Endpoints under /admin/bar.
/// `ExtraPrice` is the surcharge added to the product price; it is resolved per line together with
/// the text snapshot, so the bill already holds the surcharge in its total.
public static class BarChoices
{
    public const int TextMaxLength = 300;
    public const int MaxOptions = 30;

    /// Model: groups on `bar_choice_groups`, options on `bar_choice_options`, links
    /// on `bar_product_choice_groups` (PK product x group). The link has no navigations;
    /// its foreign keys point to the product and the group, each removed with them.
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ChoiceGroup>(group =>
        {
            group.ToTable("bar_choice_groups");
            group.HasKey(g => g.Id);
            group.Property(g => g.Name).HasMaxLength(ChoiceGroup.NameMaxLength).IsRequired();
            group.HasMany(g => g.Options).WithOne()
                .HasForeignKey(o => o.GroupId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ChoiceOption>(option =>
        {
            option.ToTable("bar_choice_options", t => t.HasCheckConstraint(
                "ck_bar_choice_options_extra_not_negative", "\"ExtraPrice\" >= 0"));
            option.HasKey(o => o.Id);
            option.Property(o => o.Name).HasMaxLength(ChoiceOption.NameMaxLength).IsRequired();
            option.Property(o => o.ExtraPrice).HasPrecision(18, 2);
        });

        modelBuilder.Entity<ProductChoiceGroup>(link =>
        {
            link.ToTable("bar_product_choice_groups");
            // The composite key keeps a product from taking the same group twice.
            link.HasKey(l => new { l.ProductId, l.GroupId });
            link.HasIndex(l => l.GroupId);
            // Deleting a product or a group removes its links, while order lines keep their
            // snapshot.
            link.HasOne<Product>().WithMany()
                .HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Cascade);
            link.HasOne<ChoiceGroup>().WithMany()
                .HasForeignKey(l => l.GroupId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// API: choices map onto `/admin/bar`. Reading is open to the group's users (the till
    /// shows the chooser); creating/editing needs the Admin policy.
    public static void Map(RouteGroupBuilder bar)
    {
        bar.MapGet("/choices", GetAsync);
        bar.MapPost("/choices", (SaveChoiceGroupRequest r, DaltanoDbContext db, CancellationToken ct)
            => SaveAsync(null, r, db, ct)).RequireAuthorization("Admin");
        bar.MapPut("/choices/{id:guid}", (Guid id, SaveChoiceGroupRequest r, DaltanoDbContext db,
                CancellationToken ct) => SaveAsync(id, r, db, ct)).RequireAuthorization("Admin");
    }

    /// Resolves the picked choices of each line: all sent option ids in one query, each checked
    /// (the option exists, its group is active and linked to the line's product, a pick-one group
    /// has at most one pick), otherwise an error under `errorKey`. For each valid line index the
    /// summed surcharge and the text snapshot.
    public static async Task<Dictionary<int, PickedChoices>> ResolveAsync(
        DaltanoDbContext db, IReadOnlyList<(Guid ProductId, IReadOnlyList<Guid>? ChoiceOptionIds)> lines,
        Dictionary<string, string[]> errors, string errorKey, CancellationToken ct)
    {
        var picked = new Dictionary<int, PickedChoices>();
        // All the sent option ids at once (all the lines, duplicates removed).
        var optionIds = lines.SelectMany(l => l.ChoiceOptionIds ?? []).Distinct().ToList();
        // No line sent any option: no query runs and the result is empty, so every line keeps its
        // plain product price.
        if (optionIds.Count == 0)
        {
            return picked;
        }

        // Options whose group does not exist fall out of the join and are then reported as
        // changed.
        var options = await db.Set<ChoiceOption>().AsNoTracking()
            .Join(db.Set<ChoiceGroup>().AsNoTracking(),
                o => o.GroupId, g => g.Id, (o, g) => new { o, g })
            .Where(x => optionIds.Contains(x.o.Id))
            .Select(x => new { Option = x.o, Group = x.g })
            .ToDictionaryAsync(x => x.Option.Id, ct);

        // Which product takes which group (only for the sent products).
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        // Pairs go into a set so each option's link check is a lookup, not a scan.
        var links = (await db.Set<ProductChoiceGroup>().AsNoTracking()
            .Where(l => productIds.Contains(l.ProductId))
            .Select(l => new { l.ProductId, l.GroupId })
            .ToListAsync(ct)).Select(l => (l.ProductId, l.GroupId)).ToHashSet();

        for (var index = 0; index < lines.Count; index++)
        {
            var (productId, sent) = lines[index];
            if (sent is null || sent.Count == 0)
            {
                continue;
            }

            var resolved = new List<(ChoiceGroup, ChoiceOption)>();
            string? error = null;
            // Duplicates within one line count once, so the same option sent twice adds its
            // surcharge once and does not trip the pick-one rule.
            foreach (var id in sent.Distinct())
            {
                // One bad id fails the whole line: unknown option, inactive group, or a group no
                // longer linked to this product. Nothing is picked for that line, so no partial
                // surcharge reaches the bill.
                if (!options.TryGetValue(id, out var row) || !row.Group.IsActive
                    || !links.Contains((productId, row.Group.Id)))
                {
                    error = "A choice for this item was changed. Choose again.";
                    break;
                }
                resolved.Add((row.Group, row.Option));
            }
            // A pick-one group with several options sent for it is rejected.
            if (error is null && resolved.GroupBy(p => p.Item1.Id)
                .Any(g => g.First().Item1.PickOne && g.Count() > 1))
            {
                error = "Only one choice is allowed there (for example nshima or rice).";
            }
            if (error is not null)
            {
                errors[$"{errorKey}[{index}].choices"] = [error];
                continue;
            }
            // In group, then option display order; the text with the surcharges is built
            // here, the client just shows it.
            var ordered = resolved.OrderBy(p => p.Item1.SortOrder).ThenBy(p => p.Item2.SortOrder).ToList();
            // The "0.##" format drops trailing zeros, so 5.50 shows as +K5.5 and 12.00 as +K12;
            // zero-surcharge options show the name alone.
            var text = string.Join(", ", ordered.Select(p => p.Item2.ExtraPrice > 0
                ? $"{p.Item2.Name} +K{p.Item2.ExtraPrice:0.##}" : p.Item2.Name));
            // The cut counts UTF-16 chars, so the snapshot never exceeds the 300 of TextMaxLength;
            // a cut may fall mid-name or mid-surcharge, and only the text is cut, the summed
            // surcharge stays whole.
            if (text.Length > TextMaxLength)
            {
                text = text[..TextMaxLength];
            }
            // The surcharge sums every picked option, e.g. Rice 0 plus Egg 5.50 plus Sausage 12
            // gives 17.50; the text would read "Rice, Egg +K5.5, Sausage +K12".
            picked[index] = new PickedChoices(ordered.Sum(p => p.Item2.ExtraPrice), text);
        }
        return picked;
    }

    private static async Task<IResult> GetAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var groups = await db.Set<ChoiceGroup>().AsNoTracking()
            .Include(g => g.Options)
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
            .ToListAsync(ct);
        var links = await db.Set<ProductChoiceGroup>().AsNoTracking().ToListAsync(ct);
        // Each group with the ids of the products that take it.
        return Results.Ok(groups.Select(g => ToResponse(g,
            links.Where(l => l.GroupId == g.Id).Select(l => l.ProductId))).ToList());
    }

    private static async Task<IResult> SaveAsync(Guid? id, SaveChoiceGroupRequest request,
        DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        var name = Clean(request.Name);
        if (name is null)
        {
            errors["name"] = ["Give the choice a name, e.g. Starch or Extras."];
        }
        else if (name.Length > ChoiceGroup.NameMaxLength)
        {
            errors["name"] = [$"At most {ChoiceGroup.NameMaxLength} characters."];
        }
        // Options with a blank name are dropped before counting, so a list of only blanks fails as
        // "add at least one".
        var options = (request.Options ?? []).Where(o => Clean(o.Name) is not null).ToList();
        if (options.Count == 0)
        {
            errors["options"] = ["Add at least one option, e.g. Nshima, Rice."];
        }
        else if (options.Count > MaxOptions)
        {
            errors["options"] = [$"At most {MaxOptions} options."];
        }
        else if (options.Any(o => Clean(o.Name)!.Length > ChoiceOption.NameMaxLength))
        {
            errors["options"] = [$"Each option at most {ChoiceOption.NameMaxLength} characters."];
        }
        else if (options.Any(o => o.ExtraPrice is < 0
            || (o.ExtraPrice is { } price && !Money.HasAtMostTwoDecimals(price))))
        {
            errors["options"] = ["Extra prices are zero or more, with at most 2 decimals."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        ChoiceGroup? group;
        if (id is null)
        {
            group = new ChoiceGroup { Id = Guid.CreateVersion7() };
            db.Add(group);
        }
        else
        {
            // The options are tracked entities: deleted, added and changed below.
            group = await db.Set<ChoiceGroup>().Include(g => g.Options)
                .FirstOrDefaultAsync(g => g.Id == id, ct);
            if (group is null)
            {
                return Results.NotFound(new { error = "That choice no longer exists." });
            }
        }
        group.Name = name!;
        // On update, omitted flags keep the stored value; on create they keep the entity's own
        // defaults.
        group.PickOne = request.PickOne ?? group.PickOne;
        group.Required = request.Required ?? group.Required;
        group.SortOrder = request.SortOrder ?? group.SortOrder;
        group.IsActive = request.IsActive ?? group.IsActive;

        // The group gets the sent options (add, rename, remove);
        // the order lines keep their snapshotted name/extra.
        var keep = options.Where(o => o.Id is not null).Select(o => o.Id!.Value).ToHashSet();
        // Options whose id was not sent are deleted; ids sent that are not in this group are
        // treated as new options with a fresh id.
        foreach (var removed in group.Options.Where(o => !keep.Contains(o.Id)).ToList())
        {
            group.Options.Remove(removed);
            db.Remove(removed);
        }
        for (var index = 0; index < options.Count; index++)
        {
            var sent = options[index];
            var option = sent.Id is null ? null
                : group.Options.FirstOrDefault(o => o.Id == sent.Id.Value);
            if (option is null)
            {
                option = new ChoiceOption { Id = Guid.CreateVersion7(), GroupId = group.Id };
                group.Options.Add(option);
                db.Add(option);
            }
            option.Name = Clean(sent.Name)!;
            // A missing extra price becomes 0, which the check constraint on ExtraPrice accepts.
            option.ExtraPrice = sent.ExtraPrice.GetValueOrDefault();
            // The position in the sent list becomes the display order, so the client reorders by
            // reordering the list.
            option.SortOrder = index;
        }

        // The group's products: a sent list replaces the links;
        // removed links go, the order lines keep their snapshot.
        if (request.ProductIds is not null)
        {
            var wanted = request.ProductIds.Distinct().ToList();
            // Unknown product ids are left out without an error rather than failing the save.
            var existing = await db.Products.AsNoTracking()
                .Where(p => wanted.Contains(p.Id)).Select(p => p.Id).ToListAsync(ct);
            var current = await db.Set<ProductChoiceGroup>()
                .Where(l => l.GroupId == group.Id).ToListAsync(ct);
            // Links to product ids that no longer exist are dropped as well, since only ids found
            // in Products count as wanted.
            db.RemoveRange(current.Where(l => !existing.Contains(l.ProductId)));
            // Only missing pairs are added; adding a pair already present would clash with the
            // product x group key.
            foreach (var productId in existing.Where(p => current.All(l => l.ProductId != p)))
            {
                db.Add(new ProductChoiceGroup { ProductId = productId, GroupId = group.Id });
            }
        }

        await db.SaveChangesAsync(ct);
        var productIds = await db.Set<ProductChoiceGroup>().AsNoTracking()
            .Where(l => l.GroupId == group.Id).Select(l => l.ProductId).ToListAsync(ct);
        return Results.Ok(ToResponse(group, productIds));
    }

    private static ChoiceGroupResponse ToResponse(ChoiceGroup g, IEnumerable<Guid> productIds) => new(
        g.Id, g.Name, g.PickOne, g.Required, g.SortOrder, g.IsActive,
        g.Options.OrderBy(o => o.SortOrder)
            .Select(o => new ChoiceOptionResponse(o.Id, o.Name, o.ExtraPrice)).ToList(),
        productIds.ToList());

    /// <summary>
    /// Collapses runs of spaces and trims, so the 60-character limit applies to the cleaned name;
    /// tabs and other whitespace inside are kept.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value)
        ? null : string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
