using System;
using System.IO;

namespace TelnoMex.Core.Data;

/// <summary>
/// Everything written at runtime lives under ProgramData\TelnoMex, outside the
/// install directory. The TELNOMEX_DATA environment variable points it at a
/// different data directory instead.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Resolved once on first use; a change to TELNOMEX_DATA after that is not seen.
    /// </summary>
    public static string DataDir { get; } = ResolveDataDir();

    private static string ResolveDataDir()
    {
        var dir = Environment.GetEnvironmentVariable("TELNOMEX_DATA");
        // Whitespace-only values count as unset and fall back to the shared ProgramData folder.
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelnoMex");

        // Creating the folder up front lets every path below be written without its own existence
        // check.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string ConfigFile => Path.Combine(DataDir, "config.json");
    /// <summary>
    /// The Data subfolder is created later by ConnectionString, not here.
    /// </summary>
    public static string DefaultSqliteFile => Path.Combine(DataDir, "Data", "billing.db");
    public static string BackupDir => Path.Combine(DataDir, "Backups");
    public static string LogDir => Path.Combine(DataDir, "Logs");
    public static string LicenseFile => Path.Combine(DataDir, "license.key");
}
