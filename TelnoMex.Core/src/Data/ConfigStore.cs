using System;
using System.IO;
using System.Text.Json;

namespace TelnoMex.Core.Data;

/// <summary>
/// Holds AppConfig in memory once read, so every consumer sees the same object
/// instead of each re-reading the file.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>
    /// The same options are used for reading and writing, so indented files read back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private AppConfig _current;
    private readonly object _gate = new();

    public ConfigStore()
    {
        _current = Load();
    }

    public AppConfig Current
    {
        // This returns the live shared object, so callers must change settings through Update, not
        // on this object.
        get { lock (_gate) return _current; }
    }

    public void Update(Action<AppConfig> change)
    {
        lock (_gate)
        {
            // A JSON round trip gives a deep copy, so a change that throws leaves Current
            // untouched.
            var copy = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(_current, Json), Json)!;
            // Environment overrides are applied again because JsonIgnore fields are lost in the
            // round trip.
            copy.ApplyEnvironment();
            change(copy);

            // Written to a temp file then swapped in, so a crash mid-write can't
            // leave a half-written config.json that nothing can read.
            var tmp = AppPaths.ConfigFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(copy, Json));
            File.Move(tmp, AppPaths.ConfigFile, overwrite: true);
            // The swap happens only after the file is written, so memory never gets ahead of disk.
            _current = copy;
        }
    }

    private static AppConfig Load()
    {
        var cfg = Read();
        cfg.ApplyEnvironment();
        return cfg;
    }

    private static AppConfig Read()
    {
        if (File.Exists(AppPaths.ConfigFile))
        {
            try
            {
                // "null" in the file deserialises to null and falls through to a new default
                // config.
                var parsed = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(AppPaths.ConfigFile), Json);
                if (parsed != null)
                    return parsed;
            }
            catch (JsonException)
            {
                // Keep the bad file for inspection rather than silently discarding it.
                File.Copy(AppPaths.ConfigFile, AppPaths.ConfigFile + ".corrupt", overwrite: true);
            }
        }

        // A missing, corrupt or null config is replaced by defaults with a new JWT key, and setup
        // starts again.
        var cfg = new AppConfig();
        File.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(cfg, Json));
        return cfg;
    }
}
