/*
 * Extends the SQL Server schema of SqlServerAppDbContext. Up adds point and counter columns to
 * four existing tables, creates the AuditLogs, CashClosings, Quotations and QuotationLines tables,
 * and adds four indexes. Down removes the same objects again. The Migration attribute on the other
 * half of this partial class supplies the identifier that EF Core records in its history table, so
 * Up runs once per database and Down runs only when migrating back past this point. Both methods
 * only queue operations on the MigrationBuilder, which EF Core turns into SQL and runs in the
 * order queued.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using TelnoMex.Core.Data;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace TelnoMex.Core.Migrations.SqlServer
{
    public partial class V110Features : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every sale already stored gets NULL here. The same
            // holds for the other Counter columns and for QuotationId below.
            migrationBuilder.AddColumn<string>(
                name: "Counter",
                table: "Sales",
                type: "nvarchar(max)",
                nullable: true);

            // A non-nullable column added to a table that may already hold rows needs a value for
            // those rows. defaultValue 0 gives every existing sale a PointsBalance of 0 rather
            // than making the ALTER fail.
            migrationBuilder.AddColumn<int>(
                name: "PointsBalance",
                table: "Sales",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Same default rule as PointsBalance: sales stored before this migration read as
            // having earned 0 points.
            migrationBuilder.AddColumn<int>(
                name: "PointsEarned",
                table: "Sales",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Existing sales read as having redeemed 0 points, so for them PointsEarned and
            // PointsRedeemed are both 0.
            migrationBuilder.AddColumn<int>(
                name: "PointsRedeemed",
                table: "Sales",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // A plain nullable int with no foreign key, so the database never checks that a value
            // matches a row in Quotations. It is NULL on every sale that existed before this
            // migration.
            migrationBuilder.AddColumn<int>(
                name: "QuotationId",
                table: "Sales",
                type: "int",
                nullable: true);

            // Existing payment rows get NULL, as with Sales.Counter.
            migrationBuilder.AddColumn<string>(
                name: "Counter",
                table: "PartyPayments",
                type: "nvarchar(max)",
                nullable: true);

            // Existing expense rows get NULL.
            migrationBuilder.AddColumn<string>(
                name: "Counter",
                table: "Expenses",
                type: "nvarchar(max)",
                nullable: true);

            // Non-nullable, so the default of 0 is what lets the column be added to a Customers
            // table that already has rows; every existing customer starts at 0 points.
            migrationBuilder.AddColumn<int>(
                name: "Points",
                table: "Customers",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // AuditLogs has a bigint identity key seeded at 1 with step 1, so the first entry gets
            // Id 1 and the next gets 2, with a range far past what int allows. Action is the only
            // required text column, and every text column is nvarchar(max), so no length limit
            // applies.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Action = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Counter = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RefNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Details = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint and the only index on AuditLogs, so
                    // lookups by Date, UserName or RefNo scan the table.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Every money column here is decimal(18,3): at most 15 digits before the point and 3
            // after, so the largest storable amount is 999,999,999,999,999.999. Counter and
            // Details are non-nullable with no default, so each insert must supply both.
            migrationBuilder.CreateTable(
                name: "CashClosings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    From = table.Column<DateTime>(type: "datetime2", nullable: false),
                    To = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    OpeningCash = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CashSales = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CashRefunds = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CashReceipts = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CashPaidOut = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    ExpectedCash = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CountedCash = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Difference = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Withdrawn = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CarryForward = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Bills = table.Column<int>(type: "int", nullable: false),
                    NetSales = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Counter = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Details = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    // CashClosings has no foreign keys in either direction, so its rows can be
                    // added or removed without touching any other table.
                    table.PrimaryKey("PK_CashClosings", x => x.Id);
                });

            // Quotations repeats the totals columns of Sales, from SubTotal to MrpTotal, with the
            // same decimal(18,3) type. CustomerId and SaleId are nullable ints with no foreign
            // key, so the database neither checks them nor clears them when a customer or sale is
            // removed.
            migrationBuilder.CreateTable(
                name: "Quotations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    QuoteNo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ValidUntil = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerPhone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerTaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsInterState = table.Column<bool>(type: "bit", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    LineDiscount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    BillDiscount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Cgst = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Sgst = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Igst = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    MrpTotal = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    SaleId = table.Column<int>(type: "int", nullable: true),
                    SaleNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key. QuoteNo is required but not unique, so two quotations
                    // may carry the same number.
                    table.PrimaryKey("PK_Quotations", x => x.Id);
                });

            // QuotationLines must be created after Quotations, because its foreign key names
            // Quotations as the principal table.
            migrationBuilder.CreateTable(
                name: "QuotationLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    QuotationId = table.Column<int>(type: "int", nullable: false),
                    ItemId = table.Column<int>(type: "int", nullable: false),
                    ItemName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Barcode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Unit = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Hsn = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Qty = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountPct = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    WarrantyMonths = table.Column<int>(type: "int", nullable: false),
                    Size = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Color = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Like Quotations, line amounts are decimal(18,3). The WarrantyMonths int is
                    // required, while Size and Color may be NULL.
                    table.PrimaryKey("PK_QuotationLines", x => x.Id);
                    // With Cascade, deleting a quotation deletes all of its lines in the same
                    // statement. QuotationId is non-nullable, so a line cannot exist without a
                    // quotation.
                    table.ForeignKey(
                        name: "FK_QuotationLines_Quotations_QuotationId",
                        column: x => x.QuotationId,
                        principalTable: "Quotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index needs Sales to already have an OriginalSaleId column, which Up does not
            // add. It lets queries for sales with a given OriginalSaleId seek instead of scanning.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales",
                column: "OriginalSaleId");

            // Composite index ordered Status then Date. A filter on Status, or on Status plus a
            // Date range, can seek on it. A filter on Date alone cannot use the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales",
                columns: new[] { "Status", "Date" });

            // Single-column index for filtering or ordering PartyPayments by Date.
            migrationBuilder.CreateIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments",
                column: "Date");

            // Indexes the foreign key column, so loading a quotation's lines, and the cascade
            // delete from Quotations, find lines by QuotationId without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_QuotationLines_QuotationId",
                table: "QuotationLines",
                column: "QuotationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops these tables and columns with their data, so audit entries, cash
            // closings, quotations and all stored loyalty points are lost and not restored by a
            // later Up.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            // CashClosings has no foreign keys to or from other tables, so its place in this drop
            // order does not matter.
            migrationBuilder.DropTable(
                name: "CashClosings");

            // QuotationLines goes before Quotations so that any foreign key from lines to their
            // quotation is removed before the table it points to.
            migrationBuilder.DropTable(
                name: "QuotationLines");

            // Quotations can be dropped only once no table references it, which is why
            // QuotationLines goes first.
            migrationBuilder.DropTable(
                name: "Quotations");

            // Indexes are removed before the column drops below, since SQL Server refuses to drop
            // a column an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales");

            // Dropping the composite index leaves the Status and Date columns of Sales in place.
            migrationBuilder.DropIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales");

            // IX_QuotationLines_QuotationId needs no DropIndex of its own, because dropping the
            // QuotationLines table above removed it.
            migrationBuilder.DropIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments");

            // Column drops run only after the tables and indexes above have been removed.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "Sales");

            // After this and the next two drops, no point values remain on any sale.
            migrationBuilder.DropColumn(
                name: "PointsBalance",
                table: "Sales");

            // Dropped along with PointsBalance and PointsRedeemed.
            migrationBuilder.DropColumn(
                name: "PointsEarned",
                table: "Sales");

            // The last of the three point columns on Sales.
            migrationBuilder.DropColumn(
                name: "PointsRedeemed",
                table: "Sales");

            // Up created no foreign key on Sales.QuotationId, so there is no constraint to remove
            // before this drop.
            migrationBuilder.DropColumn(
                name: "QuotationId",
                table: "Sales");

            // Drops the Counter column added to PartyPayments in Up.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "PartyPayments");

            // Drops the Counter column added to Expenses in Up.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "Expenses");

            // Removes the per-customer Points total. The Sales point columns dropped above are
            // gone too, so the total cannot be rebuilt from stored sales.
            migrationBuilder.DropColumn(
                name: "Points",
                table: "Customers");
        }
    }
}
