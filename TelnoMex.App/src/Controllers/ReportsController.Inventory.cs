/*
 * Builds the inventory report by loading active items, optionally narrowed to one category or to
 * low-stock items. It values each item's stock at its purchase and sale prices and returns the
 * rows with cost and sale totals, a row count and a low-stock count.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

public sealed partial class ReportsController : ControllerBase
{
    // =====================================================================
    // INVENTORY / LOW STOCK
    // =====================================================================
    private async Task<object> InventoryAsync(int? categoryId, bool lowOnly)
    {
        // Read-only query; Category is included so each row can show its name.
        var q = _db.Items.AsNoTracking().Include(i => i.Category).Where(i => i.IsActive);
        // A null, zero or negative categoryId leaves the category filter off.
        if (categoryId is > 0) q = q.Where(i => i.CategoryId == categoryId);
        // Uses the same test as each row's low flag.
        if (lowOnly) q = q.Where(i => i.Stock <= i.ReorderLevel);
        var items = await q.OrderBy(i => i.Name).ToListAsync();

        var all = items
            .Select(i =>
            {
                var costRate = i.PurchasePrice;
                var saleRate = i.SalePrice;
                // Negative stock counts as zero, so it cannot lower the totals: stock -3 at rate
                // 10 gives 0.
                var lineCost = BillingCalculator.R2(Math.Max(i.Stock, 0M) * costRate);
                var lineSale = BillingCalculator.R2(Math.Max(i.Stock, 0M) * saleRate);
                return new
                {
                    id = i.Id,
                    code = i.Code,
                    barcode = i.Barcode,
                    name = i.Name,
                    category = i.Category?.Name,
                    unit = i.Unit,
                    size = i.Size,
                    color = i.Color,
                    stock = i.Stock,
                    reorderLevel = i.ReorderLevel,
                    costRate,
                    saleRate,
                    mrp = i.Mrp,
                    costValue = lineCost,
                    saleValue = lineSale,
                    low = i.Stock <= i.ReorderLevel,
                    expiryDate = i.ExpiryDate
                };
            })
            .ToList();

        // When lowOnly is set, lowStock equals total because every row passed the low filter.
        return new
        {
            rows = all,
            totalCostValue = all.Sum(r => r.costValue),
            totalSaleAmount = all.Sum(r => r.saleValue),
            total = all.Count,
            lowStock = all.Count(r => r.low)
        };
    }
}
