/*
 * Manages inventory items: paged listing, autocomplete search, scanner lookup, create, update,
 * delete, size×colour variant generation and CSV export and import. Every write goes through
 * Apply, which validates the input, fills a missing code or barcode from the BarcodeGen sequence
 * and checks both for uniqueness. The uniqueness check covers the database and tracked unsaved
 * items. Apply then copies the fields onto the item. The "billing" settings read from
 * SettingsStore drive both code generation and weigh-barcode parsing. Opening stock is recorded
 * through Stock.Move only after the item is saved and has an Id.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.App.Services;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/items")]
[Authorize]
public sealed class ItemsController : ControllerBase
{
    private readonly AppDbContext _db;
    public ItemsController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<Paged<Item>> List(string? q, int? categoryId, bool lowStock = false, bool includeInactive = false, string? style = null, int page = 1, int size = 50)
    {
        // The query is read-only, so tracking is off, and Category is loaded for display.
        var query = _db.Items.AsNoTracking().Include(i => i.Category).AsQueryable();
        if (!includeInactive) query = query.Where(i => i.IsActive);
        // `is > 0` skips the filter for a null, zero or negative category id.
        if (categoryId is > 0) query = query.Where(i => i.CategoryId == categoryId);
        // The comparison is inclusive: stock 5 with reorder level 5 counts as low.
        if (lowStock) query = query.Where(i => i.Stock <= i.ReorderLevel);
        if (!string.IsNullOrWhiteSpace(style)) query = query.Where(i => i.StyleCode == style);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var t = q.Trim();
            // Name, brand and model match by substring, while code, barcode and style code must
            // match exactly.
            query = query.Where(i => i.Name.Contains(t) || i.Code == t || i.Barcode == t || (i.Brand != null && i.Brand.Contains(t)) || (i.Model != null && i.Model.Contains(t)) || (i.StyleCode != null && i.StyleCode == t));
        }
        // Total is counted before paging, so it reports every match and not just this page.
        var total = await query.CountAsync();
        // Size is clamped to 1..500, and a page below 1 is treated as 1. For example, page 3 with
        // size 50 skips 100 rows.
        size = Math.Clamp(size, 1, 500);
        // Sorting by Size after Name keeps the sizes of one product together.
        var list = await query.OrderBy(i => i.Name).ThenBy(i => i.Size).Skip((Math.Max(page, 1) - 1) * size).Take(size).ToListAsync();
        return new Paged<Item>(list, total);
    }

    [HttpGet("{id:int}")]
    public async Task<Item> Get(int id) =>
        await _db.Items.AsNoTracking().Include(i => i.Category).FirstOrDefaultAsync(i => i.Id == id)
        ?? throw new AppException("Item not found.", 404);

    /// <summary>Name/code search for the bill-item autocomplete.
    /// Starts-with matches rank first.</summary>
    [HttpGet("search")]
    public async Task<List<Item>> Search(string q, int take = 20)
    {
        // A blank query returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(q)) return new List<Item>();
        var t = q.Trim();
        // The database returns at most 200 matches in name order, and the ranking below only
        // reorders those rows.
        var rows = await _db.Items.AsNoTracking()
            .Where(i => i.IsActive && (i.Name.Contains(t) || i.Code.StartsWith(t) || i.Barcode.StartsWith(t)
                || (i.Brand != null && i.Brand.Contains(t)) || (i.Model != null && i.Model.Contains(t))))
            .OrderBy(i => i.Name).Take(200).ToListAsync();
        // Names that start with the term rank 0 (case-insensitive) and come first. The result is
        // capped at take, clamped to 1..50.
        return rows.OrderBy(i => i.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(i => i.Name).Take(Math.Clamp(take, 1, 50)).ToList();
    }

    /// <summary>Scanner input → item, optionally qty (weigh barcodes) and serial/IMEI.</summary>
    [HttpGet("scan")]
    public async Task<object> Scan(string code)
    {
        // A null code is treated as empty and rejected with 400.
        var c = (code ?? "").Trim();
        if (c.Length == 0) throw new AppException("Empty code.", 400);

        // A barcode match wins over a code match, and only active items are considered.
        var item = await _db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Barcode == c && i.IsActive)
                   ?? await _db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Code == c && i.IsActive);
        // A direct hit returns a null qty and serial, leaving the quantity to the caller.
        if (item is not null) return new { item, qty = (decimal?)null, serial = (string?)null };

        // weigh barcodes
        var billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing");
        // The weigh branch runs only when the parser yields a value.
        var parsed = BillingCalculator.ParseWeighBarcode(c, billing.WeighScale);
        if (parsed is { } p)
        {
            var (itemCode, value) = p;
            // The code embedded in the barcode may be zero-padded, so "00123" matches either code
            // "00123" or "123".
            var trimmed = itemCode.TrimStart('0');
            var byCode = await _db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.IsActive && (i.Code == itemCode || i.Code == trimmed));
            if (byCode is not null)
            {
                // When the scale encodes a price, qty is the price divided by the sale price,
                // passed through R3. For example, 150 at a sale price of 100 gives 1.5. A zero
                // sale price gives qty 1 and avoids dividing by zero; otherwise the value is the
                // quantity itself.
                var qty = billing.WeighScale.ValueIsPrice
                    ? (byCode.SalePrice == 0 ? 1 : BillingCalculator.R3(value / byCode.SalePrice))
                    : value;
                return new { item = byCode, qty = (decimal?)qty, serial = (string?)null };
            }
        }

        // serial / IMEI
        var su = c.ToUpperInvariant();
        var serial = await _db.ItemSerials.AsNoTracking().Include(s => s.Item)
            .FirstOrDefaultAsync(s => s.SerialNo == su || s.SerialNo2 == su);
        if (serial?.Item is not null)
        {
            // A serial already sold returns 409 instead of falling through to not-found.
            if (serial.Status == SerialStatus.Sold)
                throw new AppException($"IMEI / serial {su} ({serial.Item.Name}) is already sold.", 409);
            // A serial always means qty 1, and the response carries SerialNo even when SerialNo2
            // matched.
            return new { item = serial.Item, qty = (decimal?)1, serial = (string?)serial.SerialNo };
        }
        // Reached when no step matched, including a weigh barcode whose code has no active item.
        throw new AppException($"No item found for '{c}'.", 404);
    }

    /// <summary>The code/barcode we will auto-assign to the next new item (nothing consumed).</summary>
    [HttpGet("next-code")]
    public async Task<object> NextCode()
    {
        var billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing");
        // Create, by contrast, consumes the sequence through BarcodeGen.NextAsync inside Apply.
        var (code, barcode) = await BarcodeGen.PeekAsync(_db, billing);
        return new { code, barcode };
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<Item> Create(ItemInput input)
    {
        var billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing");
        var item = new Item();
        // Apply may consume sequence numbers and throws before changing the item if validation
        // fails.
        await Apply(item, input, billing);
        _db.Items.Add(item);
        // The first save gives the item an Id, which the stock movement needs.
        await _db.SaveChangesAsync();
        if (input.OpeningStock != 0 && !item.TrackSerial) // serial items get no opening stock here
        {
            // Opening stock is booked as an Adjustment under the caller's user name and saved
            // separately.
            Stock.Move(_db, item, input.OpeningStock, StockMoveKind.Adjustment, null, null, User.ToActor().UserName, "Opening stock");
            await _db.SaveChangesAsync();
        }
        return item;
    }

    [HttpPut("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<Item> Update(int id, ItemInput input)
    {
        // FindAsync returns a tracked entity, so the changes Apply makes are saved below.
        var item = await _db.Items.FindAsync(id) ?? throw new AppException("Item not found.", 404);
        var billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing");
        // The old prices are captured before Apply so a price change can be detected for the audit
        // log.
        var oldSale = item.SalePrice; var oldCost = item.PurchasePrice; var oldMrp = item.Mrp;
        await Apply(item, input, billing);
        item.UpdatedAt = DateTime.Now;
        // An audit entry is written only when sale, cost or MRP changed, and it is saved together
        // with the item.
        if (oldSale != item.SalePrice || oldCost != item.PurchasePrice || oldMrp != item.Mrp)
            Audit.Log(_db, User.ToActor(), "Price changed", item.Code, $"{item.Name}: sale {oldSale:0.##} → {item.SalePrice:0.##}, cost {oldCost:0.##} → {item.PurchasePrice:0.##}, MRP {oldMrp:0.##} → {item.Mrp:0.##}");
        await _db.SaveChangesAsync();
        return item;
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<object> Delete(int id)
    {
        var item = await _db.Items.FindAsync(id) ?? throw new AppException("Item not found.", 404);
        // An item referenced by any sale or purchase line is only deactivated.
        var inUse = await _db.SaleLines.AnyAsync(l => l.ItemId == id) || await _db.PurchaseLines.AnyAsync(l => l.ItemId == id);
        // The audit entry is added before branching and is saved by whichever SaveChangesAsync
        // runs next.
        Audit.Log(_db, User.ToActor(), inUse ? "Item deactivated" : "Item deleted", item.Code, $"{item.Name} · stock {item.Stock:0.###}");
        if (inUse)
        {
            // keep history intact; just hide from sales
            item.IsActive = false;
            await _db.SaveChangesAsync();
            return new { deleted = false, deactivated = true };
        }
        // Stock movements are deleted directly in the database before the item removal is saved.
        // This runs outside the change tracker, in one transaction with the removal.
        await using var tx = await _db.Database.BeginTransactionAsync();
        // If the save below throws, the transaction is disposed uncommitted and this delete rolls
        // back with it.
        await _db.StockMovements.Where(m => m.ItemId == id).ExecuteDeleteAsync();
        _db.Items.Remove(item);
        await _db.SaveChangesAsync();
        await tx.CommitAsync();
        return new { deleted = true, deactivated = false };
    }

    /// <summary>Generate an item per size × colour combination matrix (shared
    /// style code), each with its own SKU and barcode; opening stock applies
    /// to each. All-or-nothing.</summary>
    [HttpPost("variants")]
    [Authorize(Roles = "Admin")]
    public async Task<List<Item>> Variants(VariantInput input)
    {
        // An empty list becomes a single null, so the cross product still yields items. Sizes S
        // and M with no colours give 2 items with a null colour. Duplicates after trimming are
        // dropped.
        var sizes = input.Sizes.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().DefaultIfEmpty<string?>(null).ToList();
        var colors = input.Colors.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().DefaultIfEmpty<string?>(null).ToList();
        // The cap is 300 combinations, so 20 sizes × 16 colours = 320 is rejected.
        if (sizes.Count * colors.Count > 300)
            throw new AppException("Too many variants at once (max 300).", 400);
        var billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing");
        // Without a style code, one is generated from the local time to the second.
        var style = string.IsNullOrWhiteSpace(input.Base.StyleCode)
            ? "STY-" + DateTime.Now.ToString("yyMMddHHmmss") : input.Base.StyleCode!.Trim();
        var created = new List<Item>();
        // A failure in any variant, such as a duplicate code in Apply, leaves the transaction
        // uncommitted and discards every variant saved earlier.
        await using var tx = await _db.Database.BeginTransactionAsync();
        foreach (var size in sizes)
            foreach (var color in colors)
            {
                // Each variant starts from input.Base.Clone() with code and barcode cleared, so
                // Apply generates new ones for it.
                var one = input.Base.Clone();
                one.Code = null; one.Barcode = null; // auto-gen per variant
                one.Size = size; one.Color = color; one.StyleCode = style;
                var item = new Item();
                await Apply(item, one, billing);
                _db.Items.Add(item);
                // Saving per variant gives each item its Id before Stock.Move.
                await _db.SaveChangesAsync();
                if (input.OpeningStockEach != 0 && !item.TrackSerial) // serial items get no opening stock here
                    Stock.Move(_db, item, input.OpeningStockEach, StockMoveKind.Adjustment, null, null, User.ToActor().UserName, "Opening stock");
                created.Add(item);
            }
        // Flushes the stock movement added for the last variant.
        await _db.SaveChangesAsync();
        await tx.CommitAsync();
        return created;
    }

    [HttpGet("{id:int}/serials")]
    public async Task<List<ItemSerial>> Serials(int id, SerialStatus? status) =>
        await _db.ItemSerials.AsNoTracking().Where(s => s.ItemId == id && (status == null || s.Status == status))
            .OrderByDescending(s => s.Id).Take(1000).ToListAsync();

    [HttpGet("{id:int}/movements")]
    public async Task<List<StockMovement>> Movements(int id) =>
        await _db.StockMovements.AsNoTracking().Where(m => m.ItemId == id)
            .OrderByDescending(m => m.Id).Take(500).ToListAsync();

    [HttpGet("export")]
    public async Task<IActionResult> Export()
    {
        // Exports active items only, with each row's values in CsvHeader order.
        var items = await _db.Items.AsNoTracking().Include(i => i.Category).Where(i => i.IsActive).OrderBy(i => i.Name).ToListAsync();
        var csv = Csv.Write(CsvHeader, items.Select(i => new object[] { i.Code, i.Barcode, i.Name, i.Category?.Name, i.Brand, i.Unit, i.Hsn, i.TaxRate, i.PurchasePrice, i.SalePrice, i.Mrp, i.WholesalePrice, i.Stock, i.ReorderLevel, i.Size, i.Color, i.Material, i.Model, i.StyleCode, i.WarrantyMonths, i.IsWeighed, i.TrackSerial }));
        var data = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
        return File(data, "text/csv", $"items-{DateTime.Now:yyyyMMdd}.csv");
    }

    [HttpGet("import-template")]
    public IActionResult ImportTemplate()
    {
        // One sample row whose values line up with CsvHeader.
        var csv = Csv.Write(CsvHeader, new[] { new object[] { "", "", "Sample Item", "General", "", "Nos", "", 18, 60, 100, 110, 95, 10, 2, "", "", "", "", "", 0, false, false } });
        var data = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
        return File(data, "text/csv", "items-import-template.csv");
    }

    [HttpPost("import")]
    [Authorize(Roles = "Admin")]
    [RequestSizeLimit(20_000_000)]
    public async Task<object> Import(IFormFile file)
    {
        await using var stream = file.OpenReadStream();
        using var reader = new StreamReader(stream);
        // The byte-order mark is removed so the first header name matches.
        var raw = (await reader.ReadToEndAsync()).TrimStart('\uFEFF');
        var all = Csv.Parse(raw);
        if (all.Count == 0) throw new AppException("The file is empty.", 400);
        // Headers are trimmed and lower-cased, so column lookup ignores case and column order.
        var head = all[0].Select(h => h.Trim().ToLowerInvariant()).ToArray();
        int Col(string name) => Array.IndexOf(head, name.ToLowerInvariant());
        // Returns null when the column is absent or the row is shorter than the header.
        string? Get(string[] r, string name) { var i = Col(name); return i < 0 || i >= r.Length ? null : r[i].Trim(); }

        var billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing");
        // Categories are loaded once. A category name with no case-insensitive match leaves
        // CategoryId null.
        var cats = await _db.Categories.ToListAsync();
        int created = 0, updated = 0, skipped = 0;
        // Each row is resolved by barcode when one is given and otherwise by code. A blank code
        // with a blank barcode looks up Code == null. Nothing is saved until the loop ends, so a
        // row that was added but not yet saved is found among the rows already read, which are
        // looked up first, and a later row with the same keys updates it.
        for (var n = 1; n < all.Count; n++)
        {
            var r = all[n];
            var name = Get(r, "Name");
            // A row with a blank name is counted as skipped.
            if (string.IsNullOrWhiteSpace(name)) { skipped++; continue; }
            var barcode = Get(r, "Barcode"); var code = Get(r, "Code");
            var item = (!string.IsNullOrWhiteSpace(barcode)
                ? _db.Items.Local.FirstOrDefault(i => i.Barcode == barcode) ?? await _db.Items.FirstOrDefaultAsync(i => i.Barcode == barcode)
                : _db.Items.Local.FirstOrDefault(i => i.Code == code) ?? await _db.Items.FirstOrDefaultAsync(i => i.Code == code));
            var isNew = item is null;
            item ??= new Item();
            var catName = Get(r, "Category");
            // Blank numeric and boolean cells become 0 or false through Csv.To. The exported Stock
            // column is never read, so import never changes stock. IsActive = true reactivates an
            // existing item.
            var input = new ItemInput
            {
                Code = string.IsNullOrWhiteSpace(code) ? (isNew ? null : item!.Code) : code, // keep existing SKU on update
                Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode,
                Name = name!,
                CategoryId = string.IsNullOrWhiteSpace(catName) ? null : cats.FirstOrDefault(c => string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase))?.Id,
                Brand = Get(r, "Brand"),
                Unit = Get(r, "Unit"),
                Hsn = Get(r, "HSN"),
                TaxRate = Csv.To(Get(r, "TaxRate"), 0m),
                PurchasePrice = Csv.To(Get(r, "PurchasePrice"), 0m),
                SalePrice = Csv.To(Get(r, "SalePrice"), 0m),
                Mrp = Csv.To(Get(r, "MRP"), 0m),
                WholesalePrice = Csv.To(Get(r, "WholesalePrice"), 0m),
                ReorderLevel = Csv.To(Get(r, "ReorderLevel"), 0m),
                IsWeighed = Csv.To(Get(r, "IsWeighed"), false),
                TrackSerial = Csv.To(Get(r, "TrackSerial"), false),
                StyleCode = Get(r, "StyleCode"),
                Size = Get(r, "Size"), Color = Get(r, "Color"), Material = Get(r, "Material"), Model = Get(r, "Model"),
                WarrantyMonths = Csv.To(Get(r, "WarrantyMonths"), 0),
                ExpiryDate = item.ExpiryDate, // the file has no expiry column
                IsActive = true,
            };
            // A row Apply rejects (negative price, code or barcode in use) is counted as skipped,
            // and a new item from that row is never added.
            try
            {
                await Apply(item, input, billing);
                if (isNew) _db.Items.Add(item);
                created += isNew ? 1 : 0;
                updated += isNew ? 0 : 1;
            }
            catch (AppException) { skipped++; }
        }
        // Everything is saved in one call. The total excludes the header row.
        await _db.SaveChangesAsync();
        return new { created, updated, skipped, total = all.Count - 1 };
    }

    /// <summary>
    /// Shared by Export, ImportTemplate and the column names Import reads.
    /// </summary>
    private static readonly string[] CsvHeader = { "Code", "Barcode", "Name", "Category", "Brand", "Unit", "HSN", "TaxRate", "PurchasePrice", "SalePrice", "MRP", "WholesalePrice", "Stock", "ReorderLevel", "Size", "Color", "Material", "Model", "StyleCode", "WarrantyMonths", "IsWeighed", "TrackSerial" };

    /// <summary>
    /// Every check runs before any field is written, so a throw leaves the item unchanged.
    /// </summary>
    private async Task Apply(Item item, ItemInput i, BillingSettings billing)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) throw new AppException("Enter the item name.", 400);
        if (i.SalePrice < 0 || i.Mrp < 0 || i.PurchasePrice < 0) throw new AppException("Prices cannot be negative.", 400);
        var code = i.Code?.Trim();
        var barcode = i.Barcode?.Trim();
        // Both numbers are drawn even when only one is missing; the unused one is discarded.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(barcode))
        {
            // Admin didn't supply both → consume the next sequence numbers.
            var (genCode, genBarcode) = await BarcodeGen.NextAsync(_db, billing);
            code = string.IsNullOrEmpty(code) ? genCode : code;
            barcode = string.IsNullOrEmpty(barcode) ? genBarcode : barcode;
        }
        // A new item has Id 0, so the database check covers all saved items. The Local check
        // catches tracked unsaved items other than this instance.
        if (await _db.Items.AnyAsync(x => x.Id != item.Id && x.Barcode == barcode) || _db.Items.Local.Any(x => x != item && x.Barcode == barcode))
            throw new AppException($"Barcode {barcode} is already used by another item.", 409);
        if (await _db.Items.AnyAsync(x => x.Id != item.Id && x.Code == code) || _db.Items.Local.Any(x => x != item && x.Code == code))
            throw new AppException($"Item code {code} is already used by another item.", 409);
        item.Code = code;
        item.Barcode = barcode;
        item.Name = i.Name.Trim();
        // A null or non-positive category id clears the category.
        item.CategoryId = i.CategoryId is > 0 ? i.CategoryId : null;
        item.Brand = NullIfBlank(i.Brand);
        item.Unit = string.IsNullOrWhiteSpace(i.Unit) ? "Nos" : i.Unit.Trim();
        item.Hsn = NullIfBlank(i.Hsn);
        item.TaxRate = i.TaxRate;
        item.PurchasePrice = i.PurchasePrice;
        item.SalePrice = i.SalePrice;
        // MRP and wholesale fall back to the sale price when zero or negative. For example, sale
        // 100 with MRP 0 stores MRP 100.
        item.Mrp = i.Mrp > 0 ? i.Mrp : i.SalePrice;
        item.WholesalePrice = i.WholesalePrice > 0 ? i.WholesalePrice : i.SalePrice;
        item.ReorderLevel = i.ReorderLevel;
        item.IsWeighed = i.IsWeighed;
        item.TrackSerial = i.TrackSerial;
        item.StyleCode = NullIfBlank(i.StyleCode); item.Size = NullIfBlank(i.Size); item.Color = NullIfBlank(i.Color);
        item.Material = NullIfBlank(i.Material); item.Model = NullIfBlank(i.Model);
        // A negative warranty is stored as 0.
        item.WarrantyMonths = Math.Max(0, i.WarrantyMonths);
        item.ExpiryDate = i.ExpiryDate;
        item.IsActive = i.IsActive;
    }

    /// <summary>
    /// Besides mapping blank to null, this also trims non-blank values.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
