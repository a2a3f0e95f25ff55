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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops these tables and columns with their data, so audit entries, cash
            // closings, quotations and all stored loyalty points are lost and not restored by a
            // later Up.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "CashClosings");

            // QuotationLines goes before Quotations so that any foreign key from lines to their
            // quotation is removed before the table it points to.
            migrationBuilder.DropTable(
                name: "QuotationLines");

            migrationBuilder.DropTable(
                name: "Quotations");

            // Indexes are removed before the column drops below, since SQL Server refuses to drop
            // a column an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_Sales_OriginalSaleId",
                table: "Sales");

            migrationBuilder.DropIndex(
                name: "IX_Sales_Status_Date",
                table: "Sales");

            migrationBuilder.DropIndex(
                name: "IX_PartyPayments_Date",
                table: "PartyPayments");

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
