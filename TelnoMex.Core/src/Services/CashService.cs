/*
 * Works out a counter's expected cash since its last close and files the cashier's count against
 * it. PreviewAsync reads the newest close for the counter, then sales, their payments, customer
 * and supplier payments and expenses dated inside the window, and sums the cash moves on top of
 * the opening. CloseAsync checks the counted and withdrawn amounts, takes a preview and stores
 * counted minus expected as the difference. It also stores counted minus withdrawn as the carry
 * forward, which the next preview uses as its opening, while this close's To becomes the next
 * window's From.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>
/// The day's cash, counted from the books: what came in and went out in cash since the last close, on top of what was
/// carried forward from that close. The cashier counts the drawer and the difference falls out —
/// cash in, cash out, difference, cash in hand.
/// </summary>
public static class CashService
{
    /// <summary>
    /// payment mode matched exactly for the cash figures; every other mode only shows up in the
    /// per-mode lists
    /// </summary>
    const string Cash = "Cash";

    /// <summary>
    /// openingOverride only counts when the counter has no earlier close, since a stored carry
    /// forward wins; records with no counter fall into every counter's totals
    /// </summary>
    public static async Task<CashSummary> PreviewAsync(AppDbContext db, string? counter, decimal? openingOverride = null)
    {
        // the last close for this counter sets the day's starting point and where the day opens from
        var last = await db.CashClosings.AsNoTracking()
            .Where(c => c.Counter == counter)
            .OrderByDescending(c => c.To).FirstOrDefaultAsync();

        // with no earlier close the window starts at midnight today; it runs up to but not
        // including now, so a record stamped at this instant waits for the next window
        var from = last?.To ?? DateTime.Today;
        var to = DateTime.Now;

        // sales since then: what came in
        var raw = await db.Sales.AsNoTracking()
            .Where(s => s.Date >= from && s.Date < to && (s.Counter == counter || s.Counter == null))
            .Select(s => new { s.Id, s.Kind, s.Status, s.NetTotal, s.TaxTotal, s.LineDiscount, s.BillDiscount, s.Due })
            .ToListAsync();
        // only completed sales feed the totals; the cancelled ones are only counted, further down
        var completed = raw.Where(s => s.Status == DocStatus.Completed).ToList();
        var ids = completed.Select(s => s.Id).ToList();
        // every payment fetched below belongs to one of these ids, so the kind lookup in Signed
        // always finds its sale
        var kinds = completed.ToDictionary(s => s.Id, s => s.Kind);

        // return payments turn negative so each mode nets refunds against sales, e.g. 500 cash on
        // invoices and 120 cash on returns give Cash 380
        decimal Signed(int saleId, decimal amount) => kinds[saleId] == SaleKind.Return ? -amount : amount;

        var paysRaw = await db.SalePayments.AsNoTracking()
            .Where(p => ids.Contains(p.SaleId))
            .Select(p => new { p.SaleId, p.Mode, p.Amount }).ToListAsync();
        // these two are bookkeeping, not money in anyone's hand
        var pays = paysRaw.Where(p => p.Mode != "Adjust" && p.Mode != "Credit")
            .Select(p => new { p.Mode, Amount = Signed(p.SaleId, p.Amount) }).ToList();

        // modes with the most money come first
        var byMode = pays.GroupBy(p => p.Mode)
            .Select(g => new ModeTotal(g.Key, g.Sum(p => p.Amount)))
            .OrderByDescending(m => m.Amount).ToList();

        // the invoices and returns, for the counts and totals
        var invoices = completed.Where(s => s.Kind == SaleKind.Invoice).ToList();
        var returns = completed.Where(s => s.Kind == SaleKind.Return).ToList();

        // kept unsigned because the expected cash subtracts refunds on its own; sales that are
        // neither invoice nor return land in neither figure
        var cashSales = paysRaw.Where(p => p.Mode == Cash && kinds[p.SaleId] == SaleKind.Invoice).Sum(p => p.Amount);
        var cashRefunds = paysRaw.Where(p => p.Mode == Cash && kinds[p.SaleId] == SaleKind.Return).Sum(p => p.Amount);

        var payments = await db.PartyPayments.AsNoTracking()
            .Where(p => p.Date >= from && p.Date < to && (p.Counter == counter || p.Counter == null))
            .ToListAsync();
        // only customer receipts add to the drawer; supplier payments from the same list are paid
        // out, further down
        var customerPayments = payments.Where(p => p.PartyType == PartyType.Customer).ToList();
        var cashReceipts = customerPayments.Where(p => p.Mode == Cash).Sum(p => p.Amount);
        var receiptsByMode = customerPayments.GroupBy(p => p.Mode)
            .Select(g => new ModeTotal(g.Key, g.Sum(p => p.Amount))).ToList();

        var expenses = await db.Expenses.AsNoTracking()
            .Where(e => e.Date >= from && e.Date < to && (e.Counter == counter || e.Counter == null))
            .ToListAsync();
        var cashExpenses = expenses.Where(e => e.Mode == Cash).Sum(e => e.Amount);
        var cashSupplierPayments = payments.Where(p => p.PartyType == PartyType.Supplier && p.Mode == Cash).Sum(p => p.Amount);

        // the last close's carry forward, else the given opening, else nothing
        var opening = last?.CarryForward ?? openingOverride ?? 0m;

        // expected cash is opening plus cash sales minus refunds plus receipts minus expenses and
        // supplier payments, e.g. 1000 + 500 - 120 + 200 - 80 - 300 = 1200; last is null marks a
        // counter's first close
        return new CashSummary(
            counter,
            from,
            to,
            opening,
            last is null,
            invoices.Count,
            returns.Count,
            raw.Count(s => s.Status == DocStatus.Cancelled),
            invoices.Sum(s => s.NetTotal),
            returns.Sum(s => s.NetTotal),
            invoices.Sum(s => s.NetTotal) - returns.Sum(s => s.NetTotal),
            invoices.Sum(s => s.LineDiscount + s.BillDiscount),
            invoices.Sum(s => s.TaxTotal) - returns.Sum(s => s.TaxTotal),
            invoices.Sum(s => s.Due),
            byMode,
            receiptsByMode,
            cashSales,
            cashRefunds,
            cashReceipts,
            cashExpenses,
            cashSupplierPayments,
            BillingCalculator.R2(opening + cashSales - cashRefunds + cashReceipts
                                 - cashExpenses - cashSupplierPayments));
    }

    /// <summary>Close the day: count the drawer, note what is kept back, and file the close.</summary>
    public static async Task<CashClosing> CloseAsync(AppDbContext db, string? counter, CloseInput input, Actor actor)
    {
        // a withdrawal can be at most what was counted, so the carry forward never goes negative
        if (input.CountedCash < 0 || input.Withdrawn < 0) throw new AppException("Amounts cannot be negative.", 400);
        if (input.Withdrawn > input.CountedCash) throw new AppException("You cannot take out more cash than you counted.", 400);

        // the opening given here only applies to a counter's first close
        var preview = await PreviewAsync(db, counter, input.OpeningCash);

        // a negative difference is a shortfall, e.g. expected 1200 and counted 1180 give -20, and
        // withdrawing 1000 leaves 180 to carry forward; Details keeps the whole preview and the
        // note counts as JSON, with an empty map when no counts came in
        var closing = new CashClosing
        {
            Counter = counter,
            From = preview.From,
            To = preview.To,
            OpeningCash = preview.OpeningCash,
            CashSales = preview.CashSales,
            CashRefunds = preview.CashRefunds,
            CashReceipts = preview.CashReceipts,
            CashPaidOut = preview.CashExpenses + preview.CashSupplierPayments,
            ExpectedCash = preview.ExpectedCash,
            CountedCash = input.CountedCash,
            Difference = BillingCalculator.R2(input.CountedCash - preview.ExpectedCash),
            Withdrawn = input.Withdrawn,
            CarryForward = input.CountedCash - input.Withdrawn,
            Bills = preview.Bills,
            NetSales = preview.NetSales,
            Notes = input.Notes,
            UserName = actor.UserName,
            CreatedAt = DateTime.Now,
            Details = JsonSerializer.Serialize(new { preview, Denominations = input.Denominations ?? new Dictionary<string, int>() }, SettingsStore.Json)
        };

        db.CashClosings.Add(closing);
        Audit.Log(db, actor, "Day closed", counter,
            $"Expected {preview.ExpectedCash:0.00} · counted {input.CountedCash:0.00} · difference {closing.Difference:0.00}");
        // nothing is written before this save
        await db.SaveChangesAsync();
        return closing;
    }
}
