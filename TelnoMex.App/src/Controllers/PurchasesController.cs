/*
 * Admin-only purchase endpoints: a filtered, paged list, a single purchase with its lines, and
 * create and cancel actions passed to PurchaseService with the caller as actor. Reads here are
 * untracked; any saving happens inside PurchaseService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;
using TelnoMex.App.Web;

namespace TelnoMex.App.Controllers;

/// <summary>Purchases (stock-in) — list, view, create, cancel.</summary>
[ApiController]
[Route("api/purchases")]
[Authorize(Roles = "Admin")]
public sealed class PurchasesController : ControllerBase
{
    private readonly AppDbContext _db;
    public PurchasesController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<Paged<Purchase>> List(DateTime? from, DateTime? to, string? q, int? supplierId,
        int page = 1, int size = 50)
    {
        IQueryable<Purchase> query = _db.Purchases.AsNoTracking();
        if (from.HasValue) query = query.Where(s => s.Date >= from.Value.Date);
        // The upper bound is the next midnight, exclusive, so a to value at 15:30 still takes in
        // the whole of that day.
        if (to.HasValue) query = query.Where(s => s.Date < to.Value.Date.AddDays(1));
        // A null, zero or negative supplierId skips this filter.
        if (supplierId is > 0) query = query.Where(s => s.SupplierId == supplierId);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var t = q.Trim();
            // Text matches are substrings of the purchase number, supplier name or supplier
            // invoice number, and null names are skipped.
            query = query.Where(s => s.PurchaseNo.Contains(t)
                                     || (s.SupplierName != null && s.SupplierName.Contains(t))
                                     || (s.SupplierInvoiceNo != null && s.SupplierInvoiceNo.Contains(t)));
        }
        // The total counts every matching row before paging, so it is not limited by size.
        var total = await query.CountAsync();
        size = Math.Clamp(size, 1, 500);
        var items = await query.OrderByDescending(s => s.Id)
            .Skip((Math.Max(page, 1) - 1) * size).Take(size).ToListAsync();
        return new Paged<Purchase>(items, total);
    }

    [HttpGet("{id:int}")]
    public async Task<Purchase> Get(int id) =>
        await _db.Purchases.Include(p => p.Lines).AsNoTracking().FirstOrDefaultAsync(p => p.Id == id)
        ?? throw new AppException("Purchase not found.", 404);

    [HttpPost]
    public async Task<Purchase> Create(PurchaseInput input) =>
        await PurchaseService.CreateAsync(_db, input, User.ToActor());

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id)
    {
        await PurchaseService.CancelAsync(_db, id, User.ToActor());
        return NoContent();
    }
}
