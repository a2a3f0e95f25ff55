/*
 * Builds a period summary by loading completed sales, their payments, sale lines, party payments,
 * expenses and completed purchases, then aggregating them in memory into one anonymous object.
 * Every query shares the window from Range. Payment and line amounts are multiplied by Sign of the
 * owning sale's kind, so returns are combined with invoices. The cash block nets cash takings,
 * cash party payments and cash expenses into a closing figure.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

public sealed partial class ReportsController : ControllerBase
{
    /// <summary>Period summary: sales vs returns, tax, discounts, profit, expenses, purchases,
    /// party payments, takings by payment mode and the cash-drawer position.</summary>
    [HttpGet("summary")]
    public async Task<object> Summary(DateTime? from, DateTime? to)
    {
        // Each query below keeps Date >= f and Date < t, so t is an exclusive end; the result
        // therefore reports to as t minus one day.
        var (f, t) = Range(from, to);

        var sales = await _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocStatus.Completed && s.Date >= f && s.Date < t)
            .Select(s => new { s.Id, s.Kind, s.NetTotal, s.TaxTotal, s.LineDiscount, s.BillDiscount, s.Due, s.RoundOff })
            .ToListAsync();
        var ids = sales.Select(s => s.Id).ToList();
        // Payments are loaded only for the confirmed bills and returns in the period, so payments
        // on cancelled bills never count.
        var payments = await _db.SalePayments.AsNoTracking()
            .Where(p => ids.Contains(p.SaleId))
            .Select(p => new { p.SaleId, p.Mode, p.Amount })
            .ToListAsync();
        // Payments were filtered by these same ids, so every kinds[p.SaleId] lookup below finds
        // its key.
        var kinds = sales.ToDictionary(s => s.Id, s => s.Kind);
        var lines = await Lines(f, t);
        var partyPayments = await _db.PartyPayments.AsNoTracking()
            .Where(p => p.Date >= f && p.Date < t)
            .ToListAsync();
        var expenses = await _db.Expenses.AsNoTracking()
            .Where(e => e.Date >= f && e.Date < t)
            .ToListAsync();
        var purchases = await _db.Purchases.AsNoTracking()
            .Where(p => p.Status == DocStatus.Completed && p.Date >= f && p.Date < t)
            .Select(p => new { p.NetTotal, p.Paid })
            .ToListAsync();

        var bills = sales.Where(s => s.Kind == SaleKind.Invoice).ToList();
        var returns = sales.Where(s => s.Kind == SaleKind.Return).ToList();
        // Payments in mode "Adjust" stay out of the breakdown; each other mode gets one signed
        // total, listed largest first.
        var modes = payments.Where(p => p.Mode != "Adjust")
            .GroupBy(p => p.Mode)
            .Select(g => new { mode = g.Key, amount = g.Sum(p => Sign(kinds[p.SaleId]) * p.Amount) })
            .OrderByDescending(x => x.amount)
            .ToList();

        decimal cashSales = payments.Where(p => p.Mode == "Cash").Sum(p => Sign(kinds[p.SaleId]) * p.Amount);
        // Party payments carry no status filter; only their date and Cash mode decide what counts
        // here.
        decimal customerCash = partyPayments.Where(p => p.PartyType == PartyType.Customer && p.Mode == "Cash").Sum(p => p.Amount);
        decimal supplierCash = partyPayments.Where(p => p.PartyType == PartyType.Supplier && p.Mode == "Cash").Sum(p => p.Amount);
        decimal cashExpenses = expenses.Where(e => e.Mode == "Cash").Sum(e => e.Amount);
        // Sales of a kind other than Invoice or Return fall into neither list and so affect no
        // total.
        decimal netSales = bills.Sum(s => s.NetTotal) - returns.Sum(s => s.NetTotal);
        // Each line contributes its taxable value minus cost, scaled by Sign of its kind.
        decimal profit = lines.Sum(l => Sign(l.Kind) * (l.Taxable - l.Cost));

        // avgBill is 0 when there are no bills, avoiding division by zero, and netProfit deducts
        // all expenses, not just cash ones; closing example: cashSales 500, customerCash 200,
        // supplierCash 150, cashExpenses 50 gives 500 + 200 - 150 - 50 = 500.
        return new
        {
            from = f,
            to = t.AddDays(-1),
            bills = bills.Count,
            returns = returns.Count,
            salesTotal = bills.Sum(s => s.NetTotal),
            returnsTotal = returns.Sum(s => s.NetTotal),
            netSales,
            tax = bills.Sum(s => s.TaxTotal) - returns.Sum(s => s.TaxTotal),
            discount = bills.Sum(s => s.LineDiscount + s.BillDiscount),
            due = bills.Sum(s => s.Due),
            avgBill = bills.Count == 0 ? 0m : BillingCalculator.R2(bills.Sum(s => s.NetTotal) / bills.Count),
            netQty = lines.Sum(l => Sign(l.Kind) * l.Qty),
            grossProfit = BillingCalculator.R2(profit),
            expenses = expenses.Sum(e => e.Amount),
            netProfit = BillingCalculator.R2(profit - expenses.Sum(e => e.Amount)),
            purchases = purchases.Sum(p => p.NetTotal),
            customerReceipts = partyPayments.Where(p => p.PartyType == PartyType.Customer).Sum(p => p.Amount),
            supplierPayments = partyPayments.Where(p => p.PartyType == PartyType.Supplier).Sum(p => p.Amount),
            modes,
            cash = new
            {
                cashSales,
                customerCash,
                supplierCash,
                cashExpenses,
                closing = cashSales + customerCash - supplierCash - cashExpenses
            }
        };
    }
}
