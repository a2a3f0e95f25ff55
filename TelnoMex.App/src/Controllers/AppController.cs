/*
 * Serves the app's startup information plus two signed-in actions: recording the version a user
 * has seen and installing a licence key. Info reads the shared ConfigStore snapshot and, only when
 * setup is completed, opens a database to load shop settings and sync the trial record. It then
 * asks LicenseService for a status built from that trial.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TelnoMex.App.Web;
using TelnoMex.Core;
using TelnoMex.Core.Data;
using TelnoMex.Core.Licensing;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/app")]
public sealed class AppController : ControllerBase
{
    private readonly ConfigStore _config;
    private readonly LicenseService _license;

    public AppController(ConfigStore config, LicenseService license)
    {
        _config = config;
        _license = license;
    }

    [HttpGet("info")]
    public async Task<object> Info()
    {
        var cfg = _config.Current;
        ShopSettings? shop = null;
        TrialRecord? trial = null;
        // Holds the failure message, using the inner exception's text when there is one, so the
        // response can still be built; it stays null when setup is incomplete or the database
        // calls succeed.
        string? dbError = null;
        if (cfg.SetupCompleted)
        {
            try
            {
                await using var db = DbFactory.Create(cfg);
                shop = await SettingsStore.GetAsync<ShopSettings>(db, "shop");
                trial = await LicenseHelper.SyncTrialAsync(db, _license);
            }
            catch (Exception ex) { dbError = ex.InnerException?.Message ?? ex.Message; }   // don't brick the login screen
        }
        // This runs even when the database step failed or was skipped, so trial may be null here;
        // its MachineId feeds the checkout link below.
        var status = _license.GetStatus(trial, true);
        // Hosted installs hide the database name and data folder and replace any raw database
        // error with a generic retry message. The machine id is escaped so reserved characters
        // survive as a query value.
        return new
        {
            product = Product.Name,
            version = AppServer.Version,
            setupCompleted = cfg.SetupCompleted,
            hosted = cfg.Hosted,
            provider = cfg.Provider,
            server = cfg.IsSqlServer ? cfg.SqlServer.Server : null,
            database = cfg.Hosted ? null : (cfg.IsSqlServer ? cfg.SqlServer.Database : cfg.SqliteFile),
            dataFolder = cfg.Hosted ? null : AppPaths.DataDir,
            dbError = (cfg.Hosted && dbError != null) ? "The database is not reachable right now. Please try again shortly." : dbError,
            shop = shop is null ? null : new { shop.Name, shop.BusinessType, shop.LogoDataUrl, shop.CurrencySymbol, shop.CurrencyCode, shop.Locale, shop.Country },
            license = status,
            purchaseUrl = "https://billing.vendor.example",
            licenseCheckoutUrl = "https://billing.vendor.example/buy/?mid=" + Uri.EscapeDataString(status.MachineId),
            fullPrice = Product.LifetimePriceInr,
            lastSeenVersion = cfg.LastSeenVersion,
            device = new { cfg.Device.Theme, cfg.Device.Accent, cfg.Device.Sidebar, cfg.Device.Zoom },
        };
    }

    /// <summary>Marks the current version as seen; any signed-in user may do this.</summary>
    [Authorize]
    [HttpPost("seen-version")]
    public IActionResult SeenVersion()
    {
        // The stored version is what a later Info call returns as lastSeenVersion.
        _config.Update(c => c.LastSeenVersion = AppServer.Version);
        return NoContent();
    }

    /// <summary>Installs a licence key; any signed-in user may, and it stays open after the trial.</summary>
    [Authorize]
    [HttpPost("activate")]
    public object Activate(ActivateRequest req)
    {
        // The third element of the result is discarded; only the flag and message reach the
        // client.
        var (ok, message, _) = _license.Activate(req.Key);
        return new { ok, message };
    }

    public sealed record ActivateRequest(string Key);
}
