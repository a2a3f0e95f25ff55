/*
 * Stores, lists and deletes held bill carts in the database; the cart content is a Payload string
 * saved as received, without inspection. Any signed-in user can list or delete any held bill, and
 * the list is ordered by descending Id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.App.Web;

namespace TelnoMex.App.Controllers;

/// <summary>Held (suspended) bill carts — shift-wide, survive page reload &amp; restart.</summary>
[ApiController]
[Route("api/held")]
[Authorize]
public sealed class HeldBillsController : ControllerBase
{
    private readonly AppDbContext _db;
    public HeldBillsController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<List<HeldBill>> List() =>
        await _db.HeldBills.AsNoTracking().OrderByDescending(h => h.Id).ToListAsync();

    public sealed record HoldRequest(string? Label, string Payload);

    [HttpPost]
    public async Task<HeldBill> Hold(HoldRequest req)
    {
        var h = new HeldBill
        {
            Label = string.IsNullOrWhiteSpace(req.Label) ? $"Held {DateTime.Now:HH:mm}" : req.Label.Trim(),
            Payload = req.Payload,
            UserName = User.ToActor().UserName
        };
        _db.HeldBills.Add(h);
        await _db.SaveChangesAsync();
        return h;
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        // ExecuteDeleteAsync removes the row in the database without loading it; an unknown id
        // deletes nothing and still returns 204.
        await _db.HeldBills.Where(h => h.Id == id).ExecuteDeleteAsync();
        return NoContent();
    }
}
