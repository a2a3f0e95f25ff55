/*
 * Builds the program's first SQL Server schema: Up creates seventeen tables and then adds the
 * indexes that speed lookups and enforce uniqueness. Any table that another table references
 * through a foreign key is created first: Categories before Items, Items before ItemSerials, and
 * Purchases and Sales before their line and payment tables. Every money, quantity and rate column
 * uses the same decimal(18,3) shape, and most tables get an integer key that the database
 * generates. Only five foreign keys are declared. Other Id columns, such as CustomerId, SupplierId
 * and StockMovements.ItemId, are plain integers that the database never checks.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelnoMex.Core.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Categories declares no foreign keys, but Items references it, so it must be created
            // before Items further down. The identity annotation "1, 1" makes SQL Server assign Id
            // on insert, starting at 1 and stepping by 1. An insert that supplies its own Id value
            // is therefore rejected unless identity insert is switched on.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The constraint name PK_Categories is the name any later schema change must
                    // use to drop or alter this key.
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // Counters has no identity column. Each counter is one row found by its string Key.
            // Value is a bigint, so it can reach 9,223,372,036,854,775,807 rather than the
            // 2,147,483,647 ceiling of the int columns elsewhere.
            migrationBuilder.CreateTable(
                name: "Counters",
                columns: table => new
                {
                    Key = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Value = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Key is nvarchar(450) because SQL Server cannot use an nvarchar(max) column
                    // as an index key. At two bytes per character, 450 characters is 900 bytes,
                    // which fits the key size limit of the clustered index behind this primary
                    // key.
                    table.PrimaryKey("PK_Counters", x => x.Key);
                });

            // Balance is decimal(18,3): eighteen digits in all, three of them after the point.
            // That leaves fifteen before it, so the largest magnitude stored is
            // 999,999,999,999,999.999. The column is non-null and carries no check constraint, so
            // negative balances are accepted. Of the text columns, only Name is required.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Address = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The Customers key is not referenced by any foreign key in this schema, so
                    // deleting a customer never affects Sales rows that carry its Id.
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Expenses stores Category and Mode as free text, not as an Id pointing at Categories.
            // No foreign key links an expense to a category row, and changing a Categories row
            // leaves existing expenses untouched.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Category = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Mode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Expenses is a standalone table: nothing references its key and it references
                    // nothing.
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                });

            // Payload is a required nvarchar(max) string. The database stores it as opaque text
            // and enforces no structure inside it; only non-null is checked.
            migrationBuilder.CreateTable(
                name: "HeldBills",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Label = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Payload = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // HeldBills rows have no foreign keys, so they can be inserted and deleted
                    // independently of Sales.
                    table.PrimaryKey("PK_HeldBills", x => x.Id);
                });

            // PartyId has no foreign key, and PartyType is stored beside it as a plain int. The
            // database cannot tell which table a PartyId belongs to and accepts any pair of
            // integers. Amount uses the shared decimal(18,3) shape, with no sign constraint.
            migrationBuilder.CreateTable(
                name: "PartyPayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PartyType = table.Column<int>(type: "int", nullable: false),
                    PartyId = table.Column<int>(type: "int", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Mode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The PartyPayments key is referenced by no other table.
                    table.PrimaryKey("PK_PartyPayments", x => x.Id);
                });

            // PurchaseNo is required but has no unique index, so the database does not stop two
            // purchases from sharing a number. SupplierId is nullable and not a foreign key.
            // SupplierName is kept in its own column, so the row holds that text regardless of
            // what happens to any Suppliers row.
            migrationBuilder.CreateTable(
                name: "Purchases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PurchaseNo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SupplierId = table.Column<int>(type: "int", nullable: true),
                    SupplierName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SupplierInvoiceNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SubTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    OtherCharges = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Paid = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Due = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // No computed column or check constraint links SubTotal, Discount, TaxTotal,
                    // OtherCharges, RoundOff, NetTotal, Paid and Due. Each is stored exactly as
                    // written, and keeping them consistent is up to whatever code writes the row.
                    table.PrimaryKey("PK_Purchases", x => x.Id);
                });

            // Sales copies the customer's name, phone, tax number and address into its own columns
            // next to CustomerId. A sale row keeps those values even if the matching Customers row
            // changes or is removed, because no foreign key connects the two. OriginalSaleId is a
            // nullable int with no foreign key, so the database does not require it to match an
            // existing Sales row. Kind and Status are plain ints with no check constraint.
            migrationBuilder.CreateTable(
                name: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    BillNo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerPhone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerTaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    OriginalSaleId = table.Column<int>(type: "int", nullable: true),
                    SubTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    LineDiscount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    BillDiscount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Cgst = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Sgst = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Igst = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    IsInterState = table.Column<bool>(type: "bit", nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    MrpTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Paid = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Change = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Due = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // SaleLines and SalePayments both point at this key with cascade delete.
                    // Deleting one Sales row also removes all of its lines and payments in the
                    // same statement.
                    table.PrimaryKey("PK_Sales", x => x.Id);
                });

            // Settings is a key-value table keyed like Counters, with a 450-character Key for the
            // same index-size reason. Value and UpdatedAt are both non-null and have no default
            // value, so every insert must supply them.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Key being the primary key means each setting name can appear at most once. A
                    // second insert with the same Key fails instead of adding a duplicate.
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // StockMovements is the only table with a bigint identity key, so its Id can go far
            // beyond int's 2,147,483,647. Qty allows fractions down to three decimals, such as
            // 0.250, and has no sign constraint. ItemId and RefId are plain ints with no foreign
            // key, so deleting an item leaves its movement rows in place.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ItemId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    RefId = table.Column<int>(type: "int", nullable: true),
                    RefNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Reason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. No index on ItemId or Date is created
                    // in this migration.
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                });

            // Suppliers has the same columns and types as Customers, including a non-null
            // decimal(18,3) Balance. No foreign key points at Suppliers, so a supplier can be
            // deleted while Purchases rows still hold its SupplierId.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Address = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The Suppliers key is not a principal for any foreign key in this schema.
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // Username is nvarchar(450) so that it can serve as the key of the unique index
            // created at the end of Up. PasswordHash is required free text. Role is a plain int
            // with no check constraint. LastLoginAt is the only nullable date column here, so a
            // user row can be inserted without it.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Username = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Users stands alone: the UserId and UserName columns in other tables are not
                    // foreign keys to this key.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Items must come after Categories because its CategoryId foreign key needs the
            // principal table to exist. Code and Barcode are non-null nvarchar(450) so that each
            // can carry the unique index added below. Stock and ReorderLevel use decimal(18,3), so
            // fractional stock such as 1.500 is stored exactly. Neither column has a sign
            // constraint.
            migrationBuilder.CreateTable(
                name: "Items",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Code = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Barcode = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CategoryId = table.Column<int>(type: "int", nullable: true),
                    Brand = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Unit = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Hsn = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TaxRate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    SalePrice = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    WholesalePrice = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Stock = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    ReorderLevel = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    IsWeighed = table.Column<bool>(type: "bit", nullable: false),
                    TrackSerial = table.Column<bool>(type: "bit", nullable: false),
                    StyleCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Size = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Color = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Material = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Model = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WarrantyMonths = table.Column<int>(type: "int", nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // The Items key is the principal for the ItemSerials foreign key below. It is
                    // not a principal for PurchaseLines, SaleLines or StockMovements, whose ItemId
                    // columns are unchecked.
                    table.PrimaryKey("PK_Items", x => x.Id);
                    // With SetNull, deleting a Categories row sets CategoryId to NULL on its
                    // items; the items are neither deleted nor block the delete. This only works
                    // because CategoryId is declared nullable.
                    table.ForeignKey(
                        name: "FK_Items_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // PurchaseLines stores ItemName as its own required column. Its ItemId has no foreign
            // key, so a line keeps its text even after the Items row is gone. Serials is an
            // optional free-text column.
            migrationBuilder.CreateTable(
                name: "PurchaseLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PurchaseId = table.Column<int>(type: "int", nullable: false),
                    ItemId = table.Column<int>(type: "int", nullable: false),
                    ItemName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Qty = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Serials = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Each line has its own identity Id, so one purchase can hold any number of
                    // lines, including several for the same ItemId.
                    table.PrimaryKey("PK_PurchaseLines", x => x.Id);
                    // Cascade deletes every PurchaseLines row that has a given PurchaseId when
                    // that purchase is deleted. Because PurchaseId is non-null and checked, a line
                    // whose PurchaseId matches no purchase cannot be saved.
                    table.ForeignKey(
                        name: "FK_PurchaseLines_Purchases_PurchaseId",
                        column: x => x.PurchaseId,
                        principalTable: "Purchases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SaleLines copies ItemName, Barcode, Hsn, Unit, Mrp and PurchasePrice onto each line,
            // so those values stay as written even if the item later changes. DiscountPct and
            // DiscountAmount are both stored, with no constraint relating them. The same holds for
            // Taxable, TaxAmount and Total.
            migrationBuilder.CreateTable(
                name: "SaleLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SaleId = table.Column<int>(type: "int", nullable: false),
                    ItemId = table.Column<int>(type: "int", nullable: false),
                    ItemName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Barcode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Hsn = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Unit = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Qty = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountPct = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    SerialNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WarrantyMonths = table.Column<int>(type: "int", nullable: false),
                    Size = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Color = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No unique index exists on SaleId plus ItemId, so a sale can hold several
                    // lines for the same item.
                    table.PrimaryKey("PK_SaleLines", x => x.Id);
                    // Deleting a sale removes its lines through this cascade. A non-null SaleId
                    // must always match an existing Sales row.
                    table.ForeignKey(
                        name: "FK_SaleLines_Sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Nothing makes SaleId unique here, so one sale can have several payment rows, each
            // with its own Mode and Amount. No constraint requires their Amounts to add up to the
            // sale's Paid column.
            migrationBuilder.CreateTable(
                name: "SalePayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SaleId = table.Column<int>(type: "int", nullable: false),
                    Mode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Payment rows get their own identity key, independent of the sale's Id.
                    table.PrimaryKey("PK_SalePayments", x => x.Id);
                    // This cascade, together with the one on SaleLines, is why deleting one Sales
                    // row can remove many rows from two tables at once.
                    table.ForeignKey(
                        name: "FK_SalePayments_Sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SerialNo is required nvarchar(max) and has no unique index, so the database accepts
            // the same serial twice, even for the same item. PurchaseId and SaleId are nullable
            // ints with no foreign keys. Status is a plain int.
            migrationBuilder.CreateTable(
                name: "ItemSerials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ItemId = table.Column<int>(type: "int", nullable: false),
                    SerialNo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SerialNo2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PurchaseId = table.Column<int>(type: "int", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SaleId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // ItemSerials must be created after Items, because the foreign key declared
                    // next needs the Items table to exist.
                    table.PrimaryKey("PK_ItemSerials", x => x.Id);
                    // Cascade from Items removes an item's serial rows when the item is deleted.
                    // The chain stops there: deleting a category only nulls Items.CategoryId and
                    // never reaches ItemSerials.
                    table.ForeignKey(
                        name: "FK_ItemSerials_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created only after every table exists. The unique index on Barcode makes
            // a second item with an existing barcode fail with a duplicate-key error. Because
            // Barcode is non-null, every item needs a barcode distinct from all others.
            migrationBuilder.CreateIndex(
                name: "IX_Items_Barcode",
                table: "Items",
                column: "Barcode",
                unique: true);

            // This is a non-unique index on the foreign key column. It lets SQL Server find a
            // category's items without scanning Items, including when a category delete triggers
            // SetNull.
            migrationBuilder.CreateIndex(
                name: "IX_Items_CategoryId",
                table: "Items",
                column: "CategoryId");

            // Code gets the same uniqueness rule as Barcode. The two indexes are separate, so a
            // value used as one item's Code may still appear as another item's Barcode.
            migrationBuilder.CreateIndex(
                name: "IX_Items_Code",
                table: "Items",
                column: "Code",
                unique: true);

            // Indexing ItemSerials.ItemId supports lookups by item and the cascade delete that
            // fires when an Items row is removed.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerials_ItemId",
                table: "ItemSerials",
                column: "ItemId");

            // This index on the PurchaseLines foreign key lets a purchase's lines be read, or
            // cascade-deleted, without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseLines_PurchaseId",
                table: "PurchaseLines",
                column: "PurchaseId");

            // This index serves reading a sale's lines and the cascade from Sales.
            migrationBuilder.CreateIndex(
                name: "IX_SaleLines_SaleId",
                table: "SaleLines",
                column: "SaleId");

            // This index serves reading a sale's payments and the cascade from Sales.
            migrationBuilder.CreateIndex(
                name: "IX_SalePayments_SaleId",
                table: "SalePayments",
                column: "SaleId");

            // The unique index on Username rejects a second user with the same name. Whether names
            // that differ only in letter case collide depends on the database collation, which
            // this migration does not set.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }
    }
}
