/*
 * Creates, lists, prunes and restores zipped backup archives for either a SQLite or a SQL Server
 * database, and tests SQL Server connections. Creation snapshots the database into a fresh
 * temporary work folder, writes a manifest beside the snapshot and zips that folder into a
 * timestamped archive. Restore unzips the archive, checks the manifest's provider against the
 * current configuration, replaces the live database and then runs migrations. SQL Server work goes
 * through the master database: the server writes its .bak to a server-side folder and it is copied
 * out, and a restore copies the .bak into that folder first. Deleting each temporary work folder
 * is attempted in a finally block, and cleanup errors are ignored.
 */
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;

namespace TelnoMex.Core.Services;

/// <summary>
/// Describes one archive as returned by create and list: file name, full path, size in bytes and
/// file creation time.
/// </summary>
public sealed record BackupFile(string Name, string Path, long Size, DateTime Created);

/// <summary>
/// Backups are one self-describing file (.qbk = zip of a database snapshot + manifest), never
/// the manager's database file: copying it while the POS has it open can tear, and a zip carries
/// its own provider and version so a restore can refuse the wrong one before touching anything.
/// SQLite is snapshotted with VACUUM INTO (a clean, consistent copy while the till keeps
/// billing); SQL Server with BACKUP DATABASE, which needs the save folder to be readable by
/// the SQL Server service.
/// </summary>
public static class BackupService
{
    /// <summary>
    /// Uses the configured folder unless it is null or whitespace, falling back to the app's backup
    /// directory; either way the folder is created if it is absent.
    /// </summary>
    public static string ResolveFolder(BackupSettings s)
    {
        string f = string.IsNullOrWhiteSpace(s.Folder) ? AppPaths.BackupDir : s.Folder;
        Directory.CreateDirectory(f);
        return f;
    }

    /// <summary>Creates one .qbk. Throws <see cref="AppException"/> with the real
    /// reason (e.g. the server has no default backup folder configured for SQL Server).</summary>
    public static async Task<BackupFile> CreateAsync(AppConfig cfg, string folder, string version,
        string reason = "manual")
    {
        Directory.CreateDirectory(folder);
        // The same one-second stamp names both the archive and, on SQL Server, the server-side
        // .bak file.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string target = Path.Combine(folder, $"QuPOS-{stamp}.qbk");
        // A GUID-named work folder keeps concurrent backups from sharing files.
        string work = Path.Combine(Path.GetTempPath(), "qb-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);

        try
        {
            string inner;
            if (!cfg.IsSqlServer)
            {
                inner = Path.Combine(work, "billing.db");
                await using AppDbContext db = DbFactory.Create(cfg);
                // The target path is passed as a SQL parameter, and the fresh work folder means
                // the file VACUUM INTO writes does not exist yet.
                await db.Database.ExecuteSqlRawAsync("VACUUM INTO {0}", inner);
            }
            else
            {
                inner = Path.Combine(work, "database.bak");
                string bak = await SqlBackupToServerFolderAsync(cfg, stamp);

                // When the server is remote, the returned path is on the server's own disk; if
                // this PC cannot see it, the backup stops with this message.
                if (!File.Exists(bak))
                    throw new AppException(
                        "SQL Server saved the backup on the server at " + bak +
                        ". Copy it from there (the server is not this PC).", 400);

                File.Copy(bak, inner, true);
                // The server-side .bak is deleted only after it has been copied into the work
                // folder; if the delete fails, the backup still succeeds.
                try { File.Delete(bak); } catch { /* leave it for manual cleanup */ }
            }

            // Restore reads only the provider field; the other fields are informational.
            var manifest = new
            {
                product = Product.Name,
                version,
                provider = cfg.Provider,
                created = DateTime.Now,
                reason,
                machine = Environment.MachineName
            };
            File.WriteAllText(Path.Combine(work, "manifest.json"),
                JsonSerializer.Serialize(manifest));

            // Entries are stored at the zip root without a base folder, because restore looks for
            // manifest.json and the database file directly in the extraction folder.
            ZipFile.CreateFromDirectory(work, target, CompressionLevel.Optimal, false);
            var fi = new FileInfo(target);
            return new BackupFile(fi.Name, fi.FullName, fi.Length, fi.CreationTime);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the returned result or the
            // original exception.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    public static List<BackupFile> List(string folder)
    {
        // Returns the archives newest first by creation time, or an empty list when the folder
        // does not exist.
        if (!Directory.Exists(folder)) return [];
        return new DirectoryInfo(folder).GetFiles("*.qbk")
            .OrderByDescending(f => f.CreationTime)
            .Select(f => new BackupFile(f.Name, f.FullName, f.Length, f.CreationTime))
            .ToList();
    }

    public static void Prune(string folder, int keep)
    {
        // A keep value of zero or less turns pruning off. Otherwise the newest keep archives stay;
        // for example, with 10 archives and keep 7, the three oldest are deleted. A failed delete
        // is skipped.
        if (keep <= 0) return;
        foreach (BackupFile old in List(folder).Skip(keep))
        {
            try { File.Delete(old.Path); } catch { }
        }
    }

    public static async Task RestoreAsync(AppConfig cfg, string file)
    {
        if (!File.Exists(file)) throw new AppException("Backup file not found.", 400);

        string work = Path.Combine(Path.GetTempPath(), "qb-restore-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(file, work);

            string manifestPath = Path.Combine(work, "manifest.json");
            if (!File.Exists(manifestPath))
                throw new AppException("This is not a QuPOS backup file.", 400);

            using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
            // GetProperty throws if the manifest has no provider. The provider is compared
            // case-insensitively, so a mismatch stops the restore before anything is replaced.
            string provider = manifest.RootElement.GetProperty("provider").GetString() ?? "";
            if (!string.Equals(provider, cfg.Provider, StringComparison.OrdinalIgnoreCase))
                throw new AppException(
                    $"This backup was made with {provider}, but the app now uses {cfg.Provider}. " +
                    "Switch the database first.", 400);

            if (!cfg.IsSqlServer)
            {
                string src = Path.Combine(work, "billing.db");
                // Opening the extracted file read-only and counting Settings makes a corrupt file,
                // or one without that table, throw before the live database is touched.
                await using (var probe = new SqliteConnection($"Data Source={src};Mode=ReadOnly"))
                {
                    await probe.OpenAsync();
                    await using var cmd = probe.CreateCommand();
                    cmd.CommandText = "SELECT COUNT(*) FROM Settings";
                    await cmd.ExecuteScalarAsync();
                }

                // Pooled connections are closed so the live file is not held open while it is
                // copied over.
                SqliteConnection.ClearAllPools();
                string live = cfg.SqliteFile;
                // The current database is kept beside it as a timestamped copy.
                if (File.Exists(live))
                    File.Copy(live, live + $".before-restore-{DateTime.Now:yyyyMMddHHmmss}", true);

                // The old write-ahead log and shared-memory files are removed so their pages
                // cannot be applied to the restored file.
                foreach (string ext in new[] { "-wal", "-shm" })
                    if (File.Exists(live + ext)) File.Delete(live + ext);

                File.Copy(src, live, true);
            }
            else
            {
                await SqlRestoreAsync(cfg, Path.Combine(work, "database.bak"));
            }

            // Runs for both providers after the data has been replaced.
            await DbFactory.MigrateAsync(cfg);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }

    // ---- SQL Server --------------------------------------------------------------------------

    private static string MasterConnection(AppConfig cfg)
    {
        // Connects to master with pooling off, so the target database can be restored and no
        // pooled connection stays open afterwards.
        var b = new SqlConnectionStringBuilder(cfg.ConnectionString())
        {
            InitialCatalog = "master",
            Pooling = false
        };
        return b.ToString();
    }

    /// <summary>The local folder used for SQL Server backup and restore when the server runs
    /// on this PC. It is opened to services and to the current user so the SQL Server service
    /// account can write the .bak there and read it back for a restore.</summary>
    private static string TransferFolder()
    {
        string here = Path.Combine(AppPaths.DataDir, "SqlTransfer");
        DirectoryInfo d = Directory.CreateDirectory(here);
        // Access rules are changed only on Windows; elsewhere the folder is used as created.
        if (!OperatingSystem.IsWindows()) return here;

        // The backup service writes as its own account, so the file is the service's
        // and not readable back to this till's application.
        try
        {
            DirectorySecurity acl = d.GetAccessControl();
            // Removes explicit Everyone rules, then grants Modify to the service SID and to the
            // current user, inherited by files and subfolders.
            acl.PurgeAccessRules(new SecurityIdentifier(WellKnownSidType.WorldSid, null));
            var services = new SecurityIdentifier(WellKnownSidType.ServiceSid, null);
            acl.AddAccessRule(new FileSystemAccessRule(
                services, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                if (current.User is SecurityIdentifier user)
                    acl.AddAccessRule(new FileSystemAccessRule(
                        user, FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
            }
            d.SetAccessControl(acl);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException) { }

        return here;
    }

    private static async Task<string> ServerFolderAsync(AppConfig cfg, SqlConnection con)
    {
        // A local server uses the transfer folder. A remote one uses the instance's default backup
        // path, and a null or empty result raises an error.
        if (IsLocal(cfg.SqlServer.Server)) return TransferFolder();

        return await ScalarAsync(con, "SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000))")
            is string p && !string.IsNullOrEmpty(p)
            ? p
            : throw new AppException(
                "SQL Server has no default backup folder configured.", 400);
    }

    public static bool IsLocal(string server)
    {
        string s = server.Split(['\\', ','])[0].Trim().ToLowerInvariant();
        return s is "." or "(local)" or "localhost" or "127.0.0.1" or "(localdb)"
            || s == Environment.MachineName.ToLowerInvariant();
    }

    private static async Task<string> SqlBackupToServerFolderAsync(AppConfig cfg, string stamp)
    {
        await using var con = new SqlConnection(MasterConnection(cfg));
        await con.OpenAsync();

        string folder = await ServerFolderAsync(cfg, con);

        string path = Path.Combine(folder, $"QuPOS-{stamp}.bak");
        await using SqlCommand cmd = con.CreateCommand();
        // Allows up to 600 seconds for large databases.
        cmd.CommandTimeout = 600;
        // The database name cannot be a parameter, so it goes through Quote; the path is a
        // parameter. INIT and FORMAT overwrite any existing media, and COPY_ONLY leaves the
        // server's regular backup sequence unaffected.
        cmd.CommandText = $"BACKUP DATABASE {Quote(cfg.SqlServer.Database)} " +
                          "TO DISK = @p WITH INIT, COPY_ONLY, FORMAT";
        cmd.Parameters.AddWithValue("@p", path);
        await cmd.ExecuteNonQueryAsync();
        return path;
    }

    private static async Task SqlRestoreAsync(AppConfig cfg, string bak)
    {
        SqlConnection.ClearAllPools();
        await using var con = new SqlConnection(MasterConnection(cfg));
        await con.OpenAsync();

        // A restore needs the .bak copied into a folder the server reads, which this code does
        // only when the server is on the same PC.
        if (!IsLocal(cfg.SqlServer.Server))
            throw new AppException(
                "Restore must be run on the PC where SQL Server is installed.", 400);

        string folder = await ServerFolderAsync(cfg, con);
        string serverFile = Path.Combine(folder, $"QuPOS-restore-{DateTime.Now:yyyyMMddHHmmss}.bak");
        // A copy failure is reported with the same same-PC message.
        try { File.Copy(bak, serverFile, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new AppException(
                "Restore must be run on the PC where SQL Server is installed.", 400);
        }

        string db = Quote(cfg.SqlServer.Database);
        await using SqlCommand cmd = con.CreateCommand();
        // Allows up to 900 seconds for the restore.
        cmd.CommandTimeout = 900;
        // If the database exists, it is forced to single-user mode, rolling back other sessions'
        // transactions, so REPLACE can overwrite it; multi-user mode is then set again.
        cmd.CommandText = $"IF DB_ID(@name) IS NOT NULL " +
                          $"ALTER DATABASE {db} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;\n" +
                          $"RESTORE DATABASE {db} FROM DISK = @p WITH REPLACE;\n" +
                          $"ALTER DATABASE {db} SET MULTI_USER;";
        cmd.Parameters.AddWithValue("@p", serverFile);
        cmd.Parameters.AddWithValue("@name", cfg.SqlServer.Database);
        try { await cmd.ExecuteNonQueryAsync(); }
        finally { try { File.Delete(serverFile); } catch { } }
    }

    private static async Task<object?> ScalarAsync(SqlConnection con, string sql)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = sql;
        return await cmd.ExecuteScalarAsync();
    }

    /// <summary>
    /// Wraps a name in brackets and doubles any closing bracket; for example, "a]b" becomes
    /// "[a]]b]".
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Connects to master with a 6-second timeout and reports the server version and edition and
    /// whether the database exists. DB_ID returns NULL, read as DBNull, when the database is
    /// absent. Only SqlException becomes a false result; other exceptions propagate.
    /// </summary>
    public static async Task<(bool ok, string message)> TestSqlServerAsync(AppConfig cfg)
    {
        try
        {
            var b = new SqlConnectionStringBuilder(MasterConnection(cfg)) { ConnectTimeout = 6 };
            await using var con = new SqlConnection(b.ToString());
            await con.OpenAsync();
            object? ver = await ScalarAsync(con,
                "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) + ' ' + " +
                "CAST(SERVERPROPERTY('Edition') AS nvarchar(100))");
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = "SELECT DB_ID(@n)";
            cmd.Parameters.AddWithValue("@n", cfg.SqlServer.Database);
            object? id = await cmd.ExecuteScalarAsync();
            bool exists = id != null && id is not DBNull;
            return (true, $"Connected to SQL Server {ver}. Database '{cfg.SqlServer.Database}' " +
                          (exists ? "exists and will be used (shared counter)" :
                                    "will be created") + ".");
        }
        catch (SqlException e) { return (false, e.Message); }
    }
}
