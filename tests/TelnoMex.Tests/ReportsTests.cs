/*
 * Checks every report endpoint over HTTP against figures recomputed from the JSON of the documents
 * that made them. MakeAsync builds one shop through the API and keeps each created document in a
 * Shop record. The constructor shares that one task across all test instances, so the shop is
 * built once and every test awaits the same result. Shop's helpers sum lines with +1 for invoices
 * and -1 for the return. Expected net figures therefore come from the server's own data rather
 * than from typed totals. Only the ranges test changes anything, a shop setting.
 */
using System.Text.Json;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>
/// Every report route over HTTP, its figures checked against the bills of one small shop made
/// once: a cash bill at 5% and 18%, a credit bill to a registered inter-state customer with a
/// return, a credit bill to a walk-up customer, a cancelled bill, a purchase, an expense and a
/// customer receipt.
/// </summary>
public sealed class ReportsTests : IClassFixture<AppHost>
{
    private const string Gstin = "27ABCDE1234F1Z5";
    /// <summary>
    /// Guards _made, so concurrent test instances cannot each start building a shop.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Static, so the shop started by the first instance serves every later one; xUnit creates a
    /// new instance for each test.
    /// </summary>
    private static Task<Shop>? _made;
    private readonly Task<Shop> _shop;

    public ReportsTests(AppHost host)
    {
        // Inside the lock, ??= starts MakeAsync only when no task exists yet. Later instances
        // reuse that task, so the host passed to them is not used.
        lock (Gate) _shop = _made ??= MakeAsync(host);
    }

    private sealed record Shop(HttpClient Api, int Grocery, int Rice, int Soap, JsonElement Cash, JsonElement Acme,
        JsonElement Ravi, JsonElement Cancelled, JsonElement Return, JsonElement Purchase)
    {
        /// <summary>The completed invoices, in bill order.</summary>
        public JsonElement[] Sold => [Cash, Acme, Ravi];

        /// <summary>Every line of the completed invoices (+1) and of the return (-1).</summary>
        public IEnumerable<(int Sign, JsonElement Line)> Lines =>
            Sold.SelectMany(s => s.GetProperty("lines").EnumerateArray().Select(l => (1, l)))
                .Concat(Return.GetProperty("lines").EnumerateArray().Select(l => (-1, l)));

        /// <summary>
        /// Adds f over every invoice and return line, optionally for one item, with return lines
        /// subtracted. For example, soap quantity comes to 3 + 4 - 1 = 6.
        /// </summary>
        public decimal Signed(Func<JsonElement, decimal> f, int? itemId = null) =>
            Lines.Where(x => itemId == null || x.Line.GetProperty("itemId").GetInt32() == itemId).Sum(x => x.Sign * f(x.Line));

        /// <summary>
        /// Totals a bill field over the three completed invoices only, leaving out the cancelled
        /// bill and the return.
        /// </summary>
        public decimal Sum(string field) => Sold.Sum(s => D(s, field));

        /// <summary>
        /// Sums one bill's payments in one tender mode, giving zero when none match.
        /// </summary>
        public decimal Paid(JsonElement sale, string mode) =>
            sale.GetProperty("payments").EnumerateArray().Where(p => p.GetProperty("mode").GetString() == mode).Sum(p => D(p, "amount"));
    }

    private static async Task<Shop> MakeAsync(AppHost host)
    {
        // No sample items are loaded, so the reports see only the rows made below.
        var api = await host.SetupAsync(new
        {
            provider = "Sqlite", taxMode = "GST", adminUsername = "admin", adminPassword = "admin1", loadSampleItems = false,
            shop = new { name = "Test Shop", state = "Karnataka", stateCode = "29", taxNumber = "29AAAAA0000A1Z5" },
        });
        var grocery = await api.Post("api/categories", new { name = "Grocery" });
        var rice = await api.Post("api/items", new
        {
            name = "Rice", code = "RICE", hsn = "1006", unit = "Kg", taxRate = 5, purchasePrice = 40, salePrice = 50, mrp = 55,
            reorderLevel = 40, openingStock = 30, categoryId = grocery.Id(), expiryDate = DateTime.Today.AddDays(10),
        });
        // Soap has no category, so it lands in the Uncategorised row. Its expiry, 60 days out,
        // lies outside the default expiry window but inside 90 days.
        var soap = await api.Post("api/items", new
        {
            name = "Soap", code = "SOAP", hsn = "3401", taxRate = 18, purchasePrice = 20, salePrice = 30, mrp = 35,
            reorderLevel = 5, openingStock = 50, expiryDate = DateTime.Today.AddDays(60),
        });
        var acme = await api.Post("api/customers", new { name = "Acme Traders", phone = "9000000001", taxNumber = Gstin });
        var ravi = await api.Post("api/customers", new { name = "Ravi", phone = "9000000002" });
        int r = rice.Id(), s = soap.Id();

        var cash = await api.Post("api/sales", new
        {
            lines = new[] { new { itemId = r, qty = 2, rate = 50 }, new { itemId = s, qty = 3, rate = 30 } },
            payments = new[] { new { mode = "Cash", amount = 200 } },
        });
        // The bill is inter-state, so its tax is expected as IGST. Card 20 plus Credit 100 leaves
        // this customer owing netTotal - 20.
        var credit = await api.Post("api/sales", new
        {
            customerId = acme.Id(), isInterState = true, lines = new[] { new { itemId = s, qty = 4, rate = 30 } },
            payments = new[] { new { mode = "Card", amount = 20 }, new { mode = "Credit", amount = 100 } },
        });
        var raviBill = await api.Post("api/sales", new
        {
            customerId = ravi.Id(), lines = new[] { new { itemId = r, qty = 1, rate = 50 } },
            payments = new[] { new { mode = "Credit", amount = 50 } },
        });
        // This bill is cancelled, so its soap goes back to stock. It still counts in the sales
        // register and in the GSTR-1 document tally.
        var cancelled = await api.Post("api/sales", new { lines = new[] { new { itemId = s, qty = 1, rate = 30 } } });
        await api.Post($"api/sales/{cancelled.Id()}/cancel", new { reason = "test" }, 204);
        var line = credit.GetProperty("lines")[0].GetProperty("id").GetInt32();
        // Returns one unit of the credit bill's only line, the soap, with a cash refund that
        // lowers the cash drawer.
        var ret = await api.Post($"api/sales/{credit.Id()}/return", new { lines = new[] { new { saleLineId = line, qty = 1 } }, refundMode = "Cash" });
        // Ten rice lifts rice stock to 30 - 2 - 1 + 10 = 37. Paying 100 leaves a supplier balance.
        var purchase = await api.Post("api/purchases", new
        {
            supplierName = "Wholesaler", paid = 100, lines = new[] { new { itemId = r, qty = 10, rate = 40, taxRate = 5 } },
        });
        // The 25 expense and the 20 receipt below move the cash closing by +20 - 25 and net profit
        // by -25.
        await api.Post("api/expenses", new { category = "Tea", amount = 25, mode = "Cash" });
        await api.Post($"api/customers/{ravi.Id()}/receive", new { amount = 20, mode = "Cash" });
        return new Shop(api, grocery.Id(), r, s, cash, credit, raviBill, cancelled, ret, purchase);
    }

    /// <summary>
    /// Every Get awaits the shared shop first, so no report is read before all documents exist.
    /// </summary>
    private async Task<JsonElement> Get(string url) => await (await _shop).Api.Get("api/reports/" + url);

    private static decimal D(JsonElement e, string name) => e.GetProperty(name).GetDecimal();
    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString() ?? "";
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Per line, this is taxable value less purchase price times quantity; summed with Signed it
    /// gives the expected profit.
    /// </summary>
    private static decimal Cost(JsonElement l) => D(l, "taxable") - D(l, "purchasePrice") * D(l, "qty");
    /// <summary>
    /// Finds the single row whose field equals value. Numeric fields compare as decimals, so "18"
    /// matches 18.0, and other fields compare by their text. Fails when zero rows or several rows
    /// match.
    /// </summary>
    private static JsonElement Row(JsonElement rows, string field, string value) =>
        rows.EnumerateArray().Single(x => x.GetProperty(field) is var v && (v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal() == decimal.Parse(value) : v.ToString() == value));

    [Fact]
    public async Task Summary_nets_returns_leaves_out_the_cancelled_bill_and_balances_the_cash_drawer()
    {
        var shop = await _shop;
        var sum = await Get("summary");
        // Three completed invoices; the cancelled bill is not counted.
        Assert.Equal(3, sum.GetProperty("bills").GetInt32());
        Assert.Equal(1, sum.GetProperty("returns").GetInt32());
        Assert.Equal(shop.Sum("netTotal"), D(sum, "salesTotal"));
        // netSales and tax subtract the return from the invoices, while salesTotal stays gross.
        Assert.Equal(shop.Sum("netTotal") - D(shop.Return, "netTotal"), D(sum, "netSales"));
        Assert.Equal(shop.Sum("taxTotal") - D(shop.Return, "taxTotal"), D(sum, "tax"));
        Assert.Equal(shop.Sum("due"), D(sum, "due"));
        // Rounded to two places away from zero, because the report figure is compared exactly.
        var profit = R2(shop.Signed(Cost));
        Assert.Equal(profit, D(sum, "grossProfit"));
        Assert.Equal(profit - 25, D(sum, "netProfit"));
        Assert.Equal(D(shop.Purchase, "netTotal"), D(sum, "purchases"));
        Assert.Equal(20m, D(sum, "customerReceipts"));
        Assert.Equal(20m, D(Row(sum.GetProperty("modes"), "mode", "Card"), "amount"));
        // Cash taken on bills less the cash refund, plus the receipt, less the expense.
        var cashSales = shop.Sold.Sum(b => shop.Paid(b, "Cash")) - shop.Paid(shop.Return, "Cash");
        Assert.Equal(cashSales, D(sum.GetProperty("cash"), "cashSales"));
        Assert.Equal(cashSales + 20 - 25, D(sum.GetProperty("cash"), "closing"));

        var yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        // A range ending yesterday excludes every bill, since all were made today.
        Assert.Equal(0, (await Get($"summary?from={yesterday}&to={yesterday}")).GetProperty("bills").GetInt32());
    }

    [Fact]
    public async Task Daily_walks_the_last_thirty_days_and_puts_the_bills_on_today()
    {
        var shop = await _shop;
        var days = (await Get("daily")).EnumerateArray().ToList();
        // The 30 rows end on today, and the earlier days hold no bills because the shop was made
        // in this run.
        Assert.Equal(30, days.Count);
        Assert.All(days.SkipLast(1), d => Assert.Equal(0, d.GetProperty("count").GetInt32()));
        var today = days[^1];
        Assert.Equal(DateTime.Today, today.GetProperty("day").GetDateTime().Date);
        Assert.Equal(3, today.GetProperty("count").GetInt32());
        Assert.Equal(shop.Sum("netTotal"), D(today, "salesAmt"));
        Assert.Equal(20m, D(today, "cardAmt"));
        Assert.Equal(shop.Sum("netTotal") - D(shop.Return, "netTotal"), D(today, "netAmt"));
        Assert.Equal(shop.Sum("taxTotal") - D(shop.Return, "taxTotal"), D(today, "vatAmt"));
        Assert.Equal(R2(shop.Signed(Cost)), D(today, "profit"));
    }

    [Fact]
    public async Task Items_and_item_wise_total_each_item_and_filter_by_category()
    {
        var shop = await _shop;
        var items = await Get("items");
        var soap = Row(items, "item", "Soap");
        // The quantity nets the return: 3 on the cash bill plus 4 on the credit bill, less 1
        // returned.
        Assert.Equal(3 + 4 - 1, D(soap, "qty"));
        Assert.Equal(shop.Signed(l => D(l, "total"), shop.Soap), D(soap, "sales"));
        Assert.Equal(shop.Signed(l => D(l, "taxAmount"), shop.Soap), D(soap, "tax"));
        // Profit here starts from the line total, unlike Cost, which starts from taxable value.
        Assert.Equal(shop.Signed(l => D(l, "total") - D(l, "purchasePrice") * D(l, "qty"), shop.Soap), D(soap, "profit"));
        // Only rice carries the Grocery category.
        Assert.Equal(["Rice"], (await Get($"items?categoryId={shop.Grocery}")).EnumerateArray().Select(x => S(x, "item")));

        var wise = await Get("item-wise");
        var rice = Row(wise, "itemName", "Rice");
        Assert.Equal(3m, D(rice, "qty"));
        Assert.Equal(shop.Signed(l => D(l, "total"), shop.Rice), D(rice, "amount"));
        Assert.Equal("Grocery", S(rice, "categoryName"));
        // 37 = 30 opening - 3 sold + 10 purchased.
        Assert.Equal(30 - 3 + 10, D(rice, "currentStock"));
        var soapWise = Row(wise, "itemName", "Soap");
        Assert.Equal((3 + 4 - 1, D(soap, "sales"), D(soap, "profit")), (D(soapWise, "qty"), D(soapWise, "amount"), D(soapWise, "itemProfit")));
        Assert.Equal([shop.Rice], (await Get($"item-wise?categoryId={shop.Grocery}")).EnumerateArray().Select(x => x.GetProperty("itemId").GetInt32()));
    }

    [Fact]
    public async Task Categories_group_sales_by_item_category()
    {
        var shop = await _shop;
        var cats = await Get("categories");
        var grocery = Row(cats, "category", "Grocery");
        Assert.Equal(shop.Signed(l => D(l, "total"), shop.Rice), D(grocery, "amount"));
        Assert.Equal(R2(shop.Signed(Cost, shop.Rice)), D(grocery, "profit"));
        // Soap has no category, so it is grouped under Uncategorised.
        var none = Row(cats, "category", "Uncategorised");
        Assert.Equal(3 + 4 - 1, D(none, "qty"));
        Assert.Equal(shop.Signed(l => D(l, "total"), shop.Soap), D(none, "amount"));
    }

    [Fact]
    public async Task Tax_and_gst_summary_split_tax_by_rate_and_state()
    {
        var shop = await _shop;
        var tax = await Get("tax");
        var at18 = Row(tax.GetProperty("byRate"), "rate", "18");
        Assert.Equal(shop.Signed(l => D(l, "taxable"), shop.Soap), D(at18, "taxable"));
        // All 18% IGST comes from the inter-state bill, less its return.
        Assert.Equal(D(shop.Acme, "taxTotal") - D(shop.Return, "taxTotal"), D(at18, "igst"));
        var riceTax = shop.Signed(l => D(l, "taxAmount"), shop.Rice);
        var at5 = Row(tax.GetProperty("byRate"), "rate", "5");
        Assert.Equal(riceTax, D(at5, "tax"));
        // Rice was sold only in-state, so its tax goes half, rounded, to CGST, with no IGST.
        Assert.Equal((R2(riceTax / 2), 0m), (D(at5, "cgst"), D(at5, "igst")));
        Assert.Equal(3m, D(Row(tax.GetProperty("byHsn"), "hsn", "1006"), "qty"));

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var total = (await Get($"gst-summary?from={today}&to={today}")).GetProperty("total");
        Assert.Equal(3, total.GetProperty("count").GetInt32());
        Assert.Equal(shop.Sum("cgst"), D(total, "cgst"));
        Assert.Equal(shop.Sum("igst"), D(total, "igst"));
        Assert.Equal(shop.Sum("taxTotal"), D(total, "gstTotal"));
        Assert.Equal(shop.Sum("netTotal"), D(total, "grandTotal"));
    }

    [Fact]
    public async Task Gstr1_files_b2b_by_gstin_b2cs_by_rate_the_credit_note_and_hsn()
    {
        var shop = await _shop;
        var g = await Get("gstr1");
        Assert.Equal(("29", "29AAAAA0000A1Z5"), (S(g, "state"), S(g, "gstin")));
        var b2b = Assert.Single(g.GetProperty("b2b").EnumerateArray());
        // The test expects place of supply 27, the leading digits of the customer's tax number,
        // against the shop's own 29.
        Assert.Equal((Gstin, S(shop.Acme, "billNo"), "27"), (S(b2b, "gstin"), S(b2b, "invoiceNo"), S(b2b, "pos")));
        Assert.Equal(D(shop.Acme, "taxable"), D(b2b.GetProperty("amounts"), "taxable"));
        Assert.Equal(D(shop.Acme, "taxTotal"), D(b2b.GetProperty("amounts"), "igst"));

        var b2cs = g.GetProperty("b2cs");
        // The unregistered sales are in-state, so every B2CS row carries the shop's state code.
        Assert.All(b2cs.EnumerateArray(), x => Assert.Equal("29", S(x, "pos")));
        var rice5 = Row(b2cs, "rate", "5");
        Assert.Equal(shop.Signed(l => D(l, "taxable"), shop.Rice), D(rice5, "taxable"));
        Assert.Equal(shop.Signed(l => D(l, "taxAmount"), shop.Rice), D(rice5, "cgst") + D(rice5, "sgst"));
        var soapLine = shop.Cash.GetProperty("lines").EnumerateArray().Single(l => l.GetProperty("itemId").GetInt32() == shop.Soap);
        // The 18% B2CS row holds only the cash bill's soap, because the inter-state soap is filed
        // as B2B.
        Assert.Equal(D(soapLine, "taxable"), D(Row(b2cs, "rate", "18"), "taxable"));

        var note = Assert.Single(g.GetProperty("cdnr").EnumerateArray());
        Assert.Equal((S(shop.Return, "billNo"), S(shop.Acme, "billNo")), (S(note, "noteNo"), S(note, "originalInvoiceNo")));
        Assert.Equal(D(shop.Return, "taxTotal"), D(note.GetProperty("amounts"), "igst"));

        var hsn = Row(g.GetProperty("hsn"), "hsn", "3401");
        Assert.Equal(3 + 4 - 1, D(hsn, "qty"));
        // For HSN 3401, soap, IGST is the inter-state tax net of the return, and CGST plus SGST is
        // the cash bill's soap tax.
        Assert.Equal(D(shop.Acme, "taxTotal") - D(shop.Return, "taxTotal"), D(hsn, "igst"));
        Assert.Equal(D(soapLine, "taxAmount"), D(hsn, "cgst") + D(hsn, "sgst"));

        var docs = g.GetProperty("docs");
        var invoices = Row(docs, "nature", "Invoices for outward supply");
        // Four invoices were numbered, one of them cancelled.
        Assert.Equal((4, 1), (invoices.GetProperty("total").GetInt32(), invoices.GetProperty("cancelled").GetInt32()));
        Assert.Equal(1, Row(docs, "nature", "Credit notes").GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Sales_register_lists_every_invoice_with_its_tax_and_tender()
    {
        var shop = await _shop;
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var text = await (await shop.Api.GetAsync($"api/reports/sales-register-excel?from={today}&to={today}")).Content.ReadAsStringAsync();
        // Rows split on CRLF and then on commas. This works only because no field in this shop
        // contains a comma.
        var rows = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(',')).ToList();
        Assert.Equal("Invoice,Date,Customer,GSTIN,Taxable,Tax,Tax(18%),Tax(12%),Tax(5%),Total,Cash,Credit (A/R)", string.Join(",", rows[0]));
        // No status filter: the cancelled bill is listed too; the return is not an invoice.
        Assert.Equal(shop.Sold.Append(shop.Cancelled).Select(b => S(b, "billNo")).Order(), rows.Skip(1).Select(r => r[0]).Order());
        string[] Of(JsonElement bill) => rows.Single(r => r[0] == S(bill, "billNo"));
        var acme = Of(shop.Acme);
        // The name and GSTIN columns come quoted.
        Assert.Equal(["\"Acme Traders\"", $"\"{Gstin}\""], acme[2..4]);
        // Columns 4, 5, 6, 8, 10 and 11 are Taxable, Tax, Tax(18%), Tax(5%), Cash and Credit. The
        // inter-state bill is all 18% tax with no cash, and its credit equals its due.
        Assert.Equal([D(shop.Acme, "taxable"), D(shop.Acme, "taxTotal"), D(shop.Acme, "taxTotal"), 0m, 0m, D(shop.Acme, "due")],
            new[] { 4, 5, 6, 8, 10, 11 }.Select(i => decimal.Parse(acme[i], System.Globalization.CultureInfo.InvariantCulture)));
        var cash = Of(shop.Cash);
        var riceTax = shop.Cash.GetProperty("lines").EnumerateArray().Where(l => l.GetProperty("itemId").GetInt32() == shop.Rice).Sum(l => D(l, "taxAmount"));
        // On the cash bill, Tax(5%) holds only the rice tax, and nothing goes to credit.
        Assert.Equal([riceTax, shop.Paid(shop.Cash, "Cash"), 0m],
            new[] { 8, 10, 11 }.Select(i => decimal.Parse(cash[i], System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public async Task Stock_and_low_stock_value_the_shelf_and_flag_items_at_their_reorder_level()
    {
        var shop = await _shop;
        var stock = await Get("stock");
        var rice = Row(stock.GetProperty("rows"), "name", "Rice");
        Assert.Equal(30 - 3 + 10, D(rice, "stock"));
        // 37 is below rice's reorder level of 40, so rice is flagged low.
        Assert.True(rice.GetProperty("low").GetBoolean());
        Assert.Equal(R2(D(rice, "stock") * D(rice, "costRate")), D(rice, "costValue"));
        // The cancelled bill and the return put their soap back.
        Assert.Equal(50 - 3 - 4 + 1, D(Row(stock.GetProperty("rows"), "name", "Soap"), "stock"));
        // The total is the plain sum of each row's cost value.
        Assert.Equal(stock.GetProperty("rows").EnumerateArray().Sum(r => D(r, "costValue")), D(stock, "totalCostValue"));
        var low = await Get("stock?lowOnly=true");
        Assert.Equal(["Rice"], low.GetProperty("rows").EnumerateArray().Select(r => S(r, "name")));

        var shortage = Assert.Single((await Get("low-stock")).EnumerateArray());
        // The shortage is reorder level minus stock, 40 - 37 = 3. Soap, at 44, is above its level
        // of 5.
        Assert.Equal((shop.Rice, 40m - 37m), (shortage.GetProperty("itemId").GetInt32(), D(shortage, "shortage")));
    }

    [Fact]
    public async Task Dues_and_receivables_show_what_customers_owe_and_what_the_shop_owes()
    {
        var shop = await _shop;
        var dues = await Get("dues");
        var acme = Row(dues.GetProperty("customers"), "name", "Acme Traders");
        // This customer's credit is its net total less the 20 paid by card; no receipt was taken
        // from it.
        Assert.Equal((D(shop.Acme, "netTotal") - 20, 0m, Gstin), (D(acme, "credit"), D(acme, "settled"), S(acme, "gstin")));
        var ravi = Row(dues.GetProperty("customers"), "name", "Ravi");
        // The walk-up customer owes the whole bill, and the 20 receipt settles part of it.
        Assert.Equal((D(shop.Ravi, "netTotal"), 20m, D(shop.Ravi, "netTotal") - 20), (D(ravi, "credit"), D(ravi, "settled"), D(ravi, "balance")));
        Assert.Equal(S(shop.Ravi, "billNo"), S(Assert.Single(ravi.GetProperty("lines").EnumerateArray()), "invoice"));
        Assert.Equal(D(acme, "balance") + D(ravi, "balance"), D(dues, "totalOutstanding"));

        var rp = await Get("receivables-payables");
        // Receivables are the invoices' dues less the 20 received.
        Assert.Equal(shop.Sum("due") - 20, D(rp, "totalReceivables"));
        var supplier = Assert.Single(rp.GetProperty("payables").EnumerateArray());
        Assert.Equal(D(shop.Purchase, "netTotal") - D(shop.Purchase, "paid"), D(supplier, "balance"));
    }

    [Fact]
    public async Task Cashiers_and_sales_by_user_credit_each_bill_to_its_user()
    {
        var shop = await _shop;
        var row = Assert.Single((await Get("cashiers")).GetProperty("rows").EnumerateArray());
        // Admin made every bill, so there is exactly one row.
        Assert.Equal(("admin", 3, 1), (S(row, "cashier"), row.GetProperty("invoices").GetInt32(), row.GetProperty("returns").GetInt32()));
        Assert.Equal(shop.Signed(l => D(l, "total")), D(row, "net"));
        Assert.Equal(shop.Signed(l => D(l, "taxAmount")), D(row, "tax"));
        // The average is the sum of line totals over the three invoices, with the return left out.
        Assert.Equal(R2(shop.Sold.Sum(b => b.GetProperty("lines").EnumerateArray().Sum(l => D(l, "total"))) / 3), D(row, "avgInvoice"));

        var user = Assert.Single((await Get("sales-by-user")).EnumerateArray());
        Assert.Equal(("admin", 3), (S(user, "userName"), user.GetProperty("count").GetInt32()));
        Assert.Equal((shop.Sum("netTotal"), 20m), (D(user, "sales"), D(user, "card")));
    }

    [Fact]
    public async Task Expiry_lists_items_expiring_within_the_days_asked()
    {
        var shop = await _shop;
        var soon = await Get("expiry");
        var rice = Assert.Single(soon.GetProperty("rows").EnumerateArray());
        // Rice expires in 10 days with 37 in stock, while soap, at 60 days, falls outside the
        // default window.
        Assert.Equal((shop.Rice, 10, 37m), (rice.GetProperty("itemId").GetInt32(), rice.GetProperty("daysLeft").GetInt32(), D(rice, "qty")));
        Assert.Equal(2, (await Get("expiry?days=90")).GetProperty("count").GetInt32());

        Assert.Equal([shop.Rice], (await Get("expiry-stock")).EnumerateArray().Select(e => e.Id()));
        // Widening the window to 90 days adds soap, listed after rice.
        Assert.Equal([shop.Rice, shop.Soap], (await Get("expiry-stock?days=90")).EnumerateArray().Select(e => e.Id()));
    }

    [Fact]
    public async Task Ranges_give_the_financial_year_from_the_shop_start_month()
    {
        var shop = await _shop;
        var today = DateTime.Today;
        // The default year starts in April. Before April it began the previous April; from April
        // on it begins this April.
        var start = new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        var fy = await Get("ranges");
        Assert.Equal((start.ToString("yyyy-MM-dd"), start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd")), (S(fy, "from"), S(fy, "to")));

        // This changes the shared shop's setting, and no other test reads ranges.
        await shop.Api.Put("api/settings/shop", new
        {
            name = "Test Shop", state = "Karnataka", stateCode = "29", taxNumber = "29AAAAA0000A1Z5", financialYearStartMonth = 1,
        });
        fy = await Get("ranges");
        // With a January start, the financial year is the calendar year.
        Assert.Equal(($"{today.Year}-01-01", $"{today.Year}-12-31"), (S(fy, "from"), S(fy, "to")));
    }
}
