using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelnoMex.Core.Data;
using TelnoMex.Core.Licensing;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Web;

/// <summary>Keeps the database's trial record in step with the PC's, and holds the app read-only once the trial is over.</summary>
public static class LicenseHelper
{
    /// <summary>Merges the stored trial record with the licence service's (earliest first run, latest last seen), writes it back and returns it.</summary>
    public static async Task<TrialRecord> SyncTrialAsync(AppDbContext db, LicenseService license)
    {
        var record = license.CurrentRecord();
        // A missing row is written, never read: GetAsync would give default dates for it.
        if (await db.Settings.AnyAsync(s => s.Key == SettingKeys.Trial))
        {
            var stored = await SettingsStore.GetAsync<TrialRecord>(db, SettingKeys.Trial);
            if (stored.FirstRun < record.FirstRun) record.FirstRun = stored.FirstRun;
            if (stored.LastSeen > record.LastSeen) record.LastSeen = stored.LastSeen;
        }
        await SettingsStore.SetAsync(db, SettingKeys.Trial, record);
        await db.SaveChangesAsync();
        return record;
    }

    /// <summary>Refuses an API request that changes data while the licence status cannot write.</summary>
    public static async Task WriteGuardAsync(HttpContext ctx, RequestDelegate next)
    {
        var req = ctx.Request;
        var config = ctx.RequestServices.GetRequiredService<ConfigStore>().Current;
        // Reading, signing in, setup and activation go on after the trial.
        if (config.SetupCompleted
            && !HttpMethods.IsGet(req.Method) && !HttpMethods.IsHead(req.Method) && !HttpMethods.IsOptions(req.Method)
            && req.Path.StartsWithSegments("/api")
            && !req.Path.StartsWithSegments("/api/auth/login")
            && !req.Path.StartsWithSegments("/api/setup")
            && !req.Path.StartsWithSegments("/api/app/activate"))
        {
            var license = ctx.RequestServices.GetRequiredService<LicenseService>();
            await using var db = ctx.RequestServices.GetRequiredService<DbFactory>().Create();
            var status = license.GetStatus(await SyncTrialAsync(db, license));
            if (!status.CanWrite)
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new { error = "The free trial has ended. Enter a licence key to keep making changes." });
                return;
            }
        }
        await next(ctx);
    }
}
