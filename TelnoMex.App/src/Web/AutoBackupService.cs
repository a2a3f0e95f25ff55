/*
 * A hosted loop waits two minutes after startup, then checks every 30 minutes and writes at most
 * one automatic backup per calendar day. It does this only when setup is finished, the database is
 * not PostgreSQL, and the stored "backup" settings enable it. After a backup, old ones are pruned
 * and the time is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelnoMex.Core.Data;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Web;

/// <summary>Writes a daily backup of the (local) database when enabled.</summary>
public sealed class AutoBackupService(ConfigStore config, ILogger<AutoBackupService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Cancelling ct makes Task.Delay throw, which ends the loop during either wait.
        await Task.Delay(TimeSpan.FromMinutes(2), ct);
        while (!ct.IsCancellationRequested)
        {
            // A failed run is logged and the loop carries on, so the next try comes 30 minutes
            // later.
            try { await RunOnceAsync(); }
            catch (Exception ex) { log.LogWarning(ex, "Automatic backup failed"); }
            await Task.Delay(TimeSpan.FromMinutes(30), ct);
        }
    }

    private async Task RunOnceAsync()
    {
        var cfg = config.Current;
        if (!cfg.SetupCompleted || cfg.IsPostgres) return;

        await using var db = DbFactory.Create(cfg);
        var s = await SettingsStore.GetAsync<BackupSettings>(db, "backup");
        if (!s.AutoDaily) return;
        // A last backup dated today skips the run. One made yesterday at 23:50 allows a new one.
        if (s.LastBackupAt?.Date == DateTime.Today) return;
        // For SQL Server, a backup runs only when the server is local.
        if (cfg.IsSqlServer && !BackupService.IsLocal(cfg.SqlServer.Server)) return;

        var folder = BackupService.ResolveFolder(s);
        var file = await BackupService.CreateAsync(cfg, folder, AppServer.Version, "auto");
        BackupService.Prune(folder, s.KeepCount);

        // The time is saved only after the backup and pruning succeed, so a failed attempt is
        // retried on the next pass.
        s.LastBackupAt = DateTime.Now;
        await SettingsStore.SetAsync(db, "backup", s);
        await db.SaveChangesAsync();
        log.LogInformation("Automatic backup written to {File}", file.Path);
    }
}
