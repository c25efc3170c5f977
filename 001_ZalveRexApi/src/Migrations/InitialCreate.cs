/*
 * Creates the base schema in Up and removes it again in Down. Up creates the tables in dependency
 * order: first the ones with no foreign keys, then users, products and vehicle models, then the
 * tables that point at those, and last the line, payment, movement and fitment tables. As a
 * result, every foreign key targets a table that already exists. All indexes follow the tables,
 * with one table created after them. Down drops every dependent table before any table it
 * references.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <summary>
    /// The base tables that the later migrations build on, as they stood before the first of them.
    /// </summary>
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261001000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds business-wide settings. TaxStatus, BarFocus and TipMode have database defaults
            // ("NotSet", "Drinks", "KeptByReceiver") that fill the column when an insert leaves it
            // out. Logo and LogoContentType are both nullable, and LogoAsync uses the column
            // picture only when Logo is non-empty and LogoContentType is set.
            migrationBuilder.CreateTable(
                name: "business_settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    BusinessName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    BusinessType = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Town = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PhoneAddress = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    RequestedServices = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    StopSalesWhenOutOfStock = table.Column<bool>(type: "boolean", nullable: false),
                    HideQuotations = table.Column<bool>(type: "boolean", nullable: false),
                    NoCustomerCredit = table.Column<bool>(type: "boolean", nullable: false),
                    TaxStatus = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false, defaultValue: "NotSet"),
                    BarFocus = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false, defaultValue: "Drinks"),
                    TipMode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false, defaultValue: "KeptByReceiver"),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Logo = table.Column<byte[]>(type: "bytea", nullable: true),
                    LogoContentType = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    // The key is a plain integer with no identity, so the row's Id must be
                    // supplied on insert.
                    table.PrimaryKey("PK_business_settings", x => x.Id);
                    // With the key, this check limits the table to one row: Id 2 fails the check
                    // and a second Id 1 fails the key. This is why readers look the row up with
                    // s.Id == 1.
                    table.CheckConstraint("ck_business_settings_single_row", "\"Id\" = 1");
                });

            // Name and NormalizedName are 100 characters, matching the limit in
            // CategoryEndpoints.Validate. IsActive defaults to true in the database as well as in
            // the Category class, while IsSample has no default.
            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    NormalizedName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    IsSample = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is the key here; the uniqueness of names comes from
                    // IX_categories_NormalizedName, created with the other indexes below.
                    table.PrimaryKey("PK_categories", x => x.Id);
                });

            // Only Name is required. Phone, Email and Notes may be null, and IsActive has no
            // database default here, unlike categories, so every insert must give it.
            migrationBuilder.CreateTable(
                name: "customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Phone = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Email = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customers", x => x.Id);
                });

            // Has no surrogate id; rows are identified by the class code and code together.
            migrationBuilder.CreateTable(
                name: "fiscal_codes",
                columns: table => new
                {
                    ClassCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Code = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    // A composite key, so ("A", "01") and ("B", "01") can both exist, while a
                    // second ("A", "01") is rejected.
                    table.PrimaryKey("PK_fiscal_codes", x => new { x.ClassCode, x.Code });
                });

            // Keyed by its own Code (20 characters). This migration adds no foreign key from
            // fiscal_codes.ClassCode to it, so the database does not tie the two tables together.
            migrationBuilder.CreateTable(
                name: "fiscal_item_classes",
                columns: table => new
                {
                    Code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Level = table.Column<int>(type: "integer", nullable: false),
                    InUse = table.Column<bool>(type: "boolean", nullable: false),
                    TaxTypeCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_item_classes", x => x.Code);
                });

            // Another single-row table, as the check below enforces. LicenceKey is 40 characters
            // long: LicenceKeys.Normalize turns a typed "pks-7kq2-m9xd-4tva-h3pe" into the
            // 23-character "PKS-7KQ2-M9XD-4TVA-H3PE", which fits.
            migrationBuilder.CreateTable(
                name: "licence_state",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationSecret = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    LicenceKey = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    LicenceText = table.Column<string>(type: "character varying(8000)", maxLength: 8000, nullable: true),
                    ServerMessage = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    LastCheckAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastCheckError = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    HighestSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_licence_state", x => x.Id);
                    // Same rule as business_settings: the check accepts only Id = 1, so the key
                    // allows at most one row.
                    table.CheckConstraint("ck_licence_state_single_row", "\"Id\" = 1");
                });

            // Code is limited to 10 characters and made unique by IX_shops_Code; Address and Phone
            // are optional.
            migrationBuilder.CreateTable(
                name: "shops",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Address = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Phone = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_shops", x => x.Id);
                });

            // ShopId, FromUserId and ToUserId are plain uuid columns with no foreign key in this
            // migration, so the database does not check them against shops or users. SentAt is
            // required, while AnsweredAt and AnswerNote may be null.
            migrationBuilder.CreateTable(
                name: "staff_handovers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    FromUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ToUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(12,0)", precision: 18, scale: 2, nullable: false),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    SentAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    AnsweredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    AnswerNote = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // Lookups by sender or by receiver with a status are served by the two
                    // composite indexes created further down.
                    table.PrimaryKey("PK_staff_handovers", x => x.Id);
                });

            // Permissions is a PostgreSQL text[] array, so a position carries its list of
            // permission names in the row itself rather than in a join table.
            migrationBuilder.CreateTable(
                name: "staff_positions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    Permissions = table.Column<List<string>>(type: "text[]", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // users.PositionId points here with Restrict, so a position cannot be deleted
                    // while any user still holds it.
                    table.PrimaryKey("PK_staff_positions", x => x.Id);
                });

            // UserId, ShopId, SaleId and PaidOutByUserId have no foreign keys here. PaidOutAt and
            // PaidOutByUserId may be null, and IX_staff_tips_UserId_PaidOutAt indexes each user's
            // tips by PaidOutAt.
            migrationBuilder.CreateTable(
                name: "staff_tips",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(12,0)", precision: 18, scale: 2, nullable: false),
                    Method = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ReceivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    PaidOutAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PaidOutByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_staff_tips", x => x.Id);
                });

            // Only Name and IsActive are required. CreditLimit is numeric(18,2) and nullable, so a
            // supplier may have no limit at all.
            migrationBuilder.CreateTable(
                name: "suppliers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ContactName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Phone = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Mobile = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Email = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddressLine1 = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    AddressLine2 = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Township = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    City = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Country = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    CreditLimit = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_suppliers", x => x.Id);
                });

            // RatePercent is numeric(5,2), which on its own could store up to 999.99; the check
            // below narrows it.
            migrationBuilder.CreateTable(
                name: "tax_categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    NormalizedName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    RatePercent = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tax_categories", x => x.Id);
                    // Keeps the rate between 0 and 100 inclusive, so 7.50 and 100.00 pass while
                    // 100.01 or -1 is rejected.
                    table.CheckConstraint("ck_tax_categories_rate_range", "\"RatePercent\" >= 0 AND \"RatePercent\" <= 100");
                });

            // KeyHash is unique through IX_tills_KeyHash, so one hash value matches at most one
            // till; LastSeenAt is null until a value is written.
            migrationBuilder.CreateTable(
                name: "tills",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    MachineName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    KeyHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    PairedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // products and the sales tables are not linked to tills in this migration.
                    table.PrimaryKey("PK_tills", x => x.Id);
                });

            // NormalizedName is unique on its own through IX_vehicle_makes_NormalizedName, unlike
            // model names, which are unique only within their make.
            migrationBuilder.CreateTable(
                name: "vehicle_makes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    NormalizedName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vehicle_makes", x => x.Id);
                });

            // ShopIds is a uuid[] array, so the database does not check its elements against
            // shops. Username is unique through IX_users_Username. FailedLogins and LockedUntil
            // are stored on the user row.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Username = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Role = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    PasswordHash = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    PositionId = table.Column<Guid>(type: "uuid", nullable: true),
                    MayCollectPayments = table.Column<bool>(type: "boolean", nullable: false),
                    ShopIds = table.Column<List<Guid>>(type: "uuid[]", nullable: false),
                    FailedLogins = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastLoginAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_users", x => x.Id);
                    // Restrict: deleting a staff position fails while any user's PositionId points
                    // at it. A user with a null PositionId is not affected.
                    table.ForeignKey(
                        name: "FK_users_staff_positions_PositionId",
                        column: x => x.PositionId,
                        principalTable: "staff_positions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ProductNumber is an always-identity column, so PostgreSQL generates every value and
            // rejects one supplied on insert unless OVERRIDING SYSTEM VALUE is used.
            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductNumber = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Barcode = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    MaxDiscountPercent = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: true),
                    ReorderLevel = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsService = table.Column<bool>(type: "boolean", nullable: false),
                    IsSample = table.Column<bool>(type: "boolean", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    TaxCategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The xmin column above is PostgreSQL's per-row transaction id, marked
                    // rowVersion. EF Core compares it on update, so saving a product someone else
                    // changed meanwhile fails with a concurrency error.
                    table.PrimaryKey("PK_products", x => x.Id);
                    // A price of 0 is allowed and -0.01 is rejected, which matches an unsigned
                    // UnitPrice in the rest of the code.
                    table.CheckConstraint("ck_products_unit_price_non_negative", "\"UnitPrice\" >= 0");
                    // Restrict: a category that any product uses cannot be deleted. The category
                    // endpoints map no delete, and switching a category off goes through IsActive
                    // instead.
                    table.ForeignKey(
                        name: "FK_products_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Same Restrict rule for tax categories: deleting one fails while any product
                    // still points at it.
                    table.ForeignKey(
                        name: "FK_products_tax_categories_TaxCategoryId",
                        column: x => x.TaxCategoryId,
                        principalTable: "tax_categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The uniqueness of a model name is per make, through the composite index on (MakeId,
            // NormalizedName).
            migrationBuilder.CreateTable(
                name: "vehicle_models",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MakeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    NormalizedName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vehicle_models", x => x.Id);
                    // Restrict: a make cannot be deleted while any model belongs to it, and
                    // auto_part_fitments blocks it in the same way.
                    table.ForeignKey(
                        name: "FK_vehicle_models_vehicle_makes_MakeId",
                        column: x => x.MakeId,
                        principalTable: "vehicle_makes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ExpiresAt and RemovedAt may be null. GrantedByUserId and RemovedByUserId are plain
            // uuids with no foreign key to users.
            migrationBuilder.CreateTable(
                name: "permission_grants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Permissions = table.Column<List<string>>(type: "text[]", nullable: false),
                    Label = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    GrantedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RemovedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RemovedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_permission_grants", x => x.Id);
                    // Cascade: deleting a user deletes that user's grants too. A grant whose
                    // GrantedByUserId names the deleted user is not touched.
                    table.ForeignKey(
                        name: "FK_permission_grants_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Number is an always-identity column with a unique index, like
            // products.ProductNumber; xmin is again the row version used for concurrency checks.
            migrationBuilder.CreateTable(
                name: "purchases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    PurchaseDate = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Reference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchases", x => x.Id);
                    // A purchase total may be 0 but never negative.
                    table.CheckConstraint("ck_purchases_total_non_negative", "\"Total\" >= 0");
                    // Purchases refer to shops, suppliers and users with Restrict, so none of
                    // those rows can be deleted while a purchase points at it. Null ShopId or
                    // UserId is allowed.
                    table.ForeignKey(
                        name: "FK_purchases_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchases_suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchases_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CustomerId is nullable while CustomerName, with optional address and phone, is
            // stored on the quotation. A quotation can therefore name a customer who has no
            // customers row. There are no check constraints on its totals.
            migrationBuilder.CreateTable(
                name: "quotations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CustomerPhone = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    ValidUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Subtotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_quotations", x => x.Id);
                    // Restrict on the customer, shop and user keys: none of them can be deleted
                    // while a quotation references it.
                    table.ForeignKey(
                        name: "FK_quotations_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_quotations_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_quotations_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // RecordedAt defaults to now() in the database, while CreatedAt has no default and
            // must be supplied. So a sale stamped with an earlier CreatedAt still records when the
            // row arrived.
            migrationBuilder.CreateTable(
                name: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Subtotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ViaPhone = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales", x => x.Id);
                    // A discount total of 0 or more is allowed, and a negative one is rejected.
                    table.CheckConstraint("ck_sales_discount_non_negative", "\"DiscountTotal\" >= 0");
                    // The sale total may be 0 but not negative, so this table cannot store a sale
                    // whose total is below 0.
                    table.CheckConstraint("ck_sales_total_non_negative", "\"Total\" >= 0");
                    // All three keys use Restrict: a customer, shop or user that any sale refers
                    // to cannot be deleted.
                    table.ForeignKey(
                        name: "FK_sales_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // OnPhone defaults to false in the database. TokenHash is unique, and ExpiresAt is
            // indexed, which supports queries that filter or sort sessions by expiry.
            migrationBuilder.CreateTable(
                name: "user_sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    DeviceName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    OnPhone = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_sessions", x => x.Id);
                    // Cascade: deleting a user deletes all of that user's sessions with it.
                    table.ForeignKey(
                        name: "FK_user_sessions_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key is ProductId itself, so a product has at most one auto-part details
            // row.
            migrationBuilder.CreateTable(
                name: "auto_part_details",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartNumber = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    OemNumber = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    Brand = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_auto_part_details", x => x.ProductId);
                    // Restrict, unlike product_images: a product with auto-part details cannot be
                    // deleted until the details row is removed. Removing it then cascades to its
                    // fitments.
                    table.ForeignKey(
                        name: "FK_auto_part_details_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ProductName and UnitPrice are stored on the report itself. ReportedByUserId,
            // AnsweredByUserId and StockMovementId have no foreign keys in this migration.
            migrationBuilder.CreateTable(
                name: "floor_reports",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Kind = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: true),
                    SystemQuantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Photo = table.Column<byte[]>(type: "bytea", nullable: true),
                    Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    ReportedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReportedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    AnsweredByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    AnsweredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    AnswerNote = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    AppliedQuantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: true),
                    StockMovementId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_floor_reports", x => x.Id);
                    // Restrict: a product that has any floor report cannot be deleted.
                    table.ForeignKey(
                        name: "FK_floor_reports_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The key is ProductId, so each product has at most one image row, matching
            // ProductImage's one-to-one note.
            migrationBuilder.CreateTable(
                name: "product_images",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Image = table.Column<byte[]>(type: "bytea", nullable: false),
                    Thumbnail = table.Column<byte[]>(type: "bytea", nullable: false),
                    ContentType = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_images", x => x.ProductId);
                    // Cascade: deleting a product also deletes its image row, unlike the Restrict
                    // keys from sale, purchase and stock tables.
                    table.ForeignKey(
                        name: "FK_product_images_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sku and ProductName are stored on each line, so the line keeps its own copy of those
            // values whatever later happens to the product row.
            migrationBuilder.CreateTable(
                name: "purchase_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNumber = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_lines", x => x.Id);
                    // A unit cost of 0 is allowed, so free goods can be received; a negative cost
                    // is rejected.
                    table.CheckConstraint("ck_purchase_lines_cost_non_negative", "\"UnitCost\" >= 0");
                    // Quantity must be above zero: 0.001 passes at the column's three decimals,
                    // and 0 or any negative amount is rejected.
                    table.CheckConstraint("ck_purchase_lines_quantity_positive", "\"Quantity\" > 0");
                    // Restrict: a product that appears on any purchase line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_purchase_lines_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a purchase removes its lines. The delete still fails if a
                    // supplier payment or stock movement points at the purchase, because those
                    // keys use Restrict.
                    table.ForeignKey(
                        name: "FK_purchase_lines_purchases_PurchaseId",
                        column: x => x.PurchaseId,
                        principalTable: "purchases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Method is a string of up to 32 characters. ShopId and UserId are optional, and
            // PurchaseId is required.
            migrationBuilder.CreateTable(
                name: "supplier_payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Method = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Reference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PaidAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_payments", x => x.Id);
                    // Each payment must be above zero, so 0.01 passes and 0 is rejected.
                    table.CheckConstraint("ck_supplier_payments_amount_positive", "\"Amount\" > 0");
                    // Restrict: a purchase that has any payment cannot be deleted, so its lines
                    // are not cascaded away either.
                    table.ForeignKey(
                        name: "FK_supplier_payments_purchases_PurchaseId",
                        column: x => x.PurchaseId,
                        principalTable: "purchases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_supplier_payments_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_supplier_payments_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Like the sale lines, each line stores Sku, ProductName and tax name and rate, plus
            // the computed LineTotal and TaxAmount. No check constraints are placed on these
            // values.
            migrationBuilder.CreateTable(
                name: "quotation_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    QuotationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    TaxRate = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_quotation_lines", x => x.Id);
                    // Restrict: a product quoted on any line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_quotation_lines_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a quotation deletes its lines with it.
                    table.ForeignKey(
                        name: "FK_quotation_lines_quotations_QuotationId",
                        column: x => x.QuotationId,
                        principalTable: "quotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsService, the prices, the tax name and rate, and the amounts are stored on the line
            // alongside Sku and ProductName.
            migrationBuilder.CreateTable(
                name: "sale_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    IsService = table.Column<bool>(type: "boolean", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    TaxRate = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_lines", x => x.Id);
                    // Both Discount and LineTotal must be 0 or more, so a discount larger than the
                    // line value, which would make LineTotal negative, is rejected.
                    table.CheckConstraint("ck_sale_lines_discount_valid", "\"Discount\" >= 0 AND \"LineTotal\" >= 0");
                    // Quantity must be positive, so a line with quantity 0 or below is rejected.
                    table.CheckConstraint("ck_sale_lines_quantity_positive", "\"Quantity\" > 0");
                    // Restrict: a product that was ever sold cannot be deleted.
                    table.ForeignKey(
                        name: "FK_sale_lines_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict, unlike quotation lines: deleting a sale fails while it has lines.
                    // Its payments and stock movements also hold it with Restrict.
                    table.ForeignKey(
                        name: "FK_sale_lines_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SaleId and PurchaseId are both nullable. Type is a string of up to 32 characters,
            // and ReasonCode and Reason are optional.
            migrationBuilder.CreateTable(
                name: "stock_movements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Reason = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    ReasonCode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: true),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_movements", x => x.Id);
                    // Quantity may be positive or negative but never zero, so -2.500 and 1.000
                    // pass while 0.000 is rejected.
                    table.CheckConstraint("ck_stock_movements_quantity_not_zero", "\"Quantity\" <> 0");
                    // Every reference from a stock movement uses Restrict: while a movement points
                    // at a product, purchase, sale, shop or user, that row cannot be deleted.
                    table.ForeignKey(
                        name: "FK_stock_movements_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_movements_purchases_PurchaseId",
                        column: x => x.PurchaseId,
                        principalTable: "purchases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_movements_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_movements_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_movements_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // MakeId is required and ModelId optional, so a fitment can name a whole make without
            // any model.
            migrationBuilder.CreateTable(
                name: "auto_part_fitments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    MakeId = table.Column<Guid>(type: "uuid", nullable: false),
                    ModelId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_auto_part_fitments", x => x.Id);
                    // Cascade from auto_part_details: removing a product's details row removes all
                    // of its fitments.
                    table.ForeignKey(
                        name: "FK_auto_part_fitments_auto_part_details_ProductId",
                        column: x => x.ProductId,
                        principalTable: "auto_part_details",
                        principalColumn: "ProductId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_auto_part_fitments_vehicle_makes_MakeId",
                        column: x => x.MakeId,
                        principalTable: "vehicle_makes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict: a model cannot be deleted while any fitment names it. A fitment
                    // with a null ModelId is not affected.
                    table.ForeignKey(
                        name: "FK_auto_part_fitments_vehicle_models_ModelId",
                        column: x => x.ModelId,
                        principalTable: "vehicle_models",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Same shape as supplier_payments, but tied to sales. ReceivedAt is indexed on its
            // own, which supports filtering or sorting payments by time.
            migrationBuilder.CreateTable(
                name: "sale_payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Method = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Reference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ReceivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_payments", x => x.Id);
                    // Each payment must be above zero, so 0.01 passes and 0 is rejected.
                    table.CheckConstraint("ck_sale_payments_amount_positive", "\"Amount\" > 0");
                    // Restrict: a sale with any payment cannot be deleted.
                    table.ForeignKey(
                        name: "FK_sale_payments_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sale_payments_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sale_payments_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The part and OEM numbers get plain, non-unique indexes, so two products may share
            // the same number while lookups by it stay indexed.
            migrationBuilder.CreateIndex(
                name: "IX_auto_part_details_OemNumber",
                table: "auto_part_details",
                column: "OemNumber");

            migrationBuilder.CreateIndex(
                name: "IX_auto_part_details_PartNumber",
                table: "auto_part_details",
                column: "PartNumber");

            migrationBuilder.CreateIndex(
                name: "IX_auto_part_fitments_MakeId",
                table: "auto_part_fitments",
                column: "MakeId");

            migrationBuilder.CreateIndex(
                name: "IX_auto_part_fitments_ModelId",
                table: "auto_part_fitments",
                column: "ModelId");

            migrationBuilder.CreateIndex(
                name: "IX_auto_part_fitments_ProductId",
                table: "auto_part_fitments",
                column: "ProductId");

            // The unique index that CategoryEndpoints relies on. Creating "Cola" after "cola"
            // normalizes both to COLA, the save fails with a unique violation, and the endpoint
            // answers 409.
            migrationBuilder.CreateIndex(
                name: "IX_categories_NormalizedName",
                table: "categories",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_customers_Name",
                table: "customers",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_floor_reports_AnsweredAt",
                table: "floor_reports",
                column: "AnsweredAt");

            // Composite on product, shop and status, in that order, so lookups that give the
            // product first can use it.
            migrationBuilder.CreateIndex(
                name: "IX_floor_reports_ProductId_ShopId_Status",
                table: "floor_reports",
                columns: new[] { "ProductId", "ShopId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_floor_reports_ReportedByUserId",
                table: "floor_reports",
                column: "ReportedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_floor_reports_Status_Kind",
                table: "floor_reports",
                columns: new[] { "Status", "Kind" });

            migrationBuilder.CreateIndex(
                name: "IX_permission_grants_UserId_RemovedAt",
                table: "permission_grants",
                columns: new[] { "UserId", "RemovedAt" });

            // Unique only among non-null barcodes: any number of products may have no barcode, but
            // two products cannot share one.
            migrationBuilder.CreateIndex(
                name: "IX_products_Barcode",
                table: "products",
                column: "Barcode",
                unique: true,
                filter: "\"Barcode\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_products_CategoryId",
                table: "products",
                column: "CategoryId");

            // Unique on top of the always-identity generation, so every product number belongs to
            // exactly one product.
            migrationBuilder.CreateIndex(
                name: "IX_products_ProductNumber",
                table: "products",
                column: "ProductNumber",
                unique: true);

            // Sku must be unique across all products.
            migrationBuilder.CreateIndex(
                name: "IX_products_Sku",
                table: "products",
                column: "Sku",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_products_TaxCategoryId",
                table: "products",
                column: "TaxCategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_lines_ProductId",
                table: "purchase_lines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_lines_PurchaseId",
                table: "purchase_lines",
                column: "PurchaseId");

            // Purchase numbers are unique; quotations and sales get the same kind of unique index
            // on Number below.
            migrationBuilder.CreateIndex(
                name: "IX_purchases_Number",
                table: "purchases",
                column: "Number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_purchases_PurchaseDate",
                table: "purchases",
                column: "PurchaseDate");

            migrationBuilder.CreateIndex(
                name: "IX_purchases_ShopId",
                table: "purchases",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_purchases_SupplierId",
                table: "purchases",
                column: "SupplierId");

            migrationBuilder.CreateIndex(
                name: "IX_purchases_UserId",
                table: "purchases",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_quotation_lines_ProductId",
                table: "quotation_lines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_quotation_lines_QuotationId",
                table: "quotation_lines",
                column: "QuotationId");

            migrationBuilder.CreateIndex(
                name: "IX_quotations_CustomerId",
                table: "quotations",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_quotations_Number",
                table: "quotations",
                column: "Number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_quotations_ShopId",
                table: "quotations",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_quotations_UserId",
                table: "quotations",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_lines_ProductId",
                table: "sale_lines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_lines_SaleId",
                table: "sale_lines",
                column: "SaleId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_ReceivedAt",
                table: "sale_payments",
                column: "ReceivedAt");

            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_SaleId",
                table: "sale_payments",
                column: "SaleId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_ShopId",
                table: "sale_payments",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_UserId",
                table: "sale_payments",
                column: "UserId");

            // Indexed by CreatedAt, which supports filtering or sorting sales by time.
            migrationBuilder.CreateIndex(
                name: "IX_sales_CreatedAt",
                table: "sales",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_sales_CustomerId",
                table: "sales",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_Number",
                table: "sales",
                column: "Number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_ShopId",
                table: "sales",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_UserId",
                table: "sales",
                column: "UserId");

            // Shop codes are unique, up to 10 characters each.
            migrationBuilder.CreateIndex(
                name: "IX_shops_Code",
                table: "shops",
                column: "Code",
                unique: true);

            // Composite on sender and status, paired with the receiver-and-status index further
            // down.
            migrationBuilder.CreateIndex(
                name: "IX_staff_handovers_FromUserId_Status",
                table: "staff_handovers",
                columns: new[] { "FromUserId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_staff_handovers_SentAt",
                table: "staff_handovers",
                column: "SentAt");

            migrationBuilder.CreateIndex(
                name: "IX_staff_handovers_ToUserId_Status",
                table: "staff_handovers",
                columns: new[] { "ToUserId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_staff_tips_ReceivedAt",
                table: "staff_tips",
                column: "ReceivedAt");

            // Indexes each user's tips by PaidOutAt; PostgreSQL B-tree indexes include nulls, so
            // tips with a null PaidOutAt are indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_staff_tips_UserId_PaidOutAt",
                table: "staff_tips",
                columns: new[] { "UserId", "PaidOutAt" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_ProductId",
                table: "stock_movements",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_PurchaseId",
                table: "stock_movements",
                column: "PurchaseId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_SaleId",
                table: "stock_movements",
                column: "SaleId");

            // Two indexes lead with (ShopId, ProductId); the three-column one also orders by
            // CreatedAt inside each shop and product pair.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_ShopId_ProductId",
                table: "stock_movements",
                columns: new[] { "ShopId", "ProductId" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_ShopId_ProductId_CreatedAt",
                table: "stock_movements",
                columns: new[] { "ShopId", "ProductId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_UserId",
                table: "stock_movements",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_supplier_payments_PaidAt",
                table: "supplier_payments",
                column: "PaidAt");

            migrationBuilder.CreateIndex(
                name: "IX_supplier_payments_PurchaseId",
                table: "supplier_payments",
                column: "PurchaseId");

            migrationBuilder.CreateIndex(
                name: "IX_supplier_payments_ShopId",
                table: "supplier_payments",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_supplier_payments_UserId",
                table: "supplier_payments",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_suppliers_Name",
                table: "suppliers",
                column: "Name");

            // Tax category names are unique after normalizing, the same rule as categories.
            migrationBuilder.CreateIndex(
                name: "IX_tax_categories_NormalizedName",
                table: "tax_categories",
                column: "NormalizedName",
                unique: true);

            // KeyHash is unique, so one hash matches at most one till.
            migrationBuilder.CreateIndex(
                name: "IX_tills_KeyHash",
                table: "tills",
                column: "KeyHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_user_sessions_ExpiresAt",
                table: "user_sessions",
                column: "ExpiresAt");

            // TokenHash is unique, so a lookup by hash finds at most one session.
            migrationBuilder.CreateIndex(
                name: "IX_user_sessions_TokenHash",
                table: "user_sessions",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_user_sessions_UserId",
                table: "user_sessions",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_users_PositionId",
                table: "users",
                column: "PositionId");

            // Usernames are unique as stored; the index compares them byte for byte under the
            // database collation.
            migrationBuilder.CreateIndex(
                name: "IX_users_Username",
                table: "users",
                column: "Username",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_vehicle_makes_NormalizedName",
                table: "vehicle_makes",
                column: "NormalizedName",
                unique: true);

            // Unique per make: two makes may each have a model named the same, but one make cannot
            // have it twice.
            migrationBuilder.CreateIndex(
                name: "IX_vehicle_models_MakeId_NormalizedName",
                table: "vehicle_models",
                columns: new[] { "MakeId", "NormalizedName" },
                unique: true);

            // Created after all the indexes with an empty constraints block, so it has no primary
            // key and no index. Its ids are integers, unlike the uuid keys elsewhere.
            migrationBuilder.CreateTable(
                name: "phone_sales_permits",
                columns: table => new
                {
                    BranchId = table.Column<int>(type: "integer", nullable: false),
                    AccountId = table.Column<int>(type: "integer", nullable: false),
                    EarliestSignInTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // phone_sales_permits has no keys, so it can go first. The order that follows removes
            // each dependent table before anything it references.
            migrationBuilder.DropTable(
                name: "phone_sales_permits");

            // sale_payments and stock_movements go before sales, and auto_part_fitments before
            // auto_part_details and the vehicle tables, because they hold foreign keys to them.
            migrationBuilder.DropTable(
                name: "sale_payments");

            migrationBuilder.DropTable(
                name: "auto_part_fitments");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "sale_lines");

            migrationBuilder.DropTable(
                name: "quotation_lines");

            migrationBuilder.DropTable(
                name: "supplier_payments");

            migrationBuilder.DropTable(
                name: "purchase_lines");

            // product_images, floor_reports and auto_part_details all point at products, so they
            // are dropped before products further down.
            migrationBuilder.DropTable(
                name: "product_images");

            migrationBuilder.DropTable(
                name: "floor_reports");

            migrationBuilder.DropTable(
                name: "auto_part_details");

            migrationBuilder.DropTable(
                name: "user_sessions");

            // sales is dropped only after sale_payments, stock_movements and sale_lines, each of
            // which references it.
            migrationBuilder.DropTable(
                name: "sales");

            migrationBuilder.DropTable(
                name: "quotations");

            migrationBuilder.DropTable(
                name: "purchases");

            migrationBuilder.DropTable(
                name: "permission_grants");

            migrationBuilder.DropTable(
                name: "vehicle_models");

            // products is dropped after every table that references it: images, details, floor
            // reports, and the purchase, quotation and sale lines and stock movements.
            migrationBuilder.DropTable(
                name: "products");

            // users comes after sessions, grants and the purchase, quotation, sale, payment and
            // stock rows that referred to it, and before staff_positions, which it references.
            migrationBuilder.DropTable(
                name: "users");

            migrationBuilder.DropTable(
                name: "vehicle_makes");

            migrationBuilder.DropTable(
                name: "tills");

            migrationBuilder.DropTable(
                name: "tax_categories");

            migrationBuilder.DropTable(
                name: "suppliers");

            migrationBuilder.DropTable(
                name: "staff_tips");

            migrationBuilder.DropTable(
                name: "staff_positions");

            migrationBuilder.DropTable(
                name: "staff_handovers");

            migrationBuilder.DropTable(
                name: "shops");

            migrationBuilder.DropTable(
                name: "licence_state");

            migrationBuilder.DropTable(
                name: "fiscal_item_classes");

            migrationBuilder.DropTable(
                name: "fiscal_codes");

            migrationBuilder.DropTable(
                name: "customers");

            migrationBuilder.DropTable(
                name: "categories");

            // business_settings has no foreign keys in either direction, so dropping it last has
            // no ordering constraint.
            migrationBuilder.DropTable(
                name: "business_settings");
        }
    }
}
