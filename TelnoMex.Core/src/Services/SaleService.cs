/*
 * Handles sale invoices, returns against them, and the cancelling of either. PriceAsync is the
 * shared read-only pricing step: it checks lines, applies tax settings and cashier discount
 * limits, and returns loaded items, per-line results and settings used by CreateAsync and
 * QuotationService. CreateAsync then checks stock and payments, resolves the customer and saves
 * the numbered sale. In the same transaction it moves stock, marks serials sold, and updates
 * balance, points, held bill and quotation. CreateReturnAsync builds a Return-kind Sale from
 * proportional slices of original lines, and CancelAsync reverses either kind; both find items and
 * serial rows again through LoadForLinesAsync.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>Sales: create, return and cancel.</summary>
public static class SaleService
{
    /// <summary>
    /// A Credit row is not money received and becomes the bill's due, while a Points row is paid
    /// from loyalty points.
    /// </summary>
    public const string CreditMode = "Credit";
    public const string PointsMode = "Points";

    /// <summary>Prices a bill without changing anything; anything that stops the bill is thrown as an exception.</summary>
    public static async Task<PricedBill> PriceAsync(
        AppDbContext db, IReadOnlyList<SaleLineInput> lines, decimal billDiscount, bool isInterState, Actor actor,
        bool requireSerials = true)
    {
        if (lines.Count == 0) throw new AppException("Add at least one item to the bill.");

        var tax = await SettingsStore.GetAsync<TaxSettings>(db, "tax");
        var billing = await SettingsStore.GetAsync<BillingSettings>(db, "billing");
        var shop = await SettingsStore.GetAsync<ShopSettings>(db, "shop");

        var ids = lines.Select(l => l.ItemId).Distinct().ToList();
        var items = await db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);

        var calc = new List<CalcLine>();
        foreach (var l in lines)
        {
            if (!items.TryGetValue(l.ItemId, out var item))
                throw new AppException("An item on the bill no longer exists. Remove it and add it again.");
            if (l.Qty <= 0) throw new AppException($"Quantity of {item.Name} must be more than zero.");
            if (l.Rate < 0) throw new AppException($"Rate of {item.Name} cannot be negative.");
            // Quotations pass requireSerials false, so these serial rules are skipped for them.
            if (item.TrackSerial && requireSerials)
            {
                if (string.IsNullOrWhiteSpace(l.SerialNo))
                    throw new AppException($"Scan or enter the IMEI / serial number for {item.Name}.");
                if (l.Qty != 1) throw new AppException($"{item.Name} is sold one serial number per line.");
            }
            var lineAmount = l.Qty * l.Rate;
            // An explicit DiscountPct wins; otherwise the percentage comes from the amount, so qty
            // 2 at 500 with 100 off is 10%. A zero line amount gives 0% rather than dividing by
            // zero.
            var discountPct = l.DiscountPct > 0
                ? l.DiscountPct
                : (lineAmount == 0 ? 0 : l.DiscountAmount * 100 / lineAmount);
            // The 0.01 margin lets a percentage derived from a rounded amount sit a hair above the
            // limit without being refused.
            if (actor.Role == UserRole.User && discountPct > billing.MaxDiscountPctForCashier + 0.01m)
                throw new AppException($"Users can give at most {billing.MaxDiscountPctForCashier}% discount. Ask an admin.", 403);
            // With tax mode "None" every line is priced at zero tax, whatever the item's rate.
            calc.Add(new CalcLine
            {
                Qty = l.Qty,
                Rate = l.Rate,
                Mrp = item.Mrp,
                DiscountPct = l.DiscountPct,
                DiscountAmount = l.DiscountAmount,
                TaxRate = tax.Mode == "None" ? 0 : item.TaxRate,
            });
        }

        var isGst = tax.Mode == "GST";
        var result = BillingCalculator.Calculate(
            calc, billDiscount, tax.PricesIncludeTax, isGst, isInterState, billing.RoundOff);

        // Line and bill discounts are checked together against the subtotal, so a bill discount
        // cannot push a cashier past the same limit. A zero subtotal skips the check.
        if (actor.Role == UserRole.User && result.SubTotal > 0 &&
            (result.BillDiscount + result.LineDiscount) * 100 / result.SubTotal > billing.MaxDiscountPctForCashier + 0.01m)
            throw new AppException($"Users can give at most {billing.MaxDiscountPctForCashier}% discount. Ask an admin.", 403);

        // Callers deconstruct this in this order, and calc stays parallel to the lines passed in.
        return new PricedBill(items, calc, result, billing, shop);
    }

    /// <summary>
    /// Everything that can refuse the bill without writing runs before the transaction. Two saves
    /// are needed because stock moves and serial updates refer to the saved sale's Id.
    /// </summary>
    public static async Task<Sale> CreateAsync(AppDbContext db, SaleInput input, Actor actor)
    {
        var (items, calc, result, billing, shop) = await PriceAsync(db, input.Lines, input.BillDiscount, input.IsInterState, actor);

        if (!billing.AllowNegativeStock)
        {
            // Lines of one item are summed first, so two lines of 3 against a stock of 5 fail.
            foreach (var group in input.Lines.GroupBy(l => l.ItemId))
            {
                var item = items[group.Key];
                var need = group.Sum(l => l.Qty);
                if (item.Stock < need)
                    throw new AppException($"Only {item.Stock:0.###} {item.Unit} of {item.Name} in stock.");
            }
        }

        // No payment row at all means the default payment mode (cash instead of credit) up to the total.
        var payments = input.Payments.Where(p => p.Amount > 0).ToList();
        // A configured default of Credit is replaced by Cash, so a bill with no payments never
        // becomes credit by default.
        if (payments.Count == 0)
            payments.Add(new PaymentInput
            {
                Mode = billing.DefaultPaymentMode == CreditMode ? "Cash" : billing.DefaultPaymentMode,
                Amount = result.NetTotal,
            });
        var pointsPay = payments.Where(p => p.Mode == PointsMode).Sum(p => p.Amount);
        // Tendered counts every mode but Credit, including Points. A net of 950 paid with 1000
        // cash gives change 50; 1000 by card alone also gives change 50, but cash is 0, so it is
        // refused.
        var tendered = payments.Where(p => p.Mode != CreditMode).Sum(p => p.Amount);
        var due = Math.Max(0, result.NetTotal - tendered);
        var change = Math.Max(0, tendered - result.NetTotal);
        if (change > 0 && payments.Where(p => p.Mode == "Cash").Sum(p => p.Amount) < change)
            throw new AppException("Card / UPI amounts cannot be more than the bill. Only cash can give change.");

        await using var tx = await db.Database.BeginTransactionAsync();

        // Customer (found by id or phone, created on the spot, or walk-in).
        Customer? customer = null;
        // An id that finds no row leaves customer null. A phone matching nobody creates a customer
        // only when a name is given too, saved at once for its Id; otherwise the bill keeps the
        // typed details with no account.
        if (input.CustomerId is > 0) customer = await db.Customers.FindAsync(input.CustomerId.Value);
        else if (!string.IsNullOrWhiteSpace(input.CustomerPhone))
        {
            var phone = input.CustomerPhone.Trim();
            customer = await db.Customers.FirstOrDefaultAsync(c => c.Phone == phone);
            if (customer is null && !string.IsNullOrWhiteSpace(input.CustomerName))
            {
                customer = new Customer
                {
                    Name = input.CustomerName.Trim(),
                    Phone = phone,
                    TaxNumber = input.CustomerTaxNumber,
                    Address = input.CustomerAddress,
                };
                db.Customers.Add(customer);
                await db.SaveChangesAsync();
            }
        }
        // A customer named exactly "Walk-in Customer" counts as no account, so it can take no
        // credit and no points.
        var member = customer is not null && customer.Name != "Walk-in Customer";
        if (due > 0 && !member)
            throw new AppException("Select a customer (or enter name and phone) to give credit.");

        // Loyalty points: redeem first (paid as the "Points" row), then earn on what was actually paid.
        var loyalty = billing.Loyalty;
        int redeemed = 0, earned = 0;
        if (pointsPay > 0)
        {
            if (!loyalty.Enabled || loyalty.PointValue <= 0) throw new AppException("Loyalty points are turned off in Settings.");
            if (!member) throw new AppException("Select the customer whose points are being redeemed.");
            // Points needed round up: 25 at 0.5 per point is 50 points, and 25.2 needs 51. The
            // minimum is checked against the customer's whole balance.
            redeemed = (int)Math.Ceiling(pointsPay / loyalty.PointValue);
            if (redeemed > customer!.Points) throw new AppException($"{customer.Name} has only {customer.Points} points.");
            if (customer.Points < loyalty.MinRedeemPoints)
                throw new AppException($"Points can be redeemed from {loyalty.MinRedeemPoints} points.");
        }
        // The part paid by points earns nothing: a net of 1000 with 100 by points at 100 spend per
        // point earns 9.
        if (loyalty.Enabled && member && loyalty.SpendPerPoint > 0)
            earned = (int)Math.Floor(Math.Max(0, result.NetTotal - pointsPay) / loyalty.SpendPerPoint);

        // Paid is capped at the net total because change is kept in its own field; Due is what is
        // still unpaid.
        var sale = new Sale
        {
            Kind = SaleKind.Invoice,
            Date = DateTime.Now,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? input.CustomerName?.Trim(),
            CustomerPhone = customer?.Phone ?? input.CustomerPhone?.Trim(),
            CustomerTaxNumber = input.CustomerTaxNumber ?? customer?.TaxNumber,
            CustomerAddress = input.CustomerAddress ?? customer?.Address,
            IsInterState = input.IsInterState,
            SubTotal = result.SubTotal,
            LineDiscount = result.LineDiscount,
            BillDiscount = result.BillDiscount,
            Taxable = result.Taxable,
            TaxTotal = result.Tax,
            Cgst = result.Cgst,
            Sgst = result.Sgst,
            Igst = result.Igst,
            RoundOff = result.RoundOff,
            NetTotal = result.NetTotal,
            MrpTotal = result.MrpTotal,
            Paid = Math.Min(tendered, result.NetTotal),
            Change = change,
            Due = due,
            UserId = actor.UserId,
            UserName = actor.UserName,
            Notes = input.Notes,
            Counter = actor.Counter,
            QuotationId = input.QuotationId,
            PointsEarned = earned,
            PointsRedeemed = redeemed,
        };
        sale.BillNo = await Numbering.NextAsync(db, billing.BillPrefix, "sale",
            billing.ResetEveryYear, sale.Date, shop.FinancialYearStartMonth);

        for (var n = 0; n < input.Lines.Count; n++)
        {
            var l = input.Lines[n];
            // calc[n] belongs to input line n because PriceAsync built one entry per line, in
            // order.
            var c = calc[n];
            var item = items[l.ItemId];
            sale.Lines.Add(new SaleLine
            {
                ItemId = item.Id,
                ItemName = item.Name,
                Barcode = item.Barcode,
                Hsn = item.Hsn,
                Unit = item.Unit,
                Qty = l.Qty,
                Mrp = item.Mrp,
                Rate = l.Rate,
                DiscountPct = l.DiscountPct,
                DiscountAmount = c.LineDiscount + c.BillDiscountShare,
                TaxRate = c.TaxRate,
                Taxable = c.Taxable,
                TaxAmount = c.Tax,
                Total = c.Total,
                PurchasePrice = item.PurchasePrice,
                SerialNo = l.SerialNo?.Trim().ToUpperInvariant(),
                WarrantyMonths = item.WarrantyMonths,
                Size = item.Size,
                Color = item.Color,
            });
        }

        // Non-credit rows are stored as given, a negative cash row records change, and a Credit
        // row holds the due, so the rows always add up to the net total.
        foreach (var p in payments.Where(p => p.Mode != CreditMode))
            sale.Payments.Add(new SalePayment
            {
                Mode = p.Mode,
                Amount = p.Amount,
                Reference = p.Mode == PointsMode ? $"{redeemed} pts" : p.Reference,
            });
        if (change > 0) sale.Payments.Add(new SalePayment { Mode = "Cash", Amount = -change, Reference = "Change" });
        if (due > 0) sale.Payments.Add(new SalePayment { Mode = CreditMode, Amount = due });

        db.Sales.Add(sale);
        // This first save gives sale.Id for the stock moves, serial updates and quotation link.
        await db.SaveChangesAsync();

        // Stock out, serials sold, customer account.
        var serialNos = sale.Lines.Where(l => items[l.ItemId].TrackSerial && l.SerialNo is not null)
            .Select(l => l.SerialNo!).ToList();
        // One query matches either serial column, since the scanned code may be either number.
        var serialRows = serialNos.Count == 0
            ? new List<ItemSerial>()
            : await db.ItemSerials.Where(s => serialNos.Contains(s.SerialNo) || (s.SerialNo2 != null && serialNos.Contains(s.SerialNo2))).ToListAsync();

        foreach (var line in sale.Lines)
        {
            var item = items[line.ItemId];
            // Stock moves before the serial checks. If a check throws, the transaction is disposed
            // without commit and the saved sale is rolled back as well.
            Stock.Move(db, item, -line.Qty, StockMoveKind.Sale, sale.Id, sale.BillNo, actor.UserName);
            if (!item.TrackSerial) continue;
            // The scanned code is compared whole against either serial column.
            var serial = serialRows.FirstOrDefault(s => s.ItemId == item.Id && (s.SerialNo == line.SerialNo || s.SerialNo2 == line.SerialNo));
            if (serial is null)
                throw new AppException($"IMEI / serial {line.SerialNo} is not in stock for {item.Name}. Add it through a purchase first.");
            if (serial.Status == SerialStatus.Sold)
                throw new AppException($"IMEI / serial {line.SerialNo} was already sold.");
            serial.Status = SerialStatus.Sold;
            serial.SaleId = sale.Id;
            // The serial is rewritten to the combined "first / second" form, which FirstSerial
            // splits again on return or cancel.
            line.SerialNo = serial.SerialNo2 is null ? serial.SerialNo : $"{serial.SerialNo} / {serial.SerialNo2}";
        }

        if (customer is not null && due > 0) customer.Balance += due;
        if (member && (earned != 0 || redeemed != 0))
        {
            // The balance changes by earned minus redeemed, and the bill records the result.
            customer!.Points += earned - redeemed;
            sale.PointsBalance = customer.Points;
        }
        if (input.HeldBillId is > 0)
            await db.HeldBills.Where(h => h.Id == input.HeldBillId).ExecuteDeleteAsync();
        // The quotation is linked only while it is still Open; otherwise the sale keeps
        // QuotationId and the quote is left as is.
        if (input.QuotationId is > 0)
        {
            var q = await db.Quotations.FindAsync(input.QuotationId.Value);
            if (q is not null && q.Status == QuoteStatus.Open)
            {
                q.Status = QuoteStatus.Converted;
                q.SaleId = sale.Id;
                q.SaleNo = sale.BillNo;
            }
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return sale;
    }

    /// <summary>
    /// Amounts on each return line are taken in proportion from the original line, not re-priced,
    /// and each request is bounded by what earlier completed returns left.
    /// </summary>
    public static async Task<Sale> CreateReturnAsync(AppDbContext db, int saleId, ReturnInput input, Actor actor)
    {
        var original = await db.Sales.Include(s => s.Lines).FirstOrDefaultAsync(s => s.Id == saleId)
            ?? throw new AppException("Bill not found.", 404);
        if (original.Kind != SaleKind.Invoice || original.Status != DocStatus.Completed)
            throw new AppException("Only a completed bill can be returned.");
        var wanted = input.Lines.Where(l => l.Qty > 0).ToList();
        if (wanted.Count == 0) throw new AppException("Choose the items and quantities being returned.");

        var billing = await SettingsStore.GetAsync<BillingSettings>(db, "billing");
        var shop = await SettingsStore.GetAsync<ShopSettings>(db, "shop");

        // How much of each line was already returned before.
        var earlier = await db.Sales
            .Where(s => s.OriginalSaleId == saleId && s.Kind == SaleKind.Return && s.Status == DocStatus.Completed)
            .SelectMany(s => s.Lines).ToListAsync();

        await using var tx = await db.Database.BeginTransactionAsync();
        var ret = new Sale
        {
            Kind = SaleKind.Return,
            OriginalSaleId = original.Id,
            Date = DateTime.Now,
            CustomerId = original.CustomerId,
            CustomerName = original.CustomerName,
            CustomerPhone = original.CustomerPhone,
            CustomerTaxNumber = original.CustomerTaxNumber,
            CustomerAddress = original.CustomerAddress,
            IsInterState = original.IsInterState,
            UserId = actor.UserId,
            UserName = actor.UserName,
            Notes = input.Notes ?? $"Return against {original.BillNo}",
            Counter = actor.Counter,
        };
        ret.BillNo = await Numbering.NextAsync(db, billing.ReturnPrefix, "return",
            billing.ResetEveryYear, ret.Date, shop.FinancialYearStartMonth);

        foreach (var w in wanted)
        {
            var ol = original.Lines.FirstOrDefault(l => l.Id == w.SaleLineId)
                ?? throw new AppException("A returned line does not belong to this bill.");
            // Earlier returns, and the lines already taken into this one, carry no line id: they are
            // matched by item, serial, rate and discount, so lines alike in those share what is left
            // of their quantities.
            bool Alike(SaleLine e) => e.ItemId == ol.ItemId && e.SerialNo == ol.SerialNo && e.Rate == ol.Rate && e.DiscountPct == ol.DiscountPct;
            // A line of 3 with 1 returned earlier leaves min(3, 3 − 1) = 2, so asking for 3 is
            // refused. Lines already added to this return count too, so repeating a line cannot
            // exceed what is left.
            var alreadyReturned = earlier.Concat(ret.Lines).Where(Alike).Sum(e => e.Qty);
            var left = Math.Min(ol.Qty, original.Lines.Where(Alike).Sum(l => l.Qty) - alreadyReturned);
            if (w.Qty > left)
                throw new AppException($"Only {left:0.###} of {ol.ItemName} can still be returned.");

            // Values of the original line in proportion to the quantity returned.
            var factor = w.Qty / ol.Qty;
            ret.Lines.Add(new SaleLine
            {
                ItemId = ol.ItemId,
                ItemName = ol.ItemName,
                Barcode = ol.Barcode,
                Hsn = ol.Hsn,
                Unit = ol.Unit,
                Qty = w.Qty,
                Mrp = ol.Mrp,
                Rate = ol.Rate,
                DiscountPct = ol.DiscountPct,
                DiscountAmount = BillingCalculator.R2(ol.DiscountAmount * factor),
                TaxRate = ol.TaxRate,
                Taxable = BillingCalculator.R2(ol.Taxable * factor),
                TaxAmount = BillingCalculator.R2(ol.TaxAmount * factor),
                Total = BillingCalculator.R2(ol.Total * factor),
                PurchasePrice = ol.PurchasePrice,
                SerialNo = ol.SerialNo,
                WarrantyMonths = ol.WarrantyMonths,
                Size = ol.Size,
                Color = ol.Color,
            });
        }

        // The original bill-discount share already sits in each line's DiscountAmount, so the
        // return's LineDiscount carries it and BillDiscount stays unset.
        ret.SubTotal = BillingCalculator.R2(ret.Lines.Sum(l => l.Qty * l.Rate));
        ret.LineDiscount = ret.Lines.Sum(l => l.DiscountAmount);
        ret.Taxable = ret.Lines.Sum(l => l.Taxable);
        ret.TaxTotal = ret.Lines.Sum(l => l.TaxAmount);
        // The split follows the original bill: SGST takes whatever CGST leaves, so the two always
        // add up to TaxTotal. An original with no CGST, SGST or IGST leaves all three at zero.
        if (original.Cgst + original.Sgst > 0)
        {
            ret.Cgst = BillingCalculator.R2(ret.TaxTotal / 2);
            ret.Sgst = ret.TaxTotal - ret.Cgst;
        }
        else if (original.Igst > 0) ret.Igst = ret.TaxTotal;
        var total = ret.Lines.Sum(l => l.Total);
        // With round-off on, 249.60 becomes 250 and RoundOff holds 0.40.
        ret.NetTotal = billing.RoundOff ? Math.Round(total, 0, MidpointRounding.AwayFromZero) : total;
        ret.RoundOff = ret.NetTotal - total;
        // A line with no MRP counts at its rate.
        ret.MrpTotal = BillingCalculator.R2(ret.Lines.Sum(l => (l.Mrp > 0 ? l.Mrp : l.Rate) * l.Qty));
        ret.Paid = ret.NetTotal;

        var customer = original.CustomerId is > 0 ? await db.Customers.FindAsync(original.CustomerId.Value) : null;
        // "Adjust" takes the return off the customer's balance; refunding in cash leaves the balance alone.
        if (input.RefundMode == "Adjust")
        {
            if (customer is null) throw new AppException("This bill has no customer account to adjust. Refund in cash instead.");
            customer.Balance -= ret.NetTotal;
            ret.Payments.Add(new SalePayment { Mode = "Adjust", Amount = ret.NetTotal, Reference = "Credit note" });
        }
        else
            ret.Payments.Add(new SalePayment { Mode = input.RefundMode, Amount = ret.NetTotal, Reference = "Refund" });

        // Points earned on the bill come back in proportion to what was returned.
        if (customer is not null && original.PointsEarned > 0 && original.NetTotal > 0)
        {
            // Earning 10 points on 1000 and returning 250 removes 2.5, rounded to 3, but never
            // more than the customer now holds. The negative PointsEarned is what lets CancelAsync
            // give the points back.
            var removed = (int)Math.Round(original.PointsEarned * ret.NetTotal / original.NetTotal, MidpointRounding.AwayFromZero);
            removed = Math.Min(customer.Points, removed);
            customer.Points -= removed;
            ret.PointsEarned = -removed;
            ret.PointsBalance = customer.Points;
        }

        db.Sales.Add(ret);
        // Saved first so the stock moves below can refer to ret.Id.
        await db.SaveChangesAsync();

        var (items, serialRows) = await LoadForLinesAsync(db, ret.Lines);
        foreach (var line in ret.Lines)
        {
            if (!items.TryGetValue(line.ItemId, out var item)) continue;
            Stock.Move(db, item, line.Qty, StockMoveKind.SaleReturn, ret.Id, ret.BillNo, actor.UserName);
            // Serial rows are keyed by the first serial, matching the combined form written by
            // CreateAsync.
            if (item.TrackSerial && serialRows.TryGetValue(FirstSerial(line.SerialNo), out var sr))
            {
                sr.Status = SerialStatus.InStock; // back on the shelf
                sr.SaleId = null;
            }
        }

        Audit.Log(db, actor, "Sales return", ret.BillNo, $"Against {original.BillNo} · {ret.NetTotal:0.00} refunded by {input.RefundMode}");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return ret;
    }

    /// <summary>
    /// Only non-User roles may cancel. An invoice with completed returns must wait until those
    /// returns are cancelled first.
    /// </summary>
    public static async Task CancelAsync(AppDbContext db, int saleId, string? reason, Actor actor)
    {
        if (actor.Role == UserRole.User) throw new AppException("Only an admin can cancel a bill.", 403);
        var sale = await db.Sales.Include(s => s.Lines).FirstOrDefaultAsync(s => s.Id == saleId)
            ?? throw new AppException("Bill not found.", 404);
        if (sale.Status == DocStatus.Cancelled) throw new AppException("This bill is already cancelled.");
        if (sale.Kind == SaleKind.Invoice &&
            await db.Sales.AnyAsync(s => s.OriginalSaleId == saleId && s.Status == DocStatus.Completed))
            throw new AppException("This bill has returns. Cancel the returns first.");

        await using var tx = await db.Database.BeginTransactionAsync();
        // Undo what the bill did: a sale took stock out, a return put it back in.
        var sign = sale.Kind == SaleKind.Invoice ? 1 : -1;
        var (items, serialRows) = await LoadForLinesAsync(db, sale.Lines);
        foreach (var line in sale.Lines)
        {
            if (!items.TryGetValue(line.ItemId, out var item)) continue;
            Stock.Move(db, item, sign * line.Qty, StockMoveKind.SaleCancel, sale.Id, sale.BillNo, actor.UserName, reason);
            // A line without a serial, or whose serial row is gone, only gets the stock move.
            if (!item.TrackSerial || line.SerialNo is null || !serialRows.TryGetValue(FirstSerial(line.SerialNo), out var serial)) continue;
            serial.Status = sale.Kind == SaleKind.Invoice ? SerialStatus.InStock : SerialStatus.Sold;
            serial.SaleId = sale.Kind == SaleKind.Invoice ? null : sale.OriginalSaleId;
        }

        if (sale.CustomerId is > 0)
        {
            var customer = await db.Customers.FindAsync(sale.CustomerId.Value);
            // An invoice's due comes off the balance, while a return changes the balance only when
            // it was settled by Adjust. A return's PointsEarned is negative, so cancelling one
            // with −3 adds 3 points, and points never drop below zero.
            if (customer is not null)
            {
                if (sale.Kind == SaleKind.Invoice)
                    customer.Balance -= sale.Due;
                else if (await db.SalePayments.AnyAsync(p => p.SaleId == sale.Id && p.Mode == "Adjust"))
                    customer.Balance += sale.NetTotal; // undo the credit note the return wrote off
                // Points earned/redeemed on the bill come back off the balance either way.
                customer.Points = Math.Max(0, customer.Points - sale.PointsEarned + sale.PointsRedeemed);
            }
        }

        sale.Status = DocStatus.Cancelled;
        // A reason is appended to the notes; without one the notes are kept unchanged.
        sale.Notes = string.IsNullOrWhiteSpace(reason) ? sale.Notes : $"{sale.Notes} [Cancelled: {reason}]".Trim();
        Audit.Log(db, actor, sale.Kind == SaleKind.Invoice ? "Bill cancelled" : "Return cancelled",
            sale.BillNo, $"{sale.NetTotal:0.00}" + (string.IsNullOrWhiteSpace(reason) ? "" : $" · {reason}"));
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>The IMEI half of a combined "IMEI1 / IMEI2" serial column.</summary>
    private static string FirstSerial(string? serialNo) => serialNo?.Split('/')[0].Trim() ?? "";

    /// <summary>Items and serial rows behind the lines of a return or a cancelled bill.</summary>
    private static async Task<(Dictionary<int, Item> Items, Dictionary<string, ItemSerial> Serials)>
        LoadForLinesAsync(AppDbContext db, IEnumerable<SaleLine> lines)
    {
        var list = lines.ToList();
        var ids = list.Select(l => l.ItemId).Distinct().ToList();
        var items = await db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        // Combined "A / B" serials become A, so the lookup matches only the SerialNo column.
        var nos = list.Where(l => l.SerialNo is not null).Select(l => FirstSerial(l.SerialNo)).Distinct().ToList();
        // With no serial lines the query is skipped and an empty map is returned.
        var serials = nos.Count == 0 ? new()
            : await db.ItemSerials.Where(s => nos.Contains(s.SerialNo)).ToDictionaryAsync(s => s.SerialNo);
        return (items, serials);
    }
}
