/*
 * Serves read-only sales, tax, dues, stock and expiry reports as anonymous JSON objects. Most
 * date-based reports turn the optional from/to query into a day range with Range, fetch LineRow
 * records through Lines, and aggregate them in memory with LINQ. Return lines are made negative
 * through Sign, so the totals are net. Dues and Expiry query the sales, party-payment, customer
 * and item sets directly, and the stock report is handed to InventoryAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

public sealed partial class ReportsController : ControllerBase
{
    /// <summary>
    /// Builds a day window whose end is exclusive. With both arguments null it runs from today
    /// 00:00 to tomorrow 00:00. With only from set to day D, it runs from D 00:00 to D+1 00:00, so
    /// a missing end means a single day.
    /// </summary>
    private static (DateTime from, DateTime to) Range(DateTime? from, DateTime? to)
    {
        DateTime f = (from ?? DateTime.Today).Date;
        DateTime t = (to ?? f).Date.AddDays(1);
        return (f, t);
    }

    /// <summary>
    /// Sales returns count negatively so that sums give net figures. Every kind other than
    /// Return counts as +1.
    /// </summary>
    private static int Sign(SaleKind k) => k == SaleKind.Return ? -1 : 1;

    /// <summary>
    /// Item-wise net sales and profit, sorted by profit with the highest first.
    /// </summary>
    [HttpGet("items")]
    public async Task<object> Items(DateTime? from, DateTime? to, int? categoryId)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Lines are grouped by ItemId, Hsn and ItemName together, so one item id can give several
        // rows if its name or HSN differs between lines.
        var agg = lines.GroupBy(l => new { l.ItemId, l.Hsn, l.ItemName })
            .Select(g => new
            {
                itemId = g.Key.ItemId,
                hsn = g.Key.Hsn,
                item = g.Key.ItemName,
                qty = g.Sum(l => Sign(l.Kind) * l.Qty),
                taxable = g.Sum(l => Sign(l.Kind) * l.Taxable),
                tax = g.Sum(l => Sign(l.Kind) * l.Tax),
                sales = g.Sum(l => Sign(l.Kind) * l.Total),
                cost = g.Sum(l => Sign(l.Kind) * l.Cost),
            }).ToList();
        // The category filter runs after aggregation: item ids in the category are loaded into a
        // set, and the rows for other items are dropped.
        if (categoryId is int cid)
        {
            var ids = await _db.Items.AsNoTracking().Where(i => i.CategoryId == cid).Select(i => i.Id).ToListAsync();
            var s = ids.ToHashSet();
            agg = agg.Where(a => s.Contains(a.itemId)).ToList();
        }
        // Profit is net sales (Total, tax included) minus cost, rounded by R2. The itemId column
        // is dropped from the response.
        return agg.Select(a => new { a.hsn, a.item, a.qty, a.taxable, a.tax, a.sales, a.cost, profit = BillingCalculator.R2(a.sales - a.cost) })
                  .OrderByDescending(a => a.profit);
    }

    /// <summary>Sales grouped by item category.</summary>
    [HttpGet("categories")]
    public async Task<object> Categories(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Both lookups load whole tables into memory. A line whose item or category id can't be
        // resolved to a name in cats is reported as Uncategorised.
        var itemCat = await _db.Items.AsNoTracking().ToDictionaryAsync(i => i.Id, i => i.CategoryId);
        var cats = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        // Unlike Items, profit here is Taxable minus Cost, while amount uses Total.
        var rows = lines.GroupBy(l => itemCat.GetValueOrDefault(l.ItemId))
            .Select(g => new
            {
                category = g.Key is int id && cats.TryGetValue(id, out var n) ? n : "Uncategorised",
                qty = g.Sum(l => Sign(l.Kind) * l.Qty),
                amount = g.Sum(l => Sign(l.Kind) * l.Total),
                profit = BillingCalculator.R2(g.Sum(l => Sign(l.Kind) * (l.Taxable - l.Cost))),
            })
            .OrderByDescending(x => x.amount)
            .ToList();
        return rows;
    }

    /// <summary>
    /// Returns two tables: one by tax rate in ascending order, and one by HSN and rate.
    /// </summary>
    [HttpGet("tax")]
    public async Task<object> Tax(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // For intra-state lines the tax is split into CGST and SGST: CGST is the rounded half and
        // SGST the rest, so the two add up to the tax. Inter-state tax goes wholly to IGST.
        var byRate = lines.GroupBy(l => l.TaxRate).OrderBy(g => g.Key)
            .Select(g => new
            {
                rate = g.Key,
                taxable = g.Sum(l => Sign(l.Kind) * l.Taxable),
                tax = g.Sum(l => Sign(l.Kind) * l.Tax),
                cgst = BillingCalculator.R2(g.Where(l => !l.InterState).Sum(l => Sign(l.Kind) * l.Tax) / 2),
                sgst = g.Where(l => !l.InterState).Sum(l => Sign(l.Kind) * l.Tax) - BillingCalculator.R2(g.Where(l => !l.InterState).Sum(l => Sign(l.Kind) * l.Tax) / 2),
                igst = g.Where(l => l.InterState).Sum(l => Sign(l.Kind) * l.Tax),
                total = g.Sum(l => Sign(l.Kind) * l.Total),
            }).ToList();
        // A null HSN becomes "-". The key also holds the rate, so one HSN sold at two rates gives
        // two rows.
        var byHsn = lines.GroupBy(l => new { Hsn = l.Hsn ?? "-", l.TaxRate }).OrderBy(g => g.Key.Hsn)
            .Select(g => new
            {
                hsn = g.Key.Hsn,
                rate = g.Key.TaxRate,
                qty = g.Sum(l => Sign(l.Kind) * l.Qty),
                taxable = g.Sum(l => Sign(l.Kind) * l.Taxable),
                tax = g.Sum(l => Sign(l.Kind) * l.Tax),
                total = g.Sum(l => Sign(l.Kind) * l.Total),
            }).ToList();
        return new { byRate, byHsn };
    }

    /// <summary>Live stock report: on-hand value at cost and retail, with low-stock flag.</summary>
    [HttpGet("stock")]
    public async Task<object> StockReport(int? categoryId, bool lowOnly = false)
    {
        // Category and low-stock filtering are both passed on to InventoryAsync.
        return await InventoryAsync(categoryId, lowOnly);
    }

    /// <summary>Outstanding credit dues, grouped by customer (statement-style).</summary>
    [HttpGet("dues")]
    public async Task<object> Dues()
    {
        // Credit sales (credit component = total − Cash/UPI/Card tender).
        var credits = (await _db.Sales.AsNoTracking().Include(s => s.Payments)
                .Where(s => s.Status == DocStatus.Completed && s.Kind == SaleKind.Invoice && s.CustomerId != null)
                .ToListAsync())
            .Select(s => new
            {
                s.Date, s.BillNo, s.CustomerId,
                credit = s.NetTotal - s.Payments.Where(p => p.Mode is "Cash" or "UPI" or "Card").Sum(p => p.Amount),
            })
            .Where(s => s.credit > 0);
        // Customer receipts per customer.
        var received = (await _db.PartyPayments.AsNoTracking().Where(e => e.PartyType == PartyType.Customer).ToListAsync())
            .GroupBy(e => e.PartyId).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        // All customers are loaded and keyed by Id to fill in the name, phone and tax number.
        var members = await _db.Customers.AsNoTracking().ToDictionaryAsync(m => m.Id);

        // CustomerId is non-null here because the sales query keeps only sales with a customer.
        // Receipts from customers without credit sales never reach a row.
        var rows = credits.GroupBy(s => s.CustomerId!.Value)
            .Select(g =>
            {
                // Settled is the sum of receipts whose PartyId equals the customer id. A customer
                // with no receipts gets 0.
                decimal credit = g.Sum(s => s.credit), settled = received.GetValueOrDefault(g.Key, 0);
                // Lists up to eight of the newest invoices whose own credit exceeds the customer's
                // total settled amount. With settled 500 and credits of 300 and 800, only the 800
                // invoice is listed.
                var lines = g.Where(s => s.credit > settled)
                    .OrderByDescending(s => s.Date).Take(8)
                    .Select(s => new { date = s.Date, invoice = s.BillNo, amount = s.credit }).ToList();
                // A customer id missing from members gives the name "-" and null phone and GSTIN.
                members.TryGetValue(g.Key, out var m);
                return new
                {
                    customerId = g.Key,
                    name = m?.Name ?? "-", phone = m?.Phone, gstin = m?.TaxNumber,
                    credit, settled, balance = credit - settled, lines,
                };
            })
            .Where(x => x.balance > 0)
            .OrderByDescending(x => x.balance)
            .ToList();
        // Only customers with a positive balance are kept, so the total counts no overpaid
        // customer.
        return new { totalOutstanding = rows.Sum(r => r.balance), customers = rows };
    }

    /// <summary>Salesman-wise sales performance for a date range.</summary>
    [HttpGet("cashiers")]
    public async Task<object> Cashiers(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Picks the most frequent UserName among a sale's lines. On a tie, the name that appears
        // first wins, because GroupBy keeps first-appearance order and OrderByDescending is
        // stable.
        static string Who(IEnumerable<LineRow> g) =>
            g.Select(x => x.UserName).GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key;
        // Lines are first folded into one row per sale, taking kind and InterState from the sale's
        // first line, and then grouped by cashier.
        var rows = lines.GroupBy(l => l.SaleId).Select(g => new
            {
                kind = g.First().Kind,
                cashier = Who(g),
                g.First().InterState,
                taxable = g.Sum(l => l.Taxable),
                tax = g.Sum(l => l.Tax),
                total = g.Sum(l => l.Total),
            })
            .GroupBy(x => x.cashier)
            .Select(g =>
            {
                // Only Invoice sales feed the invoice count and the average. For invoices of 100
                // and 300 plus a 50 return, net is 350 and avgInvoice is 200.
                var sales = g.Where(x => x.kind == SaleKind.Invoice).ToList();
                return new
                {
                    cashier = g.Key,
                    invoices = sales.Count,
                    returns = g.Count(x => x.kind == SaleKind.Return),
                    taxable = g.Sum(x => x.taxable * (x.kind == SaleKind.Return ? -1 : 1)),
                    tax = g.Sum(x => x.tax * (x.kind == SaleKind.Return ? -1 : 1)),
                    net = g.Sum(x => x.total * (x.kind == SaleKind.Return ? -1 : 1)),
                    avgInvoice = sales.Count == 0 ? 0m : BillingCalculator.R2(sales.Sum(x => x.total) / sales.Count),
                };
            })
            .OrderByDescending(x => x.net)
            .ToList();
        // The rows are wrapped in an object rather than returned as a bare list.
        return new { rows };
    }

    /// <summary>Items expiring within N days (or already expired) for the Expiry Manager.</summary>
    [HttpGet("expiry")]
    public async Task<object> Expiry(int days = 30)
    {
        // Items without an expiry are skipped.
        var today = DateTime.Today;
        // Every item with an expiry date is loaded, and the day filter is applied in memory.
        var items = await _db.Items.AsNoTracking()
            .Where(b => b.ExpiryDate != null)
            .ToListAsync();
        var expiring = items.Select(b =>
        {
            // Both dates are day-truncated, so daysLeft is a whole day count. It is negative once
            // expired, so expired items always pass the filter and sort first.
            var daysLeft = (b.ExpiryDate!.Value.Date - today).Days;
            // qty is the item's current Stock. It is not a per-batch quantity.
            return new { ItemId = b.Id, ItemName = b.Name, expiry = b.ExpiryDate, daysLeft, qty = b.Stock };
        })
        .Where(x => x.daysLeft <= days)
        .OrderBy(x => x.daysLeft)
        .ToList();
        // With days = 30, an item expiring in exactly 30 days is included, because the test is
        // less than or equal. A negative days value keeps only items that expired at least that
        // many days ago.
        return new { today, days, count = expiring.Count, rows = expiring };
    }

    /// <summary>
    /// One sale line as the reports consume it. Qty, Taxable, Tax, Total and Cost are summed with
    /// Sign applied by each report, except in Cashiers, which sums each sale's lines unsigned and
    /// then applies the return sign per sale.
    /// </summary>
    private sealed record LineRow(int SaleId, SaleKind Kind, DateTime Date, string UserName, int ItemId,
        string? ItemName, string? Hsn, decimal Qty, decimal Taxable, decimal Tax, decimal Total,
        decimal Cost, decimal TaxRate, bool InterState);
}
