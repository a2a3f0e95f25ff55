/*
 * Serves the authorized customer API: searching with paging, single lookup, create, edit, soft
 * delete, taking payments, and an account ledger. Every action works on the injected AppDbContext
 * and saves through SaveChangesAsync. Failures are raised as AppException with an HTTP status
 * code. Outside the opening balance set at creation, Receive is the only place here that changes
 * Balance; Update leaves it alone. Loyalty points can be changed only by roles other than
 * UserRole.User.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/customers")]
[Authorize]
public sealed class CustomersController(AppDbContext db) : ControllerBase
{
    [HttpGet]
    public async Task<Paged<Customer>> List(string? q, bool withDue = false, int page = 1, int size = 50)
    {
        // Deleted customers are only flagged inactive, so this filter hides them from every
        // listing.
        var query = db.Customers.AsNoTracking().Where(c => c.IsActive);
        if (withDue) query = query.Where(c => c.Balance > 0);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var s = q.Trim();
            query = query.Where(c => c.Name.Contains(s) || (c.Phone != null && c.Phone.Contains(s)));
        }
        // The total is counted before paging, so it covers all matches and not just this page.
        var total = await query.CountAsync();
        // Size 0 becomes 1 and 1000 becomes 500. A page below 1 is treated as page 1; page 3 with
        // size 50 skips 100 rows.
        size = Math.Clamp(size, 1, 500);
        var items = await query.OrderBy(c => c.Name).Skip((Math.Max(page, 1) - 1) * size).Take(size).ToListAsync();
        return new Paged<Customer>(items, total);
    }

    [HttpGet("{id:int}")]
    public async Task<Customer> Get(int id) =>
        await db.Customers.FindAsync(id) ?? throw new AppException("Customer not found.", 404);

    [HttpPost]
    public async Task<Customer> Create(PartyInput input)
    {
        Validate(input);
        if (!string.IsNullOrWhiteSpace(input.Phone) &&
            await db.Customers.AnyAsync(c => c.Phone == input.Phone.Trim()))
            throw new AppException("A customer with this phone number already exists.", 409);
        // Only a positive value is gated; null, zero or negative points pass, and a negative value
        // is clamped to 0 just below.
        if (input.Points is > 0 && User.ToActor().Role == UserRole.User)
            throw new AppException("Only an admin can change loyalty points.", 403);
        var c = new Customer
        {
            Name = input.Name.Trim(), Phone = input.Phone?.Trim(), Email = input.Email,
            Address = input.Address, TaxNumber = input.TaxNumber, Balance = input.OpeningBalance,
            Points = Math.Max(0, input.Points ?? 0),                          // opening points — nothing retro-earned
        };
        db.Customers.Add(c);
        await db.SaveChangesAsync();
        return c;
    }

    [HttpPut("{id:int}")]
    public async Task<Customer> Update(int id, PartyInput input)
    {
        Validate(input);
        var c = await db.Customers.FindAsync(id) ?? throw new AppException("Customer not found.", 404);
        c.Name = input.Name.Trim(); c.Phone = input.Phone?.Trim(); c.Email = input.Email;   // balance changes via payments/sales
        // IsActive comes from the input, so an edit can also bring back a soft-deleted customer.
        c.Address = input.Address; c.TaxNumber = input.TaxNumber; c.IsActive = input.IsActive;

        // Loyalty points are only touched when sent and different — 0 is a real value.
        // Cashiers may not change them; they can still edit the rest.
        if (input.Points is { } pts && pts != c.Points)
        {
            var actor = User.ToActor();
            if (actor.Role == UserRole.User)
                throw new AppException("Only an admin can change loyalty points.", 403);
            // This is logged before the overwrite so the old value is still readable; sending -5
            // over 120 records "120 → 0".
            Audit.Log(db, actor, "Points changed", c.Name, $"{c.Points} → {Math.Max(0, pts)}");
            c.Points = Math.Max(0, pts);
        }

        await db.SaveChangesAsync();
        return c;
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = nameof(UserRole.Admin))]
    public async Task<IActionResult> Delete(int id)
    {
        var c = await db.Customers.FindAsync(id) ?? throw new AppException("Customer not found.", 404);
        // Any nonzero balance blocks the delete, whether the customer owes money (positive) or
        // holds credit (negative).
        if (c.Balance != 0) throw new AppException("This customer has a balance. Settle it before deleting.", 400);
        c.IsActive = false;                              // keep history; just stop showing it
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Receive a lump-sum payment from a customer: reduces what they owe.</summary>
    [HttpPost("{id:int}/receive")]
    public async Task<PartyPayment> Receive(int id, PartyPaymentInput input)
    {
        // Zero and negative amounts are rejected before the customer lookup.
        if (input.Amount <= 0) throw new AppException("Enter the amount received.", 400);
        var c = await db.Customers.FindAsync(id) ?? throw new AppException("Customer not found.", 404);
        var p = new PartyPayment
        {
            PartyType = PartyType.Customer, PartyId = id, Amount = input.Amount,
            Mode = input.Mode ?? "Cash", Reference = input.Reference, Notes = input.Notes,
            Date = input.Date ?? DateTime.Now, UserName = User.ToActor().UserName, Counter = User.ToActor().Counter,
        };
        // Nothing caps the amount, so paying more than is owed leaves a negative balance, which is
        // a credit.
        c.Balance -= input.Amount;
        db.PartyPayments.Add(p);
        await db.SaveChangesAsync();
        return p;
    }

    /// <summary>Everything they bought, returned or paid, oldest first.</summary>
    [HttpGet("{id:int}/ledger")]
    public async Task<object> Ledger(int id)
    {
        var c = await db.Customers.FindAsync(id) ?? throw new AppException("Customer not found.", 404);

        // Only completed documents count, and both invoices and returns are loaded.
        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.CustomerId == id && s.Status == DocStatus.Completed)
            .Select(s => new { s.Id, s.Date, s.BillNo, s.Kind, s.NetTotal, s.Due }).ToListAsync();
        // Only adjustments made AT a return count. A plain bill paid after a return isn't one.
        var adjusts = (await db.SalePayments.AsNoTracking()
            .Where(p => p.Mode == "Adjust" && sales.Select(s => s.Id).Contains(p.SaleId))
            .Select(p => p.SaleId).ToListAsync()).ToHashSet();

        // The fifth value is the effect on the balance. An invoice adds its unpaid Due. A return
        // of 200 gives -200 if it was adjusted, else 0. A payment gives minus its amount. The
        // combined list is sorted by date, and the in-memory sort keeps sales ahead of payments
        // that share a date.
        var rows = sales.Select(s => new LedgerRow(
                s.Date, s.Kind == SaleKind.Invoice ? "Bill" : "Return", s.BillNo,
                s.NetTotal,
                s.Kind == SaleKind.Invoice ? s.Due
                             : adjusts.Contains(s.Id) ? -s.NetTotal : 0m, s.Id))
            .Concat((await db.PartyPayments.AsNoTracking()
                .Where(p => p.PartyType == PartyType.Customer && p.PartyId == id).ToListAsync())
                .Select(p => new LedgerRow(p.Date, "Payment received", p.Mode + (p.Reference is null ? "" : " " + p.Reference),
                                           p.Amount, -p.Amount, null)))
            .OrderBy(r => r.Date).ToList();

        return new { customer = c, rows };
    }

    /// <summary>
    /// Name is the only required field; phone, email and the rest may be empty.
    /// </summary>
    private static void Validate(PartyInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) throw new AppException("Enter the name.", 400);
    }
}
