/*
 * Maps the bar's entities onto database tables with EF Core's fluent ModelBuilder, fixing table
 * names, keys, string lengths, decimal precision, enum storage, indexes, check constraints and
 * delete rules. Configure registers each entity in turn and then passes the same builder to
 * KitchenOrders, BarChoices and ServingPoints, so their mappings join the same model. Column
 * lengths come from constants on the entity classes, so changing a constant changes the column.
 */
using ZalveRex.Api.Catalog;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Database mapping for the bar: tables, tabs, tab lines, rooms, bookings, happy hours, stations
/// and stock links. Tab lines keep copied state so a later product change cannot rewrite the past.
/// </summary>
public static class BarModel
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BarTable>(table =>
        {
            table.ToTable("bar_tables");
            table.HasKey(t => t.Id);
            table.Property(t => t.Name).HasMaxLength(BarTable.NameMaxLength).IsRequired();
            table.Property(t => t.Area).HasMaxLength(BarTable.AreaMaxLength);
        });

        modelBuilder.Entity<BarTab>(tab =>
        {
            tab.ToTable("bar_tabs");
            tab.HasKey(t => t.Id);
            // Identity "always" means the database assigns Number and refuses values supplied by
            // the application; the unique index rejects any duplicate that gets through.
            tab.Property(t => t.Number).UseIdentityAlwaysColumn();
            tab.HasIndex(t => t.Number).IsUnique();
            tab.Property(t => t.Name).HasMaxLength(BarTab.NameMaxLength);
            tab.Property(t => t.Note).HasMaxLength(BarTab.NoteMaxLength);
            // Enums are stored as their member names, so renaming a member leaves existing rows
            // unreadable, and every name must fit in 16 characters.
            tab.Property(t => t.Status).HasConversion<string>().HasMaxLength(16);
            tab.HasIndex(t => t.Status);
            tab.Property(t => t.RoomCharge).HasPrecision(18, 2);
            tab.Property(t => t.QrCustomer).HasMaxLength(20);
            tab.Property(t => t.LeftUnpaidNote).HasMaxLength(BarTab.NoteMaxLength);
            tab.HasIndex(t => t.LeftUnpaidAt);
            tab.HasIndex(t => t.QrCustomer);
            tab.Property(t => t.RegularCode).HasMaxLength(Regulars.CodeLength);
            tab.HasIndex(t => t.RegularCode);

            // Restrict makes the database refuse to delete a table that tabs point at, or a tab
            // that still has lines.
            tab.HasOne(t => t.Table).WithMany().HasForeignKey(t => t.TableId).OnDelete(DeleteBehavior.Restrict);
            tab.HasMany(t => t.Lines).WithOne().HasForeignKey(l => l.TabId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<BarTabLine>(line =>
        {
            // The check constraint rejects zero or negative quantities at the database. The column
            // name is quoted because quoted identifiers keep their case.
            line.ToTable("bar_tab_lines", t => t.HasCheckConstraint("ck_bar_tab_lines_quantity_positive", "\"Quantity\" > 0"));
            line.HasKey(l => l.Id);
            line.Property(l => l.ProductName).HasMaxLength(200).IsRequired();
            // Three decimal places allow fractional quantities such as 0.5.
            line.Property(l => l.Quantity).HasPrecision(18, 3);
            line.Property(l => l.UnitPrice).HasPrecision(18, 2);
            line.Property(l => l.Note).HasMaxLength(BarTabLine.NoteMaxLength);
            line.Property(l => l.Choices).HasMaxLength(BarChoices.TextMaxLength);
            line.Property(l => l.VoidReason).HasMaxLength(BarTabLine.VoidReasonMaxLength);
            line.Property(l => l.Status).HasConversion<string>().HasMaxLength(16);
            // LineTotal is computed from Quantity and UnitPrice and has no column. For example,
            // 1.5 × 3.33 = 4.995 rounds away from zero to 5.00.
            line.Ignore(l => l.LineTotal);
            // There is no navigation property, only the foreign key. Restrict blocks deleting a
            // product that tab lines reference, so ProductId stays valid alongside the ProductName
            // snapshot.
            line.HasOne<Product>().WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
            line.HasIndex(l => l.SaleId);
        });
        modelBuilder.Entity<BarRoom>(room =>
        {
            room.ToTable("bar_rooms");
            // Keying the room on TableId allows at most one room definition per table.
            room.HasKey(r => r.TableId);
            room.Property(r => r.ChargeMode).HasConversion<string>().HasMaxLength(16);
            room.Property(r => r.BelowMinimum).HasConversion<string>().HasMaxLength(16);
            room.Property(r => r.Rate).HasPrecision(18, 2);
            // Precision (5, 2) caps BlockHours at 999.99.
            room.Property(r => r.BlockHours).HasPrecision(5, 2);
            room.Property(r => r.MinimumSpend).HasPrecision(18, 2);
            room.Property(r => r.Notes).HasMaxLength(300);
            // One-to-one with the table: deleting the reference data takes the room definition with it.
            room.HasOne<BarTable>().WithOne().HasForeignKey<BarRoom>(r => r.TableId).OnDelete(DeleteBehavior.Cascade);
            room.HasOne<Product>().WithMany().HasForeignKey(r => r.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<BarRoomBooking>(booking =>
        {
            booking.ToTable("bar_room_bookings");
            booking.HasKey(b => b.Id);
            // The reference the guest quotes — a database identity.
            booking.Property(b => b.Number).UseIdentityAlwaysColumn();
            booking.HasIndex(b => b.Number).IsUnique();
            booking.Property(b => b.CustomerName).HasMaxLength(BarRoomBooking.CustomerNameMaxLength).IsRequired();
            booking.Property(b => b.Phone).HasMaxLength(BarRoomBooking.PhoneMaxLength);
            booking.Property(b => b.Note).HasMaxLength(BarRoomBooking.NoteMaxLength);
            booking.Property(b => b.CancelReason).HasMaxLength(BarRoomBooking.CancelReasonMaxLength);
            booking.Property(b => b.Status).HasConversion<string>().HasMaxLength(16);
            booking.Property(b => b.Deposit).HasPrecision(18, 2);
            booking.Property(b => b.DepositMethod).HasConversion<string>().HasMaxLength(20);
            booking.Property(b => b.DepositReference).HasMaxLength(BarRoomBooking.DepositReferenceMaxLength);
            // DepositOpen is derived, so it has no column.
            booking.Ignore(b => b.DepositOpen);
            // The composite index serves queries that filter one table's bookings by start time.
            booking.HasIndex(b => new { b.TableId, b.StartsAt });
            booking.HasOne(b => b.Table).WithMany().HasForeignKey(b => b.TableId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<HappyHour>(hour =>
        {
            hour.ToTable("bar_happy_hours");
            hour.HasKey(h => h.Id);
            hour.Property(h => h.Name).HasMaxLength(HappyHour.NameMaxLength).IsRequired();
            hour.Property(h => h.DiscountPercent).HasPrecision(5, 2);
            // The list is mapped as a single column on the row rather than as a join table.
            hour.Property(h => h.CategoryIds);
        });

        modelBuilder.Entity<BarCategoryStation>(station =>
        {
            station.ToTable("bar_category_stations");
            // Keying on CategoryId gives each category at most one station, and cascade removes
            // the row when its category is deleted.
            station.HasKey(s => s.CategoryId);
            station.Property(s => s.Station).HasConversion<string>().HasMaxLength(16);
            station.HasOne<Category>().WithOne().HasForeignKey<BarCategoryStation>(s => s.CategoryId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<BarStockLink>(link =>
        {
            // UnitsPerSource must be above zero at the database. Precision (10, 3) allows yields
            // such as 0.5 of a unit.
            link.ToTable("bar_stock_links", t => t.HasCheckConstraint("ck_bar_stock_links_units_positive", "\"UnitsPerSource\" > 0"));
            link.HasKey(l => l.ProductId);
            link.Property(l => l.UnitsPerSource).HasPrecision(10, 3);
            // Two foreign keys point at Product. The linked product owns its link, which cascades
            // away with that product, while a source product that any link still uses cannot be
            // deleted.
            link.HasOne<Product>().WithOne().HasForeignKey<BarStockLink>(l => l.ProductId).OnDelete(DeleteBehavior.Cascade);
            link.HasOne<Product>().WithMany().HasForeignKey(l => l.SourceProductId).OnDelete(DeleteBehavior.Restrict);
            link.HasIndex(l => l.SourceProductId);
        });

        // These run after the bar entities, on the same builder.
        KitchenOrders.Configure(modelBuilder);
        BarChoices.Configure(modelBuilder);
        ServingPoints.Configure(modelBuilder);
    }
}
