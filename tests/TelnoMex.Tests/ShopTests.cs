/*
 * Checks parties, expenses, the dashboard, settings, users, backup and the database switch through
 * the API. The last test works directly on two SQLite files with DatabaseMover. The HTTP tests
 * share one AppHost server and its data, and each makes its own records to assert on. The mover
 * test builds a seeded shop in a temporary folder, records a sale, copies it, and compares row
 * counts, keys and links between the two files.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>Parties, expenses, dashboard, settings, users, backup and the database switch over HTTP.</summary>
public sealed class ShopTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public async Task A_customer_pays_down_a_credit_bill_and_is_retired_only_when_settled()
    {
        var c = await host.AdminAsync();
        var tv = await c.Item("TV", 1500, stock: 3);
        // The phone number is trimmed before it is stored, so the second customer with the same
        // bare number is refused as a conflict.
        var cust = await c.Post("api/customers", new { name = "Asha", phone = " 9811111111 " });
        await c.Post("api/customers", new { name = "Other Asha", phone = "9811111111" }, 409);
        // The bill is 1500 with 500 paid in cash, which leaves 1000 owed.
        await c.Post("api/sales", new { customerId = cust.Id(), lines = new[] { new { itemId = tv.Id(), qty = 1, rate = 1500 } }, payments = new[] { new { mode = "Cash", amount = 500 } } });

        var paid = await c.Post($"api/customers/{cust.Id()}/receive", new { amount = 400, mode = "UPI", reference = "UTR1" });
        // Party type 1 marks a customer receipt.
        Assert.Equal((1, 400m), (paid.GetProperty("partyType").GetInt32(), paid.Dec("amount")));
        await c.Post($"api/customers/{cust.Id()}/receive", new { amount = 0, mode = "Cash" }, 400);
        var ledger = await c.Get($"api/customers/{cust.Id()}/ledger");
        Assert.Equal(600m, ledger.GetProperty("customer").Dec("balance"));
        // The ledger shows the bill adding 1000 and the receipt taking off 400, which leaves 600.
        Assert.Equal([("Bill", 1000m), ("Payment received", -400m)],
            ledger.GetProperty("rows").EnumerateArray().Select(r => (r.Str("type"), r.Dec("balanceEffect"))));
        Assert.Equal(cust.Id(), (await c.Get("api/customers?withDue=true")).GetProperty("items")[0].Id());

        // A customer who still owes money cannot be deleted.
        await c.Send(HttpMethod.Delete, $"api/customers/{cust.Id()}", expect: 400);
        // A receipt sent without a mode is recorded as Cash. It clears the remaining 600.
        Assert.Equal("Cash", (await c.Post($"api/customers/{cust.Id()}/receive", new { amount = 600 })).Str("mode"));
        await c.Send(HttpMethod.Delete, $"api/customers/{cust.Id()}", expect: 204);
        // Once retired, the customer no longer turns up in a search by phone.
        Assert.Equal(0, (await c.Get("api/customers?q=9811111111")).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task A_supplier_is_paid_down_and_kept_while_owed()
    {
        var c = await host.AdminAsync();
        var s = await c.Post("api/suppliers", new { name = "Wholesaler", openingBalance = 1000 });
        var pay = await c.Post($"api/suppliers/{s.Id()}/pay", new { amount = 400, mode = "Cash" });
        // Party type 2 marks a supplier payment, linked to that supplier.
        Assert.Equal((2, s.Id()), (pay.GetProperty("partyType").GetInt32(), pay.GetProperty("partyId").GetInt32()));
        // An opening balance of 1000 less the 400 paid leaves 600 owed.
        Assert.Equal(600m, (await c.Get("api/suppliers?q=Wholesaler")).GetProperty("items")[0].Dec("balance"));
        await c.Post($"api/suppliers/{s.Id()}/pay", new { amount = -1, mode = "Cash" }, 400);
        // A supplier still owed money cannot be deleted.
        await c.Send(HttpMethod.Delete, $"api/suppliers/{s.Id()}", expect: 400);
        await c.Put($"api/suppliers/{s.Id()}", new { name = "Wholesaler Ltd", openingBalance = 0 });
        // Editing the name and setting openingBalance to 0 leaves the balance at 600.
        Assert.Equal(600m, (await c.Get("api/suppliers?q=Wholesaler Ltd")).GetProperty("items")[0].Dec("balance"));
    }

    [Fact]
    public async Task Expenses_are_listed_suggested_and_deleted()
    {
        var c = await host.AdminAsync();
        var e = await c.Post("api/expenses", new { amount = 250, mode = "Cash", category = "  " });
        await c.Post("api/expenses", new { amount = 90, mode = "Cash", category = "Courier" });
        await c.Post("api/expenses", new { amount = 0, mode = "Cash" }, 400);
        // A blank category is stored as "General".
        Assert.Equal("General", e.Str("category"));
        // 250 + 90 = 340. The zero-amount expense was refused and added nothing.
        Assert.Equal(340m, (await c.Get("api/expenses")).EnumerateArray().Sum(x => x.Dec("amount")));
        var cats = (await c.Get("api/expenses/categories")).EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Contains("Courier", cats);
        // "Rent" is suggested even though no expense here used it.
        Assert.Contains("Rent", cats);
        await c.Send(HttpMethod.Delete, $"api/expenses/{e.Id()}", expect: 204);
        Assert.Equal(90m, (await c.Get("api/expenses")).EnumerateArray().Sum(x => x.Dec("amount")));
    }

    [Fact]
    public async Task The_dashboard_counts_todays_bills_net_of_returns()
    {
        var c = await host.AdminAsync();
        var before = (await c.Get("api/dashboard")).GetProperty("today");
        var lamp = await c.Item("Lamp", 300, stock: 5);
        var sale = await c.Post("api/sales", new { lines = new[] { new { itemId = lamp.Id(), qty = 2, rate = 300 } } });
        await c.Post($"api/sales/{sale.Id()}/return", new { refundMode = "Cash", lines = new[] { new { saleLineId = sale.GetProperty("lines")[0].Id(), qty = 1 } } });
        var dash = await c.Get("api/dashboard");
        var today = dash.GetProperty("today");
        // The return is not counted as a bill. Net is 600 sold less 300 returned, so it rises by
        // 300.
        Assert.Equal((before.GetProperty("bills").GetInt32() + 1, before.Dec("net") + 300), (today.GetProperty("bills").GetInt32(), today.Dec("net")));
        // The top-items figure keeps the 2 sold and does not take off the returned lamp.
        Assert.Contains(dash.GetProperty("topItems").EnumerateArray(), t => t.GetProperty("itemId").GetInt32() == lamp.Id() && t.Dec("qty") == 2);
        // The sale is second in the recent list, behind the return posted after it.
        Assert.Equal(sale.Str("billNo"), dash.GetProperty("recentSales")[1].Str("billNo"));
        Assert.Contains(dash.GetProperty("todayModes").EnumerateArray(), m => m.Str("mode") == "Cash");
    }

    [Fact]
    public async Task Each_settings_section_is_saved_and_normalised()
    {
        var c = await host.AdminAsync();
        await c.Put("api/settings/shop", new { name = " " }, 400);
        // A logo given as an http URL is not kept, and it reads back as null.
        await c.Put("api/settings/shop", new { name = "Corner Store", city = "Mysuru", logoDataUrl = "http://x/logo.png" });
        var tax = await c.Put("api/settings/tax", new { mode = "GST", label = "GST", rates = new[] { 18m, 5m, 120m, 5m } });
        // The rates come back sorted and without duplicates, and 120 is dropped, leaving 5 and 18.
        Assert.Equal([5m, 18m], tax.GetProperty("rates").EnumerateArray().Select(r => r.GetDecimal()));
        var billing = await c.Put("api/settings/billing", new { billPrefix = "", paymentModes = new[] { " UPI ", "Card", "UPI" } });
        // An empty prefix becomes "INV-". The modes are trimmed and de-duplicated, and Cash is put
        // first.
        Assert.Equal(("INV-", "Cash,UPI,Card"), (billing.Str("billPrefix"), string.Join(",", billing.GetProperty("paymentModes").EnumerateArray())));
        await c.Put("api/settings/print", new { footerText = "Come again" });
        await c.Put("api/settings/label", new { columns = 3 });
        var device = await c.Put("api/settings/device", new { counterName = "Counter 1", copies = 9, zoom = 0, theme = "neon", sidebar = "brand" });
        // A copies value of 9 is limited to 5, zoom 0 becomes 100, and the unknown theme falls
        // back to light. The sidebar value is kept.
        Assert.Equal((5, 100, "light", "brand"), (device.GetProperty("copies").GetInt32(), device.GetProperty("zoom").GetInt32(), device.Str("theme"), device.Str("sidebar")));

        var all = await c.Get("api/settings");
        Assert.Equal(("Corner Store", "Mysuru"), (all.GetProperty("shop").Str("name"), all.GetProperty("shop").Str("city")));
        Assert.Equal(System.Text.Json.JsonValueKind.Null, all.GetProperty("shop").GetProperty("logoDataUrl").ValueKind);
        Assert.Equal(("Come again", 3), (all.GetProperty("print").Str("footerText"), all.GetProperty("label").GetProperty("columns").GetInt32()));
        Assert.Equal(5, all.GetProperty("device").GetProperty("copies").GetInt32());
        await c.Post("api/users", new { username = "settingsuser", role = 3, isActive = true, password = "pass1" });
        // A User-role account cannot change settings.
        await (await host.LoginAsync("settingsuser", "pass1")).Put("api/settings/tax", new { rates = new[] { 5m } }, 403);
    }

    [Fact]
    public async Task Users_are_added_and_the_last_admin_is_kept()
    {
        var c = await host.AdminAsync();
        // The username is stored trimmed and in lower case, and the empty full name takes the
        // username.
        var bob = await c.Post("api/users", new { username = " Bob ", fullName = "", role = 3, isActive = true, password = "bob123" });
        // "bob" now matches the stored name, so it is refused as a conflict.
        await c.Post("api/users", new { username = "bob", role = 3, isActive = true, password = "bob123" }, 409);
        await c.Post("api/users", new { username = "x y", role = 3, isActive = true, password = "bob123" }, 400);
        // Role 2 is refused when creating a user.
        await c.Post("api/users", new { username = "eve", role = 2, isActive = true, password = "bob123" }, 400);
        var row = (await c.Get("api/users")).EnumerateArray().Single(u => u.Id() == bob.Id());
        Assert.Equal(("bob", "bob", "User"), (row.Str("username"), row.Str("fullName"), row.Str("role")));
        await host.LoginAsync("bob", "bob123");

        var admin = (await c.Get("api/users")).EnumerateArray().Single(u => u.Str("username") == "admin");
        // Demoting the only admin is refused.
        await c.Put($"api/users/{admin.Id()}", new { username = "admin", role = 3, isActive = true }, 400);
        // This promotes bob to admin with an empty password field.
        await c.Put($"api/users/{bob.Id()}", new { username = "bob", role = 1, isActive = true, password = "" }, 204);
        // Disabling the admin is refused even with bob now an admin.
        await c.Put($"api/users/{admin.Id()}", new { username = "admin", role = 1, isActive = false }, 400);
        await c.Put($"api/users/{bob.Id()}", new { username = "bob", role = 3, isActive = false }, 204);
        // A disabled admin is edited and kept disabled while only one admin is active.
        var old = await c.Post("api/users", new { username = "old", role = 1, isActive = false, password = "old123" });
        // An admin that is already disabled can still be edited while staying disabled.
        await c.Put($"api/users/{old.Id()}", new { username = "old", fullName = "Old Admin", role = 1, isActive = false }, 204);
    }

    [Fact]
    public async Task A_backup_is_listed_and_restoring_it_undoes_later_changes()
    {
        var c = await host.AdminAsync();
        await c.Post("api/categories", new { name = "Before Backup" });
        var file = await c.Post("api/backup");
        var listed = await c.Get("api/backup");
        Assert.Contains(listed.GetProperty("files").EnumerateArray(), f => f.Str("path") == file.Str("path"));
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, listed.GetProperty("settings").GetProperty("lastBackupAt").ValueKind);

        await c.Post("api/categories", new { name = "After Backup" });
        await Task.Delay(1100); // backup files are named to the second
        // The restore brings back the database as it was at the backup, so the later category
        // disappears.
        await c.Post("api/backup/restore", new { path = file.Str("path") });
        var names = (await c.Get("api/categories")).EnumerateArray().Select(x => x.Str("name")).ToList();
        Assert.Contains("Before Backup", names);
        Assert.DoesNotContain("After Backup", names);
    }

    [Fact]
    public async Task Switching_to_the_database_in_use_is_refused()
    {
        var c = await host.AdminAsync();
        // Asking to switch to SQLite while SQLite is already in use is refused.
        var res = await c.Post("api/settings/database", new { provider = "Sqlite", mode = "copy" }, 400);
        Assert.Contains("already in use", res.Str("error"));
    }

    [Fact]
    public async Task DatabaseMover_copies_a_sqlite_shop_into_an_empty_file_with_keys_and_links()
    {
        var dir = Directory.CreateTempSubdirectory("telnomex-move-").FullName;
        var from = new AppConfig { SqlitePath = Path.Combine(dir, "from.db") };
        var to = new AppConfig { SqlitePath = Path.Combine(dir, "to.db") };
        await DbFactory.MigrateAsync(from);
        await using (var db = DbFactory.Create(from))
        {
            // The seeded shop, plus one bill for two of the second item by id, gives the copy both
            // items and a sale with its lines and payments.
            await SetupService.SeedAsync(db, new SetupRequest { AdminPassword = "admin1" });
            var item = await db.Items.OrderBy(i => i.Id).Skip(1).FirstAsync();
            await SaleService.CreateAsync(db, new SaleInput { Lines = [new SaleLineInput { ItemId = item.Id, Qty = 2, Rate = item.SalePrice }] },
                new Actor(1, "admin", UserRole.Admin, "Counter 1"));
        }

        var copied = await DatabaseMover.CopyAsync(from, to);

        await using var a = DbFactory.Create(from);
        await using var b = DbFactory.Create(to);
        var rows = 0;
        foreach (var t in a.Model.GetEntityTypes())
            rows += await ((IQueryable<object>)a.GetType().GetMethod("Set", Type.EmptyTypes)!.MakeGenericMethod(t.ClrType).Invoke(a, null)!).CountAsync();
        Assert.Equal(rows, copied);
        // Ids, codes and category links match, so keys are copied as they are and not renumbered.
        Assert.Equal(await a.Items.Select(i => new { i.Id, i.Code, i.CategoryId, i.Stock }).ToListAsync(),
            await b.Items.Select(i => new { i.Id, i.Code, i.CategoryId, i.Stock }).ToListAsync());
        var sa = await a.Sales.Include(s => s.Lines).Include(s => s.Payments).SingleAsync();
        var sb = await b.Sales.Include(s => s.Lines).Include(s => s.Payments).SingleAsync();
        Assert.Equal((sa.Id, sa.BillNo, sa.NetTotal, sa.Lines.Single().Id, sa.Lines.Single().ItemId, sa.Payments.Count),
            (sb.Id, sb.BillNo, sb.NetTotal, sb.Lines.Single().Id, sb.Lines.Single().ItemId, sb.Payments.Count));
        // Settings are compared value by value in key order.
        Assert.Equal(await a.Settings.OrderBy(s => s.Key).Select(s => s.Value).ToListAsync(), await b.Settings.OrderBy(s => s.Key).Select(s => s.Value).ToListAsync());

        // A database that already holds a shop is never written over.
        var again = await Assert.ThrowsAsync<AppException>(() => DatabaseMover.CopyAsync(from, to));
        // The target file now holds a shop, so a second copy into it fails with status 409.
        Assert.Equal(409, again.Status);
    }
}
