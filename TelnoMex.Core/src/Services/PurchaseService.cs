/*
 * Records supplier bills and cancels them. CreateAsync first checks every line and every serial
 * and works out all totals without writing anything. It then opens a transaction, finds or creates
 * the supplier, numbers and saves the purchase so it has an Id, and only after that moves stock,
 * re-prices items, adds serial rows and raises the supplier balance in a second save. CancelAsync
 * reverses those effects under its own transaction, and refuses when any serial from the purchase
 * is already sold.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

public static class PurchaseService
{
    /// <summary>Records a supplier bill: stock in, optional re-pricing, serials, supplier ledger.</summary>
    public static async Task<Purchase> CreateAsync(AppDbContext db, PurchaseInput input, Actor actor)
    {
        if (input.Lines.Count == 0) throw new AppException("Add at least one item.");
        var billing = await SettingsStore.GetAsync<BillingSettings>(db, "billing");
        var shop = await SettingsStore.GetAsync<ShopSettings>(db, "shop");
        var ids = input.Lines.Select(l => l.ItemId).Distinct().ToList();
        // Items are loaded once into a dictionary keyed by id, so repeated lines for one item
        // share a single tracked entity, and the later stock and price updates land on it.
        var items = await db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        var p = new Purchase { Date = input.Date ?? DateTime.Now, SupplierInvoiceNo = input.SupplierInvoiceNo?.Trim(),
            Notes = input.Notes, UserName = actor.UserName };
        // Every entered serial, with its item, is gathered here for the duplicate checks and for
        // the ItemSerial rows written after the purchase is saved.
        var allSerials = new List<(int ItemId, string Serial, string? Serial2)>();
        foreach (var l in input.Lines)
        {
            if (!items.TryGetValue(l.ItemId, out var item)) throw new AppException("An item in the purchase no longer exists.");
            if (l.Qty <= 0) throw new AppException($"Quantity of {item.Name} must be more than zero.");
            // The line base is quantity times rate less the line discount, and tax is worked out
            // on this base.
            var after = BillingCalculator.R2(l.Qty * l.Rate) - BillingCalculator.R2(l.DiscountAmount);   // base
            decimal tax, total;
            // With tax-inclusive rates the tax is backed out: a base of 118 at 18% gives 118 × 100
            // / 118 = 100, tax is 118 less R2 of that, and the total stays 118. Otherwise tax is
            // added on top: a base of 100 at 18% gives a total of 100 plus R2 of 18.
            if (input.RatesIncludeTax)
            {
                tax = after - BillingCalculator.R2(after * 100 / (100 + l.TaxRate));
                total = after;
            }
            else { tax = BillingCalculator.R2(after * l.TaxRate / 100); total = after + tax; }
            string? serNote = null;
            if (item.TrackSerial)
            {
                var pairs = Stock.ParseSerials(l.Serials);
                // Qty 2.5 with two serials passes the count test because (int)2.5 is 2, but it
                // fails the Math.Floor test, so only whole quantities pass.
                if (pairs.Count != (int)l.Qty || l.Qty != Math.Floor(l.Qty))
                    throw new AppException($"{item.Name}: enter exactly {l.Qty:0} IMEI / serial numbers (one per line), you entered {pairs.Count}.");
                allSerials.AddRange(pairs.Select(s => (item.Id, s.Primary, s.Secondary)));
                serNote = string.Join("\n", pairs.Select(s => s.Secondary == null ? s.Primary : $"{s.Primary}/{s.Secondary}"));
            }
            p.Lines.Add(new PurchaseLine { ItemId = item.Id, ItemName = item.Name, Qty = l.Qty, Rate = l.Rate,
                DiscountAmount = l.DiscountAmount, TaxRate = l.TaxRate, TaxAmount = tax, Total = total, Serials = serNote });
        }
        // Both serial columns go into one pool, so a value used as both primary and secondary, in
        // one line or across lines, also counts as entered twice.
        var dupe = allSerials.SelectMany(s => new[] { s.Serial, s.Serial2 }).Where(s => s != null).GroupBy(s => s!).FirstOrDefault(g => g.Count() > 1);
        if (dupe != null) throw new AppException($"IMEI / serial {dupe.Key} is entered twice.");
        var flat = allSerials.SelectMany(s => new[] { s.Serial, s.Serial2 }).Where(s => s != null).Cast<string>().ToList();
        if (flat.Count > 0)
        {
            // A clash with either column of an existing row rejects the bill. The message shows
            // that row's primary serial, which may differ from the value typed.
            var taken = await db.ItemSerials.Where(s => flat.Contains(s.SerialNo) || (s.SerialNo2 != null && flat.Contains(s.SerialNo2)))
                .Select(s => s.SerialNo).FirstOrDefaultAsync();
            if (taken != null) throw new AppException($"IMEI / serial {taken} is already in the system.");
        }
        p.SubTotal = p.Lines.Sum(l => BillingCalculator.R2(l.Qty * l.Rate));
        p.TaxTotal = p.Lines.Sum(l => l.TaxAmount);
        // The line totals already have their line discounts taken off, so only the bill discount
        // is subtracted again in raw, while Discount reports both.
        p.Discount = BillingCalculator.R2(input.Discount) + p.Lines.Sum(l => l.DiscountAmount);
        p.OtherCharges = BillingCalculator.R2(input.OtherCharges);
        var raw = p.Lines.Sum(l => l.Total) - BillingCalculator.R2(input.Discount) + p.OtherCharges;
        // With round-off on, 1234.56 becomes 1235 and RoundOff holds 0.44.
        p.NetTotal = billing.RoundOff ? Math.Round(raw, 0, MidpointRounding.AwayFromZero) : raw;
        p.RoundOff = p.NetTotal - raw;
        // A payment of 2000 on 1235 records Paid 1235 and Due 0, and a negative amount records 0.
        p.Paid = Math.Clamp(BillingCalculator.R2(input.Paid), 0, p.NetTotal);
        p.Due = p.NetTotal - p.Paid;

        await using var tx = await db.Database.BeginTransactionAsync();
        Supplier? supplier = null;
        // A given supplier id wins, and if it finds no row the bill keeps only the typed name.
        // Otherwise the trimmed name must match exactly, and a new supplier is saved at once so
        // its Id exists for the purchase.
        if (input.SupplierId is > 0) supplier = await db.Suppliers.FindAsync(input.SupplierId.Value);
        else if (!string.IsNullOrWhiteSpace(input.SupplierName))
        {
            var name = input.SupplierName.Trim();
            supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Name == name);
            if (supplier == null) { supplier = new Supplier { Name = name }; db.Suppliers.Add(supplier); await db.SaveChangesAsync(); }
        }
        p.SupplierId = supplier?.Id; p.SupplierName = supplier?.Name ?? input.SupplierName;
        p.PurchaseNo = await Numbering.NextAsync(db, billing.PurchasePrefix, "purchase", billing.ResetEveryYear, p.Date, shop.FinancialYearStartMonth);
        db.Purchases.Add(p);
        // This save gives p.Id, which the stock moves and serial rows below refer to.
        await db.SaveChangesAsync();

        // Zip pairs saved lines with input lines by position. This lines up because p.Lines was
        // filled in input order, one entry per input line.
        foreach (var (l, inp) in p.Lines.Zip(input.Lines))
        {
            var item = items[l.ItemId];
            Stock.Move(db, item, l.Qty, StockMoveKind.Purchase, p.Id, p.PurchaseNo, actor.UserName);
            // Unit cost is the line net of tax after the line discount: total 118, tax 18 and qty
            // 2 give 50. A zero cost leaves the old purchase price.
            var unitCost = l.Qty == 0 ? 0 : (l.Total - l.TaxAmount) / l.Qty;
            if (unitCost > 0) item.PurchasePrice = BillingCalculator.R2(unitCost);
            if (inp.NewSalePrice is > 0) item.SalePrice = inp.NewSalePrice.Value;
            if (inp.NewMrp is > 0) item.Mrp = inp.NewMrp.Value;
        }
        foreach (var s in allSerials)
            db.ItemSerials.Add(new ItemSerial { ItemId = s.ItemId, SerialNo = s.Serial, SerialNo2 = s.Serial2, PurchaseId = p.Id, Status = SerialStatus.InStock });
        // Only the unpaid part goes onto a known supplier's balance.
        if (supplier != null && p.Due > 0) supplier.Balance += p.Due;
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return p;
    }

    /// <summary>Cancels a purchase (wrong bill). Serials from it that are already sold make it impossible.</summary>
    public static async Task CancelAsync(AppDbContext db, int id, Actor actor)
    {
        if (actor.Role == UserRole.User) throw new AppException("Only an admin can cancel a purchase.", 403);
        var p = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id) ?? throw new AppException("Purchase not found.", 404);
        if (p.Status == DocStatus.Cancelled) throw new AppException("This purchase is already cancelled.");
        // The checks run before the transaction opens, so a refusal changes nothing.
        if (await db.ItemSerials.AnyAsync(s => s.PurchaseId == id && s.Status == SerialStatus.Sold))
            throw new AppException("Some IMEI / serial numbers from this purchase are already sold, so it cannot be cancelled.");
        await using var tx = await db.Database.BeginTransactionAsync();
        var ids = p.Lines.Select(l => l.ItemId).Distinct().ToList();
        var items = await db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        foreach (var l in p.Lines)
            if (items.TryGetValue(l.ItemId, out var item)) Stock.Move(db, item, -l.Qty, StockMoveKind.PurchaseCancel, p.Id, p.PurchaseNo, actor.UserName);
        // ExecuteDeleteAsync runs its DELETE at once inside the transaction, without waiting for
        // SaveChanges.
        await db.ItemSerials.Where(s => s.PurchaseId == id).ExecuteDeleteAsync();
        // Creation added only Due to the balance, so only Due is taken off.
        if (p.SupplierId is > 0) { var s = await db.Suppliers.FindAsync(p.SupplierId.Value); if (s != null) s.Balance -= p.Due; }
        p.Status = DocStatus.Cancelled;
        Audit.Log(db, actor, "Purchase cancelled", p.PurchaseNo, $"{p.SupplierName} · {p.NetTotal:0.00}");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
