using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Models;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>
/// Read-only sales / tax reports. Every report is computed straight from the stored bill snapshots
/// (never recomputed against live tax rates). All authenticated users can read these reports.
/// </summary>
[ApiController]
[Route("api/reports")]
[Authorize] // any logged-in user can read
public sealed partial class ReportsController : ControllerBase
{
    readonly AppDbContext _db;
    public ReportsController(AppDbContext db) => _db = db;

    /// <summary>
    /// The filter values the Reports screen should pre-fill its date boxes with — the shared server
    /// Financial Year.
    /// </summary>
    [HttpGet("ranges")]
    public async Task<object> Ranges() => FinancialYearHttp.ToDto(AppInfo.FinancialYear((await SettingsStore.GetAsync<ShopSettings>(_db, "shop")).FinancialYearStartMonth));

    /// <summary>
    /// GSTR-1 filing pack for the period (defaults to the current month up to today): b2b, b2cl,
    /// b2cs, credit notes to registered persons (cdnr), the HSN summary and the documents-issued
    /// summary. Only finalized bills count towards the tables.
    /// </summary>
    [HttpGet("gstr1")]
    public async Task<object> Gstr1(DateTime? from, DateTime? to)
    {
        // Range returns an exclusive upper bound, so the queries below use s.Date < t and the
        // response reports t.AddDays(-1) as the inclusive end date.
        var (f, t) = Range(from ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), to ?? DateTime.Today);
        var shop = await SettingsStore.GetAsync<ShopSettings>(_db, "shop");
        // A blank state code leaves home empty, so intra-state rows then carry an empty place of
        // supply. A one-digit code is padded, so "7" becomes "07".
        var home = string.IsNullOrWhiteSpace(shop.StateCode) ? "" : shop.StateCode.Trim().PadLeft(2, '0');
        // One row per bill line, joined with that bill's header fields. Bills without lines drop
        // out of every table except docs, which queries Sales separately.
        var rows = await _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocStatus.Completed && s.Date >= f && s.Date < t)
            .Join(_db.SaleLines.AsNoTracking(), s => s.Id, l => l.SaleId, (s, l) => new GstRow(
                s.Id, s.BillNo, s.Date, s.Kind, s.OriginalSaleId,
                s.CustomerTaxNumber, s.CustomerName, s.IsInterState, s.NetTotal,
                l.Hsn, l.ItemName, l.Unit, l.Qty, l.TaxRate, l.Taxable, l.TaxAmount))
            .ToListAsync();

        // Credit notes count negative in the summaries.
        static int Sign(GstRow r) => r.Kind == SaleKind.Return ? -1 : 1;

        // Place of supply: the seller's own state for intra-state bills, else the recipient's GSTIN state.
        string PosOf(GstRow r) => !r.InterState ? home
            : HasGstin(r.Gstin) && r.Gstin!.Trim().Length >= 2 ? r.Gstin.Trim()[..2] : "";

        // Taxable value and tax split of one invoice/note at one rate.
        static object Amounts(IEnumerable<GstRow> lines)
        {
            var taxable = lines.Sum(r => r.Taxable);
            var tax = lines.Sum(r => r.Tax);
            // Assumes every line in the group shares the bill's inter-state flag, which holds
            // while groups are keyed by SaleId. An empty group would throw here, but GroupBy never
            // yields one.
            var inter = lines.First().InterState;
            // CGST gets the rounded half and SGST the remainder, so the two always add back to the
            // exact tax. For example, tax 10.05 gives cgst 5.02 or 5.03 depending on R2's
            // rounding, and sgst takes whatever is left.
            var half = BillingCalculator.R2(tax / 2);
            return new { taxable, igst = inter ? tax : 0m, cgst = inter ? 0m : half, sgst = inter ? 0m : tax - half };
        }

        var invoices = rows.Where(r => r.Kind == SaleKind.Invoice).ToList();

        // ---------------- b2b — invoices to registered persons, one row per invoice per rate ----------------
        var b2b = invoices.Where(r => HasGstin(r.Gstin))
            .GroupBy(r => new { r.SaleId, r.Rate })
            .Select(grp =>
            {
                var first = grp.First();
                return new
                {
                    gstin = first.Gstin,
                    name = first.Customer,
                    invoiceNo = first.BillNo,
                    date = first.Date,
                    invoiceValue = first.BillValue,
                    pos = PosOf(first),
                    reverseCharge = "N",
                    rate = grp.Key.Rate,
                    amounts = Amounts(grp),
                };
            })
            .OrderBy(r => r.date).ToList();

        // ---------------- b2cl — inter-state invoices to unregistered persons above ₹1 L ----------------
        var b2cl = invoices.Where(r => !HasGstin(r.Gstin) && r.InterState && r.BillValue > 100000m)
            .GroupBy(r => new { r.SaleId, r.Rate })
            .Select(grp =>
            {
                var first = grp.First();
                return new
                {
                    invoiceNo = first.BillNo,
                    date = first.Date,
                    invoiceValue = first.BillValue,
                    pos = PosOf(first),
                    rate = grp.Key.Rate,
                    amounts = Amounts(grp),
                };
            })
            .OrderBy(r => r.date).ToList();

        // ---------------- b2cs — everything else to unregistered persons, signed ----------------
        var small = rows.Where(r => !HasGstin(r.Gstin)
                && (r.Kind != SaleKind.Invoice || !r.InterState || r.BillValue <= 100000m))
            .ToList();
        // Grouping by InterState as well as place of supply keeps IGST and CGST/SGST totals apart,
        // even when an inter-state row with no GSTIN has an empty pos that matches a blank home
        // state.
        var b2cs = small.GroupBy(r => new { Pos = PosOf(r), r.Rate, r.InterState })
            .Select(grp =>
            {
                var taxable = grp.Sum(r => Sign(r) * r.Taxable);
                var tax = grp.Sum(r => Sign(r) * r.Tax);
                var half = BillingCalculator.R2(tax / 2);
                return new
                {
                    type = "OE",
                    pos = grp.Key.Pos,
                    rate = grp.Key.Rate,
                    taxable,
                    igst = grp.Key.InterState ? tax : 0m,
                    cgst = grp.Key.InterState ? 0m : half,
                    sgst = grp.Key.InterState ? 0m : tax - half,
                };
            })
            .OrderBy(r => r.pos).ThenBy(r => r.rate).ToList();

        // ---------------- cdnr — credit notes to registered persons ----------------
        var originals = rows.Where(r => r.Kind == SaleKind.Return && r.OriginalSaleId.HasValue)
            .Select(r => r.OriginalSaleId!.Value).Distinct().ToList();
        var origNo = await _db.Sales.AsNoTracking()
            .Where(s => originals.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => new { s.BillNo, s.Date });
        var cdnr = rows.Where(r => r.Kind == SaleKind.Return && HasGstin(r.Gstin))
            .GroupBy(r => new { r.SaleId, r.Rate })
            .Select(grp =>
            {
                var first = grp.First();
                var orig = first.OriginalSaleId is int id && origNo.TryGetValue(id, out var o) ? o : null;
                return new
                {
                    gstin = first.Gstin,
                    name = first.Customer,
                    noteNo = first.BillNo,
                    date = first.Date,
                    noteType = "C",
                    originalInvoiceNo = orig?.BillNo ?? "",
                    originalInvoiceDate = orig?.Date,
                    noteValue = first.BillValue,
                    pos = PosOf(first),
                    rate = grp.Key.Rate,
                    amounts = Amounts(grp),
                };
            })
            .OrderBy(r => r.date).ToList();

        // ---------------- HSN summary, signed ----------------
        var hsn = rows.GroupBy(r => new { Hsn = string.IsNullOrWhiteSpace(r.Hsn) ? "" : r.Hsn.Trim(), r.Rate })
            .Select(grp =>
            {
                // Credit-note lines subtract here, so a group can end up with a zero or negative
                // taxable value or quantity.
                var taxable = grp.Sum(r => Sign(r) * r.Taxable);
                var igst = grp.Where(r => r.InterState).Sum(r => Sign(r) * r.Tax);
                var local = grp.Where(r => !r.InterState).Sum(r => Sign(r) * r.Tax);
                // Splits only the intra-state tax in half, with SGST taking the remainder. IGST is
                // summed separately, so mixed groups split correctly.
                var cgst = BillingCalculator.R2(local / 2);
                return new
                {
                    hsn = grp.Key.Hsn,
                    description = grp.First().ItemName,
                    uqc = grp.First().Unit.ToUpperInvariant(),
                    qty = grp.Sum(r => Sign(r) * r.Qty),
                    totalValue = BillingCalculator.R2(taxable + igst + local),
                    rate = grp.Key.Rate,
                    taxable,
                    igst,
                    cgst,
                    sgst = local - cgst,
                };
            })
            .OrderBy(r => r.hsn).ToList();

        // ---------------- Documents issued — every bill in the range, cancelled ones counted ----------------
        var issued = await _db.Sales.AsNoTracking()
            .Where(s => s.Date >= f && s.Date < t)
            .Select(s => new { s.BillNo, s.Kind, s.Status, s.Id })
            .ToListAsync();
        var docs = issued.GroupBy(s => s.Kind)
            .Select(grp =>
            {
                // The from and to values are the bill numbers of the lowest and highest Id, not a
                // sort by bill number.
                var list = grp.OrderBy(s => s.Id).ToList();
                return new
                {
                    nature = grp.Key == SaleKind.Invoice ? "Invoices for outward supply" : "Credit notes",
                    from = list.First().BillNo,
                    to = list.Last().BillNo,
                    total = list.Count,
                    cancelled = list.Count(s => s.Status == DocStatus.Cancelled),
                };
            })
            .ToList();

        return new
        {
            from = f,
            to = t.AddDays(-1),
            gstin = shop.TaxNumber,
            state = home,
            b2b,
            b2cl,
            b2cs,
            cdnr,
            hsn,
            docs,
            missingHsn = rows.Count(r => string.IsNullOrWhiteSpace(r.Hsn)),
        };
    }

    /// <summary>
    /// Any non-blank text counts as a GSTIN. Its format is not checked; PosOf only needs the first
    /// two characters.
    /// </summary>
    static bool HasGstin(string? gstin) => !string.IsNullOrWhiteSpace(gstin);
}
