/*
 * Admin-only endpoints that list, create and delete shop expense records stored through
 * AppDbContext. Listing returns a date window, newest first. Creating fills in defaults and stamps
 * the signed-in user's name and counter on the record. Deleting removes the row and writes an
 * audit entry in the same save.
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
/// Expenses — everything the shop spends: rent, electricity, salary, transport, repairs.
/// This collects them in one place and lets you look back at where the money went.
/// </summary>
[ApiController]
[Route("api/expenses")]
[Authorize(Roles = "Admin")]
public sealed class ExpensesController : ControllerBase
{
    private readonly AppDbContext _db;
    public ExpensesController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<List<Expense>> List(DateTime? from, DateTime? to)
    {
        // With no "from", the window starts 30 days before today, taken at midnight.
        var f = (from ?? DateTime.Today.AddDays(-30)).Date;
        // The upper bound is midnight after the "to" day and is exclusive, so the whole day
        // counts: to = 5 Mar 14:00 gives t = 6 Mar 00:00.
        var t = (to ?? DateTime.Today).Date.AddDays(1);
        return await _db.Expenses.AsNoTracking().Where(e => e.Date >= f && e.Date < t).OrderByDescending(e => e.Date).ToListAsync();
    }

    /// <summary>Categories used before — offered as suggestions, never enforced.</summary>
    [HttpGet("categories")]
    public async Task<List<string>> Categories() =>
        (await _db.Expenses.Select(e => e.Category).Distinct().ToListAsync())
        .Concat(["Rent", "Electricity", "Salary", "Transport", "Tea & Snacks", "Maintenance", "Internet & Phone", "General"])
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();

    [HttpPost]
    public async Task<Expense> Create(ExpenseInput input)
    {
        // Zero or negative amounts are rejected with a 400 before any record is built.
        if (input.Amount <= 0)
            throw new AppException("Enter the amount.", 400);
        var e = new Expense
        {
            Date = input.Date ?? DateTime.Now,
            Category = string.IsNullOrWhiteSpace(input.Category) ? "General" : input.Category!.Trim(),
            Amount = input.Amount,
            Mode = input.Mode ?? "Cash",
            Notes = input.Notes,
            UserName = User.ToActor().UserName,
            Counter = User.ToActor().Counter
        };
        _db.Expenses.Add(e);
        await _db.SaveChangesAsync();
        return e;
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        var e = await _db.Expenses.FindAsync(id);
        // A missing id returns 204, the same as a real delete, so repeating a delete does not
        // fail.
        if (e is null)
            return NoContent();
        _db.Expenses.Remove(e);
        // Audit.Log gets the same context before SaveChangesAsync. The amount is written with two
        // decimals and the date as dd-MMM-yyyy.
        Audit.Log(_db, User.ToActor(), "Expense deleted", e.Category, $"{e.Amount:0.00} on {e.Date:dd-MMM-yyyy}");
        await _db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Amount is not nullable, so an omitted amount binds as 0 and Create rejects it.
    /// </summary>
    public sealed record ExpenseInput(DateTime? Date, string? Category, decimal Amount, string? Mode, string? Notes);
}
