/*
 * Serves the shop's settings over HTTP: one read of every section, and one write per section, most
 * limited to admins. Shop, tax, billing, print and label settings live in the database under
 * string keys through SettingsStore. Device settings and the active database choice live in
 * ConfigStore instead. Admin writes pass through Save, which stores the value and logs an audit
 * entry. The database switch checks the target, copies or probes it, and only then rewrites the
 * config.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>Every shop setting in one place.</summary>
[ApiController]
[Route("api/settings")]
[Authorize]
public sealed class SettingsController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly ConfigStore _config;

    public SettingsController(AppDbContext db, ConfigStore config)
    {
        _db = db;
        _config = config;
    }


    /// <summary>
    /// Each section is read in turn, and the device section comes from config rather than the
    /// database.
    /// </summary>
    [HttpGet]
    public async Task<object> All() => new
    {
        shop = await SettingsStore.GetAsync<ShopSettings>(_db, "shop"),
        tax = await SettingsStore.GetAsync<TaxSettings>(_db, "tax"),
        billing = await SettingsStore.GetAsync<BillingSettings>(_db, "billing"),
        print = await SettingsStore.GetAsync<PrintLayoutSettings>(_db, "print"),
        label = await SettingsStore.GetAsync<LabelSettings>(_db, "label"),
        device = _config.Current.Device,
    };

    [HttpPut("shop")]
    [Authorize(Roles = "Admin")]
    public async Task<ShopSettings> Shop(ShopSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Name)) throw new AppException("Enter the shop name.");
        // Base64 grows data by about a third, so a 300 KB image takes about 400,000 characters,
        // which leaves room for the data-URL prefix.
        if (s.LogoDataUrl is { Length: > 450_000 }) throw new AppException("The logo is too large. Use an image under 300 KB.");
        // A logo that is not an image data URL is quietly dropped rather than rejected.
        if (s.LogoDataUrl is not null && !s.LogoDataUrl.StartsWith("data:image/")) s.LogoDataUrl = null;
        return await Save("shop", s);
    }

    [HttpPut("tax")]
    [Authorize(Roles = "Admin")]
    public async Task<TaxSettings> Tax(TaxSettings s)
    {
        // For example, [18, 5, -1, 5, 120] becomes [5, 18].
        s.Rates = s.Rates.Where(r => r is >= 0 and <= 100).Distinct().OrderBy(r => r).ToList();
        // There is always at least one rate, so an empty or fully filtered list becomes [0].
        if (s.Rates.Count == 0) s.Rates.Add(0m);
        return await Save("tax", s);
    }

    [HttpPut("billing")]
    [Authorize(Roles = "Admin")]
    public async Task<BillingSettings> Billing(BillingSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.BillPrefix)) s.BillPrefix = "INV-";
        // Comparison is case-sensitive, so [" UPI ", "", "cash"] becomes ["UPI", "cash"], and
        // "Cash" is still inserted at the front.
        s.PaymentModes = s.PaymentModes.Select(m => m.Trim()).Where(m => m.Length > 0).Distinct().ToList();
        if (!s.PaymentModes.Contains("Cash")) s.PaymentModes.Insert(0, "Cash");
        return await Save("billing", s);
    }

    [HttpPut("print")]
    [Authorize(Roles = "Admin")]
    public Task<PrintLayoutSettings> Print(PrintLayoutSettings s) => Save("print", s);

    [HttpPut("label")]
    [Authorize(Roles = "Admin")]
    public Task<LabelSettings> Label(LabelSettings s) => Save("label", s);

    /// <summary>
    /// Any signed-in user may change this, and nothing goes to the audit log, because the values
    /// are written to config and not the database.
    /// </summary>
    [HttpPut("device")]
    public DeviceSettings Device(DeviceSettings s)
    {
        s.Copies = Math.Clamp(s.Copies, 1, 5);
        // A zoom of 0 counts as unset and becomes 100; 200 becomes 175 and 50 becomes 70.
        s.Zoom = Math.Clamp(s.Zoom == 0 ? 100 : s.Zoom, 70, 175);
        if (s.Theme is not ("light" or "dark" or "system")) s.Theme = "light";
        if (s.Sidebar is not ("dark" or "light" or "brand")) s.Sidebar = "dark";
        if (string.IsNullOrWhiteSpace(s.Accent)) s.Accent = "qupos";
        _config.Update(c => c.Device = s);
        return _config.Current.Device;
    }

    private async Task<T> Save<T>(string key, T value)
    {
        // The audit entry joins the same context, and SaveChangesAsync runs only after both are
        // added.
        await SettingsStore.SetAsync(_db, key, value);
        Audit.Log(_db, User.ToActor(), "Settings changed", key);
        await _db.SaveChangesAsync();
        return value;
    }

    public sealed record DatabaseChange(
        string Provider, SqlServerOptions? SqlServer, string? SqlPassword, string Mode);

    /// <summary>
    /// Switches the database. "copy" moves the current shop into the new database first; "use"
    /// simply points at one that already holds the shop. The app reloads afterwards.
    /// </summary>
    [HttpPost("database")]
    [Authorize(Roles = "Admin")]
    public async Task<object> ChangeDatabase(DatabaseChange req)
    {
        var current = _config.Current;
        // Any provider other than "SqlServer" falls back to SQLite at the current SQLite path.
        var target = new AppConfig { Provider = req.Provider == "SqlServer" ? "SqlServer" : "Sqlite", SqlitePath = current.SqlitePath, SqlServer = req.SqlServer ?? new() };
        if (target.IsSqlServer && !target.SqlServer.WindowsAuth) target.SqlServer.SetPassword(req.SqlPassword);
        // Comparing full connection strings refuses a switch that would land on the same database.
        if (target.ConnectionString() == current.ConnectionString())
            throw new AppException("That is the database already in use.");

        var copied = 0;
        if (req.Mode == "copy")
        {
            copied = await DatabaseMover.CopyAsync(current, target);
        }
        else
        {
            // Any mode other than "copy" counts as "use": it migrates the target schema, then
            // needs at least one user.
            await DbFactory.MigrateAsync(target);
            await using var probe = DbFactory.Create(target);
            if (!await probe.Users.AnyAsync())
                throw new AppException("That database is empty. Use 'Copy my data' to move this shop into it.");
        }

        // Config changes only after the copy or probe succeeds, so a failure leaves the current
        // database in use.
        _config.Update(c => { c.Provider = target.Provider; c.SqlServer = target.SqlServer; });
        return new { ok = true, copied, message = req.Mode == "copy" ? $"Copied {copied:N0} records. The app will now reload." : "Connected. The app will now reload." };
    }
}
