/*
 * Serves the sales-bill HTTP API: listing, viewing, creating, returning and cancelling bills for
 * authorised callers. Read endpoints query the injected AppDbContext directly without change
 * tracking. Create, return and cancel hand the context and the caller's actor, built from the User
 * claims, to SaleService. ByNumber and Last first resolve a bill id and then reuse Get, so they
 * return the same shape as Get.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;
using TelnoMex.App.Web;

namespace TelnoMex.App.Controllers;

/// <summary>Sales bills and sales returns.</summary>
[ApiController]
[Route("api/sales")]
[Authorize]
public sealed class SalesController : ControllerBase
{
    private readonly AppDbContext _db;
    public SalesController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<Paged<Sale>> List(DateTime? from, DateTime? to, string? q, SaleKind? kind, int? customerId, int page = 1, int size = 50)
    {
        var query = _db.Sales.AsNoTracking().AsQueryable();
        if (from.HasValue) query = query.Where(s => s.Date >= from.Value.Date);
        // Makes the upper bound cover the whole day: any time given for to becomes "before
        // midnight starting the next day".
        if (to.HasValue) query = query.Where(s => s.Date < to.Value.Date.AddDays(1));
        if (kind.HasValue) query = query.Where(s => s.Kind == kind);
        if (customerId.HasValue && customerId > 0) query = query.Where(s => s.CustomerId == customerId);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var t = q.Trim();
            query = query.Where(s => s.BillNo.Contains(t) || (s.CustomerName != null && s.CustomerName.Contains(t))
                || (s.CustomerPhone != null && s.CustomerPhone.Contains(t)));
        }
        // Counts before paging, so total covers every match and not just the returned page.
        var total = await query.CountAsync();
        size = Math.Clamp(size, 1, 500);
        // Newest bills come first. A page below 1 is treated as 1, and size has been clamped to
        // 1..500. For example, page 3 with size 50 skips 100 rows.
        var items = await query.OrderByDescending(s => s.Id).Skip((Math.Max(page, 1) - 1) * size).Take(size).ToListAsync();
        return new Paged<Sale>(items, total);
    }

    [HttpGet("{id:int}")]
    public async Task<object> Get(int id)
    {
        var s = await _db.Sales.Include(x => x.Lines).Include(x => x.Payments).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new AppException("Bill not found.", 404);
        // Return bills are the sales whose OriginalSaleId points back to this bill.
        var returns = await _db.Sales.AsNoTracking().Where(x => x.OriginalSaleId == id)
            .Select(x => new { x.Id, x.BillNo, x.Date, x.NetTotal, x.Status }).ToListAsync();
        var original = s.OriginalSaleId == null ? null : await _db.Sales.AsNoTracking().Where(x => x.Id == s.OriginalSaleId)
            .Select(x => new { x.Id, x.BillNo, x.Date }).FirstOrDefaultAsync();
        // This is the customer's current balance, not the balance at the time of the sale. It
        // stays null when the bill has no customer or the customer row is not found.
        var customerBalance = s.CustomerId == null ? null
            : await _db.Customers.Where(c => c.Id == s.CustomerId).Select(c => (decimal?)c.Balance).FirstOrDefaultAsync();
        return new { sale = s, returns, original, customerBalance };
    }

    /// <summary>Resolve a bill by its printed number and return the full bill.</summary>
    [HttpGet("by-no")]
    public async Task<object> ByNumber(string billNo)
    {
        // Needs an exact match on the trimmed number. An unknown number gives a 404.
        var id = await _db.Sales.Where(s => s.BillNo == billNo.Trim()).Select(s => (int?)s.Id).FirstOrDefaultAsync()
            ?? throw new AppException("Bill not found.", 404);
        return await Get(id);
    }

    [HttpPost]
    public async Task<Sale> Create(SaleInput input)
        => await SaleService.CreateAsync(_db, input, User.ToActor());

    [HttpPost("{id:int}/return")]
    public async Task<Sale> Return(int id, ReturnInput input)
        => await SaleService.CreateReturnAsync(_db, id, input, User.ToActor());

    public sealed record CancelRequest(string? Reason);

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, [FromBody] CancelRequest req)
    {
        // A missing reason is passed on as an empty string.
        await SaleService.CancelAsync(_db, id, req.Reason ?? "", User.ToActor());
        return NoContent();
    }

    [HttpGet("last")]
    public async Task<object?> Last()
    {
        // Only invoices count here, and the highest Id wins. The result is null when there are
        // none.
        var id = await _db.Sales.Where(s => s.Kind == SaleKind.Invoice).OrderByDescending(s => s.Id)
            .Select(s => (int?)s.Id).FirstOrDefaultAsync();
        return id == null ? null : await Get(id.Value);
    }
}
