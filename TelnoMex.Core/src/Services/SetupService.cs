/*
 * Runs first-run setup from a SetupRequest. CompleteAsync picks the database provider on the draft
 * configuration, migrates that database, and checks whether it already has users. If it has none,
 * SeedAsync writes the settings documents, the admin, the categories, a walk-in customer and
 * optional sample items. The stored configuration is updated and marked complete only after these
 * steps succeed. Any exception before that point leaves setup incomplete.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>First-run wizard payload: SQLite or SQL Server, shop, business type, first admin. Setup is only marked complete once SetupService.CompleteAsync succeeds — a wrong SQL password leaves the shop free to retry.</summary>
public sealed class SetupRequest
{
    public string Provider { get; set; } = "Sqlite";
    public SqlServerOptions? SqlServer { get; set; }
    public string? SqlPassword { get; set; }
    public ShopSettings Shop { get; set; } = new();
    public BusinessType BusinessType { get; set; } = BusinessType.Barcode;
    /// <summary>Tax engine mode: "GST", "VAT" or "None".</summary>
    public string TaxMode { get; set; } = "GST";
    /// <summary>What the bill calls it. Null = the mode's own word (GST / VAT / Tax).</summary>
    public string? TaxLabel { get; set; }
    /// <summary>Null = the chosen business's own preset.</summary>
    public bool? PricesIncludeTax { get; set; }
    public string AdminUsername { get; set; } = "admin";
    public string AdminPassword { get; set; } = "";
    public string AdminFullName { get; set; } = "Administrator";
    public bool LoadSampleItems { get; set; } = true;
}

public static class SetupService
{
    /// <summary>Migrates the chosen database, creates the admin and seeds, then marks setup complete.
    /// When users already exist this JOINS that database instead of seeding a second admin/data set.</summary>
    public static async Task<bool> CompleteAsync(ConfigStore config, SetupRequest req)
    {
        var joiningExisting = false;
        var draft = config.Current;
        // Any value other than "SqlServer" falls back to SQLite; QUPOS_POSTGRES keeps PostgreSQL
        // (AppConfig.ApplyEnvironment).
        if (!draft.IsPostgres)
            draft.Provider = req.Provider == "SqlServer" ? "SqlServer" : "Sqlite";
        if (draft.IsSqlServer)
        {
            draft.SqlServer = req.SqlServer ?? new SqlServerOptions();
            // The password is stored only for SQL authentication. Windows authentication needs
            // none.
            if (!draft.SqlServer.WindowsAuth) draft.SqlServer.SetPassword(req.SqlPassword);
        }

        // The schema has to exist before the context below can query Users.
        await DbFactory.MigrateAsync(draft);
        await using (var db = DbFactory.Create(draft))
        {
            // With users already present, the password rule and the seeding are both skipped.
            joiningExisting = await db.Users.AnyAsync();   // another kiosk already created this shop
            if (!joiningExisting)
            {
                // No admin → make one.
                if (string.IsNullOrWhiteSpace(req.AdminPassword) || req.AdminPassword.Length < 4)
                    throw new AppException("Choose an admin password of at least 4 characters.", 400);
                // A short password throws after the migration but before config.Update, so the
                // wizard can be submitted again.
                await SeedAsync(db, req);
            }
        }

        // Only once the database is migrated, and either joined or seeded, is setup signalled complete.
        config.Update(c =>
        {
            c.Provider = draft.Provider;
            c.SqlServer = draft.SqlServer;
            c.SetupCompleted = true;
        });
        // True tells the caller the shop was joined, not created.
        return joiningExisting;
    }

    public static async Task SeedAsync(AppDbContext db, SetupRequest req)
    {
        var preset = BusinessPresets.For(req.BusinessType);
        req.Shop.BusinessType = req.BusinessType;
        var india = string.Equals(req.Shop.Country, "India", StringComparison.OrdinalIgnoreCase);
        // The April default is changed only for non-India shops whose currency is not INR. For
        // example, a UAE shop using AED moves to month 1. A non-India shop still on INR keeps
        // April.
        if (!india && req.Shop.FinancialYearStartMonth == 4 && req.Shop.CurrencyCode != "INR")
            req.Shop.FinancialYearStartMonth = 1;   // non-India defaults to calendar year

        // Any mode other than "VAT" or "None" gets the GST label and the GST rate list. Only GST
        // mode takes its default rate from the preset.
        var tax = new TaxSettings
        {
            Mode = req.TaxMode,
            Label = !string.IsNullOrWhiteSpace(req.TaxLabel)
                ? req.TaxLabel.Trim()
                : req.TaxMode switch { "VAT" => "VAT", "None" => "Tax", _ => "GST" },
            PricesIncludeTax = req.PricesIncludeTax ?? preset.PricesIncludeTax,
            DefaultRate = req.TaxMode == "None" ? 0m : req.TaxMode == "VAT" ? 5m : preset.DefaultTax,
            Rates = req.TaxMode switch
            {
                "VAT" => [0m, 5m, 7.5m, 10m, 15m, 20m],
                "None" => [0m],
                _ => [0m, 3m, 5m, 12m, 18m, 28m],
            },
        };
        // UPI appears in the payment modes only for India. BarcodePrefix keeps its default, which
        // the sample barcodes below depend on.
        var billing = new BillingSettings
        {
            WeighScale = new WeighScaleSettings { Enabled = preset.WeighScale },
            PaymentModes = india ? ["Cash", "UPI", "Card", "Credit"] : ["Cash", "Card", "Credit"],
        };
        var print = new PrintLayoutSettings
        {
            InvoiceTitle = req.TaxMode == "None" ? "INVOICE" : "TAX INVOICE",
            ShowHsn = req.TaxMode == "GST",
            ShowUpiQr = india && !string.IsNullOrWhiteSpace(req.Shop.UpiId),
        };

        // SetAsync only stages these rows. They are committed together with the admin, the
        // categories and the customer by the save at 436.
        await SettingsStore.SetAsync(db, "shop", req.Shop);
        await SettingsStore.SetAsync(db, "tax", tax);
        await SettingsStore.SetAsync(db, "billing", billing);
        await SettingsStore.SetAsync(db, "print", print);
        await SettingsStore.SetAsync(db, "label", new LabelSettings());
        await SettingsStore.SetAsync(db, "backup", new BackupSettings { Folder = AppPaths.BackupDir });

        db.Users.Add(new User
        {
            Username = req.AdminUsername.Trim().ToLowerInvariant(),
            FullName = req.AdminFullName.Trim(),
            PasswordHash = PasswordHasher.Hash(req.AdminPassword),
            Role = UserRole.Admin,
        });
        // Each sample's Category must exactly match one of these names. Otherwise First throws
        // while the sample items are being built.
        var cats = preset.Categories.Select(c => new Category { Name = c }).ToList();
        db.Categories.AddRange(cats);
        db.Customers.Add(new Customer { Name = "Walk-in Customer" });
        // This save assigns the category Ids that the sample items look up.
        await db.SaveChangesAsync();

        // Without samples, no counter rows are written, and Bump later creates them at 1.
        if (!req.LoadSampleItems) return;
        var no = 0;
        foreach (var s in preset.Samples)
        {
            no++;
            // The item code and the barcode share one sequence. For example, sample 1 gets "00001"
            // and Ean13("200", 1), which is "200000000001" plus its check digit.
            var code = $"{no:00000}";
            var barcode = BarcodeGen.Ean13(billing.BarcodePrefix, no);
            var item = new Item
            {
                Code = code, Barcode = barcode, Name = s.Name, Unit = s.Unit,
                CategoryId = cats.First(c => c.Name == s.Category).Id, SalePrice = s.Price, Mrp = s.Mrp,
                PurchasePrice = s.Cost, WholesalePrice = s.Price,
                TaxRate = req.TaxMode == "None" ? 0m : s.Tax,
                Hsn = req.TaxMode == "GST" ? s.Hsn : null,
                Brand = s.Brand, Size = s.Size, Color = s.Color, Model = s.Model, Material = s.Material,
                WarrantyMonths = s.Warranty, IsWeighed = s.Weighed, TrackSerial = s.Serial,
                StyleCode = req.BusinessType == BusinessType.Textile && s.Size != null
                    ? "STY-" + string.Concat(s.Name.Split(' ').Select(w => w[0])).ToUpperInvariant()
                    : null,
                ReorderLevel = 5m,
            };
            db.Items.Add(item);
            // The item is saved before Stock.Move is called so that it already has its Id.
            // Serial-tracked samples get no opening stock. Weighed samples get 50 and the others
            // get 20.
            await db.SaveChangesAsync();
            if (!s.Serial)
                Stock.Move(db, item, s.Weighed ? 50m : 20m, StockMoveKind.Opening, null, null, "setup", "Sample opening stock");
        }
        // Each counter is set to the last sample number, so the next Bump continues at no + 1
        // without colliding with a sample.
        await db.Counters.AddAsync(new Counter { Key = "item-code", Value = no });
        await db.Counters.AddAsync(new Counter { Key = "barcode", Value = no });
        await db.SaveChangesAsync();
    }
}
