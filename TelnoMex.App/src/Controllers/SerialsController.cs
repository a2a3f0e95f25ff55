/*
 * Looks up item serials by a partial IMEI or serial for signed-in callers, matching either serial
 * field, and returns up to 20 rows, each with its item and any linked purchase and sale summary.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/serials")]
[Authorize]
public sealed class SerialsController : ControllerBase
{
    private readonly AppDbContext _db;
    public SerialsController(AppDbContext db) => _db = db;

    // GET /api/serials/find?q=  → serials whose SerialNo/SerialNo2 contains q,
    // with item + purchase/sale context for the ledger LIST view.
    [HttpGet("find")]
    public async Task<object> Find(string? q)
    {
        // Trimmed and upper-cased first, so " ab12 " becomes "AB12", which has length 4 and passes
        // the check below.
        var s = (q ?? "").Trim().ToUpperInvariant();
        if (s.Length < 4) throw new AppException("Enter at least 4 characters of the IMEI / serial.", 400);
        // Include loads Item for the projection below; with no ordering, which 20 matches come
        // back is left to the database.
        var list = await _db.ItemSerials.AsNoTracking().Include(x => x.Item)
            .Where(x => x.SerialNo.Contains(s) || (x.SerialNo2 != null && x.SerialNo2.Contains(s)))
            .Take(20).ToListAsync();
        var rows = new List<object>();
        foreach (var x in list)
        {
            // Each linked purchase and sale is fetched by its own query per serial, up to 40 extra
            // queries; either stays null when unlinked or not found.
            var purchase = x.PurchaseId == null ? null :
                await _db.Purchases.AsNoTracking().Where(p => p.Id == x.PurchaseId)
                    .Select(p => new { p.Id, p.PurchaseNo, p.Date, p.SupplierName }).FirstOrDefaultAsync();
            var sale = x.SaleId == null ? null :
                await _db.Sales.AsNoTracking().Where(v => v.Id == x.SaleId)
                    .Select(v => new { v.Id, v.BillNo, v.Date, v.CustomerName, v.CustomerPhone }).FirstOrDefaultAsync();
            rows.Add(new
            {
                id = x.Id, serialNo = x.SerialNo, serialNo2 = x.SerialNo2, status = x.Status.ToString(),
                item = new { x.Item.Id, x.Item.Name, x.Item.Brand, x.Item.Model, x.Item.WarrantyMonths },
                purchase, sale,
            });
        }
        return rows;
    }
}
