/*
 * Builds two JSON-ready reports from completed sales inside a date range produced by the shared
 * Range helper: a per-user invoice summary and a day-by-day series. Both load only the needed
 * columns untracked, with each sale's card payments summed inside the query, then group and total
 * in memory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

public sealed partial class ReportsController : ControllerBase
{
    /// <summary>Sales by user: count, sales total, card total.</summary>
    [HttpGet("sales-by-user")]
    public async Task<object> SalesByUser(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var live = await _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocStatus.Completed && s.Date >= f && s.Date < t)
            .Select(s => new { s.UserName, s.Kind, s.NetTotal, card = s.Payments.Where(p => p.Mode == "Card").Sum(p => p.Amount) })
            .ToListAsync();
        // Sales with a null user are grouped under "-". A user whose sales are all non-invoice
        // kinds still appears, with zero count and totals.
        return live
            .GroupBy(s => s.UserName ?? "-")
            .Select(g => new
            {
                userName = g.Key,
                count = g.Count(s => s.Kind == SaleKind.Invoice),
                sales = g.Where(s => s.Kind == SaleKind.Invoice).Sum(s => s.NetTotal),
                card = g.Where(s => s.Kind == SaleKind.Invoice).Sum(s => s.card),
            })
            .OrderByDescending(x => x.sales)
            .ToList();
    }

    /// <summary>Daily series of COMPLETE invoices: count, sales, card, net, VAT, profit.</summary>
    [HttpGet("daily")]
    public async Task<object> Daily(DateTime? from, DateTime? to)
    {
        // With no bounds given, the default window runs from 29 days before today to today.
        var (f, t) = Range(from ?? DateTime.Today.AddDays(-29), to ?? DateTime.Today);
        var lines = await Lines(f, t);
        var sales = await _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocStatus.Completed && s.Date >= f && s.Date < t)
            .Select(s => new { s.Date, s.Kind, s.NetTotal, s.TaxTotal, card = s.Payments.Where(p => p.Mode == "Card").Sum(p => p.Amount) })
            .ToListAsync();
        // Both lookups are keyed on the calendar day; a lookup returns an empty sequence for a day
        // without rows, so quiet days still yield zero entries.
        var saleDays = sales.ToLookup(s => s.Date.Date);
        var lineDays = lines.ToLookup(l => l.Date.Date);
        var days = new List<object>();
        // Steps one day at a time over the half-open range, so the series has one entry per day.
        for (var d = f; d < t; d = d.AddDays(1))
        {
            // The list is materialised because it is enumerated five times below.
            var ss = saleDays[d].ToList();
            var ls = lineDays[d];
            // Count, sales and card include invoices only; for example, invoices of 100 and 50
            // give count 2 and salesAmt 150. Net, VAT and profit include every kind, weighted by
            // Sign.
            days.Add(new
            {
                day      = d,
                count    = ss.Count(s => s.Kind == SaleKind.Invoice),
                salesAmt = ss.Where(s => s.Kind == SaleKind.Invoice).Sum(s => s.NetTotal),
                cardAmt  = ss.Where(s => s.Kind == SaleKind.Invoice).Sum(s => s.card),
                netAmt   = ss.Sum(s => Sign(s.Kind) * s.NetTotal),
                vatAmt   = ss.Sum(s => Sign(s.Kind) * s.TaxTotal),
                profit   = BillingCalculator.R2(ls.Sum(l => Sign(l.Kind) * (l.Taxable - l.Cost))),
            });
        }
        return days;
    }
}
