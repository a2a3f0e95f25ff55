/*
 * Serves read-only report endpoints: outstanding customer and supplier balances, stocked items
 * nearing expiry, GST totals by month and a CSV sales register. All queries read _db without
 * tracking. GstSummary loads completed invoices through SalesGstRowsAsync, then filters and groups
 * them in memory, while the register filters in the database. A "to" date is moved to the start of
 * the next day so that whole day is included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
/// No date filter is applied here, so every completed invoice is loaded and callers narrow the
/// range afterwards.
/// </summary>
private async Task<List<GstMonthRow>> SalesGstRowsAsync()
{
	return await _db.Sales.AsNoTracking()
		.Include(s => s.Lines)
		.Where(s => s.Kind == SaleKind.Invoice && s.Status == DocStatus.Completed)
		.Select(s => new GstMonthRow(s.Date, s.Lines.Sum(i => i.DiscountAmount), s.Cgst, s.Sgst, s.Igst, s.TaxTotal, s.NetTotal))
		.ToListAsync();
}

[HttpGet("receivables-payables")]
public async Task<object> ReceivablesPayables()
{
	var receivables = await _db.Customers.AsNoTracking()
		.Where(c => c.IsActive && c.Balance > 0)
		.OrderByDescending(c => c.Balance)
		.ToListAsync();
	var payables = await _db.Suppliers.AsNoTracking()
		.Where(s => s.IsActive && s.Balance > 0)
		.OrderByDescending(s => s.Balance)
		.ToListAsync();
	// Totals are summed from the lists already loaded, so they always match the rows returned, and
	// an empty list gives 0.
	return new
	{
		receivables,
		payables,
		totalReceivables = receivables.Sum(c => c.Balance),
		totalPayables = payables.Sum(s => s.Balance)
	};
}

[HttpGet("expiry-stock")]
public async Task<object> ExpiryStock([FromQuery] int days = 30)
{
	// There is no lower bound, so items that have already expired are listed too. For example,
	// days=30 takes everything expiring up to 30 days from today, and a negative value moves the
	// limit into the past.
	var limit = DateTime.Today.AddDays(days);
	return await _db.Items.AsNoTracking()
		.Where(i => i.IsActive && i.ExpiryDate != null && i.ExpiryDate <= limit && i.Stock > 0)
		.OrderBy(i => i.ExpiryDate)
		.Select(i => new { i.Id, i.Code, i.Name, i.Stock, i.Unit, i.ExpiryDate })
		.ToListAsync();
}

[HttpGet("gst-summary")]
public async Task<object> GstSummary([FromQuery] DateTime? from, [FromQuery] DateTime? to)
{
	var rows = await SalesGstRowsAsync();
	// The whole "to" day counts, as in Range(). Omitting either bound leaves that side open.
	to = to?.Date.AddDays(1);
	var sales = rows.Where(s => (from == null || s.Date >= from) && (to == null || s.Date < to))
		.ToList();
	// The group is materialised once so the seven sums don't re-enumerate it. An empty group
	// yields count 0 and zero sums.
	static object Group(IEnumerable<GstMonthRow> g)
	{
		var list = g.ToList();
		return new
		{
			count = list.Count,
			discount = list.Sum(x => x.Discount),
			cgst = list.Sum(x => x.Cgst),
			sgst = list.Sum(x => x.Sgst),
			igst = list.Sum(x => x.Igst),
			gstTotal = list.Sum(x => x.GstTotal),
			grandTotal = list.Sum(x => x.GrandTotal)
		};
	}
	// Months and total come from the same filtered list, so the monthly figures add up to the
	// total.
	var months = sales.GroupBy(s => new
	{
		s.Date.Year,
		s.Date.Month
	}).OrderByDescending(x => x.Key.Year).ThenByDescending(x => x.Key.Month).Select(x => new
	{
		year = x.Key.Year,
		month = x.Key.Month,
		data = Group(x)
	}).ToList();
	return new
	{
		total = Group(sales),
		months
	};
}

[HttpGet("sales-register-excel")]
public async Task<IActionResult> SalesRegisterExcel([FromQuery] DateTime? from, [FromQuery] DateTime? to)
{
	// Unlike SalesGstRowsAsync, there is no Status filter, so sales of every status are listed.
	// Rows are newest first, with Id breaking ties on equal dates. The whole "to" day counts.
	to = to?.Date.AddDays(1);
	var sales = await _db.Sales.AsNoTracking()
		.Include(s => s.Lines)
		.Where(s => s.Kind == SaleKind.Invoice
			&& (from == null || s.Date >= from)
			&& (to == null || s.Date < to))
		.OrderByDescending(s => s.Date)
		.ThenByDescending(s => s.Id)
		.Select(s => new
		{
			s.BillNo,
			s.Date,
			customer = s.CustomerName == null ? "Cash" : s.CustomerName,
			gstNo = s.CustomerName == null ? "" : s.CustomerTaxNumber,
			taxable = s.Taxable,
			tax = s.TaxTotal,
			tax18 = s.Lines.Where(i => i.TaxRate == 18).Sum(i => i.TaxAmount),
			tax12 = s.Lines.Where(i => i.TaxRate == 12).Sum(i => i.TaxAmount),
			tax5 = s.Lines.Where(i => i.TaxRate == 5).Sum(i => i.TaxAmount),
			total = s.NetTotal,
			cash = s.Payments.Where(p => p.Mode == "Cash").Sum(p => p.Amount),
			credit = s.Due
		})
		.ToListAsync();
	var csv = new System.Text.StringBuilder();
	csv.Append("Invoice,Date,Customer,GSTIN,Taxable,Tax,Tax(18%),Tax(12%),Tax(5%),Total,Cash,Credit (A/R)\r\n");
	// Customer and GSTIN are quoted with inner quotes doubled, and BillNo is written unquoted.
	// Invariant culture keeps dot decimals, for example 1234.5 becomes 1234.50.
	foreach (var s in sales)
		csv.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0},{1:yyyy-MM-dd},\"{2}\",\"{3}\",{4:F2},{5:F2},{6:F2},{7:F2},{8:F2},{9:F2},{10:F2},{11:F2}\r\n", s.BillNo, s.Date, s.customer.Replace("\"", "\"\""), (s.gstNo ?? "").Replace("\"", "\"\""), s.taxable, s.tax, s.tax18, s.tax12, s.tax5, s.total, s.cash, s.credit);
	var csvBytes = System.Text.Encoding.UTF8.GetBytes(csv.ToString());
	return File(csvBytes, "text/csv; charset=utf-8", "Sales-Register.csv");
}

/// <summary>
/// GstTotal carries the sale's TaxTotal and GrandTotal carries its NetTotal, in projection order.
/// </summary>
private sealed record GstMonthRow(DateTime Date, decimal Discount, decimal Cgst, decimal Sgst, decimal Igst, decimal GstTotal, decimal GrandTotal);
}
