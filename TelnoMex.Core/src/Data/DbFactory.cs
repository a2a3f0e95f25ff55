using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace TelnoMex.Core.Data;

/// <summary>
/// The desktop UI and the background service must never compete for a lock. Every
/// context we open is built from the same options, with a generous command timeout,
/// and — for SQLite — WAL mode so the two readers/one writer coexist.
/// </summary>
public sealed class DbFactory
{
    /// <summary>
    /// Options are cached per provider and connection string, so EF model and service setup happens
    /// once per database.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DbContextOptions> Options = new();

    // Called before anything else touches Npgsql — see
    // PostgresAppDbContext.UseLegacyTimestamps.
    static DbFactory() => PostgresAppDbContext.UseLegacyTimestamps();

    private readonly ConfigStore _config;
    public DbFactory(ConfigStore config) => _config = config;

    /// <summary>
    /// Uses the config at the time of the call, so a later Update takes effect on the next context.
    /// </summary>
    public AppDbContext Create() => Create(_config.Current);

    public static AppDbContext Create(AppConfig cfg)
    {
        var cs = cfg.ConnectionString();

        if (cfg.IsSqlServer)
        {
            // The key prefix keeps providers apart even if two connection strings look the same.
            var options = Options.GetOrAdd("mssql|" + cs, _ => new DbContextOptionsBuilder<SqlServerAppDbContext>()
                .UseSqlServer(cs, o => o.CommandTimeout(60))
                .Options);
            return new SqlServerAppDbContext((DbContextOptions<SqlServerAppDbContext>)options);
        }

        if (cfg.IsPostgres)
        {
            var options = Options.GetOrAdd("pg|" + cs, _ => new DbContextOptionsBuilder<PostgresAppDbContext>()
                .UseNpgsql(cs, o => o.CommandTimeout(60))
                .Options);
            return new PostgresAppDbContext((DbContextOptions<PostgresAppDbContext>)options);
        }

        var sqliteOptions = Options.GetOrAdd("sqlite|" + cs, _ => new DbContextOptionsBuilder<SqliteAppDbContext>()
                .UseSqlite(cs, o => o.CommandTimeout(60))
                .AddInterceptors(SqliteTuning.Instance)
                .Options);
        return new SqliteAppDbContext((DbContextOptions<SqliteAppDbContext>)sqliteOptions);
    }

    public static async Task MigrateAsync(AppConfig cfg, CancellationToken ct = default)
    {
        await using var db = Create(cfg);
        await db.Database.MigrateAsync(ct);
        // WAL mode is stored in the database file itself, so setting it once after migrating is
        // enough.
        if (cfg.IsSqlite)
            // Lets the agent and UI open the file at the same time.
            await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", ct);
    }
}

/// <summary>Per-connection pragmas. Applied at open so they can't be forgotten.</summary>
internal sealed class SqliteTuning : DbConnectionInterceptor
{
    public static readonly SqliteTuning Instance = new();
    const string Pragmas = "PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-16000;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragmas;
        cmd.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragmas;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
