using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>Typed shop settings, stored as JSON rows in the Setting table (not in config — so backups carry them).</summary>
public sealed class ShopSettings
{
    public string Name { get; set; } = "My Shop";
    public BusinessType BusinessType { get; set; } = BusinessType.Barcode;
    public string? Tagline { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? StateCode { get; set; }
    public string? Pincode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    /// <summary>GSTIN / VAT number printed on invoices.</summary>
    public string? TaxNumber { get; set; }
    /// <summary>UPI VPA (e.g. name@bank) — powers the UPI QR on receipts and invoices.</summary>
    public string? UpiId { get; set; }
    /// <summary>Receipt logo as a data: URL (browser-uploaded and compressed). Null = no logo.</summary>
    public string? LogoDataUrl { get; set; }
    /// <summary>Country — India unlocks the built-in GST features.</summary>
    public string Country { get; set; } = "India";

    /// <summary>ISO currency code and its display symbol.</summary>
    public string CurrencyCode { get; set; } = "INR";
    public string CurrencySymbol { get; set; } = "₹";
    /// <summary>.NET culture name used for number/date formatting.</summary>
    public string Locale { get; set; } = "en-IN";
    /// <summary>Financial-year start month (1–12). India and UAE: April (4). 1 = year shown as-is.</summary>
    public int FinancialYearStartMonth { get; set; } = 4;
}

/// <summary>Tax (GST / VAT) engine settings.</summary>
public sealed class TaxSettings
{
    /// <summary>GST = CGST/SGST/IGST split · VAT = single tax · None = mart without tax. Country-agnostic on purpose.</summary>
    public string Mode { get; set; } = "GST";
    /// <summary>Label printed on bills — "GST", "VAT", or anything the shop uses (TAX on a UAE gift shop).</summary>
    public string Label { get; set; } = "GST";
    public bool PricesIncludeTax { get; set; } = true;
    public decimal DefaultRate { get; set; } = 18m;
    /// <summary>Rates offered in the item form quick-pick.</summary>
    public List<decimal> Rates { get; set; } = [0m, 5m, 12m, 18m, 28m];
}

/// <summary>Weight-based (scale) barcodes.</summary>
public sealed class WeighScaleSettings
{
    public bool Enabled { get; set; }
    /// <summary>EAN-13 flag digits that mark a scale-printed code (2 or 3 digits, default 21).</summary>
    public string Prefix { get; set; } = "21";
    public int ItemCodeLength { get; set; } = 5;
    /// <summary>Width of the embedded value (weight or price) in grams / paise.</summary>
    public int ValueLength { get; set; } = 5;
    /// <summary>true = value is price, false = value is weight in grams.</summary>
    public bool ValueIsPrice { get; set; }
}

public sealed class BillingSettings
{
    public string BillPrefix { get; set; } = "INV-";
    public string ReturnPrefix { get; set; } = "RET-";
    public string PurchasePrefix { get; set; } = "PUR-";
    /// <summary>Restart invoice numbering each financial year (India) or calendar year (UAE).</summary>
    public bool ResetEveryYear { get; set; } = true;
    public bool RoundOff { get; set; } = true;
    public bool AllowNegativeStock { get; set; } = true;
    /// <summary>Show the B2B picker on the counter — Shops app unlock.</summary>
    public bool EnableWholesale { get; set; }
    public string DefaultPaymentMode { get; set; } = "Cash";
    public List<string> PaymentModes { get; set; } = ["Cash", "UPI", "Card", "Credit"];
    /// <summary>Scanning an item already in the bill bumps its quantity instead of adding a line.</summary>
    public bool MergeSameItem { get; set; } = true;
    /// <summary>Largest discount (%) a cashier may give.</summary>
    public decimal MaxDiscountPctForCashier { get; set; } = 10m;
    /// <summary>Default barcode symbology for generated codes: "EAN13" (retail standard) or "CODE128" (shorter codes).</summary>
    public string BarcodeType { get; set; } = "EAN13";
    /// <summary>EAN-13 standard retail laser code = "200". CODE128 codes are prefix + 6 digits.</summary>
    public string BarcodePrefix { get; set; } = "200";
    public WeighScaleSettings WeighScale { get; set; } = new();

    /// <summary>Quotation number prefix, e.g. QT-0001.</summary>
    public string QuotePrefix { get; set; } = "QT-";
    /// <summary>Days a quotation stays valid (shown on its print and used by the "expiring" filter).</summary>
    public int QuoteValidDays { get; set; } = 15;

    public LoyaltySettings Loyalty { get; set; } = new();
}

/// <summary>Customer loyalty points ("Smart Loyalty" Shops unlock).</summary>
public sealed class LoyaltySettings
{
    public bool Enabled { get; set; }
    /// <summary>Spend this much → earn 1 point.</summary>
    public decimal SpendPerPoint { get; set; } = 100m;
    /// <summary>Each redeemed point is worth this much off the bill.</summary>
    public decimal PointValue { get; set; } = 1m;
    /// <summary>Can't redeem below this balance.</summary>
    public int MinRedeemPoints { get; set; } = 100;
}

/// <summary>Print polish — receipt / invoice paper.</summary>
public sealed class PrintLayoutSettings
{
    /// <summary>Logo at the top of print-outs? (Uploaded via Settings → Shop.)</summary>
    public bool ShowLogo { get; set; } = true;
    /// <summary>Overrides the document title, e.g. "TAX INVOICE".</summary>
    public string? HeaderText { get; set; }
    public string FooterText { get; set; } = "Thank you! Visit again.";

    // ---- Receipt / tax-invoice extras ----
    /// <summary>Heading printed above the items (e.g. "TAX INVOICE").</summary>
    public string? InvoiceTitle { get; set; } = "TAX INVOICE";
    /// <summary>Show the Taxable / CGST-SGST (IGST, or VAT) breakdown box.</summary>
    public bool ShowTaxBreakup { get; set; } = true;
    /// <summary>Print the HSN code under each item (GST) — only meaningful when Tax mode is GST.</summary>
    public bool ShowHsn { get; set; } = true;
    /// <summary>Show "You saved X" = total MRP − total paid.</summary>
    public bool ShowMrpSavings { get; set; } = true;
    /// <summary>Show the customer's name / GSTIN (when the bill has a customer).</summary>
    public bool ShowCustomer { get; set; } = true;
    /// <summary>Show the cashier's name.</summary>
    public bool ShowCashier { get; set; } = true;
    /// <summary>Print the UPI payment QR when a UPI id is available.</summary>
    public bool ShowUpiQr { get; set; }
    /// <summary>Amount in words (Indian numbering) below the total.</summary>
    public bool ShowAmountInWords { get; set; } = true;
    /// <summary>Show the signature line.</summary>
    public bool ShowSignature { get; set; } = true;
    /// <summary>Bank details block, e.g. "HDFC · A/C 123 · IFSC".</summary>
    public string? BankDetails { get; set; }
    /// <summary>Print the bill barcode.</summary>
    public bool ShowBillBarcode { get; set; }
    /// <summary>Terms &amp; conditions printed on the receipt.</summary>
    public string Terms { get; set; } = "Goods once sold will not be taken back or exchanged without bill.";
    /// <summary>Receipt font size keyword: small | normal | large.</summary>
    public string FontSize { get; set; } = "normal";
}

/// <summary>Shelf-label print settings (shared by the Labels page and item-code barcode generation).</summary>
public sealed class LabelSettings
{
    /// <summary>Label media: thermal · roll · pdf.</summary>
    public string Sheet { get; set; } = "roll";
    /// <summary>Physical label on the roll, millimetres — the printer prints exactly this.</summary>
    public decimal LabelWidthMm { get; set; } = 50m;
    public decimal LabelHeightMm { get; set; } = 25m;
    /// <summary>Labels across (1 for linear barcode strips).</summary>
    public int Columns { get; set; } = 1;
    /// <summary>Gap between columns in mm.</summary>
    public decimal GapMm { get; set; } = 2m;
    public bool ShowShopName { get; set; } = true;
    public bool ShowName { get; set; } = true;
    public bool ShowPrice { get; set; } = true;
    public bool ShowMrp { get; set; } = true;
    public bool ShowSizeColor { get; set; } = true;
}

/// <summary>Where the daily SQL Server backup is written, and which folder gets the daily snapshot.</summary>
public sealed class BackupSettings
{
    /// <summary>Backup folder the operator picked. It can live on a USB stick or a folder a cloud-drive
    /// app syncs off the machine.</summary>
    public string? Folder { get; set; }
    public bool AutoDaily { get; set; } = true;
    /// <summary>Daily snapshots to keep in the backup folder.</summary>
    public int KeepCount { get; set; } = 30;
    public DateTime? LastBackupAt { get; set; }
}

public sealed class TrialRecord
{
    public DateTime FirstRun { get; set; }
    public DateTime LastSeen { get; set; }   // roll-back detection
}

/// <summary>Reads/writes the Setting table as JSON documents.</summary>
public static class SettingsStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<T> GetAsync<T>(AppDbContext db, string key) where T : new()
    {
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key);
        if (row == null) return new T();
        try { return JsonSerializer.Deserialize<T>(row.Value, Json) ?? new T(); }
        catch (JsonException) { return new T(); }
    }

    public static async Task SetAsync<T>(AppDbContext db, string key, T value)
    {
        var json = JsonSerializer.Serialize(value, Json);
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == key);
        if (row == null) db.Settings.Add(new Setting { Key = key, Value = json, UpdatedAt = DateTime.Now });
        else { row.Value = json; row.UpdatedAt = DateTime.Now; }
        // Callers save with their own SaveChangesAsync (settings are usually part of a larger save).
    }
}
