/*
 * Saves quotations, which price a bill like a sale but never touch stock, payments or customer
 * balances. SaveAsync prices the lines through SaleService.PriceAsync without requiring serials,
 * and only looks a customer up, never creating one. In one transaction it either rebuilds all
 * lines of an open quotation or creates a new numbered one. CancelAsync only moves an open
 * quotation to cancelled.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

public sealed class QuoteInput
{
    public int? Id { get; set; }               // set when editing an existing quotation
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerTaxNumber { get; set; }
    public string? CustomerAddress { get; set; }
    public bool IsInterState { get; set; }
    public decimal BillDiscount { get; set; }
    public List<SaleLineInput> Lines { get; set; } = [];
    /// <summary>
    /// When null, the billing setting is used instead. Either value is clamped to 1..365 days.
    /// </summary>
    public int? ValidDays { get; set; }
    public string? Notes { get; set; }
}

public static class QuotationService
{
    /// <summary>Create (Id = null) or update (Id set) an open quotation. No stock, no payment.</summary>
    public static async Task<Quotation> SaveAsync(AppDbContext db, QuoteInput input, Actor actor)
    {
        // PriceAsync runs all line checks and cashier discount limits first. Serials are not
        // required because a quote holds none. calc is parallel to input.Lines.
        var (items, calc, r, billing, shop) = await SaleService.PriceAsync(db, input.Lines, input.BillDiscount, input.IsInterState, actor, requireSerials: false);

        Customer? customer = null;
        // Customer reads are untracked and nothing is created, so a phone with no match simply
        // keeps the typed name and phone.
        if (input.CustomerId is > 0) customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == input.CustomerId);
        else if (!string.IsNullOrWhiteSpace(input.CustomerPhone))
        {
            var phone = input.CustomerPhone.Trim();
            customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Phone == phone);
        }

        await using var tx = await db.Database.BeginTransactionAsync();
        Quotation q;
        // On edit every old line is deleted and rebuilt from the input, while the original number
        // and date are kept.
        if (input.Id is > 0)
        {
            q = await db.Quotations.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == input.Id) ?? throw new AppException("Quotation not found.", 404);
            if (q.Status != QuoteStatus.Open) throw new AppException("Only an open quotation can be changed.");
            db.QuotationLines.RemoveRange(q.Lines);
            q.Lines.Clear();
        }
        else
        {
            q = new Quotation { Date = DateTime.Now, UserName = actor.UserName };
            // Only a new quote gets a number. A blank QuotePrefix falls back to "QT-".
            q.QuoteNo = await Numbering.NextAsync(db, string.IsNullOrWhiteSpace(billing.QuotePrefix) ? "QT-" : billing.QuotePrefix, "quote", billing.ResetEveryYear, q.Date, shop.FinancialYearStartMonth);
            db.Quotations.Add(q);
        }
        q.CustomerId = customer?.Id;
        q.CustomerName = customer?.Name ?? input.CustomerName?.Trim();
        q.CustomerPhone = customer?.Phone ?? input.CustomerPhone?.Trim();
        // A typed tax number and address override the stored ones, whereas the stored name and
        // phone override the typed ones.
        q.CustomerTaxNumber = input.CustomerTaxNumber ?? customer?.TaxNumber;
        q.CustomerAddress = input.CustomerAddress ?? customer?.Address;
        q.IsInterState = input.IsInterState;
        // Validity counts from the quote's own date, so an edit does not extend it. A ValidDays of
        // 0 gives 1 day and 1000 gives 365.
        q.ValidUntil = q.Date.Date.AddDays(Math.Clamp(input.ValidDays ?? billing.QuoteValidDays, 1, 365));
        q.Notes = input.Notes;
        q.SubTotal = r.SubTotal; q.LineDiscount = r.LineDiscount; q.BillDiscount = r.BillDiscount;
        q.Taxable = r.Taxable; q.TaxTotal = r.Tax; q.Cgst = r.Cgst; q.Sgst = r.Sgst; q.Igst = r.Igst;
        q.RoundOff = r.RoundOff; q.NetTotal = r.NetTotal; q.MrpTotal = r.MrpTotal;
        for (var i = 0; i < input.Lines.Count; i++)
        {
            // calc[i] belongs to input line i because PriceAsync adds one CalcLine per line, in
            // order.
            var inp = input.Lines[i]; var c = calc[i]; var item = items[inp.ItemId];
            q.Lines.Add(new QuotationLine
            {
                ItemId = item.Id, ItemName = item.Name, Barcode = item.Barcode, Hsn = item.Hsn, Unit = item.Unit,
                Qty = inp.Qty, Mrp = item.Mrp, Rate = inp.Rate, DiscountPct = inp.DiscountPct,
                DiscountAmount = c.LineDiscount + c.BillDiscountShare, TaxRate = c.TaxRate, Taxable = c.Taxable, TaxAmount = c.Tax, Total = c.Total,
                WarrantyMonths = item.WarrantyMonths, Size = item.Size, Color = item.Color,
            });
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return q;
    }

    /// <summary>Mark a quotation cancelled (no reason needed, no stock or money involved).</summary>
    public static async Task CancelAsync(AppDbContext db, int id, Actor actor)
    {
        // Needs no role and no transaction: only the status and an audit entry are saved,
        // together.
        var q = await db.Quotations.FindAsync(id) ?? throw new AppException("Quotation not found.", 404);
        if (q.Status != QuoteStatus.Open) throw new AppException("Only an open quotation can be cancelled.");
        q.Status = QuoteStatus.Cancelled;
        Audit.Log(db, actor, "Quotation cancelled", q.QuoteNo, $"{q.NetTotal:0.00}");
        await db.SaveChangesAsync();
    }
}
