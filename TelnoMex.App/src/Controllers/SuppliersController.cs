/*
 * Admin-only endpoints for suppliers, where Balance is what the shop owes them. List shows only
 * active suppliers, with an optional name or phone search and clamped paging. Create takes an
 * opening balance. Update never changes Balance. Delete is a soft delete, allowed only at zero
 * balance. Pay records a PartyPayment and lowers Balance in the same save.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>
/// Suppliers — the people we buy stock from. Their balance is what we owe them.
/// </summary>
[ApiController]
[Route("api/suppliers")]
[Authorize(Roles = "Admin")]
public sealed class SuppliersController : ControllerBase
{
    private readonly AppDbContext _db;
    public SuppliersController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<Paged<Supplier>> List(string? q, int page = 1, int size = 100)
    {
        var query = _db.Suppliers.AsNoTracking().Where(c => c.IsActive);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var t = q.Trim();
            // The search is a substring match on name or on phone; the null check skips suppliers
            // with no phone.
            query = query.Where(c => c.Name.Contains(t) || (c.Phone != null && c.Phone.Contains(t)));
        }

        // The total is counted before paging, so the client gets the full match count.
        var total = await query.CountAsync();
        // A page below 1 is treated as 1, and size is clamped to 1..500. For example, page=3,
        // size=50 skips 100 and takes 50, and size=1000 takes 500.
        var items = await query.OrderBy(c => c.Name).Skip((Math.Max(page, 1) - 1) * Math.Clamp(size, 1, 500)).Take(Math.Clamp(size, 1, 500)).ToListAsync();
        return new Paged<Supplier>(items, total);
    }

    [HttpPost]
    public async Task<Supplier> Create(PartyInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            throw new AppException("Enter the name.", 400);
        // OpeningBalance becomes the starting Balance; after this only Pay changes it here.
        var s = new Supplier { Name = input.Name.Trim(), Phone = input.Phone?.Trim(), Email = input.Email, Address = input.Address, TaxNumber = input.TaxNumber, Balance = input.OpeningBalance };
        _db.Suppliers.Add(s);
        await _db.SaveChangesAsync();
        return s;
    }

    [HttpPut("{id:int}")]
    public async Task<Supplier> Update(int id, PartyInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            throw new AppException("Enter the name.", 400);
        var s = await _db.Suppliers.FindAsync(id) ?? throw new AppException("Supplier not found.", 404);
        s.Name = input.Name.Trim();
        s.Phone = input.Phone?.Trim();
        s.Email = input.Email;
        s.Address = input.Address;
        s.TaxNumber = input.TaxNumber;
        // IsActive comes from the input, so an update can bring back a supplier hidden by Delete.
        s.IsActive = input.IsActive;
        await _db.SaveChangesAsync();
        return s;
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        var s = await _db.Suppliers.FindAsync(id) ?? throw new AppException("Supplier not found.", 404);
        // A delete is refused unless the balance is exactly zero, so amounts still owed stay
        // visible.
        if (s.Balance != 0)
            throw new AppException("This supplier has a balance. Settle it before deleting.", 400);
        // The row is kept and only flagged inactive, which drops it from List.
        s.IsActive = false;
        await _db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>We paid the supplier down — this reduces what we owe them.</summary>
    [HttpPost("{id:int}/pay")]
    public async Task<PartyPayment> Pay(int id, PartyPaymentInput input)
    {
        if (input.Amount <= 0)
            throw new AppException("Enter the amount paid.", 400);
        var s = await _db.Suppliers.FindAsync(id) ?? throw new AppException("Supplier not found.", 404);

        var payment = new PartyPayment
        {
            PartyType = PartyType.Supplier,
            PartyId = id,
            Amount = input.Amount,
            Mode = input.Mode ?? "Cash",
            Reference = input.Reference,
            Notes = input.Notes,
            Date = input.Date ?? DateTime.Now,
            UserName = User.ToActor().UserName,
            Counter = User.ToActor().Counter
        };
        // Lowering the balance and adding the payment are saved together. A balance of 1000 with a
        // payment of 300 leaves 700, and a payment above the balance takes it below zero.
        s.Balance -= input.Amount;
        _db.PartyPayments.Add(payment);
        await _db.SaveChangesAsync();
        return payment;
    }
}
