/*
 * Handles first-run setup: it lists business presets, probes a SQL Server connection, and
 * completes setup through SetupService. Both POST actions check the current config first and throw
 * an AppException once setup has completed, so they only work before that point.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using TelnoMex.Core.Data;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

[ApiController]
[Route("api/setup")]
public sealed class SetupController : ControllerBase
{
    private readonly ConfigStore _config;
    public SetupController(ConfigStore config) => _config = config;

    [HttpGet("presets")]
    public object Presets()
        => BusinessPresets.All.Select(p => new
        {
            type = p.Type,
            title = p.Title,
            description = p.Description,
            categories = p.Categories,
            sampleCount = p.Samples.Length,
        });

    public sealed record TestDbRequest(SqlServerOptions SqlServer, string? SqlPassword);

    /// <summary>Read-only connection probe for the SQL Server setup step.</summary>
    [HttpPost("test-db")]
    public async Task<object> TestDb(TestDbRequest req)
    {
        if (_config.Current.SetupCompleted)
            throw new AppException("Setup is already complete.", 409);
        // The probe uses a new config built from the request, never the stored one, so testing
        // does not alter saved settings.
        var cfg = new AppConfig { Provider = "SqlServer", SqlServer = req.SqlServer };
        // A password is applied only for SQL authentication; with Windows authentication the
        // supplied password is ignored.
        if (!req.SqlServer.WindowsAuth) cfg.SqlServer.SetPassword(req.SqlPassword);
        var (ok, message) = await BackupService.TestSqlServerAsync(cfg);
        return new { ok, message };
    }

    [HttpPost("complete")]
    public async Task<object> Complete(SetupRequest req)
    {
        if (_config.Current.SetupCompleted)
            throw new AppException("Setup is already complete.", 409);
        var result = await SetupService.CompleteAsync(_config, req);
        return new { success = true, joined = result };
    }
}
