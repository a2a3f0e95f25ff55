/*
 * Creates the full PostgreSQL schema for PostgresAppDbContext on an empty database. It turns on
 * the citext extension, creates each table with its columns and primary key, and adds the indexes
 * last. Tables run in dependency order: Categories precedes Items, Items precedes ItemSerials, and
 * Purchases, Quotations and Sales precede their line and payment tables, because a foreign key can
 * only point at a table that already exists. Every string column is citext, so keys, unique
 * indexes and comparisons ignore letter case, and every decimal is numeric(18,3). Integer codes
 * hold enum values and dates are timestamp without time zone.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using TelnoMex.Core.Data;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace TelnoMex.Core.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresAppDbContext))]
    [Migration("20261103065337_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The extension has to come first. Each CreateTable below declares citext columns, and
            // PostgreSQL rejects a column of a type it does not know, so moving this call after
            // any table would make that table fail.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:citext", ",,");

            // AuditLogs holds plain text for Action, UserName, Counter, RefNo and Details and has
            // no foreign key, so an entry keeps naming a user or document even after that row is
            // gone. Its Id is bigint, like StockMovements, which raises the row ceiling from
            // 2,147,483,647 under integer to about 9.2 quintillion. IdentityByDefaultColumn makes
            // the database number each new row while still accepting an Id that an insert supplies
            // itself.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Action = table.Column<string>(type: "citext", nullable: false),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Counter = table.Column<string>(type: "citext", nullable: true),
                    RefNo = table.Column<string>(type: "citext", nullable: true),
                    Details = table.Column<string>(type: "citext", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // One CashClosings row per closed cash period between From and To. The money columns
            // are numeric(18,3): at most 15 digits before the point and 3 after, so
            // 999999999999999.999 is the largest value, and PostgreSQL rounds a fourth decimal
            // away when storing, turning 10.0005 into 10.001. Counter and Details are NOT NULL
            // while Notes and UserName accept null, so an insert that leaves Counter or Details
            // null fails here.
            migrationBuilder.CreateTable(
                name: "CashClosings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    From = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    To = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    OpeningCash = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    CashSales = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    CashRefunds = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    CashReceipts = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    CashPaidOut = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    ExpectedCash = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    CountedCash = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Difference = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Withdrawn = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    CarryForward = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Bills = table.Column<int>(type: "integer", nullable: false),
                    NetSales = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Notes = table.Column<string>(type: "citext", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Counter = table.Column<string>(type: "citext", nullable: false),
                    Details = table.Column<string>(type: "citext", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashClosings", x => x.Id);
                });

            // Categories must exist before Items, whose CategoryId foreign key points here. Name
            // is citext, so an equality match on Name finds a category whatever case it was saved
            // in. The table has no foreign keys of its own.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "citext", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // Counters has no generated Id: Key is the primary key, as HasKey(c => c.Key) sets in
            // AppDbContext. Value is a bigint, which holds up to 9,223,372,036,854,775,807.
            migrationBuilder.CreateTable(
                name: "Counters",
                columns: table => new
                {
                    Key = table.Column<string>(type: "citext", nullable: false),
                    Value = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Because Key is citext, the primary key treats two keys that differ only in
                    // letter case as one, so the second insert fails with a duplicate-key error.
                    table.PrimaryKey("PK_Counters", x => x.Key);
                });

            // Customers has no foreign keys, and no table refers to it through one.
            // Sales.CustomerId and Quotations.CustomerId are plain nullable integers, each with
            // the customer's name, phone, tax number and address copied beside it. Balance and
            // Points are NOT NULL, so every row carries a number, starting at the entity's default
            // of 0.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "citext", nullable: false),
                    Phone = table.Column<string>(type: "citext", nullable: true),
                    Email = table.Column<string>(type: "citext", nullable: true),
                    Address = table.Column<string>(type: "citext", nullable: true),
                    TaxNumber = table.Column<string>(type: "citext", nullable: true),
                    Balance = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Points = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Expenses keeps Category and Mode as required citext text, unrelated by key to the
            // Categories table, which only Items refers to. Date, like every date column here, is
            // timestamp without time zone: it stores the wall-clock value with no offset. A
            // DateTime.Now value therefore reads back as the same local time, and comparing it
            // with a UTC time is off by the local offset.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Category = table.Column<string>(type: "citext", nullable: false),
                    Mode = table.Column<string>(type: "citext", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Notes = table.Column<string>(type: "citext", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Counter = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                });

            // HeldBills keeps a required Label and a required Payload. The database stores Payload
            // as one citext value and looks at nothing inside it, so any structure it has is
            // handled by the code that writes and reads it.
            migrationBuilder.CreateTable(
                name: "HeldBills",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Label = table.Column<string>(type: "citext", nullable: false),
                    Payload = table.Column<string>(type: "citext", nullable: false),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HeldBills", x => x.Id);
                });

            // A payment is tied to its party by the PartyType and PartyId integers together.
            // PartyId has no foreign key, so the database checks neither that the party exists nor
            // which table it belongs in. Mode and Amount are required and Reference and Notes
            // optional; IX_PartyPayments_Date, created below, serves reads by date.
            migrationBuilder.CreateTable(
                name: "PartyPayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PartyType = table.Column<int>(type: "integer", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Mode = table.Column<string>(type: "citext", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Reference = table.Column<string>(type: "citext", nullable: true),
                    Notes = table.Column<string>(type: "citext", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Counter = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartyPayments", x => x.Id);
                });

            // Purchases precedes PurchaseLines because that table's foreign key points here.
            // SupplierId is a nullable integer with no foreign key, and SupplierName sits beside
            // it, so a purchase row can show its supplier without a join. PurchaseNo is required
            // citext and Status is an integer.
            migrationBuilder.CreateTable(
                name: "Purchases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseNo = table.Column<string>(type: "citext", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SupplierId = table.Column<int>(type: "integer", nullable: true),
                    SupplierName = table.Column<string>(type: "citext", nullable: true),
                    SupplierInvoiceNo = table.Column<string>(type: "citext", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Discount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    RoundOff = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Paid = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Due = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "citext", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Purchases", x => x.Id);
                });

            // Quotations and Sales refer to each other only through plain nullable columns: SaleId
            // and SaleNo here, QuotationId on Sales, with no foreign key either way. Either row
            // can exist before the link is filled in, and deleting one leaves the other's link
            // value in place. The pricing columns from SubTotal through MrpTotal, and
            // IsInterState, have the same names and types as on Sales.
            migrationBuilder.CreateTable(
                name: "Quotations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    QuoteNo = table.Column<string>(type: "citext", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ValidUntil = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    CustomerId = table.Column<int>(type: "integer", nullable: true),
                    CustomerName = table.Column<string>(type: "citext", nullable: true),
                    CustomerPhone = table.Column<string>(type: "citext", nullable: true),
                    CustomerTaxNumber = table.Column<string>(type: "citext", nullable: true),
                    CustomerAddress = table.Column<string>(type: "citext", nullable: true),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    LineDiscount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    BillDiscount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Cgst = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Sgst = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Igst = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    RoundOff = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    MrpTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SaleId = table.Column<int>(type: "integer", nullable: true),
                    SaleNo = table.Column<string>(type: "citext", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Notes = table.Column<string>(type: "citext", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Quotations", x => x.Id);
                });

            // Sales holds one row per sale or return bill, with BillNo required. Kind and Status
            // are integers, and OriginalSaleId, when set, names another row of this same table.
            // CustomerId, QuotationId, OriginalSaleId and UserId carry no foreign key, so they can
            // outlive the rows they name, while the copied CustomerName, UserName and Counter text
            // keeps the bill readable. PointsEarned, PointsRedeemed and PointsBalance are integers
            // like Customers.Points. The table precedes SaleLines and SalePayments, which both
            // cascade from it.
            migrationBuilder.CreateTable(
                name: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BillNo = table.Column<string>(type: "citext", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CustomerId = table.Column<int>(type: "integer", nullable: true),
                    CustomerName = table.Column<string>(type: "citext", nullable: true),
                    CustomerPhone = table.Column<string>(type: "citext", nullable: true),
                    CustomerTaxNumber = table.Column<string>(type: "citext", nullable: true),
                    CustomerAddress = table.Column<string>(type: "citext", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    QuotationId = table.Column<int>(type: "integer", nullable: true),
                    OriginalSaleId = table.Column<int>(type: "integer", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    LineDiscount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    BillDiscount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Cgst = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Sgst = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Igst = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    RoundOff = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    MrpTotal = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Paid = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Change = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Due = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    PointsEarned = table.Column<int>(type: "integer", nullable: false),
                    PointsRedeemed = table.Column<int>(type: "integer", nullable: false),
                    PointsBalance = table.Column<int>(type: "integer", nullable: false),
                    Counter = table.Column<string>(type: "citext", nullable: true),
                    UserId = table.Column<int>(type: "integer", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Notes = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sales", x => x.Id);
                });

            // Settings, like Counters, is keyed by its citext Key with no generated Id. Value and
            // UpdatedAt are NOT NULL, so every stored setting has some text and a timestamp; an
            // insert that leaves either null fails.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "citext", nullable: false),
                    Value = table.Column<string>(type: "citext", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // StockMovements records stock changes per item. ItemId has no foreign key, so unlike
            // ItemSerials, the movements of a deleted item stay. Qty is numeric(18,3), so a
            // weighed move of 1.250 keeps all three decimals, and Kind is an integer. RefId and
            // RefNo are nullable and point at no table by key. The Id is bigint, like AuditLogs.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ItemId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    RefId = table.Column<int>(type: "integer", nullable: true),
                    RefNo = table.Column<string>(type: "citext", nullable: true),
                    Reason = table.Column<string>(type: "citext", nullable: true),
                    UserName = table.Column<string>(type: "citext", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                });

            // Suppliers has the columns of Customers except Points. Purchases.SupplierId reaches
            // it without a foreign key, so deleting a supplier neither cascades to its purchases
            // nor is blocked by them.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "citext", nullable: false),
                    Phone = table.Column<string>(type: "citext", nullable: true),
                    Email = table.Column<string>(type: "citext", nullable: true),
                    Address = table.Column<string>(type: "citext", nullable: true),
                    TaxNumber = table.Column<string>(type: "citext", nullable: true),
                    Balance = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // Role is stored as the enum's integer value, while the login token carries
            // Role.ToString(). Renaming a UserRole member changes the role claim in new tokens but
            // not stored rows, and changing a member's number changes what every stored row means.
            // LastLoginAt is nullable and stays null until a login writes it; Username is required
            // and is made unique below.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Username = table.Column<string>(type: "citext", nullable: false),
                    FullName = table.Column<string>(type: "citext", nullable: false),
                    PasswordHash = table.Column<string>(type: "citext", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Items follows Categories, which its foreign key needs, and precedes ItemSerials,
            // which cascades from it. Code and Barcode are required citext with unique indexes
            // below, so a barcode typed in lower case matches one saved in upper case. Stock,
            // ReorderLevel and the price columns are numeric(18,3): 1.25 kg of a weighed item is
            // held as 1.250, and a value with more than three decimals is rounded when stored.
            migrationBuilder.CreateTable(
                name: "Items",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "citext", nullable: false),
                    Barcode = table.Column<string>(type: "citext", nullable: false),
                    Name = table.Column<string>(type: "citext", nullable: false),
                    CategoryId = table.Column<int>(type: "integer", nullable: true),
                    Brand = table.Column<string>(type: "citext", nullable: true),
                    Unit = table.Column<string>(type: "citext", nullable: false),
                    Hsn = table.Column<string>(type: "citext", nullable: true),
                    TaxRate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    SalePrice = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    WholesalePrice = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Stock = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    ReorderLevel = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    IsWeighed = table.Column<bool>(type: "boolean", nullable: false),
                    TrackSerial = table.Column<bool>(type: "boolean", nullable: false),
                    StyleCode = table.Column<string>(type: "citext", nullable: true),
                    Size = table.Column<string>(type: "citext", nullable: true),
                    Color = table.Column<string>(type: "citext", nullable: true),
                    Material = table.Column<string>(type: "citext", nullable: true),
                    Model = table.Column<string>(type: "citext", nullable: true),
                    WarrantyMonths = table.Column<int>(type: "integer", nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Items", x => x.Id);
                    // CategoryId is nullable and this foreign key is ON DELETE SET NULL, matching
                    // DeleteBehavior.SetNull in AppDbContext. Deleting category 5 sets CategoryId
                    // to NULL on every item that had 5, rather than deleting those items or
                    // refusing the delete.
                    table.ForeignKey(
                        name: "FK_Items_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // PurchaseLines cascades from Purchases, but ItemId has no foreign key, so a line
            // keeps its own ItemName whatever happens to the item later. Serials is one nullable
            // citext value per line, separate from the ItemSerials table, which records serials
            // one per row with a nullable PurchaseId.
            migrationBuilder.CreateTable(
                name: "PurchaseLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseId = table.Column<int>(type: "integer", nullable: false),
                    ItemId = table.Column<int>(type: "integer", nullable: false),
                    ItemName = table.Column<string>(type: "citext", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Serials = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseLines", x => x.Id);
                    // Cascade: deleting purchase 12 deletes every PurchaseLines row with
                    // PurchaseId 12 in the same statement. The database changes nothing else, so
                    // Items.Stock, StockMovements and any ItemSerials rows naming that purchase
                    // stay as they were.
                    table.ForeignKey(
                        name: "FK_PurchaseLines_Purchases_PurchaseId",
                        column: x => x.PurchaseId,
                        principalTable: "Purchases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // QuotationLines has the item and pricing columns of SaleLines, including Mrp,
            // DiscountPct and Taxable, but no PurchasePrice and no SerialNo. As in SaleLines, its
            // ItemId has no foreign key.
            migrationBuilder.CreateTable(
                name: "QuotationLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    QuotationId = table.Column<int>(type: "integer", nullable: false),
                    ItemId = table.Column<int>(type: "integer", nullable: false),
                    ItemName = table.Column<string>(type: "citext", nullable: false),
                    Barcode = table.Column<string>(type: "citext", nullable: true),
                    Unit = table.Column<string>(type: "citext", nullable: false),
                    Hsn = table.Column<string>(type: "citext", nullable: true),
                    Qty = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountPct = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    WarrantyMonths = table.Column<int>(type: "integer", nullable: false),
                    Size = table.Column<string>(type: "citext", nullable: true),
                    Color = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QuotationLines", x => x.Id);
                    // Deleting a quotation deletes its lines with it; a sale whose QuotationId
                    // names that quotation stays, since Sales.QuotationId has no foreign key.
                    table.ForeignKey(
                        name: "FK_QuotationLines_Quotations_QuotationId",
                        column: x => x.QuotationId,
                        principalTable: "Quotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each column here matches a property of SaleLine in Catalog.cs. A non-nullable string
            // such as ItemName or Unit becomes NOT NULL, and a string? such as Barcode, Hsn or
            // SerialNo becomes nullable. ItemId has no foreign key, so past lines stay as written
            // when the item changes or goes, and Qty keeps three decimals, such as 0.750 for a
            // weighed line.
            migrationBuilder.CreateTable(
                name: "SaleLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SaleId = table.Column<int>(type: "integer", nullable: false),
                    ItemId = table.Column<int>(type: "integer", nullable: false),
                    ItemName = table.Column<string>(type: "citext", nullable: false),
                    Barcode = table.Column<string>(type: "citext", nullable: true),
                    Hsn = table.Column<string>(type: "citext", nullable: true),
                    Unit = table.Column<string>(type: "citext", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountPct = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    SerialNo = table.Column<string>(type: "citext", nullable: true),
                    WarrantyMonths = table.Column<int>(type: "integer", nullable: false),
                    Size = table.Column<string>(type: "citext", nullable: true),
                    Color = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleLines", x => x.Id);
                    // Deleting sale 40 removes its SaleLines rows here and, through the foreign
                    // key below, its SalePayments rows. A Sales row whose OriginalSaleId is 40 is
                    // not touched, since that column has no foreign key, and neither are
                    // Items.Stock or StockMovements.
                    table.ForeignKey(
                        name: "FK_SaleLines_Sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Payments are kept as rows, not as columns on Sales. Nothing here limits how many
            // rows share a SaleId, so a bill split across two payment modes is two rows, each with
            // its own Mode, Amount and optional Reference.
            migrationBuilder.CreateTable(
                name: "SalePayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SaleId = table.Column<int>(type: "integer", nullable: false),
                    Mode = table.Column<string>(type: "citext", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Reference = table.Column<string>(type: "citext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SalePayments", x => x.Id);
                    // Cascade from Sales, the same as for SaleLines.
                    table.ForeignKey(
                        name: "FK_SalePayments_Sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ItemSerials keeps one row per serial of an item: SerialNo is required and SerialNo2
            // optional. PurchaseId and SaleId are nullable plain integers, so a serial can exist
            // before any purchase or sale is set on it. Status is an integer, and only ItemId is a
            // foreign key.
            migrationBuilder.CreateTable(
                name: "ItemSerials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ItemId = table.Column<int>(type: "integer", nullable: false),
                    SerialNo = table.Column<string>(type: "citext", nullable: false),
                    SerialNo2 = table.Column<string>(type: "citext", nullable: true),
                    PurchaseId = table.Column<int>(type: "integer", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SaleId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemSerials", x => x.Id);
                    // Cascade from Items: deleting an item deletes all of its serial rows, which
                    // is why Items must already exist when this table is created.
                    table.ForeignKey(
                        name: "FK_ItemSerials_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique over citext, so the check ignores case: with barcode AB12 stored, inserting
            // ab12 for another item fails. AppDbContext declares this index and the one on Code
            // with IsUnique.
            migrationBuilder.CreateIndex(
                name: "IX_Items_Barcode",
                table: "Items",
                column: "Barcode",
                unique: true);

            // An index on the foreign key column, so the SET NULL run when a category is deleted
            // finds that category's items without scanning Items.
            migrationBuilder.CreateIndex(
                name: "IX_Items_CategoryId",
                table: "Items",
                column: "CategoryId");

            // The same case-blind uniqueness applies to Code as to Barcode.
            migrationBuilder.CreateIndex(
                name: "IX_Items_Code",
                table: "Items",
                column: "Code",
                unique: true);

            // An index on the ItemSerials foreign key, used by the cascade from Items and by reads
            // of an item's serials.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerials_ItemId",
                table: "ItemSerials",
                column: "ItemId");

            // Declared in AppDbContext with HasIndex(p => p.Date); it lets reads over a date range
            // seek instead of scanning PartyPayments.
            migrationBuilder.CreateIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments",
                column: "Date");

            // This index and the next three sit on the child column of each cascading foreign key:
            // PurchaseId, QuotationId, and SaleId twice. Loading a document's lines or payments,
            // and the cascade that deletes them, therefore go through an index lookup.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseLines_PurchaseId",
                table: "PurchaseLines",
                column: "PurchaseId");

            migrationBuilder.CreateIndex(
                name: "IX_QuotationLines_QuotationId",
                table: "QuotationLines",
                column: "QuotationId");

            migrationBuilder.CreateIndex(
                name: "IX_SaleLines_SaleId",
                table: "SaleLines",
                column: "SaleId");

            migrationBuilder.CreateIndex(
                name: "IX_SalePayments_SaleId",
                table: "SalePayments",
                column: "SaleId");

            // Finds the Sales rows whose OriginalSaleId equals a given sale's Id without a full
            // scan; AppDbContext declares it with HasIndex(s => s.OriginalSaleId).
            migrationBuilder.CreateIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales",
                column: "OriginalSaleId");

            // A composite index with Status first and Date second. A query that fixes one Status
            // and asks for a Date range reads one contiguous slice of the index, while a query on
            // Date alone cannot seek on it this way.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales",
                columns: new[] { "Status", "Date" });

            // Unique over citext: with store1 present, inserting Store1 fails. AuthController also
            // trims and lower-cases the typed name before looking it up, so store1 is found either
            // way.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }
    }
}
