using System;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace TelnoMex.Core.Data;

/// <summary>SQL Server connection settings. The password is only ever stored protected through Secret.</summary>
public sealed class SqlServerOptions
{
    public string Server { get; set; } = ".\\SQLEXPRESS";
    /// <summary>
    /// Default names used when config.json has no SQL Server section.
    /// </summary>
    public string Database { get; set; } = "QuPOS";
    public bool WindowsAuth { get; set; } = true;
    public string? User { get; set; }
    /// <summary>
    /// Only the protected form is serialised; the plain password never goes into config.json.
    /// </summary>
    public string? PasswordProtected { get; set; }
    public bool TrustServerCertificate { get; set; } = true;

    /// <summary>
    /// Returns null when nothing is stored or it cannot be decrypted on this machine.
    /// </summary>
    public string? GetPassword() => Secret.Unprotect(PasswordProtected);

    /// <summary>
    /// Null or empty clears the stored value instead of protecting an empty string.
    /// </summary>
    public void SetPassword(string? plain) =>
        PasswordProtected = string.IsNullOrEmpty(plain) ? null : Secret.Protect(plain);
}

/// <summary>
/// Kept outside the database precisely because we need it to find the database.
/// </summary>
public sealed class AppConfig
{
    public bool SetupCompleted { get; set; }
    public string Provider { get; set; } = "Sqlite";
    public string? SqlitePath { get; set; }
    public SqlServerOptions SqlServer { get; set; } = new();

    /// <summary>
    /// Signing key for portal JWTs. A new config starts with a freshly generated random key.
    /// </summary>
    public string? JwtKey { get; set; } = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48));

    /// <summary>The last app version this agent ran as.</summary>
    public string? LastSeenVersion { get; set; }

    public DeviceSettings Device { get; set; } = new();

    /// <summary>Set from the QUPOS_HOSTED environment variable; never kept in config.json.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Hosted { get; set; }

    /// <summary>
    /// Comes from QUPOS_POSTGRES only, so it is never written to config.json.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PostgresConnection { get; set; }

    /// <summary>
    /// Reads QUPOS_HOSTED, and when QUPOS_POSTGRES is set, forces Provider=Postgres and
    /// uses that connection string instead of anything in config.json.
    /// </summary>
    public void ApplyEnvironment()
    {
        // Only the exact value "1" turns hosted mode on.
        Hosted = Environment.GetEnvironmentVariable("QUPOS_HOSTED") == "1";
        var pg = Environment.GetEnvironmentVariable("QUPOS_POSTGRES");
        if (!string.IsNullOrWhiteSpace(pg))
        {
            // This overrides Provider from config.json, and ConfigStore.Update saves that override
            // to disk.
            Provider = "Postgres";
            PostgresConnection = pg;
        }
    }

    /// <summary>
    /// Provider comparison ignores case, so "sqlserver" also selects SQL Server.
    /// </summary>
    public bool IsSqlServer => string.Equals(Provider, "SqlServer", StringComparison.OrdinalIgnoreCase);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPostgres => string.Equals(Provider, "Postgres", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any Provider other than SQL Server or Postgres, including a typo, falls back to SQLite.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSqlite => !IsSqlServer && !IsPostgres;

    /// <summary>The SQLite file we are actually running on.</summary>
    public string SqliteFile => !string.IsNullOrWhiteSpace(SqlitePath) ? SqlitePath! : AppPaths.DefaultSqliteFile;

    public string ConnectionString()
    {
        // Postgres has no fallback: without the environment variable, opening the database fails.
        if (IsPostgres)
            return PostgresConnection ?? throw new InvalidOperationException("QUPOS_POSTGRES is not set.");

        if (!IsSqlServer)
        {
            // SQLite will not create a missing folder, so the file's folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(SqliteFile)!);
            return new SqliteConnectionStringBuilder
            {
                DataSource = SqliteFile,
                ForeignKeys = true,
                DefaultTimeout = 30
            }.ToString();
        }

        // With TrustServerCertificate, encryption is optional; without it, encryption is required
        // and the certificate must validate.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = SqlServer.Server,
            InitialCatalog = SqlServer.Database,
            TrustServerCertificate = SqlServer.TrustServerCertificate,
            Encrypt = SqlServer.TrustServerCertificate
                ? SqlConnectionEncryptOption.Optional
                : SqlConnectionEncryptOption.Mandatory,
            ConnectTimeout = 10,
            ApplicationName = "QuPOS"
        };
        if (SqlServer.WindowsAuth)
            b.IntegratedSecurity = true;
        else
        {
            b.UserID = SqlServer.User;
            // Empty when no password is stored or it cannot be decrypted here, so the login fails
            // until it is entered again.
            b.Password = SqlServer.GetPassword() ?? "";
        }
        return b.ToString();
    }
}

/// <summary>Per-PC hardware and window settings: printers, counter name and UI look.</summary>
public sealed class DeviceSettings
{
    public string CounterName { get; set; } = "Counter 1";
    public string BillFormat { get; set; } = "80mm";
    public string? ThermalPrinter { get; set; }
    public string? PagePrinter { get; set; }
    public string? LabelPrinter { get; set; }
    public bool AutoPrint { get; set; } = true;
    public bool PreviewBeforePrint { get; set; }
    public int Copies { get; set; } = 1;

    // Theme / window.
    public string Theme { get; set; } = "light";
    public string Accent { get; set; } = "qupos";
    public string Sidebar { get; set; } = "dark";
    /// <summary>
    /// Zoom is a percentage; 100 is normal size.
    /// </summary>
    public int Zoom { get; set; } = 100;
}
