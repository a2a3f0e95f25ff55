/*
 * Admin-only API for manual stock corrections and movement history. Adjust loads every requested
 * item in one query and turns each line into a signed delta. It records each delta through
 * Stock.Move as an Adjustment, writes one audit entry, and saves once at the end. Movements builds
 * a filtered no-tracking query, takes the newest rows, and fetches item names with a second query.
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

/// <summary>Manual stock corrections (damage, count difference, found) + movement history.</summary>
[ApiController]
[Route("api/stock")]
[Authorize(Roles = nameof(UserRole.Admin))]
public sealed class StockController(AppDbContext db) : ControllerBase
{
    /// <summary>
    /// SetTo true means Qty is the counted target quantity; false means Qty is a signed change.
    /// </summary>
    public sealed record AdjustLine(int ItemId, decimal Qty, bool SetTo);
    public sealed record AdjustRequest(List<AdjustLine> Lines, string? Reason);

    [HttpPost("adjust")]
    public async Task<object> Adjust(AdjustRequest req)
    {
        if (req.Lines.Count == 0) throw new AppException("Add at least one item.", 400);
        var actor = User.ToActor(); var user = actor.UserName;
        var reason = string.IsNullOrWhiteSpace(req.Reason) ? "Adjustment" : req.Reason.Trim();
        int changed = 0;
        var ids = req.Lines.Select(l => l.ItemId).Distinct().ToList();
        // All distinct ids are fetched in one query; an id absent from the dictionary makes the
        // loop throw 404.
        var items = await db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        var done = new List<string>();
        foreach (var l in req.Lines)
        {
            var item = items.GetValueOrDefault(l.ItemId) ?? throw new AppException("Item not found.", 404);
            if (item.TrackSerial) throw new AppException(item.Name + " tracks IMEI / serial numbers; change its stock through purchases and sales.", 400);
            // SetTo takes the counted quantity; Damage/Found/Count just add the signed amount.
            var delta = l.SetTo ? l.Qty - item.Stock : l.Qty;
            // Lines that change nothing are not moved, counted or audited.
            if (delta == 0) continue;
            Stock.Move(db, item, delta, StockMoveKind.Adjustment, null, null, user, reason);
            // Shows a sign and up to three decimals, e.g. 3 → "+3", -1.5 → "-1.5".
            done.Add($"{item.Name} {delta:+0.###;-0.###}");
            changed++;
        }
        // The audit entry is written only when something changed; SaveChangesAsync still runs
        // either way.
        if (changed > 0) Audit.Log(db, actor, "Stock adjusted", reason, string.Join(", ", done));
        await db.SaveChangesAsync();
        return new { changed };
    }

    /// <summary>Stock movement history, optionally filtered by date range and move type.</summary>
    [HttpGet("movements")]
    public async Task<object> Movements(DateTime? from, DateTime? to, StockMoveKind? kind, int take = 500)
    {
        var q = db.StockMovements.AsNoTracking().AsQueryable();
        if (from.HasValue) q = q.Where(m => m.Date >= from.Value.Date);
        // The bound is the next day's midnight, so a 'to' at any time includes that whole day.
        if (to.HasValue) q = q.Where(m => m.Date < to.Value.Date.AddDays(1));
        if (kind.HasValue) q = q.Where(m => m.Kind == kind);
        // Newest first by Id; take is clamped to 1–5000.
        var rows = await q.OrderByDescending(m => m.Id).Take(Math.Clamp(take, 1, 5000)).ToListAsync();
        var ids = rows.Select(r => r.ItemId).Distinct().ToList();
        var names = await db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.Name);
        return rows.Select(m => new
        {
            m.Id, m.Date, m.ItemId,
            Item = names.GetValueOrDefault(m.ItemId),
            m.Qty, Kind = m.Kind.ToString(), m.RefNo, m.Reason, m.UserName
        });
    }
}
