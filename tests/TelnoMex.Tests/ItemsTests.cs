using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>Calls on the running server: each checks the status it expects and hands back the JSON.</summary>
static class Api
{
    static readonly ConditionalWeakTable<AppHost, Task<HttpClient>> Admins = new();

    /// <summary>The admin client of this server, set up on first use.</summary>
    public static Task<HttpClient> AdminAsync(this AppHost host) => Admins.GetValue(host, h => h.SetupAsync());

    public static async Task<JsonElement> Send(this HttpClient c, HttpMethod method, string url, object? body = null, int expect = 200)
    {
        using var req = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        var res = await c.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(expect == (int)res.StatusCode, $"{method} {url}: {(int)res.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static Task<JsonElement> Get(this HttpClient c, string url, int expect = 200) => c.Send(HttpMethod.Get, url, null, expect);
    public static Task<JsonElement> Post(this HttpClient c, string url, object? body = null, int expect = 200) => c.Send(HttpMethod.Post, url, body ?? new { }, expect);
    public static Task<JsonElement> Put(this HttpClient c, string url, object body, int expect = 200) => c.Send(HttpMethod.Put, url, body, expect);

    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();
    public static int Id(this JsonElement e) => e.GetProperty("id").GetInt32();
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>A new item at the given price with generated code and barcode.</summary>
    public static Task<JsonElement> Item(this HttpClient c, string name, decimal price, decimal stock = 0, bool serial = false, string? code = null) =>
        c.Post("api/items", new { name, code, salePrice = price, purchasePrice = price / 2, openingStock = stock, trackSerial = serial });

    /// <summary>Changes the billing settings through their own PUT.</summary>
    public static async Task Billing(this HttpClient c, Action<JsonNode> change)
    {
        var b = JsonNode.Parse((await c.Get("api/settings")).GetProperty("billing").GetRawText())!;
        change(b);
        await c.Put("api/settings/billing", b);
    }

    /// <summary>A purchase of serial-tracked units, one serial a unit.</summary>
    public static Task<JsonElement> BuySerials(this HttpClient c, int itemId, params string[] serials) =>
        c.Post("api/purchases", new { supplierName = "Phone Distributor", lines = new[] { new { itemId, qty = serials.Length, rate = 1000, serials = string.Join("\n", serials) } } });
}

/// <summary>Items, categories, purchases, stock and serials over HTTP.</summary>
public sealed class ItemsTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public async Task Items_get_generated_codes_and_are_found_by_barcode_weigh_label_and_serial()
    {
        var c = await host.AdminAsync();
        var next = await c.Get("api/items/next-code");
        var item = await c.Item("Basmati Rice", 120, stock: 10);
        Assert.Equal((next.Str("code"), next.Str("barcode")), (item.Str("code"), item.Str("barcode")));
        Assert.Equal(13, item.Str("barcode").Length);
        Assert.Equal(10m, item.Dec("stock"));

        var scan = await c.Get("api/items/scan?code=" + item.Str("barcode"));
        Assert.Equal(item.Id(), scan.GetProperty("item").Id());

        // A scale label "21" + item code 00777 + 01250 grams + check digit reads as 1.25 of item "777".
        await c.Billing(b => b["weighScale"]!["enabled"] = true);
        var loose = await c.Item("Loose Sugar", 40, code: "777");
        var weighed = await c.Get("api/items/scan?code=2100777012505");
        Assert.Equal(loose.Id(), weighed.GetProperty("item").Id());
        Assert.Equal(1.25m, weighed.Dec("qty"));

        var phone = await c.Item("Phone X", 15000, serial: true);
        await c.BuySerials(phone.Id(), "IMEI-111", "IMEI-222");
        var bySerial = await c.Get("api/items/scan?code=imei-222");
        Assert.Equal((phone.Id(), "IMEI-222", 1m), (bySerial.GetProperty("item").Id(), bySerial.Str("serial"), bySerial.Dec("qty")));
        await c.Get("api/items/scan?code=NOTHING-HERE", 404);
    }

    [Fact]
    public async Task Variants_share_a_style_code_with_a_code_and_barcode_each()
    {
        var c = await host.AdminAsync();
        var list = await c.Post("api/items/variants", new { @base = new { name = "Polo Tee", salePrice = 499 }, sizes = new[] { "S", "M", " S " }, colors = new[] { "Red", "Blue" }, openingStockEach = 3 });
        var items = list.EnumerateArray().ToList();
        Assert.Equal(4, items.Count);
        Assert.Single(items.Select(i => i.Str("styleCode")).Distinct());
        Assert.Equal(4, items.Select(i => i.Str("barcode")).Distinct().Count());
        Assert.All(items, i => Assert.Equal(3m, i.Dec("stock")));
        var byStyle = await c.Get("api/items?style=" + items[0].Str("styleCode"));
        Assert.Equal(4, byStyle.GetProperty("total").GetInt32());
        await c.Post("api/items/variants", new { @base = new { name = "Too many" }, sizes = Enumerable.Range(1, 20).Select(n => $"S{n}"), colors = Enumerable.Range(1, 16).Select(n => $"C{n}") }, 400);
    }

    [Fact]
    public async Task Exported_items_import_back_with_quoted_fields_and_invariant_numbers()
    {
        var c = await host.AdminAsync();
        var tea = await c.Item("Tea, \"Gold\" 1kg", 250.5m);
        var jam = await c.Post("api/items", new { name = "Jam", salePrice = 90, expiryDate = "2027-06-30" });
        var csv = (await c.GetStringAsync("api/items/export")).TrimStart('\uFEFF');
        Assert.Contains("\"Tea, \"\"Gold\"\" 1kg\"", csv);
        Assert.Contains("250.5", csv);

        // The same file comes back with Tea's price changed, one new row and a new item twice under one barcode.
        var edited = csv.Replace(",250.5,", ",260.75,") + ",,\"Coffee\nBeans\",,,Nos,,5,100,150,0,0,0,0,,,,,,0,False,False\r\n"
            + ",8901234567890,Honey,,,Nos,,0,0,200,0,0,0,0,,,,,,0,False,False\r\n,8901234567890,Honey 500g,,,Nos,,0,0,210,0,0,0,0,,,,,,0,False,False\r\n";
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(edited)), "file", "items.csv" } };
        var res = await c.PostAsync("api/items/import", form);
        var result = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(res.IsSuccessStatusCode, result.ToString());
        Assert.Equal((2, 0), (result.GetProperty("created").GetInt32(), result.GetProperty("skipped").GetInt32()));
        Assert.Equal(260.75m, (await c.Get($"api/items/{tea.Id()}")).Dec("salePrice"));
        Assert.Equal("2027-06-30T00:00:00", (await c.Get($"api/items/{jam.Id()}")).Str("expiryDate"));
        var honey = (await c.Get("api/items?q=Honey")).GetProperty("items");
        Assert.Equal(("Honey 500g", 210m), (honey.EnumerateArray().Single().Str("name"), honey[0].Dec("salePrice")));
        var coffee = (await c.Get("api/items?q=Coffee")).GetProperty("items")[0];
        Assert.Equal(("Coffee\nBeans", 150m, 5m), (coffee.Str("name"), coffee.Dec("salePrice"), coffee.Dec("taxRate")));
    }

    [Fact]
    public async Task Categories_count_their_items_and_a_deleted_one_leaves_its_items()
    {
        var c = await host.AdminAsync();
        var cat = await c.Post("api/categories", new { name = "  Snacks " });
        Assert.Equal("Snacks", cat.Str("name"));
        var chips = await c.Post("api/items", new { name = "Chips", salePrice = 20, categoryId = cat.Id() });
        await c.Put($"api/categories/{cat.Id()}", new { name = "Namkeen" });
        var row = (await c.Get("api/categories")).EnumerateArray().Single(x => x.Id() == cat.Id());
        Assert.Equal(("Namkeen", 1), (row.Str("name"), row.GetProperty("itemCount").GetInt32()));
        await c.Post("api/categories", new { name = " " }, 400);
        await c.Send(HttpMethod.Delete, $"api/categories/{cat.Id()}", expect: 204);
        Assert.Equal(JsonValueKind.Null, (await c.Get($"api/items/{chips.Id()}")).GetProperty("categoryId").ValueKind);
    }

    [Fact]
    public async Task A_purchase_brings_in_stock_and_serials_and_its_cancel_takes_them_back()
    {
        var c = await host.AdminAsync();
        var phone = await c.Item("Phone Y", 9000, serial: true);
        var p = await c.Post("api/purchases", new
        {
            supplierName = "Mobile Hub", paid = 500,
            lines = new[] { new { itemId = phone.Id(), qty = 2, rate = 4000, taxRate = 0, serials = "py-1/py-1b\npy-2", newSalePrice = 9500 } },
        });
        Assert.Equal((8000m, 7500m), (p.Dec("netTotal"), p.Dec("due")));
        var item = await c.Get($"api/items/{phone.Id()}");
        Assert.Equal((2m, 4000m, 9500m), (item.Dec("stock"), item.Dec("purchasePrice"), item.Dec("salePrice")));
        var supplier = (await c.Get("api/suppliers?q=Mobile Hub")).GetProperty("items")[0];
        Assert.Equal(7500m, supplier.Dec("balance"));

        var found = (await c.Get("api/serials/find?q=PY-1B")).EnumerateArray().Single();
        Assert.Equal(("PY-1", p.Str("purchaseNo"), "InStock"), (found.Str("serialNo"), found.GetProperty("purchase").Str("purchaseNo"), found.Str("status")));
        await c.Get("api/serials/find?q=PY", 400);
        // Serials already in the system are refused on a second purchase.
        await c.Post("api/purchases", new { lines = new[] { new { itemId = phone.Id(), qty = 1, rate = 4000, serials = "PY-2" } } }, 400);
        Assert.Equal(2m, (await c.Get($"api/purchases/{p.Id()}")).GetProperty("lines")[0].Dec("qty"));

        await c.Send(HttpMethod.Post, $"api/purchases/{p.Id()}/cancel", expect: 204);
        Assert.Equal(0m, (await c.Get($"api/items/{phone.Id()}")).Dec("stock"));
        Assert.Empty((await c.Get($"api/items/{phone.Id()}/serials")).EnumerateArray());
        Assert.Equal(0m, (await c.Get("api/suppliers?q=Mobile Hub")).GetProperty("items")[0].Dec("balance"));
        await c.Send(HttpMethod.Post, $"api/purchases/{p.Id()}/cancel", expect: 400);
    }

    [Fact]
    public async Task Stock_adjustments_add_or_set_and_show_in_the_movements()
    {
        var c = await host.AdminAsync();
        var oil = await c.Item("Sunflower Oil", 180, stock: 10);
        var res = await c.Post("api/stock/adjust", new { reason = "Count", lines = new object[] { new { itemId = oil.Id(), qty = -2, setTo = false }, new { itemId = oil.Id(), qty = 5, setTo = true } } });
        Assert.Equal(2, res.GetProperty("changed").GetInt32());
        Assert.Equal(5m, (await c.Get($"api/items/{oil.Id()}")).Dec("stock"));
        var moves = (await c.Get("api/stock/movements?kind=5")).EnumerateArray().Where(m => m.GetProperty("itemId").GetInt32() == oil.Id()).ToList();
        Assert.Equal([-3m, -2m, 10m], moves.Select(m => m.Dec("qty")));
        Assert.Equal("Count", moves[0].Str("reason"));
        Assert.Equal(3, (await c.Get($"api/items/{oil.Id()}/movements")).GetArrayLength());

        var phone = await c.Item("Phone Z", 1000, serial: true);
        await c.Post("api/stock/adjust", new { lines = new[] { new { itemId = phone.Id(), qty = 1, setTo = false } } }, 400);
    }

    [Fact]
    public async Task Deleting_an_item_removes_it_unless_a_bill_used_it()
    {
        var c = await host.AdminAsync();
        var unused = await c.Item("Unused", 10, stock: 1);
        var used = await c.Item("Used", 10, stock: 5);
        await c.Post("api/sales", new { lines = new[] { new { itemId = used.Id(), qty = 1, rate = 10 } } });
        Assert.True((await c.Send(HttpMethod.Delete, $"api/items/{unused.Id()}")).GetProperty("deleted").GetBoolean());
        await c.Get($"api/items/{unused.Id()}", 404);
        Assert.True((await c.Send(HttpMethod.Delete, $"api/items/{used.Id()}")).GetProperty("deactivated").GetBoolean());
        Assert.False((await c.Get($"api/items/{used.Id()}")).GetProperty("isActive").GetBoolean());
        Assert.DoesNotContain((await c.Get("api/items?q=Used")).GetProperty("items").EnumerateArray(), i => i.Id() == used.Id());
    }
}
