/*
 * Upgrades an existing Sqlite schema so it can hold loyalty points, per-counter tagging, an audit
 * trail, cash closings and quotations, and Down undoes it. Up first adds columns to the Sales,
 * PartyPayments, Expenses and Customers tables. It then creates four tables, and QuotationLines is
 * the only one with a foreign key, pointing at Quotations. Last it builds indexes, and the one on
 * QuotationLines needs that table to exist first. Down reverses all of this: tables go first, then
 * indexes, then the added columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelnoMex.Core.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class V110Features : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A nullable column needs no default, so every sale row that existed before the
            // upgrade reads NULL for Counter; code reading it must allow for a missing value.
            migrationBuilder.AddColumn<string>(
                name: "Counter",
                table: "Sales",
                type: "TEXT",
                nullable: true);

            // Sqlite's ADD COLUMN rejects a NOT NULL column unless it has a non-null default, so
            // defaultValue 0 is required here; existing sales start with a PointsBalance of 0.
            migrationBuilder.AddColumn<int>(
                name: "PointsBalance",
                table: "Sales",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Same rule as PointsBalance: existing sales get PointsEarned 0, so older bills count
            // as having earned no points.
            migrationBuilder.AddColumn<int>(
                name: "PointsEarned",
                table: "Sales",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // With the default of 0, existing sales show nothing redeemed, which keeps sums of
            // earned and redeemed points correct over old rows.
            migrationBuilder.AddColumn<int>(
                name: "PointsRedeemed",
                table: "Sales",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This is a plain nullable integer, and no foreign key or index ties it to Quotations
            // in this migration. A sale not made from a quotation keeps NULL here.
            migrationBuilder.AddColumn<int>(
                name: "QuotationId",
                table: "Sales",
                type: "INTEGER",
                nullable: true);

            // Nullable like the Sales counter, so payment rows recorded before the upgrade have no
            // counter value.
            migrationBuilder.AddColumn<string>(
                name: "Counter",
                table: "PartyPayments",
                type: "TEXT",
                nullable: true);

            // Existing expenses read NULL for Counter.
            migrationBuilder.AddColumn<string>(
                name: "Counter",
                table: "Expenses",
                type: "TEXT",
                nullable: true);

            // Each existing customer starts with 0 points, because Sqlite needs the default to add
            // this NOT NULL column.
            migrationBuilder.AddColumn<int>(
                name: "Points",
                table: "Customers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // AuditLogs is the only new table keyed by a long, so its ids are 64-bit values. Only
            // Action is required; the other fields may be left NULL.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Counter = table.Column<string>(type: "TEXT", nullable: true),
                    RefNo = table.Column<string>(type: "TEXT", nullable: true),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the whole primary key; Autoincrement makes Sqlite hand out ids that
                    // are never reused, even after rows are deleted.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Every money field here is REAL. Sqlite stores it as an 8-byte float and does not
            // enforce the precision 18 and scale 3 facets, so rounding to three places has to
            // happen before saving.
            migrationBuilder.CreateTable(
                name: "CashClosings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    From = table.Column<DateTime>(type: "TEXT", nullable: false),
                    To = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OpeningCash = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    CashSales = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    CashRefunds = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    CashReceipts = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    CashPaidOut = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    ExpectedCash = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    CountedCash = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Difference = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Withdrawn = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    CarryForward = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Bills = table.Column<int>(type: "INTEGER", nullable: false),
                    NetSales = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Counter = table.Column<string>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Counter and Details are NOT NULL with no default, unlike the other tables'
                    // Counter columns, so every insert must supply both.
                    table.PrimaryKey("PK_CashClosings", x => x.Id);
                });

            // Quotations keeps its customer name, phone, tax number and address in its own columns
            // next to the nullable CustomerId. No foreign key is declared, so a quotation can
            // stand without a customer row. IsInterState is a bool stored in an INTEGER column.
            migrationBuilder.CreateTable(
                name: "Quotations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    QuoteNo = table.Column<string>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ValidUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerPhone = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerTaxNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerAddress = table.Column<string>(type: "TEXT", nullable: true),
                    IsInterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    LineDiscount = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    BillDiscount = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    TaxTotal = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Cgst = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Sgst = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Igst = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    RoundOff = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    NetTotal = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    MrpTotal = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SaleId = table.Column<int>(type: "INTEGER", nullable: true),
                    SaleNo = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared; SaleId and SaleNo stay NULL until a value
                    // is written, and no constraint checks them against Sales.
                    table.PrimaryKey("PK_Quotations", x => x.Id);
                });

            // Each line holds its own ItemName, Unit, Hsn, prices and tax figures next to ItemId.
            // ItemId has no foreign key here, so a line does not depend on an item row.
            migrationBuilder.CreateTable(
                name: "QuotationLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    QuotationId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemName = table.Column<string>(type: "TEXT", nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    Unit = table.Column<string>(type: "TEXT", nullable: false),
                    Hsn = table.Column<string>(type: "TEXT", nullable: true),
                    Qty = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Mrp = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    DiscountPct = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    DiscountAmount = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    TaxRate = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    TaxAmount = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    Total = table.Column<double>(type: "REAL", precision: 18, scale: 3, nullable: false),
                    WarrantyMonths = table.Column<int>(type: "INTEGER", nullable: false),
                    Size = table.Column<string>(type: "TEXT", nullable: true),
                    Color = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Every line belongs to one quotation through the required QuotationId
                    // declared below.
                    table.PrimaryKey("PK_QuotationLines", x => x.Id);
                    // Cascade means deleting a Quotations row makes the database delete all of its
                    // lines as well. Without it, that delete would fail or leave lines pointing at
                    // nothing.
                    table.ForeignKey(
                        name: "FK_QuotationLines_Quotations_QuotationId",
                        column: x => x.QuotationId,
                        principalTable: "Quotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // OriginalSaleId is not added by this migration, so this step needs Sales to have that
            // column already, or the migration fails at this point.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales",
                column: "OriginalSaleId");

            // Column order matters here. A query such as Status equal to one value with Date
            // between two bounds can use the index, but a query on Date alone cannot, because Date
            // is the second key.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales",
                columns: new[] { "Status", "Date" });

            // This index lets queries that filter or sort payments by Date avoid a full table
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments",
                column: "Date");

            // Sqlite does not index foreign key columns on its own, so without this index, loading
            // a quotation's lines, or cascading a delete, would scan the whole of QuotationLines.
            migrationBuilder.CreateIndex(
                name: "IX_QuotationLines_QuotationId",
                table: "QuotationLines",
                column: "QuotationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every row held in these tables, along with the tables
            // themselves.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            // CashClosings has no foreign keys in either direction, so it can be dropped at any
            // point in this sequence.
            migrationBuilder.DropTable(
                name: "CashClosings");

            // QuotationLines is dropped ahead of Quotations, so line rows go before the table they
            // belong to.
            migrationBuilder.DropTable(
                name: "QuotationLines");

            // Once both quotation tables are gone, any QuotationId values still on Sales point to
            // nothing until that column is dropped further down.
            migrationBuilder.DropTable(
                name: "Quotations");

            // The indexes are dropped before any column is removed. OriginalSaleId itself stays on
            // Sales; only its index goes.
            migrationBuilder.DropIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales");

            // Dropping this index leaves the Status and Date columns and their data in place.
            migrationBuilder.DropIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales");

            // PartyPayments.Date stays on the table; only its index is removed.
            migrationBuilder.DropIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments");

            // The Sqlite provider may rebuild a table to drop a column. Values in the dropped
            // points, counter and quotation columns are lost.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "Sales");

            // After this drop, every sale loses its recorded balance, and running Up again does
            // not bring the values back: they come back as 0.
            migrationBuilder.DropColumn(
                name: "PointsBalance",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "PointsEarned",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "PointsRedeemed",
                table: "Sales");

            // No constraint references Sales.QuotationId, so it can be dropped even though
            // Quotations is already gone.
            migrationBuilder.DropColumn(
                name: "QuotationId",
                table: "Sales");

            // Counter values on payments are lost; a later Up adds the column back as NULL.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "PartyPayments");

            // Counter values on expenses are lost in the same way.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "Expenses");

            // Customer point totals are discarded. If Up runs again, every customer restarts at 0.
            migrationBuilder.DropColumn(
                name: "Points",
                table: "Customers");
        }
    }
}
