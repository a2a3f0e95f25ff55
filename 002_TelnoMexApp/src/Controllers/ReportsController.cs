using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/reports")]
[Authorize]
public sealed partial class ReportsController(AppDbContext db) : ControllerBase
{
    /// <summary>
    /// Turns optional query dates into a half-open day range [f, t). A missing from means today and
    /// a missing to means the same day as from. For example, from = day 5 and no to gives day 5
    /// 00:00 up to day 6 00:00. If to is earlier than from, t ≤ f and every query using the range
    /// finds nothing.
    /// </summary>
    private static (DateTime from, DateTime to) Range(DateTime? from, DateTime? to)
    {
        DateTime f = (from ?? DateTime.Today).Date;
        DateTime t = (to ?? f).Date.AddDays(1);
        return (f, t);
    }

    /// <summary>
    /// Loads the lines of every Active sale in the range, whatever its kind. Callers then filter by
    /// Kind and sign the amounts themselves.
    /// </summary>
    private async Task<List<LineRow>> Lines(DateTime f, DateTime t) =>
        await db.SaleLines.AsNoTracking()
            .Where(l => l.Sale.Date >= f && l.Sale.Date < t && l.Sale.Status == SaleStatus.Active)
            .Select(l => new LineRow(l.SaleId, l.Sale.Kind, l.Sale.Date, l.Sale.UserName, l.ItemId, l.ItemName,
                l.Hsn, l.Quantity, l.Taxable, l.Tax, l.Total, l.Cost, l.TaxRate, l.Sale.InterState))
            .ToListAsync();

    /// <summary>
    /// Sales returns count negatively so that sums give net figures. Every kind other than
    /// SalesReturn counts as +1.
    /// </summary>
    private static int Sign(SaleKind k) => k == SaleKind.SalesReturn ? -1 : 1;

    [HttpGet("summary")]
    public async Task<object> Summary(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // A sale has several lines, so distinct SaleIds give the invoice count rather than the
        // line count.
        var sales = lines.Where(l => l.Kind == SaleKind.Sale).DistinctBy(l => l.SaleId).Count();
        var returns = lines.Where(l => l.Kind == SaleKind.SalesReturn).DistinctBy(l => l.SaleId).Count();
        decimal sg = lines.Sum(l => Sign(l.Kind) * l.Total);
        decimal tax = lines.Sum(l => Sign(l.Kind) * l.Tax);
        decimal cost = lines.Sum(l => Sign(l.Kind) * l.Cost);
        // Tender is read from payments, not lines, and leaves out the "Credit" method, so it shows
        // only money actually taken per method.
        var tender = await db.SalePayments.AsNoTracking()
            .Where(p => p.Sale.Date >= f && p.Sale.Date < t && p.Sale.Status == SaleStatus.Active && p.Method != "Credit")
            .GroupBy(p => p.Method).Select(g => new { method = g.Key, amount = g.Sum(x => x.Amount) }).ToListAsync();
        // itemsSold counts only Sale lines and is not reduced by returns. Profit is the signed
        // total minus the signed cost.
        return new
        {
            returns,
            salesCount = sales,
            itemsSold = lines.Where(l => l.Kind == SaleKind.Sale).Sum(l => l.Qty),
            sales = sg,
            tax,
            cost,
            profit = sg - cost,
            tender,
        };
    }

    [HttpGet("daily")]
    public async Task<object> Daily(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Groups by calendar day of the sale time. Days with no active sales are absent rather
        // than zero.
        return lines.GroupBy(l => l.Date.Date)
            .Select(g => new
            {
                date = g.Key,
                count = g.Where(l => l.Kind == SaleKind.Sale).DistinctBy(l => l.SaleId).Count(),
                returns = g.Where(l => l.Kind == SaleKind.SalesReturn).DistinctBy(l => l.SaleId).Count(),
                sales = g.Sum(l => Sign(l.Kind) * l.Total),
                tax = g.Sum(l => Sign(l.Kind) * l.Tax),
            }).OrderBy(x => x.date);
    }

    [HttpGet("items")]
    public async Task<object> Items(DateTime? from, DateTime? to, int? categoryId)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Aggregates before the category filter. The filter then only drops whole items, which
        // leaves each item's totals unchanged.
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
        // An unknown or empty category gives an empty list, not an error.
        if (categoryId is int cid)
        {
            var ids = await db.Items.AsNoTracking().Where(i => i.CategoryId == cid).Select(i => i.Id).ToListAsync();
            var s = ids.ToHashSet();
            agg = agg.Where(a => s.Contains(a.itemId)).ToList();
        }
        return agg.Select(a => new { a.hsn, a.item, a.qty, a.taxable, a.tax, a.sales, a.cost, profit = BillingCalculator.R2(a.sales - a.cost) })
                  .OrderByDescending(a => a.profit);
    }

    /// <summary>Sales grouped by item category.</summary>
    [HttpGet("categories")]
    public async Task<object> Categories(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Items missing from this map give null from GetValueOrDefault, and both those and items
        // with no category fall into "Uncategorised".
        var itemCat = await db.Items.AsNoTracking().ToDictionaryAsync(i => i.Id, i => i.CategoryId);
        var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        // Profit here is taxable minus cost, so tax is not part of the margin.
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

    [HttpGet("tax")]
    public async Task<object> Tax(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // For intra-state lines the tax is split evenly into CGST and SGST, each half rounded on
        // its own. Inter-state tax goes wholly to IGST.
        var byRate = lines.GroupBy(l => l.TaxRate).OrderBy(g => g.Key)
            .Select(g => new
            {
                rate = g.Key,
                taxable = g.Sum(l => Sign(l.Kind) * l.Taxable),
                tax = g.Sum(l => Sign(l.Kind) * l.Tax),
                cgst = BillingCalculator.R2(g.Where(l => !l.InterState).Sum(l => Sign(l.Kind) * l.Tax) / 2),
                sgst = BillingCalculator.R2(g.Where(l => !l.InterState).Sum(l => Sign(l.Kind) * l.Tax) / 2),
                igst = g.Where(l => l.InterState).Sum(l => Sign(l.Kind) * l.Tax),
                total = g.Sum(l => Sign(l.Kind) * l.Total),
            }).ToList();
        // A null HSN is grouped under "-". The same HSN at two rates gives two rows.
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

    // ---------- GST filing helpers ----------
    internal static bool ValidGstin(string? gstin) => gstin is { Length: 15 };

    /// <summary>
    /// SGST takes tax minus the rounded half, so CGST + SGST always equals tax exactly, whichever
    /// way R2 rounds the half. Inter-state rows put all tax in IGST.
    /// </summary>
    private static object Half(IEnumerable<GstRow> g, bool inter)
    {
        decimal tx = g.Sum(x => x.Taxable), tax = g.Sum(x => x.Tax), half = BillingCalculator.R2(tax / 2);
        return new { taxable = tx, igst = inter ? tax : 0, cgst = inter ? 0 : half, sgst = inter ? 0 : tax - half };
    }

    /// <summary>B2B sales register with per-GSTIN tax analysis and a GSTR-1-style JSON export.</summary>
    [HttpGet("gstr1")]
    public async Task<object> Gstr1(DateTime? from, DateTime? to)
    {
        // Reads sale headers, not lines, for the invoice register. Only Sale and SalesReturn kinds
        // count, and the header amounts are taken unsigned.
        var (f, t) = Range(from, to);
        var rows = (await db.Sales.AsNoTracking().Include(s => s.Customer)
                .Where(s => s.Date >= f && s.Date < t && s.Status == SaleStatus.Active
                            && (s.Kind == SaleKind.Sale || s.Kind == SaleKind.SalesReturn))
                .OrderByDescending(s => s.Date).ToListAsync())
            .Select(s => new GstRow(s.Date, s.Number, s.InvoiceNo, s.Customer != null ? s.Customer.Name : "-",
                s.Customer != null ? s.Customer.Gstin : null, s.Taxable, s.Tax, s.Total, s.InterState))
            .ToList();
        // A sale counts as B2B only when the customer GSTIN has exactly 15 characters. ValidGstin
        // checks length alone, and a null or walk-in customer falls to B2C.
        var b2b = rows.Where(r => ValidGstin(r.Gstin)).OrderByDescending(r => r.Gstin)
            .Select(r => new
            {
                date = r.Date, voucher = r.Invoice ?? r.Number, customer = r.Name, gstin = r.Gstin,
                taxable = r.Taxable, igst = r.Inter ? r.Tax : 0,
                cgst = r.Inter ? 0 : BillingCalculator.R2(r.Tax / 2),
                sgst = r.Inter ? 0 : r.Tax - BillingCalculator.R2(r.Tax / 2),
                total = r.Total,
            }).ToList();
        // B2C rows are summarised in two totals, intra-state and inter-state, rather than listed
        // per invoice.
        var b2c = rows.Where(r => !ValidGstin(r.Gstin));
        var b2cs = Half(b2c.Where(r => !r.Inter), false);
        var b2csI = Half(b2c.Where(r => r.Inter), true);
        // Here lines are loaded with their Sale, so the sign comes from l.Sale.Kind. The unit code
        // falls back to "-" when the sale has no Items.
        var hsn = (await db.SaleLines.AsNoTracking().Include(l => l.Sale).Where(l => l.Sale.Date >= f && l.Sale.Date < t
                    && l.Sale.Status == SaleStatus.Active && (l.Sale.Kind == SaleKind.Sale || l.Sale.Kind == SaleKind.SalesReturn))
                    .ToListAsync())
            .GroupBy(l => new { Hsn = l.Hsn ?? "-", Desc = l.ItemName ?? "-", Uqc = l.Sale.Items == null ? "-" : l.Sale.Items.Unit, l.TaxRate })
            .Select(g => new
            {
                hsn = g.Key.Hsn, description = g.Key.Desc, uqc = g.Key.Uqc, rate = g.Key.TaxRate,
                qty = g.Sum(l => Sign(l.Sale.Kind) * l.Quantity), taxable = g.Sum(l => Sign(l.Sale.Kind) * l.Taxable),
                tax = g.Sum(l => Sign(l.Sale.Kind) * l.Tax),
                total = g.Sum(l => Sign(l.Sale.Kind) * l.Total),
            }).OrderBy(x => x.hsn).ToList();
        // fp is the month and four-digit year of the range start, for example month 03 gives "03"
        // followed by the year. pos takes the first two GSTIN characters. B2B rows always have 15
        // characters, so the "00" fallback is not reached.
        var gstr = new
        {
            gstin = (await db.Businesses.AsNoTracking().FirstOrDefaultAsync())?.Gstin,
            fp = $"{f:MM}{f:yyyy}",
            b2b = b2b.Select(x => new
            {
                ctin = x.gstin,
                inv = new
                {
                    inum = x.voucher,
                    idt = x.date.ToString("dd-MM-yyyy"),
                    val = x.total,
                    pos = x.gstin!.Length >= 2 ? x.gstin[..2] : "00",
                    rchrg = "N",
                    itms = new[] { new { rt = x.cgst + x.sgst + x.igst, txval = x.taxable, iamt = x.igst, camt = x.cgst, samt = x.sgst } },
                },
            }),
        };
        // Totals split the same rows by the same GSTIN rule, so the B2B and B2C totals together
        // cover every row.
        return new
        {
            from = f, to = t,
            b2b, b2cs, b2csIgst = b2csI, hsn,
            totals = new
            {
                b2b = new { taxable = rows.Where(r => ValidGstin(r.Gstin)).Sum(r => r.Taxable), tax = rows.Where(r => ValidGstin(r.Gstin)).Sum(r => r.Tax), total = rows.Where(r => ValidGstin(r.Gstin)).Sum(r => r.Total) },
                b2c = new { taxable = b2c.Sum(r => r.Taxable), tax = b2c.Sum(r => r.Tax), total = b2c.Sum(r => r.Total) },
            },
            gstrJson = gstr,
        };
    }

    /// <summary>Live stock report: on-hand value at cost and retail, with low-stock flag.</summary>
    [HttpGet("stock")]
    public async Task<object> StockReport(int? categoryId, bool lowOnly = false)
    {
        // Items hidden in billing never appear, even when a category is given.
        var q = db.Items.AsNoTracking().Where(i => !i.HideInBilling);
        if (categoryId is int c) q = q.Where(i => i.CategoryId == c);
        var items = await q.ToListAsync();
        // The low-stock filter and flag both need a threshold above zero, so items with threshold
        // 0 are never low.
        if (lowOnly) items = items.Where(i => i.LowStockThreshold > 0 && i.StockQty <= i.LowStockThreshold).ToList();
        // Cost value uses the average cost, not CostPrice. For example, 4 units at an average of
        // 12.50 gives 50.00.
        var rows = items.Select(i => new
        {
            i.Id, i.Name, i.Code, i.Hsn, i.Unit, qty = i.StockQty, i.CostPrice, i.Mrp, i.AvgCost,
            costValue = BillingCalculator.R2(i.StockQty * i.AvgCost),
            retailValue = BillingCalculator.R2(i.StockQty * i.Mrp),
            low = i.LowStockThreshold > 0 && i.StockQty <= i.LowStockThreshold,
        }).OrderBy(r => r.Name).ToList();
        return new
        {
            rows,
            totalCostValue = rows.Sum(r => r.costValue),
            totalRetailValue = rows.Sum(r => r.retailValue),
        };
    }

    /// <summary>Outstanding credit dues, grouped by customer (statement-style).</summary>
    [HttpGet("dues")]
    public async Task<object> Dues()
    {
        // Credit sales (credit component = total − Cash/UPI/Card tender).
        var credits = (await db.Sales.AsNoTracking().Include(s => s.Payments)
                .Where(s => s.Status == SaleStatus.Active && s.Kind == SaleKind.Sale && s.CustomerId != null)
                .ToListAsync())
            .Select(s => new
            {
                s.Date, s.Number, s.InvoiceNo, s.CustomerId,
                credit = s.Total - s.Payments.Where(p => p.Method is "Cash" or "UPI" or "Card").Sum(p => p.Amount),
            })
            .Where(s => s.credit > 0);
        // Ledger ReceivePayment entries per customer.
        var received = (await db.LedgerEntries.AsNoTracking().Where(e => e.RefType == "ReceivePayment").ToListAsync())
            .GroupBy(e => e.AccountId).ToDictionary(g => g.Key, g => g.Sum(e => e.Debit));
        var members = await db.Customers.AsNoTracking().ToDictionaryAsync(m => m.Id);

        // The credit part of a sale is whatever cash, UPI and card did not cover. Only sales with
        // a positive credit part and a customer are kept.
        var rows = credits.GroupBy(s => s.CustomerId!.Value)
            .Select(g =>
            {
                // Settled is the sum of ReceivePayment debits whose AccountId equals the customer
                // id. A customer with no receipts gets 0.
                decimal credit = g.Sum(s => s.credit), settled = received.GetValueOrDefault(g.Key, 0);
                // Lists up to 8 of the newest credit invoices that are each larger than the total
                // settled amount.
                var lines = g.Where(s => s.credit > settled)
                    .OrderByDescending(s => s.Date).Take(8)
                    .Select(s => new { date = s.Date, invoice = s.InvoiceNo ?? s.Number, amount = s.credit }).ToList();
                // A customer id with no record still produces a row, with name "-".
                members.TryGetValue(g.Key, out var m);
                return new
                {
                    customerId = g.Key,
                    name = m?.Name ?? "-", phone = m?.Phone, gstin = m?.Gstin, memberRef = m?.MemberId,
                    credit, settled, balance = credit - settled, lines,
                };
            })
            .Where(x => x.balance > 0)
            .OrderByDescending(x => x.balance)
            .ToList();
        // Only customers with a positive balance are included, and the outstanding total is the
        // sum of their balances.
        return new { totalOutstanding = rows.Sum(r => r.balance), customers = rows };
    }

    /// <summary>Salesman-wise sales performance for a date range.</summary>
    [HttpGet("cashiers")]
    public async Task<object> Cashiers(DateTime? from, DateTime? to)
    {
        var (f, t) = Range(from, to);
        var lines = await Lines(f, t);
        // Each invoice goes to the user name found on most of its lines. On a tie, the first name
        // met wins.
        static string Who(System.Collections.Generic.IEnumerable<LineRow> g) =>
            g.Select(x => x.UserName).GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key;
        // Folds lines back into one row per invoice before grouping by cashier, so invoice and
        // return counts are per sale.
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
                // The average invoice uses sales only, unsigned, and is 0 when the cashier made no
                // sales.
                var sales = g.Where(x => x.kind == SaleKind.Sale).ToList();
                return new
                {
                    cashier = g.Key,
                    invoices = sales.Count,
                    returns = g.Count(x => x.kind == SaleKind.SalesReturn),
                    taxable = g.Sum(x => x.taxable * (x.kind == SaleKind.SalesReturn ? -1 : 1)),
                    tax = g.Sum(x => x.tax * (x.kind == SaleKind.SalesReturn ? -1 : 1)),
                    net = g.Sum(x => x.total * (x.kind == SaleKind.SalesReturn ? -1 : 1)),
                    avgInvoice = sales.Count == 0 ? 0m : BillingCalculator.R2(sales.Sum(x => x.total) / sales.Count),
                };
            })
            .OrderByDescending(x => x.net)
            .ToList();
        return new { rows };
    }

    /// <summary>Items expiring within N days (or already expired) for the Expiry Manager.</summary>
    [HttpGet("expiry")]
    public async Task<object> Expiry(int days = 30)
    {
        // Batches without an expiry are skipped.
        var today = DateTime.Today;
        var items = await db.ItemBatches.AsNoTracking()
            .Where(b => b.Expiry != null)
            .ToListAsync();
        var expiring = items.Select(b =>
        {
            // Both dates are day-truncated, so daysLeft is a whole day count. It is negative once
            // expired, so expired batches always pass the filter and sort first.
            var daysLeft = (b.Expiry!.Value.Date - today).Days;
            return new { b.ItemId, b.ItemName, b.Batch, expiry = b.Expiry, daysLeft, qty = b.StockQty };
        })
        .Where(x => x.daysLeft <= days)
        .OrderBy(x => x.daysLeft)
        .ToList();
        return new { today, days, count = expiring.Count, rows = expiring };
    }

    private sealed record GstRow(DateTime Date, string Number, string? Invoice, string Name, string? Gstin,
        decimal Taxable, decimal Tax, decimal Total, bool Inter);

    private sealed partial record LineRow(int SaleId, SaleKind Kind, DateTime Date, string UserName, int ItemId,
        string? ItemName, string? Hsn, decimal Qty, decimal Taxable, decimal Tax, decimal Total,
        decimal Cost, decimal TaxRate, bool InterState);
}
