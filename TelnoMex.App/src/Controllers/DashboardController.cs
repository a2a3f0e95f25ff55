/*
 * Answers one authenticated GET with a snapshot of dashboard figures: sales totals for today,
 * yesterday, this month and the same span of last month, a 14-day trend, top items, low stock,
 * open customer balances and today's takings by payment mode. Completed sales since one start date
 * are loaded once as DashSale rows, and most period figures are then filtered in memory from that
 * list. Items, sale lines, customers and payments each get their own queries.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;
namespace TelnoMex.App.Controllers;

[ApiController, Route("api/dashboard"), Authorize]
public sealed class DashboardController(AppDbContext db) : ControllerBase
{
    /// <summary>
    /// Holds only the sale columns the dashboard reads, so the shared list stays small.
    /// </summary>
    sealed record DashSale(int Id, DateTime Date, SaleKind Kind, decimal NetTotal, string BillNo, string CustomerName, string UserName);

    // net revenue for a set of sales: bill minus sales-returns
    static decimal Net(IEnumerable<DashSale> xs) =>
        xs.Sum(s => s.Kind == SaleKind.Return ? -s.NetTotal : s.NetTotal);

    [HttpGet]
    public async Task<object> Get()
    {
        var today      = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Takes the earlier of the two starts so that one fetch covers every period. For example,
        // on March 1 in a non-leap year, today minus 29 days is Jan 31, which is before Feb 1, so
        // Jan 31 is used.
        var from       = new[] { today.AddDays(-29), monthStart.AddMonths(-1) }.Min();

        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.Status == DocStatus.Completed && s.Date >= from)
            .Select(s => new DashSale(s.Id, s.Date, s.Kind, s.NetTotal,
                                      s.BillNo, s.CustomerName, s.UserName))
            .ToListAsync();

        // Comparing Date.Date ignores the time of day. Today comes from the local clock.
        var todaySales   = sales.Where(s => s.Date.Date == today).ToList();
        var yestSales    = sales.Where(s => s.Date.Date == today.AddDays(-1)).ToList();
        var monthSales   = sales.Where(s => s.Date >= monthStart).ToList();
        // Same span of last month as the month so far, up to day-of-month today; if last month is
        // shorter, the span stops at its end.
        var lastSamePeriod = sales.Where(s =>
            s.Date >= monthStart.AddMonths(-1) && s.Date < monthStart &&
            s.Date <  monthStart.AddMonths(-1).AddDays(today.Day)).ToList();

        // last 14 days trend
        var trend = Enumerable.Range(0, 14).Select(i => today.AddDays(-13 + i))
            .Select(d =>
            {
                // Scans the whole list for each day. A day with no sales still appears, with
                // amount 0 and bills 0.
                var day = sales.Where(s => s.Date.Date == d).ToList();
                return new {
                    date   = d,
                    amount = Net(day),
                    bills  = day.Count(s => s.Kind == SaleKind.Invoice)
                };
            }).ToList();

        // top items (last 30 days)
        var since = today.AddDays(-29);
        // Only invoices count, so returned items are not subtracted. Grouping happens in memory
        // after the join. The name comes from the group's first line, and the list keeps the six
        // items with the highest amount.
        var topItems = (await db.Sales.AsNoTracking()
            .Where(s => s.Status == DocStatus.Completed && s.Kind == SaleKind.Invoice && s.Date >= since)
            .Join(db.SaleLines.AsNoTracking(),
                  s => s.Id, l => l.SaleId,
                  (_, l) => new { l.ItemId, l.ItemName, l.Qty, l.Total })
            .ToListAsync())
            .GroupBy(l => l.ItemId)
            .Select(g => new {
                itemId = g.Key,
                name   = g.First().ItemName,
                qty    = g.Sum(x => x.Qty),
                amount = g.Sum(x => x.Total)
            })
            .OrderByDescending(x => x.amount)
            .Take(6)
            .ToList();

        // low-stock watchlist
        var lowStock = await db.Items.AsNoTracking()
            .Where(i => i.IsActive && i.Stock <= i.ReorderLevel)
            .OrderBy(i => i.Stock)
            .Take(8)
            .Select(i => new { i.Id, i.Name, i.Stock, i.Unit, i.ReorderLevel })
            .ToListAsync();
        // Counted separately because the list above stops at eight.
        var lowStockCount = await db.Items.CountAsync(i => i.IsActive && i.Stock <= i.ReorderLevel);

        // The nullable cast lets an empty set sum to null, which then becomes 0. Only positive
        // balances are added.
        var openBalance = (await db.Customers.Where(c => c.Balance > 0).SumAsync(c => (decimal?)c.Balance)) ?? 0;
        var itemsCount  = await db.Items.CountAsync(i => i.IsActive);

        var todayIds = todaySales.Select(s => s.Id).ToList();
        // Adjust payments are left out. Every SaleId here comes from today's sales, so the kinds
        // lookup below always finds it.
        var payments = await db.SalePayments.AsNoTracking()
            .Where(p => todayIds.Contains(p.SaleId) && p.Mode != "Adjust")
            .Select(p => new { p.SaleId, p.Mode, p.Amount })
            .ToListAsync();
        var kinds = todaySales.ToDictionary(s => s.Id, s => s.Kind);
        // Payments on returns are negated, so each mode shows a net amount.
        var todayModes = payments.GroupBy(p => p.Mode).Select(g => new {
            mode = g.Key,
            amount = g.Sum(p => kinds[p.SaleId] == SaleKind.Return ? -p.Amount : p.Amount)
        }).ToList();

        // avgBill divides invoice totals by the invoice count, is 0 when there are no invoices,
        // and is rounded by R2. recentSales can include any fetched sale, not just today's.
        return new {
            today = new {
                net     = Net(todaySales),
                bills   = todaySales.Count(s => s.Kind == SaleKind.Invoice),
                avgBill = todaySales.Count(s => s.Kind == SaleKind.Invoice) == 0 ? 0 : BillingCalculator.R2(todaySales.Where(s => s.Kind == SaleKind.Invoice).Sum(s => s.NetTotal) / todaySales.Count(s => s.Kind == SaleKind.Invoice))
            },
            yesterday  = Net(yestSales),
            monthTotal = Net(monthSales),
            monthLast  = Net(lastSamePeriod),
            trend,
            topItems,
            lowStock,
            lowStockCount,
            openBalance,
            itemsCount,
            todayModes,
            recentSales = sales.OrderByDescending(s => s.Id).Take(8).Select(s =>
                new { id = s.Id, s.BillNo, date = s.Date, kind = s.Kind.ToString(),
                      net = s.NetTotal, customer = s.CustomerName, user = s.UserName }).ToList()
        };
    }
}
