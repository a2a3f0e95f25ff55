/*
 * Checks billing over the live API: cash and credit bills, part returns and cancels, held bills,
 * quotations, the day close, and the billing rules (discount limits, negative stock, loyalty
 * points, serials). Each test signs in through the shared AppHost fixture, so every test in the
 * class talks to the same server and data. Each test creates its own items and customers, and
 * asserts on the totals, stock and balances the server reports back. A trailing status number on a
 * call is the response the test expects, so many steps check that a request is refused rather than
 * that it succeeds.
 */
using System.Text.Json;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>Bills, returns, held bills, quotations and the day close over HTTP, with the rules under them.</summary>
public sealed class SalesTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>
    /// Builds one sale line priced at the item's own salePrice. A discount or serial number is
    /// added only when the caller passes one.
    /// </summary>
    static object Line(JsonElement item, decimal qty, decimal discountPct = 0, string? serialNo = null) =>
        new { itemId = item.Id(), qty, rate = item.Dec("salePrice"), discountPct, serialNo };

    [Fact]
    public async Task A_cash_bill_gives_change_and_is_found_by_number_and_as_the_last()
    {
        var c = await host.AdminAsync();
        var soap = await c.Item("Soap", 45, stock: 20);
        // Three soaps at 45 come to 135. Paying 200 in cash leaves 65 in change and nothing due.
        var sale = await c.Post("api/sales", new { lines = new[] { Line(soap, 3) }, payments = new[] { new { mode = "Cash", amount = 200 } } });
        Assert.Equal((135m, 65m, 0m), (sale.Dec("netTotal"), sale.Dec("change"), sale.Dec("due")));
        // The bill takes the item's stock from 20 down to 17.
        Assert.Equal(17m, (await c.Get($"api/items/{soap.Id()}")).Dec("stock"));

        var byNo = await c.Get("api/sales/by-no?billNo=" + sale.Str("billNo"));
        Assert.Equal(sale.Id(), byNo.GetProperty("sale").Id());
        // The stored payments are the 200 tendered and a -65 row for the change, so they add up to
        // the 135 net total.
        Assert.Equal([200m, -65m], byNo.GetProperty("sale").GetProperty("payments").EnumerateArray().Select(p => p.Dec("amount")));
        Assert.Equal(sale.Id(), (await c.Get("api/sales/last")).GetProperty("sale").Id());
        await c.Get("api/sales/by-no?billNo=NO-SUCH", 404);
        // Card money beyond the bill cannot be handed back as change.
        await c.Post("api/sales", new { lines = new[] { Line(soap, 1) }, payments = new[] { new { mode = "Card", amount = 100 } } }, 400);
    }

    [Fact]
    public async Task A_credit_bill_is_returned_in_part_and_cancelled_after_its_return()
    {
        var c = await host.AdminAsync();
        var rice = await c.Item("Rice 5kg", 400, stock: 10);
        var cust = await c.Post("api/customers", new { name = "Meena", phone = "9000000001" });
        // Three bags of rice at 400 come to 1200. With 200 paid in cash, the remaining 1000 is put
        // on the customer's account.
        var sale = await c.Post("api/sales", new { customerId = cust.Id(), lines = new[] { Line(rice, 3) }, payments = new[] { new { mode = "Cash", amount = 200 } } });
        Assert.Equal(1000m, sale.Dec("due"));
        Assert.Equal(1000m, (await c.Get($"api/customers/{cust.Id()}")).Dec("balance"));

        var lineId = sale.GetProperty("lines")[0].Id();
        // The Adjust refund mode settles the return against the customer's balance, so 1000 falls
        // to 600. The returned bag brings stock from 7 up to 8.
        var ret = await c.Post($"api/sales/{sale.Id()}/return", new { refundMode = "Adjust", lines = new[] { new { saleLineId = lineId, qty = 1 } } });
        // Kind 2 marks the document as a return. Its net is the one bag at 400.
        Assert.Equal((2, 400m), (ret.GetProperty("kind").GetInt32(), ret.Dec("netTotal")));
        Assert.Equal(600m, (await c.Get($"api/customers/{cust.Id()}")).Dec("balance"));
        Assert.Equal(8m, (await c.Get($"api/items/{rice.Id()}")).Dec("stock"));
        // The line sold 3 and already has 1 returned, so only 2 can come back and a return of 3 is
        // refused.
        await c.Post($"api/sales/{sale.Id()}/return", new { refundMode = "Cash", lines = new[] { new { saleLineId = lineId, qty = 3 } } }, 400);
        Assert.Equal(ret.Id(), (await c.Get($"api/sales/{sale.Id()}")).GetProperty("returns")[0].Id());

        // A bill cannot be cancelled while a return against it still stands. Cancelling the return
        // first is what lets the bill cancel.
        await c.Send(HttpMethod.Post, $"api/sales/{sale.Id()}/cancel", new { reason = "x" }, 400);
        await c.Send(HttpMethod.Post, $"api/sales/{ret.Id()}/cancel", new { reason = "wrong return" }, 204);
        await c.Send(HttpMethod.Post, $"api/sales/{sale.Id()}/cancel", new { reason = "wrong bill" }, 204);
        // With both cancelled, the customer owes nothing again and the rice is back at its
        // starting stock of 10.
        Assert.Equal(0m, (await c.Get($"api/customers/{cust.Id()}")).Dec("balance"));
        Assert.Equal(10m, (await c.Get($"api/items/{rice.Id()}")).Dec("stock"));
        var cancelled = (await c.Get($"api/sales?customerId={cust.Id()}")).GetProperty("items").EnumerateArray();
        // Every entry listed for this customer, the bill and its return alike, has status 2.
        Assert.All(cancelled, s => Assert.Equal(2, s.GetProperty("status").GetInt32()));
        // Two lines of one item are returned one after the other; a line listed twice cannot take back more than it sold.
        var two = await c.Post("api/sales", new { lines = new[] { Line(rice, 1), Line(rice, 2, discountPct: 10) } });
        // The first line is 1 bag at 400. The second is 2 bags at 10% off, 800 × 0.9 = 720.
        var (first, second) = (two.GetProperty("lines")[0].Id(), two.GetProperty("lines")[1].Id());
        // Listing the same one-unit line twice asks for 2 units back against 1 sold, so the whole
        // return is refused.
        await c.Post($"api/sales/{two.Id()}/return", new { refundMode = "Cash", lines = new[] { new { saleLineId = first, qty = 1 }, new { saleLineId = first, qty = 1 } } }, 400);
        await c.Post($"api/sales/{two.Id()}/return", new { refundMode = "Cash", lines = new[] { new { saleLineId = first, qty = 1 } } });
        var ret2 = await c.Post($"api/sales/{two.Id()}/return", new { refundMode = "Cash", lines = new[] { new { saleLineId = second, qty = 2 } } });
        Assert.Equal(720m, ret2.Dec("netTotal"));
        // Stock was 7 after this bill. Returning 1 unit and then 2 units brings it back to 10.
        Assert.Equal(10m, (await c.Get($"api/items/{rice.Id()}")).Dec("stock"));
        // A bill with due needs a customer to owe it.
        await c.Post("api/sales", new { lines = new[] { Line(rice, 1) }, payments = new[] { new { mode = "Credit", amount = 400 } } }, 400);
    }

    [Fact]
    public async Task A_held_bill_is_listed_and_dropped_when_billed()
    {
        var c = await host.AdminAsync();
        var pen = await c.Item("Pen", 10, stock: 5);
        // An empty label gets a generated one that starts with "Held ".
        var held = await c.Post("api/held", new { label = "", payload = "{\"lines\":[1]}" });
        Assert.StartsWith("Held ", held.Str("label"));
        Assert.Equal(held.Id(), (await c.Get("api/held"))[0].Id());
        // Passing the held bill's id while billing removes it from the held list.
        await c.Post("api/sales", new { heldBillId = held.Id(), lines = new[] { Line(pen, 1) } });
        Assert.DoesNotContain((await c.Get("api/held")).EnumerateArray(), h => h.Id() == held.Id());
        var other = await c.Post("api/held", new { label = "Table 2", payload = "{}" });
        await c.Send(HttpMethod.Delete, $"api/held/{other.Id()}", expect: 204);
        Assert.Empty((await c.Get("api/held")).EnumerateArray());
    }

    [Fact]
    public async Task A_quotation_is_saved_edited_billed_and_another_cancelled()
    {
        var c = await host.AdminAsync();
        var fan = await c.Item("Ceiling Fan", 2500, stock: 4);
        var q = await c.Post("api/quotations", new { customerName = "Office", lines = new[] { Line(fan, 1) }, validDays = 7 });
        // A newly saved quotation has status 1 and a net of one fan at 2500.
        Assert.Equal((2500m, 1), (q.Dec("netTotal"), q.GetProperty("status").GetInt32()));
        // Posting again with the same id replaces the lines, so the quotation now holds a single
        // line of 2 fans totalling 5000.
        q = await c.Post("api/quotations", new { id = q.Id(), customerName = "Office", lines = new[] { Line(fan, 2) } });
        var got = await c.Get($"api/quotations/{q.Id()}");
        Assert.Equal((5000m, 2m), (got.Dec("netTotal"), got.GetProperty("lines").EnumerateArray().Single().Dec("qty")));
        // Saving or editing a quotation leaves the item's stock at 4.
        Assert.Equal(4m, (await c.Get($"api/items/{fan.Id()}")).Dec("stock"));

        var bill = await c.Post("api/sales", new { quotationId = q.Id(), lines = new[] { Line(fan, 2) } });
        got = await c.Get($"api/quotations/{q.Id()}");
        // Billing from the quotation sets its status to 2 and records the new bill number on it.
        Assert.Equal((2, bill.Str("billNo")), (got.GetProperty("status").GetInt32(), got.Str("saleNo")));
        // A quotation that has already been billed can no longer be edited.
        await c.Post("api/quotations", new { id = q.Id(), lines = new[] { Line(fan, 1) } }, 400);

        var other = await c.Post("api/quotations", new { lines = new[] { Line(fan, 1) } });
        // The newest quotation is listed first.
        Assert.Equal(other.Id(), (await c.Get("api/quotations"))[0].Id());
        await c.Send(HttpMethod.Post, $"api/quotations/{other.Id()}/cancel", expect: 204);
        Assert.Equal(3, (await c.Get($"api/quotations/{other.Id()}")).GetProperty("status").GetInt32());
        // Cancelling sets status 3. A second cancel of the same quotation is refused.
        await c.Send(HttpMethod.Post, $"api/quotations/{other.Id()}/cancel", expect: 400);
    }

    [Fact]
    public async Task The_day_close_files_the_count_and_the_next_day_opens_from_what_was_kept()
    {
        var c = await host.AdminAsync();
        var milk = await c.Item("Milk", 30, stock: 50);
        await c.Post("api/sales", new { lines = new[] { Line(milk, 2) } });
        var before = await c.Get("api/cash/preview?opening=100");
        Assert.Equal("Counter 1", before.Str("counter"));
        // The preview covers more than this test's own bills, so it only checks that at least the
        // 60 from two milks is counted.
        Assert.True(before.Dec("cashSales") >= 60);
        // The expected cash is opening cash, plus cash sales and cash receipts, minus cash
        // refunds, expenses and supplier payments.
        Assert.Equal(before.Dec("openingCash") + before.Dec("cashSales") - before.Dec("cashRefunds") + before.Dec("cashReceipts")
            - before.Dec("cashExpenses") - before.Dec("cashSupplierPayments"), before.Dec("expectedCash"));

        // This close withdraws 60 when only 50 was counted, and it is refused.
        await c.Post("api/cash/close", new { countedCash = 50, withdrawn = 60 }, 400);
        var close = await c.Post("api/cash/close", new { countedCash = before.Dec("expectedCash") - 5, withdrawn = 20, openingCash = before.Dec("openingCash") });
        // Counting 5 short gives a difference of -5. What is carried forward is the counted cash
        // less the 20 withdrawn, which is expected − 25.
        Assert.Equal((-5m, before.Dec("expectedCash") - 25), (close.Dec("difference"), close.Dec("carryForward")));

        await c.Post("api/sales", new { lines = new[] { Line(milk, 1) } });
        // After a close, the opening passed in the query (999) is ignored. The next day opens from
        // the carried-forward amount, and only the one 30 milk bill made since the close is
        // counted.
        var next = await c.Get("api/cash/preview?opening=999");
        Assert.False(next.GetProperty("firstClosing").GetBoolean());
        Assert.Equal((close.Dec("carryForward"), 30m, 1), (next.Dec("openingCash"), next.Dec("cashSales"), next.GetProperty("bills").GetInt32()));
    }

    [Fact]
    public async Task Billing_rules_discount_limit_negative_stock_points_and_serials()
    {
        var c = await host.AdminAsync();
        var bag = await c.Item("Bag", 1000, stock: 2);

        // A User-role cashier may give up to 10% off; an admin may give more.
        await c.Post("api/users", new { username = "cashier1", role = 3, isActive = true, password = "pass1" });
        // Role 3 is the User role used for cashiers here.
        var cashier = await host.LoginAsync("cashier1", "pass1");
        // A 15% discount is above the cashier's limit, so the bill is refused as forbidden.
        await cashier.Post("api/sales", new { lines = new[] { Line(bag, 1, discountPct: 15) } }, 403);
        await cashier.Post("api/sales", new { lines = new[] { Line(bag, 1, discountPct: 10) } });
        await c.Post("api/sales", new { lines = new[] { Line(bag, 1, discountPct: 15) } });

        // Stock is now 0: with negative stock turned off the next bill is refused.
        await c.Billing(b => b["allowNegativeStock"] = false);
        // The bag started with 2 in stock and two bills have used both, so a third is refused.
        await c.Post("api/sales", new { lines = new[] { Line(bag, 1) } }, 400);
        await c.Billing(b => b["allowNegativeStock"] = true);
        // With negative stock allowed again, the same bill goes through and stock drops below
        // zero.
        await c.Post("api/sales", new { lines = new[] { Line(bag, 1) } });

        // 150 opening points; 100 redeemed as 100.00 and 4 earned on the 400 paid in cash.
        await c.Billing(b => b["loyalty"]!["enabled"] = true);
        var cust = await c.Post("api/customers", new { name = "Loyal", phone = "9000000009", points = 150 });
        // The bill is for 500. Points pay 100 and cash pays 400, and only the cash part earns
        // points.
        var sale = await c.Post("api/sales", new { customerId = cust.Id(), lines = new[] { new { itemId = bag.Id(), qty = 1, rate = 500 } },
            payments = new[] { new { mode = "Points", amount = 100 }, new { mode = "Cash", amount = 400 } } });
        // 150 opening points, less 100 redeemed, plus 4 earned, leaves 54.
        Assert.Equal((100, 4, 54), (sale.GetProperty("pointsRedeemed").GetInt32(), sale.GetProperty("pointsEarned").GetInt32(), sale.GetProperty("pointsBalance").GetInt32()));
        Assert.Equal(54, (await c.Get($"api/customers/{cust.Id()}")).GetProperty("points").GetInt32());
        // The same bill now needs 100 points but only 54 remain, so it is refused.
        await c.Post("api/sales", new { customerId = cust.Id(), lines = new[] { new { itemId = bag.Id(), qty = 1, rate = 500 } },
            payments = new[] { new { mode = "Points", amount = 100 }, new { mode = "Cash", amount = 400 } } }, 400);
        // A cashier cannot hand out points.
        await cashier.Post("api/customers", new { name = "Sneaky", points = 500 }, 403);

        // A serial is sold once; the second bill and the scanner both refuse it.
        var phone = await c.Item("Phone S", 7000, serial: true);
        await c.BuySerials(phone.Id(), "SOLD-ONCE");
        // The serial is matched without regard to case, so the lower-case form sells the unit
        // bought as upper case.
        await c.Post("api/sales", new { lines = new[] { Line(phone, 1, serialNo: "sold-once") } });
        await c.Post("api/sales", new { lines = new[] { Line(phone, 1, serialNo: "SOLD-ONCE") } }, 400);
        // An item tracked by serial cannot be billed without one.
        await c.Post("api/sales", new { lines = new[] { Line(phone, 1) } }, 400);
        // Scanning a serial that has already been sold gets a conflict instead of the item.
        await c.Get("api/items/scan?code=SOLD-ONCE", 409);
        Assert.Equal("Sold", (await c.Get("api/serials/find?q=SOLD-ONCE"))[0].Str("status"));
    }
}
