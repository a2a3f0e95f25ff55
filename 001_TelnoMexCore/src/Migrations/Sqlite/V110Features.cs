using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelnoMex.Core.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class V110Features : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every row held in these tables, along with the tables
            // themselves.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "CashClosings");

            // QuotationLines is dropped ahead of Quotations, so line rows go before the table they
            // belong to.
            migrationBuilder.DropTable(
                name: "QuotationLines");

            migrationBuilder.DropTable(
                name: "Quotations");

            // The indexes are dropped before any column is removed. OriginalSaleId itself stays on
            // Sales; only its index goes.
            migrationBuilder.DropIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales");

            migrationBuilder.DropIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales");

            migrationBuilder.DropIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments");

            // The Sqlite provider may rebuild a table to drop a column. Values in the dropped
            // points, counter and quotation columns are lost.
            migrationBuilder.DropColumn(
                name: "Counter",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "PointsBalance",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "PointsEarned",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "PointsRedeemed",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "QuotationId",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "Counter",
                table: "PartyPayments");

            migrationBuilder.DropColumn(
                name: "Counter",
                table: "Expenses");

            migrationBuilder.DropColumn(
                name: "Points",
                table: "Customers");
        }
    }
}
