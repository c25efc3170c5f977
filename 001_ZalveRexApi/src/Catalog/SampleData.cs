using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.AutoParts;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Floor;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Purchases;
using ZalveRex.Api.Quotations;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Catalog;

// Sample products each business type can use to learn the screens. They are normal products the admin may edit or delete; the import never
// creates duplicates, never touches a product that holds real sales, and removals run the deactivating path that keeps reports correct.
public static class SampleData
{
    // Returns the endpoint builder so the admin sample-data group attaches where Program.cs maps it.
    public static IEndpointRouteBuilder MapSampleDataEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder sampleData = app.MapGroup("/sample-data").RequireAuthorization(AuthPolicies.Admin);

        sampleData.MapGet("", GetAsync);
        sampleData.MapPost("", AddAsync);
        sampleData.MapDelete("", RemoveAsync);
        return app;
    }

    // How many sample products are in the catalog now: the count of the Add button and the condition of the Remove button.
    static async Task<IResult> GetAsync(DaltanoDbContext db, CancellationToken ct)
    {
        BusinessSettings? settings = await BusinessSettings.GetAsync(db, ct);
        if (settings is null)
        {
            return Results.Conflict(new { error = "Business setup has not been completed." });
        }

        // Active and hidden samples are counted separately. A product hidden because it is used
        // still counts as a sample here.
        int available = await db.Products.CountAsync(p => p.IsSample && p.IsActive, ct);
        int inactive = await db.Products.CountAsync(p => p.IsSample && !p.IsActive, ct);
        return Results.Ok(new SampleDataResponse(available, inactive, settings.BusinessType.ToString()));
    }

    // Adds the sample items that are not already in the catalog, by fixed SKU so pressing the button twice changes nothing. Stock goes in as a
    // receipt with a reason, so a pharmacy batch and an inventory receipt report exist. Only the admin can add sample data.
    static async Task<IResult> AddAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        BusinessSettings? settings = await BusinessSettings.GetAsync(db, ct);
        if (settings is null)
        {
            return Results.Conflict(new { error = "Business setup has not been completed." });
        }

        Item[] items = ItemsFor(settings);
        // The SKU prefix must stay in step with ItemsFor. Each bar focus uses its own set, so it
        // needs its own prefix, or the SKUs of one set would match products from another.
        string prefix = settings.BusinessType switch
        {
            BusinessType.BarRestaurant => settings.BarFocus switch
            {
                BarFocus.Food => "SMP-RES-",
                BarFocus.Both => "SMP-BAB-",
                _ => "SMP-BAR-",
            },
            BusinessType.Supermarket => "SMP-SUP-",
            BusinessType.Pharmacy => "SMP-PHA-",
            _ => "SMP-AUTO-",
        };
        // SKUs come from the item's position in its set, so index 0 becomes "SMP-SUP-01".
        // Reordering or inserting items in a set changes which SKU each item gets, and a repeat
        // import then matches existing products by the wrong item or adds new ones.
        List<string> skus = items.Select((_, i) => $"{prefix}{i + 1:00}").ToList();

        List<Product> existing = await db.Products.Where(p => skus.Contains(p.Sku)).ToListAsync(ct);
        List<Category> categories = await db.Categories.ToListAsync(ct);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Guid? userId = CurrentUser.Id(http);
        int added = 0;

        // One transaction, so the sample stock and the stock movements that explain it arrive together or not at all.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(ct);
        for (int i = 0; i < items.Length; i++)
        {
            Item item = items[i];
            string sku = skus[i];
            Product? existingItem = existing.FirstOrDefault(p => p.Sku == sku);
            if (existingItem is not null)
            {
                // Only a hidden sample is brought back and counted as added. An active sample, or
                // a real product that happens to use the same SKU, is never changed here.
                if (!existingItem.IsActive && existingItem.IsSample)
                {
                    existingItem.IsActive = true;
                    existingItem.UpdatedAt = now;
                    added++;
                }

                // Gives an older sample product its picture when it has none; a real product or a picture already there is left alone.
                if (existingItem.IsSample)
                {
                    await AddPictureAsync(db, existingItem.Id, item.Picture, now, ct);
                }

                continue;
            }

            // One normalized category per name, reused when it exists (active or not, so its name stays unique).
            string normalized = Category.Normalize(item.Category);
            Category? category = categories.FirstOrDefault(c => c.NormalizedName == normalized);
            if (category is null)
            {
                // New categories are flagged IsSample, so Remove can delete them once they are
                // empty. A category that already existed stays unflagged.
                category = new Category { Id = Guid.CreateVersion7(), Name = item.Category, NormalizedName = normalized, IsSample = true };
                categories.Add(category);
                db.Categories.Add(category);
            }
            else if (!category.IsActive)
            {
                category.IsActive = true;
            }

            var product = new Product
            {
                Id = Guid.CreateVersion7(),
                Sku = sku,
                Name = item.Name,
                UnitPrice = item.Price,
                ReorderLevel = item.Reorder,
                IsActive = true,
                IsService = item.IsService,
                IsSample = true,
                Category = category,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.Products.Add(product);

            // The product picture, from the resources in this project; items with no picture get none.
            await AddPictureAsync(db, product.Id, item.Picture, now, ct);

            // AutoPart details are created only for the auto shop type, and only when the item has
            // a brand or a part number. Items with neither get no detail row.
            if (settings.BusinessType == BusinessType.AutoShop && (item.Brand is not null || item.PartNumber is not null))
            {
                product.AutoPart = new AutoPartDetails { ProductId = product.Id, Brand = item.Brand, PartNumber = item.PartNumber };
            }

            // Pharmacy details are created when the item has a generic name or is
            // prescription-only. A plain shelf item in the pharmacy set gets none.
            if (settings.BusinessType == BusinessType.Pharmacy && (item.Generic is not null || item.Rx))
            {
                product.Pharmacy = new PharmacyDetails { ProductId = product.Id, GenericName = item.Generic, PrescriptionOnly = item.Rx };
            }

            // A pharmacy item with an expiry day range gets a named batch with a real date, so the pharmacy reports use it.
            if (settings.BusinessType == BusinessType.Pharmacy && item.ExpiryDays is { } expiryDays && item.Stock > 0)
            {
                db.ProductBatches.Add(new ProductBatch
                {
                    Id = Guid.CreateVersion7(),
                    ProductId = product.Id,
                    BatchNumber = "SAMPLE",
                    ExpiryDate = DateOnly.FromDateTime(DateTime.Today.AddDays(expiryDays)),
                    ReceivedQuantity = item.Stock,
                    Quantity = item.Stock,
                    ReceivedAt = now,
                });
            }

            // Services have no stock; everything else opens shelf on a receipt with a code, so the stock report and movement history explain it.
            if (!item.IsService && item.Stock > 0)
            {
                db.StockMovements.Add(new StockMovement
                {
                    Id = Guid.CreateVersion7(),
                    ProductId = product.Id,
                    Type = StockMovementType.Receipt,
                    ReasonCode = StockReasons.GoodsReceived.Code,
                    Reason = "Sample stock",
                    Quantity = item.Stock,
                    UserId = userId,
                    CreatedAt = now,
                });
            }

            added++;
        }

        // A single SaveChanges writes every product, category, picture, batch and movement inside
        // the transaction.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return Results.Ok(new SampleDataChangeResponse(
            added,
            0,
            0,
            added == 0 ? "The sample products are already there." : $"Added {added} sample products with stock. Change prices and names as you like."));
    }

    // Stores a sample product's picture as the same thumbnail size and version the app caches, or leaves a picture the product already has.
    static async Task AddPictureAsync(DaltanoDbContext db, Guid productId, string? picture, DateTimeOffset now, CancellationToken ct)
    {
        if (picture is null)
        {
            return;
        }

        byte[]? thumbnail = await ReadResourceAsync("SampleThumbs." + picture, ct);
        // The Local lookup comes first because a picture added earlier in this request is not in
        // the database until SaveChanges, and the query alone would miss it.
        ProductImage? image = db.ProductImages.Local.FirstOrDefault(i => i.ProductId == productId)
            ?? await db.ProductImages.FirstOrDefaultAsync(i => i.ProductId == productId, ct);
        if (image is not null)
        {
            // An older sample install has the full-size file as its thumbnail; swaps that in when the picture is new and still unused.
            if (thumbnail is not null && image.Thumbnail.Length == image.Image.Length && image.Image.Length > thumbnail.Length)
            {
                image.Thumbnail = thumbnail;
                image.Version = now.ToUnixTimeMilliseconds();
                image.UpdatedAt = now;
            }

            return;
        }

        byte[]? bytes = await ReadResourceAsync("SampleImages." + picture, ct);
        if (bytes is null)
        {
            return;
        }

        db.ProductImages.Add(new ProductImage
        {
            ProductId = productId,
            Image = bytes,
            Thumbnail = thumbnail ?? bytes,
            ContentType = picture.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg",
            Version = now.ToUnixTimeMilliseconds(),
            UpdatedAt = now,
        });
    }

    // An embedded picture file from this project, by its resource name, or null when there is none.
    static async Task<byte[]?> ReadResourceAsync(string name, CancellationToken ct)
    {
        // A missing resource name gives a null stream, and the caller then skips that picture
        // without raising an error.
        await using var stream = typeof(SampleData).Assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }

        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory, ct);
        return memory.ToArray();
    }

    // Removes the sample products: unused ones are deleted with the stock movements, pictures and details that belong to them, the same as deleting
    // them one at a time; a product that sales, purchases, tabs, quotations, rooms or floor reports use is deactivated instead, so the reports it
    // appears in keep their figures.
    static async Task<IResult> RemoveAsync(DaltanoDbContext db, CancellationToken ct)
    {
        List<Product> samples = await db.Products.Where(p => p.IsSample).ToListAsync(ct);
        List<Guid> ids = samples.Select(p => p.Id).ToList();
        // A product counts as used when any sale, purchase, quotation or bar tab line, bar room or
        // floor report refers to it. These products are hidden rather than deleted, so those
        // records keep a valid product.
        HashSet<Guid> used = (await db.SaleLines.Where(l => ids.Contains(l.ProductId))
            .Select(l => l.ProductId).Union(db.PurchaseLines.Where(l => ids.Contains(l.ProductId)).Select(l => l.ProductId))
            .Union(db.QuotationLines.Where(l => ids.Contains(l.ProductId)).Select(l => l.ProductId))
            .Union(db.BarTabLines.Where(l => ids.Contains(l.ProductId)).Select(l => l.ProductId))
            .Union(db.BarRooms.Where(r => ids.Contains(r.ProductId)).Select(r => r.ProductId))
            .Union(db.FloorReports.Where(r => ids.Contains(r.ProductId)).Select(r => r.ProductId))
            .ToListAsync(ct)).ToHashSet();
        // The ids not in that set are deleted outright. Stock movements and batches are not in the
        // set, so they alone never keep a sample product from being deleted.
        List<Guid> delete = ids.Where(id => !used.Contains(id)).ToList();

        // In this method this counter holds the number of products hidden, not added. It is
        // returned as the third value of the response.
        int added = 0;
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(ct);
        // Only used products that are still active are counted, so running Remove twice reports
        // nothing hidden the second time.
        foreach (Product product in samples.Where(p => used.Contains(p.Id) && p.IsActive))
        {
            product.IsActive = false;
            product.UpdatedAt = DateTimeOffset.UtcNow;
            added++;
        }

        // The deactivations are saved before the bulk deletes. ExecuteDeleteAsync goes straight to
        // the database and does not include tracked changes.
        await db.SaveChangesAsync(ct);
        if (delete.Count > 0)
        {
            // The rows that point at a product go first, so nothing keeps a link to a product that is removed.
            await db.StockMovements.Where(m => delete.Contains(m.ProductId)).ExecuteDeleteAsync(ct);
            // A bar stock link is removed when the deleted product is on either side of it,
            // whether as ProductId or as SourceProductId.
            await db.BarStockLinks.Where(l => delete.Contains(l.ProductId) || delete.Contains(l.SourceProductId)).ExecuteDeleteAsync(ct);
            await db.ProductImages.Where(i => delete.Contains(i.ProductId)).ExecuteDeleteAsync(ct);
            await db.AutoPartFitments.Where(f => delete.Contains(f.ProductId)).ExecuteDeleteAsync(ct);
            await db.AutoPartDetails.Where(a => delete.Contains(a.ProductId)).ExecuteDeleteAsync(ct);
            await db.ProductBatches.Where(b => delete.Contains(b.ProductId)).ExecuteDeleteAsync(ct);
            await db.PharmacyDetails.Where(d => delete.Contains(d.ProductId)).ExecuteDeleteAsync(ct);
            // The product rows go last. Every table above refers to them, and deleting them
            // earlier would break those references.
            await db.Products.Where(p => delete.Contains(p.Id)).ExecuteDeleteAsync(ct);
        }

        // Sample categories left with no products go with the sample products; one that still holds a product, active or not, stays.
        List<Guid> emptyCategories = await db.Categories.Where(c => c.IsSample
            && !db.Products.Any(p => p.CategoryId == c.Id)).Select(c => c.Id).ToListAsync(ct);
        if (emptyCategories.Count > 0)
        {
            // The bar station mappings of a category are removed before the category itself.
            await db.BarCategoryStations.Where(s => emptyCategories.Contains(s.CategoryId)).ExecuteDeleteAsync(ct);
            await db.Categories.Where(c => emptyCategories.Contains(c.Id)).ExecuteDeleteAsync(ct);
        }

        await transaction.CommitAsync(ct);
        // Both counts at zero means there was nothing to delete and nothing newly hidden. Samples
        // hidden on an earlier run are not counted again.
        string info = delete.Count == 0 && added == 0 ? "There are no sample products to remove."
            : $"Removed {delete.Count} sample products{(added > 0 ? $"; {added} already used in sales or tabs are hidden, so past sales stay right." : ".")}";
        return Results.Ok(new SampleDataChangeResponse(0, delete.Count, added, info));
    }

    sealed record Item(string Name, string Category, decimal Price, decimal Stock, decimal? Reorder = null, bool IsService = false,
        string? Brand = null, string? PartNumber = null, string? Picture = null, string? Generic = null, bool Rx = false, int? ExpiryDays = null);

    // The set chosen at setup; auto parts reuses the motor spares sample.
    static Item[] ItemsFor(BusinessSettings settings) => settings.BusinessType switch
    {
        // A bar or restaurant takes the set for its focus when there is one.
        BusinessType.BarRestaurant when BarItems.TryGetValue(settings.BarFocus, out Item[]? s) => s,
        _ => Items[settings.BusinessType],
    };

    // Most fitting sample set per bar type, so a food seller sees dishes and a bar sees drinks; Both keeps the mix, and a missing entry falls back to the default (wet bar).
    static readonly Dictionary<BarFocus, Item[]> BarItems = new()
    {
        // The food menu, with food-sounding categories and a few drinks beside them.
        [BarFocus.Food] =
        [
            new("Nshima with beef stew", "Nshima meals", 70m, 0m, IsService: true, Picture: "nshima_stew.png"),
            new("Nshima with village chicken", "Nshima meals", 95m, 0m, IsService: true),
            new("Nshima with kapenta and greens", "Nshima meals", 60m, 0m, IsService: true),
            new("Nshima with T-bone", "Grills", 120m, 0m, IsService: true),
            new("Bream with nshima", "Fish", 120m, 0m, IsService: true),
            new("Chicken and chips", "Chicken", 85m, 0m, IsService: true, Picture: "chicken_chips_photo.jpg"),
            new("Sausage and chips", "Grills", 70m, 0m, IsService: true, Picture: "sausage_chips_photo.jpg"),
            new("Rice with beef stew", "Rice and pasta", 75m, 0m, IsService: true),
            new("Full breakfast", "Breakfast", 90m, 0m, IsService: true),
            new("Chips, large", "Sides", 35m, 0m, IsService: true),
            new("Coca-Cola 500ml", "Soft drinks", 12m, 48m, Reorder: 12m, Picture: "coca_cola_bottle.png"),
            new("Fanta Orange 500ml", "Soft drinks", 12m, 48m, Reorder: 12m, Picture: "fanta_bottle.png"),
            new("Daltano Water 500ml", "Water", 8m, 48m, Reorder: 12m, Picture: "daltano_water.png"),
            new("Mosi Lager 375ml", "Beer", 25m, 48m, Reorder: 12m, Picture: "mosi_bottle.png"),
        ],
        // Bar and restaurant: the drinks categories, with food ones beside them.
        [BarFocus.Both] =
        [
            new("Mosi Lager 375ml", "Beer", 25m, 96m, Reorder: 24m, Picture: "mosi_bottle.png"),
            new("Castle Lager 375ml", "Beer", 25m, 96m, Reorder: 24m, Picture: "castle_lager_bottle.png"),
            new("Savanna Dry 330ml", "Cider", 35m, 24m, Reorder: 6m, Picture: "savanna_bottle.png"),
            new("Jameson Whiskey tot", "Spirits", 40m, 60m, Reorder: 10m, Picture: "jameson_bottle.png"),
            new("Coca-Cola 500ml", "Soft drinks", 12m, 48m, Reorder: 12m, Picture: "coca_cola_bottle.png"),
            new("Daltano Water 500ml", "Water", 8m, 48m, Reorder: 12m, Picture: "daltano_water.png"),
            new("Nshima with beef stew", "Nshima meals", 70m, 0m, IsService: true, Picture: "nshima_stew.png"),
            new("Nshima with village chicken", "Nshima meals", 95m, 0m, IsService: true),
            new("Nshima with T-bone", "Grills", 120m, 0m, IsService: true),
            new("Chicken and chips", "Food", 85m, 0m, IsService: true, Picture: "chicken_chips_photo.jpg"),
            new("Sausage and chips", "Grills", 70m, 0m, IsService: true, Picture: "sausage_chips_photo.jpg"),
            new("Chips, large", "Sides", 35m, 0m, IsService: true),
        ],
    };

    /// <summary>
    /// Stock is the opening quantity, and Reorder becomes the product's reorder level. Services
    /// carry zero stock, so they get no receipt.
    /// </summary>
    static readonly Dictionary<BusinessType, Item[]> Items = new()
    {
        // The drinks first, then the food.
        [BusinessType.BarRestaurant] =
        [
            new("Mosi Lager 375ml", "Beer", 25m, 96m, Reorder: 24m, Picture: "mosi_bottle.png"),
            new("Castle Lager 375ml", "Beer", 25m, 96m, Reorder: 24m, Picture: "castle_lager_bottle.png"),
            new("Castle Lite 340ml", "Beer", 28m, 48m, Reorder: 12m, Picture: "castle_lite_bottle.png"),
            new("Eagle Lager 375ml", "Beer", 20m, 48m, Reorder: 12m, Picture: "eagle_bottle.png"),
            new("Savanna Dry 330ml", "Cider", 35m, 24m, Reorder: 6m, Picture: "savanna_bottle.png"),
            new("Jameson Whiskey tot", "Spirits", 40m, 60m, Reorder: 10m, Picture: "jameson_bottle.png"),
            new("Smirnoff Vodka tot", "Spirits", 30m, 60m, Reorder: 10m, Picture: "smirnoff_bottle.png"),
            new("Coca-Cola 500ml", "Soft drinks", 12m, 48m, Reorder: 12m, Picture: "coca_cola_bottle.png"),
            new("Fanta Orange 500ml", "Soft drinks", 12m, 48m, Reorder: 12m, Picture: "fanta_bottle.png"),
            new("Daltano Water 500ml", "Soft drinks", 8m, 48m, Reorder: 12m, Picture: "daltano_water.png"),
            new("Red Bull 250ml", "Soft drinks", 35m, 24m, Reorder: 6m, Picture: "red_bull_can.png"),
            new("Chicken and chips", "Food", 85m, 0m, IsService: true, Picture: "chicken_chips_photo.jpg"),
            new("Nshima and beef stew", "Food", 70m, 0m, IsService: true, Picture: "nshima_stew.png"),
            new("Sausage and chips", "Food", 70m, 0m, IsService: true, Picture: "sausage_chips_photo.jpg"),
        ],
        [BusinessType.Supermarket] =
        [
            new("Breakfast mealie meal 25kg", "Groceries", 280m, 20m, Reorder: 5m, Picture: "mealie_meal.png"),
            new("Cooking oil 2L", "Groceries", 95m, 24m, Reorder: 6m, Picture: "cooking_oil.png"),
            new("White sugar 2kg", "Groceries", 60m, 30m, Reorder: 8m, Picture: "sugar.png"),
            new("Rice 2kg", "Groceries", 55m, 30m, Reorder: 8m, Picture: "rice.png"),
            new("Table salt 1kg", "Groceries", 15m, 40m, Reorder: 10m, Picture: "salt.png"),
            new("Kapenta 500g", "Groceries", 120m, 15m, Reorder: 4m, Picture: "kapenta.png"),
            new("White bread loaf", "Bakery", 25m, 20m, Reorder: 5m, Picture: "bread.png"),
            new("Fresh milk 500ml", "Dairy", 18m, 24m, Reorder: 6m, Picture: "milk.png"),
            new("Eggs tray of 30", "Dairy", 90m, 12m, Reorder: 3m, Picture: "eggs.png"),
            new("Bath soap 175g", "Toiletries", 15m, 36m, Reorder: 10m, Picture: "bath_soap.png"),
            new("Toothpaste 100ml", "Toiletries", 25m, 24m, Reorder: 6m, Picture: "toothpaste.png"),
            new("Washing powder 2kg", "Household", 85m, 18m, Reorder: 5m, Picture: "washing_powder.png"),
        ],
        [BusinessType.Pharmacy] =
        [
            new("Paracetamol 500mg, 100 tablets", "Pain and fever", 45m, 20m, Reorder: 5m, Picture: "paracetamol.png", Generic: "Paracetamol", ExpiryDays: 540),
            new("Ibuprofen 400mg, 24 tablets", "Pain and fever", 35m, 15m, Reorder: 4m, Picture: "ibuprofen.png", Generic: "Ibuprofen", ExpiryDays: 400),
            new("Amoxicillin 500mg, 21 capsules", "Antibiotics", 60m, 12m, Reorder: 4m, Picture: "amoxicillin.png", Generic: "Amoxicillin", Rx: true, ExpiryDays: 300),
            new("Cough syrup 100ml", "Cold and flu", 55m, 10m, Reorder: 3m, Picture: "cough_syrup.png", ExpiryDays: 200),
            new("ORS sachets, pack of 10", "Stomach", 25m, 18m, Reorder: 5m, Picture: "ors.png", Generic: "Oral rehydration salts", ExpiryDays: 40),
            new("Vitamin C 1000mg, 30 tablets", "Vitamins", 80m, 12m, Reorder: 3m, Picture: "vitamin_c.png", Generic: "Ascorbic acid", ExpiryDays: 365),
            new("Elastic bandage 7.5cm", "First aid", 30m, 15m, Reorder: 4m, Picture: "bandage.png"),
            new("Hand sanitiser 500ml", "Personal care", 45m, 12m, Reorder: 3m, Picture: "sanitiser.png"),
            new("Baby wipes, 80", "Baby care", 40m, 10m, Reorder: 3m, Picture: "baby_wipes.png"),
            // the pharmacy shop also sells the general store shelf, so the Shop screen (stock and the General POS) has real items here too
            new("White sugar 2kg", "Groceries", 60m, 15m, Reorder: 4m, Picture: "sugar.png"),
            new("Daltano Water 500ml", "Drinks", 8m, 36m, Reorder: 12m, Picture: "daltano_water.png"),
            new("Bath soap 175g", "Personal care", 15m, 24m, Reorder: 6m, Picture: "bath_soap.png"),
        ],
        // Sample spares for the motor spares basket; fill vehicles on the fit screen
        [BusinessType.AutoShop] =
        [
            new("Oil filter", "Filters", 85m, 20m, Reorder: 5m, Brand: "Bosch", PartNumber: "SAMPLE-OF-01", Picture: "oil_filter.png"),
            new("Air filter", "Filters", 150m, 12m, Reorder: 3m, Brand: "Mann", PartNumber: "SAMPLE-AF-01", Picture: "air_filter.png"),
            new("Fuel filter", "Filters", 120m, 10m, Reorder: 3m, Brand: "Bosch", PartNumber: "SAMPLE-FF-01", Picture: "fuel_filter.png"),
            new("Brake pads, front set", "Brakes", 450m, 8m, Reorder: 2m, Brand: "TRW", PartNumber: "SAMPLE-BP-01", Picture: "brake_pads.png"),
            new("Brake fluid DOT 4 500ml", "Brakes", 95m, 12m, Reorder: 3m, Brand: "Castrol", Picture: "brake_fluid.png"),
            new("Spark plug", "Ignition", 65m, 40m, Reorder: 8m, Brand: "NGK", PartNumber: "SAMPLE-SP-01", Picture: "spark_plug.png"),
            new("Engine oil 5W-30 4L", "Oils", 520m, 15m, Reorder: 4m, Brand: "Total", Picture: "engine_oil.png"),
            new("Coolant 1L", "Oils", 110m, 12m, Reorder: 3m, Brand: "Castrol", Picture: "coolant.png"),
            new("Fan belt", "Belts", 180m, 6m, Reorder: 2m, Brand: "Gates", PartNumber: "SAMPLE-FB-01", Picture: "fan_belt.png"),
            new("Wiper blade 22 inch", "Body", 95m, 10m, Reorder: 3m, Brand: "Bosch", Picture: "wiper_blade.png"),
            new("Headlamp bulb H4", "Electrical", 60m, 20m, Reorder: 5m, Brand: "Philips", Picture: "headlamp_bulb.png"),
            new("Battery 12V 60Ah", "Electrical", 1450m, 4m, Reorder: 1m, Brand: "Exide", Picture: "battery.png"),
            new("Labour: oil and filter change", "Labour", 150m, 0m, IsService: true, Picture: "labour.png"),
        ],
    };
}
