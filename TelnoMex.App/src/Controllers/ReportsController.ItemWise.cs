/*
 * Serves two read-only stock and sales reports, with each lookup done through in-memory
 * dictionaries. The item-wise report loads every completed sale line in a date window through
 * Lines, then loads item and category dictionaries. It filters the lines by category, groups them
 * per item and sums signed quantities, amounts and profit. The low-stock report queries items at
 * or below their reorder level, optionally in one category, and attaches category names and the
 * shortage.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Domain;

namespace TelnoMex.App.Controllers;

public sealed partial class ReportsController : ControllerBase
{
    // ---- shared query core: invoiced sale lines in [f,t), joined with the sale header --
    private async Task<List<LineRow>> Lines(DateTime f, DateTime t) =>
        await (from s in _db.Sales.AsNoTracking()
               where s.Status == DocStatus.Completed && s.Date >= f && s.Date < t
               join l in _db.SaleLines.AsNoTracking() on s.Id equals l.SaleId
               select new LineRow(s.Id, s.Kind, s.Date, s.UserName, l.ItemId, l.ItemName, l.Hsn,
                                  l.Qty, l.Taxable, l.TaxAmount, l.Total,
                                  l.PurchasePrice * l.Qty, l.TaxRate, s.IsInterState))
            .ToListAsync();

    // ================= item-wise =================
    [HttpGet("item-wise")]
    public async Task<object> ItemWise(int? categoryId, DateTime? from, DateTime? to)
    {
        // Range supplies the window bounds; Lines keeps sales dated at or after f and before t.
        var (f, t) = Range(from, to);
        // All matching lines are materialized, so the category filter and grouping below run in
        // memory.
        var lines = await Lines(f, t);
        // Item/category lookups are by id only (no per-row round-trip into the lines above).
        var items = await _db.Items.AsNoTracking()
            .Select(i => new { i.Id, i.CategoryId, i.Code, i.Unit, i.Stock }).ToDictionaryAsync(i => i.Id);
        var cats = await _db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        // With categoryId set, lines whose item is absent from items are dropped. Each sum
        // multiplies by Sign(kind): qty 3 with sign 1 plus qty 1 with sign -1 gives 2. Profit is
        // Total minus Cost, where Cost is purchase price times qty.
        var rows = lines
            .Where(l => (categoryId == null) || (items.TryGetValue(l.ItemId, out var it) && it.CategoryId == categoryId))
            .GroupBy(l => l.ItemId)
            .Select(g =>
            {
                // If the item no longer exists, it is null and the fields fall back to "" or 0.
                items.TryGetValue(g.Key, out var it);
                // The name comes from the first sale line in the group, not the item record.
                var name = g.First().ItemName;
                var unit = it?.Unit ?? "";
                return new
                {
                    itemId = g.Key, itemName = name, code = it?.Code ?? "",
                    categoryName = it != null && it.CategoryId is int cid && cats.TryGetValue(cid, out var cn) ? cn : "",
                    unit, qty = g.Sum(l => Sign(l.Kind) * l.Qty),
                    taxable = g.Sum(l => Sign(l.Kind) * l.Taxable), taxAmount = g.Sum(l => Sign(l.Kind) * l.Tax),
                    amount = g.Sum(l => Sign(l.Kind) * l.Total),
                    currentStock = it?.Stock ?? 0m,
                    itemProfit = g.Sum(l => Sign(l.Kind) * (l.Total - l.Cost))
                };
            })
            .OrderByDescending(x => x.amount)
            .ToList();
        // Rows are ordered by signed amount, largest first.
        return rows;
    }

    // ================= low stock =================
    [HttpGet("low-stock")]
    public async Task<object> LowStock(int? categoryId, bool lowOnly = false)
    {
        // Items with category id 0 are excluded, and stock equal to the reorder level counts as
        // low.
        var q = _db.Items.AsNoTracking()
            .Where(i => i.CategoryId != 0 && i.Stock <= i.ReorderLevel);
        if (categoryId is int cid) q = q.Where(i => i.CategoryId == cid);

        var items = await q.ToListAsync();
        var catMap = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);

        // With reorder level 10 and stock 4, shortage is 6. The filter keeps shortage at zero or
        // more, and sorting puts the smallest first.
        return items.Select(i => new
        {
            itemId = i.Id, code = i.Code, name = i.Name,
            categoryName = i.CategoryId is int c && catMap.TryGetValue(c, out var n) ? n : "",
            stock = i.Stock, minStock = i.ReorderLevel,
            shortage = i.ReorderLevel - i.Stock,
            unit = i.Unit,
            van = i.Stock
        }).OrderBy(x => x.shortage).ToList();
    }
}
