/*
 * Defines the Entity Framework Core model for the application's relational store, which is
 * PostgreSQL through Npgsql. The DbSet properties expose each entity type, and OnModelCreating
 * maps the entities it configures to snake_case tables with column lengths, decimal precisions,
 * check constraints, indexes and delete behaviours. Configuration for one entity can be spread
 * over several Entity<T>() calls. Sale, StockMovement, Purchase and others get their user and shop
 * foreign keys in separate blocks, and EF Core merges these into one entity definition. Most
 * deletes are Restrict, so a row with sales, purchases, stock or fiscal history pins the products,
 * users, shops and parents it points at, while purely dependent rows cascade. Running numbers come
 * from identity-always columns that only the database assigns, and each singleton table is held to
 * one row by an Id = 1 check.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.AutoParts;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Customers;
using ZalveRex.Api.Fiscal;
using ZalveRex.Api.Floor;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.JobCards;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Payments;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Purchases;
using ZalveRex.Api.Quotations;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Staff;
using ZalveRex.Api.Suppliers;
using ZalveRex.Api.Taxes;
using ZalveRex.Api.Tills;
using ZalveRex.Api.Users;
using ZalveRex.Api.Vehicles;

namespace ZalveRex.Api.Data;

/// <summary>The application database; all data access goes through EF Core. Bounded-context
/// tables are mapped in that context's own configuration method
/// (<c>BarModel.Configure</c>, <c>PhoneSales.Configure</c>, …).</summary>
public sealed class DaltanoDbContext : DbContext
{
    /// <summary>
    /// The mapping below uses PostgreSQL features: identity-always columns, now() as a default, and
    /// double-quoted column names inside check constraints and index filters. This context
    /// therefore only fits options that configure the Npgsql provider.
    /// </summary>
    public DaltanoDbContext(DbContextOptions<DaltanoDbContext> options) : base(options) { }

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so there is no backing field to
    /// initialise, and every access returns the context's set for that type. Declaring a set here
    /// also brings the type into the model even when OnModelCreating gives it no explicit
    /// configuration.
    /// </summary>
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<TaxCategory> TaxCategories => Set<TaxCategory>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnLine> SaleReturnLines => Set<SaleReturnLine>();
    public DbSet<Shop> Shops => Set<Shop>();
    public DbSet<User> Users => Set<User>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<StaffPosition> StaffPositions => Set<StaffPosition>();
    public DbSet<PermissionGrant> PermissionGrants => Set<PermissionGrant>();
    public DbSet<Till> Tills => Set<Till>();
    public DbSet<SalesPhone> SalesPhones => Set<SalesPhone>();
    public DbSet<MobileMoneyRequest> MobileMoneyRequests => Set<MobileMoneyRequest>();
    public DbSet<SalesPhoneUser> SalesPhoneUsers => Set<SalesPhoneUser>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();
    public DbSet<Quotation> Quotations => Set<Quotation>();
    public DbSet<QuotationLine> QuotationLines => Set<QuotationLine>();
    public DbSet<BusinessSettings> BusinessSettings => Set<BusinessSettings>();
    public DbSet<LicenceState> LicenceStates => Set<LicenceState>();
    public DbSet<BarTable> BarTables => Set<BarTable>();
    public DbSet<BarTab> BarTabs => Set<BarTab>();
    public DbSet<BarTabLine> BarTabLines => Set<BarTabLine>();
    public DbSet<Reward> Rewards => Set<Reward>();
    public DbSet<RewardRedemption> RewardRedemptions => Set<RewardRedemption>();
    public DbSet<HappyHour> HappyHours => Set<HappyHour>();
    public DbSet<BarCategoryStation> BarCategoryStations => Set<BarCategoryStation>();
    public DbSet<BarStockLink> BarStockLinks => Set<BarStockLink>();
    public DbSet<BarRoom> BarRooms => Set<BarRoom>();
    public DbSet<BarRoomBooking> BarRoomBookings => Set<BarRoomBooking>();
    public DbSet<KitchenOrder> KitchenOrders => Set<KitchenOrder>();
    public DbSet<KitchenOrderLine> KitchenOrderLines => Set<KitchenOrderLine>();
    public DbSet<ChoiceGroup> ChoiceGroups => Set<ChoiceGroup>();
    public DbSet<ChoiceOption> ChoiceOptions => Set<ChoiceOption>();
    public DbSet<ProductChoiceGroup> ProductChoiceGroups => Set<ProductChoiceGroup>();
    public DbSet<ServingPoint> ServingPoints => Set<ServingPoint>();
    public DbSet<StaffPoint> StaffPoints => Set<StaffPoint>();
    public DbSet<QrOrderStaff> QrOrderStaff => Set<QrOrderStaff>();
    public DbSet<Handover> Handovers => Set<Handover>();
    public DbSet<Tip> Tips => Set<Tip>();
    public DbSet<FiscalSettings> FiscalSettings => Set<FiscalSettings>();
    public DbSet<FiscalShopBranch> FiscalShopBranches => Set<FiscalShopBranch>();
    public DbSet<FiscalTaxCode> FiscalTaxCodes => Set<FiscalTaxCode>();
    public DbSet<FiscalItem> FiscalItems => Set<FiscalItem>();
    public DbSet<FiscalDocument> FiscalDocuments => Set<FiscalDocument>();
    public DbSet<FiscalCode> FiscalCodes => Set<FiscalCode>();
    public DbSet<FiscalItemClass> FiscalItemClasses => Set<FiscalItemClass>();
    public DbSet<FloorReport> FloorReports => Set<FloorReport>();
    public DbSet<AutoPartDetails> AutoPartDetails => Set<AutoPartDetails>();
    public DbSet<PharmacyDetails> PharmacyDetails => Set<PharmacyDetails>();
    public DbSet<ProductBatch> ProductBatches => Set<ProductBatch>();
    public DbSet<SalePrescription> SalePrescriptions => Set<SalePrescription>();
    public DbSet<AutoPartFitment> AutoPartFitments => Set<AutoPartFitment>();
    public DbSet<VehicleMake> VehicleMakes => Set<VehicleMake>();
    public DbSet<VehicleModel> VehicleModels => Set<VehicleModel>();
    public DbSet<JobCard> JobCards => Set<JobCard>();
    public DbSet<JobCardLine> JobCardLines => Set<JobCardLine>();
    public DbSet<CustomerVehicle> CustomerVehicles => Set<CustomerVehicle>();

    /// <summary>
    /// EF Core builds and caches the model once per context type, so the rules here are fixed for
    /// the life of the process. They only reach an existing database when its schema is migrated or
    /// recreated. A constraint added here is not checked against rows already stored until then.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // ----- Catalog -----
        modelBuilder.Entity<Product>(product =>
        {
            product.ToTable("products");
            product.HasKey(p => p.Id);
            // SKU is required and unique. A second product with an SKU that already exists fails
            // at SaveChanges with a unique-key violation from the database, not at any earlier
            // validation step.
            product.Property(p => p.Sku).HasMaxLength(64).IsRequired();
            product.HasIndex(p => p.Sku).IsUnique();
            product.Property(p => p.Name).HasMaxLength(200).IsRequired();
            product.Property(p => p.Barcode).HasMaxLength(64);
            // This is a partial unique index: only rows with a barcode take part. Any number of
            // products may have no barcode, but two products with the same non-null barcode are
            // rejected. The filter text uses PostgreSQL quoted identifiers, so it must match the
            // column name exactly.
            product.HasIndex(p => p.Barcode).IsUnique().HasFilter("\"Barcode\" IS NOT NULL");
            // The price holds up to 16 integer digits and two decimals. The check constraint a few
            // lines down also rejects negatives at the database, so 0.00 is accepted but -0.01 is
            // not.
            product.Property(p => p.UnitPrice).HasPrecision(18, 2);
            // Version is a concurrency token. EF adds the value it loaded to the WHERE clause of
            // updates and deletes. If another writer changed the row first, no row matches,
            // SaveChanges throws DbUpdateConcurrencyException, and the change is not applied.
            product.Property(p => p.Version).IsRowVersion();
            // This second ToTable call only attaches a check constraint. The table name set at the
            // top of the block is kept.
            product.ToTable(t => t.HasCheckConstraint("ck_products_unit_price_non_negative", "\"UnitPrice\" >= 0"));
            // Discount cap, a 0–100 percentage.
            product.Property(p => p.MaxDiscountPercent).HasPrecision(5, 2);
            // Low-stock threshold.
            product.Property(p => p.ReorderLevel).HasPrecision(18, 3);
            // A sequence independent of the Id. Always-identity, so it can't be written by mistake.
            product.Property(p => p.ProductNumber).UseIdentityAlwaysColumn();
            // Because the identity column fills ProductNumber, the unique index mainly serves
            // lookups by number and keeps each number on one row.
            product.HasIndex(p => p.ProductNumber).IsUnique();
            // Restrict deletion of any referenced catalog row — categories, tax categories.
            product.HasOne(p => p.TaxCategory).WithMany()
                .HasForeignKey(p => p.TaxCategoryId).OnDelete(DeleteBehavior.Restrict);
            product.HasOne(p => p.Category).WithMany()
                .HasForeignKey(p => p.CategoryId).OnDelete(DeleteBehavior.Restrict);
            // The optional Auto Parts fields are their own 1:1 table.
            product.HasOne(p => p.AutoPart).WithOne()
                .HasForeignKey<AutoPartDetails>(a => a.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ProductImage>(image =>
        {
            image.ToTable("product_images");
            // 1:1 with the product: the image is the row's identity.
            image.HasKey(i => i.ProductId);
            // The key value comes from the owning product, so EF must not generate one. The caller
            // sets ProductId before adding the image, and a second image for the same product is
            // rejected as a duplicate key.
            image.Property(i => i.ProductId).ValueGeneratedNever();
            image.Property(i => i.ContentType).HasMaxLength(32).IsRequired();
            // Deleting a product removes its picture with it.
            image.HasOne<Product>().WithOne()
                .HasForeignKey<ProductImage>(i => i.ProductId).OnDelete(DeleteBehavior.Cascade);
        });

        // Category names are stored twice: Name as entered, and NormalizedName as the value
        // uniqueness is enforced on.
        modelBuilder.Entity<Category>(category =>
        {
            category.ToTable("categories");
            category.HasKey(c => c.Id);
            category.Property(c => c.Name).HasMaxLength(100).IsRequired();
            category.Property(c => c.NormalizedName).HasMaxLength(100).IsRequired();
            // One category per normalised name — a case- or spacing-variant can't be added.
            category.HasIndex(c => c.NormalizedName).IsUnique();
            // With the sentinel set to true, EF leaves IsActive out of an INSERT only when it is
            // true, and the database default of true then fills it. An explicit false is always
            // written. Without the sentinel, the CLR default false would count as "unset" and the
            // new row would come back active.
            category.Property(c => c.IsActive).HasDefaultValue(true).HasSentinel(true);
        });

        modelBuilder.Entity<StockMovement>(m =>
        {
            // Every movement must move something. Both positive and negative quantities pass the
            // check; only a quantity of exactly 0 is rejected.
            m.ToTable("stock_movements", t => t.HasCheckConstraint("ck_stock_movements_quantity_not_zero", "\"Quantity\" <> 0"));
            m.HasKey(s => s.Id);
            // Type is stored as the enum member's name, up to 32 characters. Renaming a member
            // changes what new rows hold, and old rows keeping the previous name can no longer be
            // converted back when read.
            m.Property(s => s.Type).HasConversion<string>().HasMaxLength(32);
            // Movement quantities keep six decimals, finer than the three used on sale, purchase
            // and quotation lines. For example, 0.000125 is stored exactly here but would round on
            // a line.
            m.Property(s => s.Quantity).HasPrecision(18, 6);
            m.HasIndex(s => s.TabId);
            // Where the stock went — free text, and the fixed vocabulary the filter keys on.
            m.Property(s => s.Reason).HasMaxLength(StockMovement.ReasonMaxLength);
            m.Property(s => s.ReasonCode).HasMaxLength(32);
            // Restrict deletion: stock history here is immutable and must be preserved.
            m.HasOne<Product>().WithMany().HasForeignKey(s => s.ProductId).OnDelete(DeleteBehavior.Restrict);
            // As with products, a sale or purchase that produced any stock movement cannot be
            // deleted while those movements exist.
            m.HasOne<Sale>().WithMany().HasForeignKey(s => s.SaleId).OnDelete(DeleteBehavior.Restrict);
            m.HasOne<Purchase>().WithMany().HasForeignKey(s => s.PurchaseId).OnDelete(DeleteBehavior.Restrict);
            // The stock ledger is always filtered by shop, then product, over a
            // time range (reports, "where do these units live") — keep that scan cheap.
            m.HasIndex(s => new { s.ShopId, s.ProductId, s.CreatedAt });
        });

        modelBuilder.Entity<User>(user =>
        {
            user.ToTable("users");
            user.HasKey(u => u.Id);
            // Uniqueness is on the exact stored value. Under PostgreSQL's default collation,
            // comparison is case-sensitive, so "Ann" and "ann" both pass unless the calling code
            // normalises usernames first.
            user.Property(u => u.Username).HasMaxLength(User.UsernameMaxLength).IsRequired();
            user.HasIndex(u => u.Username).IsUnique();
            user.Property(u => u.DisplayName).HasMaxLength(User.DisplayNameMaxLength).IsRequired();
            user.Property(u => u.PasswordHash).HasMaxLength(200).IsRequired();
            // Role is stored as the enum member's name, limited to 20 characters, so member names
            // longer than that cannot be saved.
            user.Property(u => u.Role).HasConversion<string>().HasMaxLength(20);
            // ShopIds gets no length or conversion here, so its column type follows the provider's
            // default mapping for the property's CLR type.
            user.Property(u => u.ShopIds);
            // A staff user's catalog position, if they have one. Restrict, so a position
            // still held by a staffer can't be deleted out from under them.
            user.HasOne<StaffPosition>().WithMany().HasForeignKey(u => u.PositionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<StaffPosition>(position =>
        {
            position.ToTable("staff_positions");
            position.HasKey(p => p.Id);
            position.Property(p => p.Name).HasMaxLength(StaffPosition.NameMaxLength).IsRequired();
            // Permissions, like ShopIds on users, is mapped with the provider's default column
            // type for its CLR type.
            position.Property(p => p.Permissions);
        });

        modelBuilder.Entity<PermissionGrant>(grant =>
        {
            grant.ToTable("permission_grants");
            grant.HasKey(g => g.Id);
            grant.Property(g => g.Permissions);
            grant.Property(g => g.Label).HasMaxLength(PermissionGrant.LabelMaxLength);
            grant.Property(g => g.Reason).HasMaxLength(PermissionGrant.ReasonMaxLength);
            // The composite index serves lookups of one user's grants filtered on RemovedAt, such
            // as the rows with no removal time.
            grant.HasIndex(g => new { g.UserId, g.RemovedAt });
            // A grant means nothing without its user, so it leaves with them.
            grant.HasOne<User>().WithMany().HasForeignKey(g => g.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<UserSession>(session =>
        {
            session.ToTable("user_sessions");
            session.HasKey(s => s.Id);
            session.Property(s => s.TokenHash).HasMaxLength(64).IsRequired();
            session.Property(s => s.DeviceName).HasMaxLength(100);
            // A bearer token is unique by construction; the hash is its lookup key.
            session.HasIndex(s => s.TokenHash).IsUnique();
            // The expiry index lets queries that filter or range over ExpiresAt use an index
            // instead of scanning every session.
            session.HasIndex(s => s.ExpiresAt);
            // A session means nothing without its user, so it goes with them.
            session.HasOne(s => s.User).WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        // ----- Sales -----
        modelBuilder.Entity<Sale>()
            .HasOne<User>().WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.Restrict);
        // With these Restrict keys, a user cannot be deleted once they have recorded any sale,
        // sale payment, stock movement, quotation, purchase or supplier payment. The cascades on
        // sessions and permission grants only run if that delete gets through. The Sale mapping is
        // merged from this block, the shop block below and the main Sale block further down.
        modelBuilder.Entity<Sale>()
            .HasIndex(s => s.UserId);
        modelBuilder.Entity<SalePayment>()
            .HasOne<User>().WithMany().HasForeignKey(p => p.UserId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<StockMovement>()
            .HasOne<User>().WithMany().HasForeignKey(m => m.UserId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Quotation>()
            .HasOne<User>().WithMany().HasForeignKey(q => q.UserId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Purchase>()
            .HasOne<User>().WithMany().HasForeignKey(p => p.UserId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<SupplierPayment>()
            .HasOne<User>().WithMany().HasForeignKey(p => p.UserId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Shop>(shop =>
        {
            shop.ToTable("shops");
            shop.HasKey(s => s.Id);
            // Code is required and bounded by Shop.CodeMaxLength; the unique index at the end of
            // the block keeps it to one shop per code.
            shop.Property(s => s.Code).HasMaxLength(Shop.CodeMaxLength).IsRequired();
            shop.Property(s => s.Name).HasMaxLength(Shop.NameMaxLength).IsRequired();
            shop.Property(s => s.Address).HasMaxLength(Shop.AddressMaxLength);
            shop.Property(s => s.Phone).HasMaxLength(Shop.PhoneMaxLength);
            // Unique code, so two shops can't share one.
            shop.HasIndex(s => s.Code).IsUnique();
        });
        // The same Restrict rule applies per shop. A shop with any stock movement, sale, sale
        // payment, quotation, purchase or supplier payment cannot be deleted, so removing a
        // trading shop needs that history gone first.
        modelBuilder.Entity<StockMovement>()
            .HasOne<Shop>().WithMany().HasForeignKey(m => m.ShopId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<StockMovement>()
            .HasIndex(m => new { m.ShopId, m.ProductId });
        modelBuilder.Entity<Sale>()
            .HasOne<Shop>().WithMany().HasForeignKey(s => s.ShopId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Sale>()
            .HasIndex(s => s.ShopId);
        modelBuilder.Entity<SalePayment>()
            .HasOne<Shop>().WithMany().HasForeignKey(p => p.ShopId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Quotation>()
            .HasOne<Shop>().WithMany().HasForeignKey(q => q.ShopId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Purchase>()
            .HasOne<Shop>().WithMany().HasForeignKey(p => p.ShopId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Purchase>()
            .HasIndex(p => p.ShopId);
        modelBuilder.Entity<SupplierPayment>()
            .HasOne<Shop>().WithMany().HasForeignKey(p => p.ShopId).OnDelete(DeleteBehavior.Restrict);

        // Suppliers — FK targets for the Purchasing feature.
        modelBuilder.Entity<Supplier>(supplier =>
        {
            // Supplier rows are referenced by purchases through a Restrict key, so a supplier on
            // any purchase cannot be deleted.
            supplier.ToTable("suppliers");
            supplier.HasKey(s => s.Id);
            supplier.Property(s => s.Name).HasMaxLength(Supplier.NameMaxLength).IsRequired();
            supplier.Property(s => s.ContactName).HasMaxLength(200);
            supplier.Property(s => s.Phone).HasMaxLength(Supplier.PhoneMaxLength);
            supplier.Property(s => s.Mobile).HasMaxLength(50);
            supplier.Property(s => s.Email).HasMaxLength(Supplier.EmailMaxLength);
            supplier.Property(s => s.AddressLine1).HasMaxLength(100);
            supplier.Property(s => s.AddressLine2).HasMaxLength(100);
            supplier.Property(s => s.Township).HasMaxLength(100);
            supplier.Property(s => s.City).HasMaxLength(100);
            supplier.Property(s => s.Country).HasMaxLength(100);
            // The credit limit has two decimals like the other money columns. No check constraint
            // is set on it here.
            supplier.Property(s => s.CreditLimit).HasPrecision(18, 2);
            supplier.Property(s => s.Notes).HasMaxLength(Supplier.NotesMaxLength);
            // The name index is not unique, so two suppliers may share a name, as may two
            // customers. The index only makes name searches and ordering cheaper.
            supplier.HasIndex(s => s.Name);
        });

        // ----- Purchasing -----
        modelBuilder.Entity<Purchase>(purchase =>
        {
            // The purchase total may be zero but never negative. Line-level checks below hold
            // quantities above zero and costs at zero or more.
            purchase.ToTable("purchases", t => t.HasCheckConstraint(
                "ck_purchases_total_non_negative", "\"Total\" >= 0"));
            purchase.HasKey(p => p.Id);
            // A running purchase number, shown as "#NNNN". Always-identity, so only the
            // database assigns it, and the unique index keeps it one number per purchase.
            purchase.Property(p => p.Number).UseIdentityAlwaysColumn();
            purchase.HasIndex(p => p.Number).IsUnique();
            purchase.HasIndex(p => p.PurchaseDate);
            purchase.Property(p => p.Reference).HasMaxLength(Purchase.ReferenceMaxLength);
            purchase.Property(p => p.Note).HasMaxLength(Purchase.NoteMaxLength);
            purchase.Property(p => p.Total).HasPrecision(18, 2);
            // This is the same optimistic concurrency as Product.Version: a purchase edited by two
            // writers at once lets the first save win and makes the second throw.
            purchase.Property(p => p.Version).IsRowVersion();
            // A supplier with any purchase cannot be deleted.
            purchase.HasOne(p => p.Supplier).WithMany()
                .HasForeignKey(p => p.SupplierId).OnDelete(DeleteBehavior.Restrict);
            // Lines go when their purchase does; payments keep it from being deleted.
            purchase.HasMany(p => p.Lines).WithOne().HasForeignKey(l => l.PurchaseId).OnDelete(DeleteBehavior.Cascade);
            // A purchase with three lines and no payments deletes together with its lines. Add one
            // supplier payment and the whole delete fails with nothing removed, lines included.
            // The payment can reach its purchase through SupplierPayment.Purchase.
            purchase.HasMany(p => p.Payments).WithOne(p => p.Purchase).HasForeignKey(p => p.PurchaseId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PurchaseLine>(line =>
        {
            line.ToTable("purchase_lines", t =>
            {
                // Quantity must be strictly above zero, while a unit cost of 0 is allowed, so free
                // stock can be received at no cost.
                t.HasCheckConstraint("ck_purchase_lines_quantity_positive", "\"Quantity\" > 0");
                t.HasCheckConstraint("ck_purchase_lines_cost_non_negative", "\"UnitCost\" >= 0");
            });
            line.HasKey(l => l.Id);
            line.Property(l => l.Sku).HasMaxLength(64).IsRequired();
            line.Property(l => l.ProductName).HasMaxLength(200).IsRequired();
            line.Property(l => l.Quantity).HasPrecision(18, 3);
            line.Property(l => l.UnitCost).HasPrecision(18, 2);
            line.Property(l => l.LineTotal).HasPrecision(18, 2);
            line.HasIndex(l => l.ProductId);
            // A product that has been purchased cannot be deleted while the purchase line exists.
            // The line also keeps its own SKU and name text.
            line.HasOne<Product>().WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SupplierPayment>(payment =>
        {
            // A payment to a supplier must be a positive amount; 0 and negative values are
            // rejected by the database.
            payment.ToTable("supplier_payments", t => t.HasCheckConstraint(
                "ck_supplier_payments_amount_positive", "\"Amount\" > 0"));
            payment.HasKey(p => p.Id);
            // Method is stored as the enum member's name. Renaming a member breaks reading rows
            // that hold the old name.
            payment.Property(p => p.Method).HasConversion<string>().HasMaxLength(32);
            payment.Property(p => p.Amount).HasPrecision(18, 2);
            payment.Property(p => p.Reference).HasMaxLength(100);
            payment.HasIndex(p => p.PaidAt);
        });

        // ----- Customers -----
        modelBuilder.Entity<Customer>(customer =>
        {
            customer.ToTable("customers");
            customer.HasKey(c => c.Id);
            // The name is required and bounded by Customer.NameMaxLength. Phone, email and notes
            // are optional but limited by their own constants.
            customer.Property(c => c.Name).HasMaxLength(Customer.NameMaxLength).IsRequired();
            customer.Property(c => c.Phone).HasMaxLength(Customer.PhoneMaxLength);
            customer.Property(c => c.Email).HasMaxLength(Customer.EmailMaxLength);
            customer.Property(c => c.Notes).HasMaxLength(Customer.NotesMaxLength);
            customer.HasIndex(c => c.Name);
        });

        // ----- Sales -----
        modelBuilder.Entity<Sale>(sale =>
        {
            // Only Total and DiscountTotal carry sign checks. Subtotal, TaxTotal and ReturnedTotal
            // have no database constraint here.
            sale.ToTable("sales", t =>
            {
                t.HasCheckConstraint("ck_sales_total_non_negative", "\"Total\" >= 0");
                t.HasCheckConstraint("ck_sales_discount_non_negative", "\"DiscountTotal\" >= 0");
            });
            sale.HasKey(s => s.Id);
            // A running receipt number — the "#NNNN" the app and the receipt show;
            // always-identity, so only the database issues it.
            sale.Property(s => s.Number).UseIdentityAlwaysColumn();
            sale.HasIndex(s => s.Number).IsUnique();
            sale.HasIndex(s => s.CreatedAt);
            // Set by the database on insert unless given.
            sale.Property(s => s.RecordedAt).HasDefaultValueSql("now()");
            // Money totals keep two decimals. PostgreSQL rounds extra digits half away from zero
            // on save, so 10.005 is stored as 10.01 and 10.004 as 10.00.
            sale.Property(s => s.Subtotal).HasPrecision(18, 2);
            sale.Property(s => s.DiscountTotal).HasPrecision(18, 2);
            sale.Property(s => s.Total).HasPrecision(18, 2);
            sale.Property(s => s.TaxTotal).HasPrecision(18, 2);
            sale.Property(s => s.ReturnedTotal).HasPrecision(18, 2);
            sale.Property(s => s.Note).HasMaxLength(500);
            // Null customer = walk-in (no link required).
            sale.HasOne(s => s.Customer).WithMany()
                .HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // Restrict, so a sale with lines or payments can't be deleted.
            sale.HasMany(s => s.Lines).WithOne().HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Restrict);
            sale.HasMany(s => s.Payments).WithOne(p => p.Sale).HasForeignKey(p => p.SaleId).OnDelete(DeleteBehavior.Restrict);
        });

        // ----- Sale returns -----
        modelBuilder.Entity<SaleReturn>(r =>
        {
            // Sale returns get their own running number, separate from the sale receipt numbers.
            r.ToTable("sale_returns");
            r.HasKey(x => x.Id);
            // A running return number — always-identity, so only the database issues it.
            r.Property(x => x.Number).UseIdentityAlwaysColumn();
            r.HasIndex(x => x.Number).IsUnique();
            // The index on SaleId is not unique, so one sale may carry several returns over time.
            r.HasIndex(x => x.SaleId);
            r.HasIndex(x => x.CreatedAt);
            // Every return needs a reason code of at most five characters. An empty code is not
            // rejected at this level.
            r.Property(x => x.ReasonCode).HasMaxLength(5).IsRequired();
            r.Property(x => x.Note).HasMaxLength(SaleReturn.NoteMaxLength);
            r.Property(x => x.Total).HasPrecision(18, 2);
            r.Property(x => x.TaxTotal).HasPrecision(18, 2);
            // OffAccount is kept with two decimals like the other return amounts.
            r.Property(x => x.OffAccount).HasPrecision(18, 2);
            // Restrict, so a sale can't be deleted while a return still references it.
            r.HasOne(x => x.Sale).WithMany()
                .HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Restrict);
            // Restrict, so a return with lines can't be deleted.
            r.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.ReturnId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SaleReturnLine>(l =>
        {
            l.ToTable("sale_return_lines");
            l.HasKey(x => x.Id);
            // The sale line index is not unique, so the same sale line may be returned in parts
            // across several returns.
            l.HasIndex(x => x.SaleLineId);
            // The return line keeps its own SKU, name and tax name, sized the same as on sale
            // lines.
            l.Property(x => x.Sku).HasMaxLength(64).IsRequired();
            l.Property(x => x.ProductName).HasMaxLength(200).IsRequired();
            l.Property(x => x.TaxName).HasMaxLength(100);
            l.Property(x => x.Quantity).HasPrecision(18, 3);
            l.Property(x => x.UnitPrice).HasPrecision(18, 2);
            l.Property(x => x.Discount).HasPrecision(18, 2);
            l.Property(x => x.LineTotal).HasPrecision(18, 2);
            l.Property(x => x.TaxRate).HasPrecision(5, 2);
            l.Property(x => x.TaxAmount).HasPrecision(18, 2);
            // Restrict, so the original line a return points at can't be deleted first.
            l.HasOne<SaleLine>().WithMany().HasForeignKey(x => x.SaleLineId).OnDelete(DeleteBehavior.Restrict);
            // Restrict: catalog rows referenced by a return line can't be deleted.
            l.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SaleLine>(line =>
        {
            // A sale line needs a quantity above zero. Both the discount and the resulting line
            // total must be zero or more, so a discount larger than the line's value is refused by
            // the database.
            line.ToTable("sale_lines", t =>
            {
                t.HasCheckConstraint("ck_sale_lines_quantity_positive", "\"Quantity\" > 0");
                t.HasCheckConstraint("ck_sale_lines_discount_valid", "\"Discount\" >= 0 AND \"LineTotal\" >= 0");
            });
            line.HasKey(l => l.Id);
            line.Property(l => l.Sku).HasMaxLength(64).IsRequired();
            line.Property(l => l.ProductName).HasMaxLength(200).IsRequired();
            line.Property(l => l.Quantity).HasPrecision(18, 3);
            line.Property(l => l.UnitPrice).HasPrecision(18, 2);
            line.Property(l => l.Discount).HasPrecision(18, 2);
            line.Property(l => l.LineTotal).HasPrecision(18, 2);
            // 300 covers real multi-group selections (name × price × qty, several option groups).
            line.Property(l => l.Choices).HasMaxLength(300);
            // The tax rate has two decimals, so a rate of 16.5 is stored exactly; the amount keeps
            // two decimals like other money.
            line.Property(l => l.TaxRate).HasPrecision(5, 2);
            line.Property(l => l.TaxAmount).HasPrecision(18, 2);
            line.Property(l => l.TaxName).HasMaxLength(100);
            // Restrict: catalog rows referenced by sale lines can't be deleted.
            line.HasOne<Product>().WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // The sign check allows any positive amount. A negative amount is allowed only when
        // ReturnId is set, and 0 is never allowed. A refund of -50 with a ReturnId passes; the
        // same -50 with no ReturnId is rejected.
        modelBuilder.Entity<SalePayment>(payment =>
        {
            // A sale collects real money in; a return's refund points back at its return.
            payment.ToTable("sale_payments", t => t.HasCheckConstraint(
                "ck_sale_payments_amount_sign", "\"Amount\" > 0 OR (\"Amount\" < 0 AND \"ReturnId\" IS NOT NULL)"));
            payment.HasKey(p => p.Id);
            // Method is stored as the enum member's name, limited to 32 characters.
            payment.Property(p => p.Method).HasConversion<string>().HasMaxLength(32);
            payment.Property(p => p.Amount).HasPrecision(18, 2);
            payment.Property(p => p.Reference).HasMaxLength(100);
            payment.HasIndex(p => p.ReceivedAt);
            payment.HasIndex(p => p.ReturnId);
            // Restrict, so a return can't be deleted while a refund still references it.
            payment.HasOne<SaleReturn>().WithMany().HasForeignKey(p => p.ReturnId).OnDelete(DeleteBehavior.Restrict);
        });

        // ----- Taxes -----
        modelBuilder.Entity<TaxCategory>(tax =>
        {
            // Rates are held to 0–100 inclusive: 0 and 100 pass, while -1 and 100.01 are rejected,
            // even though a (5, 2) column could store up to 999.99.
            tax.ToTable("tax_categories", t => t.HasCheckConstraint(
                "ck_tax_categories_rate_range", "\"RatePercent\" >= 0 AND \"RatePercent\" <= 100"));
            tax.HasKey(t => t.Id);
            tax.Property(t => t.Name).HasMaxLength(TaxCategory.NameMaxLength).IsRequired();
            tax.Property(t => t.NormalizedName).HasMaxLength(100).IsRequired();
            // One tax per normalised name — an exact match, so "VAT 18%" once.
            tax.HasIndex(t => t.NormalizedName).IsUnique();
            tax.Property(t => t.RatePercent).HasPrecision(5, 2);
        });

        // ----- Quotations -----
        modelBuilder.Entity<Quotation>(quotation =>
        {
            // Quotations keep their own customer name, address and phone alongside the optional
            // customer link.
            quotation.ToTable("quotations");
            quotation.HasKey(q => q.Id);
            // A running quotation number — the "#NNNN" the app shows;
            // always-identity, so only the database issues it.
            quotation.Property(q => q.Number).UseIdentityAlwaysColumn();
            quotation.HasIndex(q => q.Number).IsUnique();
            quotation.Property(q => q.CustomerName).HasMaxLength(Quotation.CustomerNameMaxLength);
            quotation.Property(q => q.CustomerAddress).HasMaxLength(Quotation.CustomerAddressMaxLength);
            quotation.Property(q => q.CustomerPhone).HasMaxLength(Quotation.CustomerPhoneMaxLength);
            quotation.Property(q => q.Note).HasMaxLength(Quotation.NoteMaxLength);
            quotation.Property(q => q.Subtotal).HasPrecision(18, 2);
            quotation.Property(q => q.DiscountTotal).HasPrecision(18, 2);
            quotation.Property(q => q.Total).HasPrecision(18, 2);
            quotation.Property(q => q.TaxTotal).HasPrecision(18, 2);
            // Unlike sales, a quotation can be deleted together with its lines. Only the customer
            // link is restricted, so a customer named on any quotation cannot be deleted.
            quotation.HasOne(q => q.Customer).WithMany()
                .HasForeignKey(q => q.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // Lines go when their quotation does.
            quotation.HasMany(q => q.Lines).WithOne().HasForeignKey(l => l.QuotationId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<QuotationLine>(line =>
        {
            line.ToTable("quotation_lines");
            line.HasKey(l => l.Id);
            line.Property(l => l.Sku).HasMaxLength(64).IsRequired();
            line.Property(l => l.ProductName).HasMaxLength(200).IsRequired();
            // Quotation line amounts mirror sale lines, but this table has no quantity or discount
            // check constraints.
            line.Property(l => l.Quantity).HasPrecision(18, 3);
            line.Property(l => l.UnitPrice).HasPrecision(18, 2);
            line.Property(l => l.Discount).HasPrecision(18, 2);
            line.Property(l => l.LineTotal).HasPrecision(18, 2);
            line.Property(l => l.TaxRate).HasPrecision(5, 2);
            line.Property(l => l.TaxAmount).HasPrecision(18, 2);
            line.Property(l => l.TaxName).HasMaxLength(100);
            // Restrict: catalog rows referenced by quotation lines can't be deleted.
            line.HasOne<Product>().WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // ----- Tills + Settings -----
        modelBuilder.Entity<Till>(till =>
        {
            till.ToTable("tills");
            till.HasKey(t => t.Id);
            till.Property(t => t.Name).HasMaxLength(Till.NameMaxLength).IsRequired();
            till.Property(t => t.MachineName).HasMaxLength(100);
            // The key hash is required and unique, so two tills cannot be registered with the same
            // key.
            till.Property(t => t.KeyHash).HasMaxLength(64).IsRequired();
            till.HasIndex(t => t.KeyHash).IsUnique();
        });

        // Singleton licence cache (single row Id=1) — the last licence and last-check state.
        modelBuilder.Entity<LicenceState>(state =>
        {
            // Id is never generated, so the caller must set it to 1 itself. An insert with Id 2 is
            // refused by the check, and a second insert with Id 1 is refused by the primary key.
            state.ToTable("licence_state", t => t.HasCheckConstraint("ck_licence_state_single_row", "\"Id\" = 1"));
            state.HasKey(s => s.Id);
            state.Property(s => s.Id).ValueGeneratedNever();
            state.Property(s => s.LicenceKey).HasMaxLength(40);
            // The licence text column allows up to 8000 characters; the message and error columns
            // allow up to 1000 each.
            state.Property(s => s.LicenceText).HasMaxLength(8000);
            state.Property(s => s.ServerMessage).HasMaxLength(1000);
            state.Property(s => s.LastCheckError).HasMaxLength(1000);
            // Installation secret stored on the local row.
            state.Property(s => s.InstallationSecret).HasMaxLength(100);
        });

        // Singleton business settings (single row Id=1).
        modelBuilder.Entity<BusinessSettings>(settings =>
        {
            // Same single-row mechanics as the licence table: the caller sets Id = 1, and no other
            // row can be stored.
            settings.ToTable("business_settings", t => t.HasCheckConstraint("ck_business_settings_single_row", "\"Id\" = 1"));
            settings.HasKey(s => s.Id);
            settings.Property(s => s.Id).ValueGeneratedNever();
            // The type name is fully qualified because inside this class the simple name
            // BusinessSettings resolves to the DbSet property of the same name, which has no such
            // constant.
            settings.Property(s => s.BusinessName).HasMaxLength(ZalveRex.Api.Business.BusinessSettings.BusinessNameMaxLength).IsRequired();
            settings.Property(s => s.BusinessType).HasConversion<string>().HasMaxLength(32);
            settings.Property(s => s.Phone).HasMaxLength(ZalveRex.Api.Business.BusinessSettings.PhoneMaxLength);
            settings.Property(s => s.Town).HasMaxLength(ZalveRex.Api.Business.BusinessSettings.TownMaxLength);
            settings.Property(s => s.PhoneAddress).HasMaxLength(ZalveRex.Api.Business.BusinessSettings.PhoneAddressMaxLength);
            // Comma-joined requested service codes.
            settings.Property(s => s.RequestedServices).HasMaxLength(ZalveRex.Api.Business.BusinessSettings.RequestedServicesMaxLength);
            // The currency code is required and at most three characters, the length of an ISO
            // 4217 code such as "USD".
            settings.Property(s => s.CurrencyCode).HasMaxLength(3).IsRequired();
            settings.Property(s => s.LogoContentType).HasMaxLength(32);
            // Not persisted columns.
            settings.Ignore(s => s.QuotationsEnabled);
            settings.Ignore(s => s.CustomerCreditAllowed);
            settings.Ignore(s => s.ChargesProductTax);
            // VAT registration, stored as text; NotSet by default.
            settings.Property(s => s.TaxStatus).HasConversion<string>().HasMaxLength(20)
                .HasDefaultValue(TaxStatus.NotSet);
            // For the defaults in this block, EF treats a property still at its CLR default as
            // unset on insert and lets the database default apply. For WaiterOrderLimit and
            // HandoverMinutes, an explicit 0 on a new row therefore becomes 3 and 5. Later updates
            // write whatever value is set.
            settings.Property(s => s.TipMode).HasConversion<string>().HasMaxLength(20)
                .HasDefaultValue(TipMode.KeptByReceiver);
            // The waiter's open-order cap.
            settings.Property(s => s.WaiterOrderLimit).HasDefaultValue(3);
            // The handover window, in minutes.
            settings.Property(s => s.HandoverMinutes).HasDefaultValue(5);
            // The bar's focus, drinks by default.
            settings.Property(s => s.BarFocus).HasConversion<string>().HasMaxLength(10)
                .HasDefaultValue(BarFocus.Drinks);
        });

        // ----- Fiscal (ZRA VSDC) -----
        modelBuilder.Entity<FiscalSettings>(s =>
        {
            // Fiscal settings follow the same single-row rule: Id is set to 1 by the caller, and
            // any other value is rejected.
            s.ToTable("fiscal_settings", t => t.HasCheckConstraint("ck_fiscal_settings_single_row", "\"Id\" = 1"));
            s.HasKey(x => x.Id);
            s.Property(x => x.Id).ValueGeneratedNever();
            s.Property(x => x.Mode).HasConversion<string>().HasMaxLength(10);
            s.Property(x => x.Tpin).HasMaxLength(10);
            // BranchId is required; the other device fields may be empty until configured.
            s.Property(x => x.BranchId).HasMaxLength(10).IsRequired();
            s.Property(x => x.VsdcUrl).HasMaxLength(300);
            s.Property(x => x.DeviceSerial).HasMaxLength(100);
            s.Property(x => x.SdcId).HasMaxLength(100);
            s.Property(x => x.MrcNo).HasMaxLength(100);
        });
        modelBuilder.Entity<FiscalCode>(c =>
        {
            c.ToTable("fiscal_codes");
            // The key is the pair (ClassCode, Code), so the same code may appear under different
            // classes but only once within one class.
            c.HasKey(x => new { x.ClassCode, x.Code });
            c.Property(x => x.ClassCode).HasMaxLength(10);
            c.Property(x => x.Code).HasMaxLength(10);
            c.Property(x => x.Name).HasMaxLength(200).IsRequired();
        });
        modelBuilder.Entity<FiscalItemClass>(c =>
        {
            c.ToTable("fiscal_item_classes");
            // Item classes are keyed by their own code string rather than a generated id.
            c.HasKey(x => x.Code);
            c.Property(x => x.Code).HasMaxLength(20);
            c.Property(x => x.Name).HasMaxLength(300).IsRequired();
            c.Property(x => x.TaxTypeCode).HasMaxLength(10);
        });
        modelBuilder.Entity<FiscalShopBranch>(b =>
        {
            b.ToTable("fiscal_shop_branches");
            // Keyed by ShopId, so each shop has at most one fiscal branch row. The branch id is
            // required.
            b.HasKey(x => x.ShopId);
            b.Property(x => x.BranchId).HasMaxLength(10).IsRequired();
        });
        modelBuilder.Entity<FiscalTaxCode>(t =>
        {
            t.ToTable("fiscal_tax_codes");
            // Keyed by the tax category's id, so each tax category maps to at most one fiscal tax
            // code.
            t.HasKey(x => x.TaxCategoryId);
            // The "Products with no tax" row is saved under the empty id, so EF must not make one up.
            t.Property(x => x.TaxCategoryId).ValueGeneratedNever();
            t.Property(x => x.ZraTaxCode).HasMaxLength(5).IsRequired();
        });
        modelBuilder.Entity<FiscalItem>(i =>
        {
            i.ToTable("fiscal_items");
            // Keyed by ProductId, so a product has at most one fiscal item row, reachable through
            // Product.FiscalItem.
            i.HasKey(x => x.ProductId);
            i.Property(x => x.ItemClassCode).HasMaxLength(20);
            i.Property(x => x.PackagingUnitCode).HasMaxLength(20);
            i.Property(x => x.QuantityUnitCode).HasMaxLength(20);
            i.Property(x => x.ZraItemCode).HasMaxLength(50);
            // This cascade, like the one on product images, only runs when the product delete
            // itself is allowed. That means the product has no sale, purchase, stock, quotation,
            // return or floor-report rows and no auto-part details.
            i.HasOne<Product>().WithOne(p => p.FiscalItem).HasForeignKey<FiscalItem>(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<FiscalDocument>(d =>
        {
            d.ToTable("fiscal_documents");
            d.HasKey(x => x.Id);
            // Kind, Status and Mode are stored as enum member names. Status also leads the
            // composite index below.
            d.Property(x => x.Kind).HasConversion<string>().HasMaxLength(20);
            d.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            d.Property(x => x.Mode).HasConversion<string>().HasMaxLength(10);
            d.Property(x => x.LastError).HasMaxLength(200);
            d.Property(x => x.ReceiptNumber).HasMaxLength(200);
            d.Property(x => x.InternalData).HasMaxLength(200);
            d.Property(x => x.Signature).HasMaxLength(200);
            d.Property(x => x.SdcId).HasMaxLength(200);
            d.Property(x => x.MrcNo).HasMaxLength(200);
            d.Property(x => x.QrCode).HasMaxLength(1000);
            d.Property(x => x.StockError).HasMaxLength(200);
            // The (Status, CreatedAt) index serves queries that pick documents in a given status
            // ordered or bounded by creation time. A query on CreatedAt alone cannot use it as a
            // leading key.
            d.HasIndex(x => new { x.Status, x.CreatedAt });
            d.HasIndex(x => x.SaleId);
            d.HasIndex(x => x.ReturnId);
            // A sale or return with a fiscal document cannot be deleted while that document
            // exists.
            d.HasOne<Sale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Restrict);
            d.HasOne<SaleReturn>().WithMany().HasForeignKey(x => x.ReturnId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<FloorReport>(report =>
        {
            report.ToTable("floor_reports");
            report.HasKey(r => r.Id);
            report.Property(r => r.ProductName).HasMaxLength(200).IsRequired();
            report.Property(r => r.UnitPrice).HasPrecision(18, 2);
            report.Property(r => r.Quantity).HasPrecision(18, 3);
            // A report keeps three quantities: the one reported, the system's figure, and the
            // amount applied. Each has three decimals, matching sale and purchase lines.
            report.Property(r => r.SystemQuantity).HasPrecision(18, 3);
            report.Property(r => r.AppliedQuantity).HasPrecision(18, 3);
            report.Property(r => r.Kind).HasConversion<string>().HasMaxLength(20);
            report.Property(r => r.Status).HasConversion<string>().HasMaxLength(20);
            report.Property(r => r.Note).HasMaxLength(FloorReport.NoteMaxLength);
            report.Property(r => r.AnswerNote).HasMaxLength(300);
            // Derived in code, not stored.
            report.Ignore(r => r.ChangesStock);
            // The first index serves filters by status and kind. The second serves lookups for a
            // product within a shop, optionally narrowed by status. A query must constrain the
            // leading column for either index to help.
            report.HasIndex(r => new { r.Status, r.Kind });
            report.HasIndex(r => new { r.ProductId, r.ShopId, r.Status });
            report.HasIndex(r => r.ReportedByUserId);
            report.HasIndex(r => r.AnsweredAt);
            // A report is over a real product — RESTRICT so a sold/received/damaged
            // product (which has history) can't be deleted out from under it.
            report.HasOne<Product>().WithMany().HasForeignKey(r => r.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // Staff handovers — money passed from one staffer to another.
        modelBuilder.Entity<Handover>(handover =>
        {
            handover.ToTable("staff_handovers");
            handover.HasKey(h => h.Id);
            handover.Property(h => h.Amount).HasPrecision(18, 2);
            handover.Property(h => h.Note).HasMaxLength(Handover.NoteMaxLength);
            handover.Property(h => h.AnswerNote).HasMaxLength(200);
            handover.Property(h => h.Status).HasConversion<string>().HasMaxLength(20);
            // There is one index per side of a handover, each paired with Status, so listing a
            // user's sent or received handovers in one status is an index lookup.
            handover.HasIndex(h => new { h.FromUserId, h.Status });
            handover.HasIndex(h => new { h.ToUserId, h.Status });
            handover.HasIndex(h => h.SentAt);
            // How the money changed hands, and where the slip points.
            handover.Property(h => h.Method).HasConversion<string>().HasMaxLength(20).HasDefaultValue(PaymentMethod.Cash);
            handover.Property(h => h.Reference).HasMaxLength(40);
            handover.Property(h => h.Label).HasMaxLength(Handover.LabelMaxLength);
            // The tab index lets handovers tied to one bar tab be found without a scan.
            handover.HasIndex(h => h.TabId);
        });

        // Staff tips.
        modelBuilder.Entity<Tip>(tip =>
        {
            tip.ToTable("staff_tips");
            tip.HasKey(t => t.Id);
            tip.Property(t => t.Amount).HasPrecision(18, 2);
            tip.Property(t => t.Note).HasMaxLength(Tip.NoteMaxLength);
            tip.Property(t => t.Method).HasConversion<string>().HasMaxLength(20);
            // The (UserId, PaidOutAt) index serves per-user tip queries filtered on payout time,
            // such as tips with no payout yet.
            tip.HasIndex(t => new { t.UserId, t.PaidOutAt });
            tip.HasIndex(t => t.ReceivedAt);
        });

        // AUTO-PARTS — the optional part block on a product: the catalog numbers
        // and the shop's compatibility table, one row per vehicle line per product.
        modelBuilder.Entity<AutoPartDetails>(part =>
        {
            // Part details share the product's key, so a product has at most one part block.
            // Deleting the product is restricted while the block exists.
            part.ToTable("auto_part_details");
            part.HasKey(a => a.ProductId);
            part.Property(a => a.PartNumber).HasMaxLength(255);
            part.Property(a => a.OemNumber).HasMaxLength(255);
            // The type name is fully qualified because the DbSet property AutoPartDetails in this
            // class would otherwise capture the simple name.
            part.Property(a => a.Brand).HasMaxLength(ZalveRex.Api.AutoParts.AutoPartDetails.BrandMaxLength);
            // Plain indexes for exact part/OEM lookups.
            part.HasIndex(a => a.PartNumber);
            part.HasIndex(a => a.OemNumber);
            // Deleting the part data takes the fitments along.
            part.HasMany(a => a.Fitments).WithOne().HasForeignKey(f => f.ProductId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<AutoPartFitment>(fitment =>
        {
            // Fitments have their own id, so the same product may list several makes and models.
            fitment.ToTable("auto_part_fitments");
            fitment.HasKey(f => f.Id);
            fitment.Property(f => f.Note).HasMaxLength(AutoPartFitment.NoteMaxLength);
            // A make or model still fitted to a part can't be deleted.
            fitment.HasOne(f => f.Make).WithMany().HasForeignKey(f => f.MakeId).OnDelete(DeleteBehavior.Restrict);
            fitment.HasOne(f => f.Model).WithMany().HasForeignKey(f => f.ModelId).OnDelete(DeleteBehavior.Restrict);
        });

        // The make/model catalog behind the fitment picker — a global lookup the
        // shops share.
        modelBuilder.Entity<VehicleMake>(make =>
        {
            make.ToTable("vehicle_makes");
            make.HasKey(m => m.Id);
            // Make names are unique by their normalised form, so two makes cannot share a
            // normalised name.
            make.Property(m => m.Name).HasMaxLength(VehicleMake.NameMaxLength).IsRequired();
            make.Property(m => m.NormalizedName).HasMaxLength(100).IsRequired();
            make.HasIndex(m => m.NormalizedName).IsUnique();
            // A make that still has models cannot be deleted. Together with the fitment keys
            // above, a model that fits any part cannot be deleted either.
            make.HasMany(m => m.Models).WithOne(model => model.Make)
                .HasForeignKey(model => model.MakeId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<VehicleModel>(model =>
        {
            model.ToTable("vehicle_models");
            model.HasKey(m => m.Id);
            model.Property(m => m.Name).HasMaxLength(VehicleModel.NameMaxLength).IsRequired();
            model.Property(m => m.NormalizedName).HasMaxLength(100).IsRequired();
            // Model names are unique only within a make, so two different makes may each have a
            // model with the same normalised name.
            model.HasIndex(m => new { m.MakeId, m.NormalizedName }).IsUnique();
        });

        // Bounded-context tables get their own configuration, kept next to their
        // context's schema.
        BarModel.Configure(modelBuilder);
        // These calls share the same ModelBuilder. Settings they make on an entity already
        // configured above merge into it, and where both set the same facet, the later call wins.
        Regulars.Configure(modelBuilder);
        JobCardModel.Configure(modelBuilder);
        PhoneSales.Configure(modelBuilder);
        PharmacyModel.Configure(modelBuilder);
        MobileMoneyEndpoints.Configure(modelBuilder);
    }
}
