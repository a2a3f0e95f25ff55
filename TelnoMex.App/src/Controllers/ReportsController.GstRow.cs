using Microsoft.AspNetCore.Mvc;
using TelnoMex.Core.Domain;

namespace TelnoMex.App.Controllers;

public sealed partial class ReportsController : ControllerBase
{
    // ── binding rows ──────────────────────────────────────────────────

    sealed record GstRow(int SaleId, string BillNo, DateTime Date,
        SaleKind Kind, int? OriginalSaleId, string? Gstin,
        string Customer, bool InterState, decimal BillValue,
        string Hsn, string ItemName, string? Unit, decimal Qty, decimal Rate,
        decimal Taxable, decimal Tax);
}
