/*
 * Exposes admin-only HTTP endpoints for listing, configuring, creating and restoring database
 * backups. Each action loads the BackupSettings stored under the "backup" key, resolves the target
 * folder from them through BackupService, and writes changed settings back through SettingsStore
 * followed by SaveChangesAsync. A restore disposes the request's injected context before replacing
 * the database, so the audit entry after it goes through a fresh context built from the current
 * configuration. An uploaded backup file is staged in the temp directory and then sent down the
 * same restore path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/backup")]
[Authorize(Roles = "Admin")]
public sealed class BackupController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly ConfigStore _config;

    public BackupController(AppDbContext db, ConfigStore config) => (_db, _config) = (db, config);

    [HttpGet]
    public async Task<object> Get()
    {
        var s = await SettingsStore.GetAsync<BackupSettings>(_db, "backup");
        var folder = BackupService.ResolveFolder(s);
        return new { settings = s, folder, files = BackupService.List(folder) };
    }

    [HttpPut("settings")]
    public async Task<BackupSettings> Settings(BackupSettings s)
    {
        var old = await SettingsStore.GetAsync<BackupSettings>(_db, "backup");
        // Carries over the stored LastBackupAt so that saving settings cannot change when the last
        // backup ran; only Create moves it forward.
        s.LastBackupAt = old.LastBackupAt;
        if (!string.IsNullOrWhiteSpace(s.Folder))
        {
            try
            {
                // Creating the folder here turns an unusable path into an AppException when the
                // settings are saved, instead of a failure at the next backup; CreateDirectory
                // does nothing if the folder already exists.
                Directory.CreateDirectory(s.Folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new AppException("Cannot use that folder: " + ex.Message);
            }
        }
        // A requested KeepCount of 0 becomes 3, and 1000 becomes 365.
        s.KeepCount = Math.Clamp(s.KeepCount, 3, 365);
        await SettingsStore.SetAsync(_db, "backup", s);
        await _db.SaveChangesAsync();
        return s;
    }

    [HttpPost]
    public async Task<BackupFile> Create()
    {
        var s = await SettingsStore.GetAsync<BackupSettings>(_db, "backup");
        var folder = BackupService.ResolveFolder(s);
        var file = await BackupService.CreateAsync(_config.Current, folder, AppServer.Version, "manual");
        // Prune runs after the new file is written, so the fresh backup is among the files it
        // works on.
        BackupService.Prune(folder, s.KeepCount);
        s.LastBackupAt = DateTime.Now;
        await SettingsStore.SetAsync(_db, "backup", s);
        await _db.SaveChangesAsync();
        return file;
    }

    [HttpPost("restore")]
    [Authorize(Roles = "Admin")]
    public async Task<object> Restore(RestoreRequest req)
    {
        var s = await SettingsStore.GetAsync<BackupSettings>(_db, "backup");

        // Safety copy of the current database before we replace it.
        await BackupService.CreateAsync(_config.Current, BackupService.ResolveFolder(s), AppServer.Version, "before-restore");

        // The injected context must not be used after this line because it is disposed before the
        // database is replaced, which is why the audit below opens its own context.
        await _db.DisposeAsync();
        await BackupService.RestoreAsync(_config.Current, req.Path);

        try
        {
            await using var db = DbFactory.Create(_config.Current);
            Audit.Log(db, User.ToActor(), "Backup restored", Path.GetFileName(req.Path), null);
            await db.SaveChangesAsync();
        }
        catch
        {
            // Audit is best-effort; the restore itself matters most.
        }
        return new { ok = true };
    }

    /// <summary>
    /// Restore from an uploaded .qbk file. It is saved to a temporary file
    /// outside the backup folder and deleted afterwards.
    /// </summary>
    [HttpPost("restore-upload")]
    [Authorize(Roles = "Admin")]
    [RequestSizeLimit(2_000_000_000)]
    public async Task<object> RestoreUpload(IFormFile file)
    {
        var temp = Path.Combine(Path.GetTempPath(), $"qb-upload-{Guid.NewGuid():N}.qbk");
        try
        {
            await using (var fs = System.IO.File.Create(temp))
                await file.CopyToAsync(fs);
            // Restore is called directly, so this request's context is disposed as well; the
            // finally block removes the temp file whether the restore succeeds or throws.
            return await Restore(new RestoreRequest(temp));
        }
        finally
        {
            try { System.IO.File.Delete(temp); } catch { }
        }
    }

    public sealed record RestoreRequest(string Path);
}
