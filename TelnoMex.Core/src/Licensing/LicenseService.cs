using Microsoft.Win32;
using TelnoMex.Core.Data;
using TelnoMex.Core.Services;

namespace TelnoMex.Core.Licensing;

/// <summary>
/// TelnoMex is licensed per Windows machine, from a 30-day trial.
///
/// The business rules, which this implementation holds to:
///  - A key is bound to a Machine ID, so sharing the download, or the key, unlocks nothing.
///  - When the trial runs out the app goes read-only.
///  - Keys are verified offline against the embedded public key.
/// </summary>
public sealed class LicenseService
{
    public const int TrialDays = 30;

    const string RegPath = @"Software\Pririno\Billing";

    readonly string _publicKey;
    LicenseStatus? _cached;
    DateTime _cachedAt;
    readonly bool _hosted;
    readonly object _gate = new();

    public LicenseService(string? publicKey = null, bool hosted = false)
    {
        _publicKey = publicKey ?? LicenseFormat.PublicKey;
        _hosted = hosted;
    }

    // —— status ——————————————————————————————————————————————————————————————

    /// <param name="fresh">Bypass the short cache — used when you need the current answer, not a recent one.</param>
    public LicenseStatus GetStatus(TrialRecord? dbTrial = null, bool fresh = false)
    {
        lock (_gate)
        {
            // Results are reused for five minutes unless fresh is set; the lock keeps the cache
            // and its timestamp consistent across threads.
            if (!fresh && _cached is not null && DateTime.Now - _cachedAt < TimeSpan.FromMinutes(5))
                return _cached;

            _cached = Compute(dbTrial);
            _cachedAt = DateTime.Now;
            return _cached;
        }
    }

    /// <summary>Drop the cached status so the next read recomputes — after a trial install or an activation.</summary>
    public void Invalidate()
    {
        lock (_gate) _cached = null;
    }

    LicenseStatus Compute(TrialRecord? dbTrial)
    {
        var machineId = MachineId.Value;
        var now = DateTime.Now;

        // Hosted mode skips both the licence file and the trial records and always reports
        // writable.
        if (_hosted)
            return new LicenseStatus("licensed", machineId, TrialDays, 0, now, "QuPOS Online", "hosted", null, true);

        // A valid licence always wins over the trial clock.
        var lic = ReadInstalledLicense();
        // A licence only counts when it is bound to this machine's ID and is either open-ended or
        // unexpired as of today; an unparseable expiry makes it not count.
        if (lic is not null && MachineId.Normalize(lic.MachineId) == MachineId.Normalize(machineId)
            && (lic.Expires is null || (DateTime.TryParse(lic.Expires, out var ex) && ex.Date >= now.Date)))
        {
            return new LicenseStatus("licensed", machineId, TrialDays, 0, now, lic.LicensedTo, lic.Plan, lic.Issued, true);
        }

        // Three independent trial records. Use the earliest first-run and the latest last-seen
        // across all sources, so tampering with one cannot reset the trial.
        var records = new List<TrialRecord?> { ReadFileRecord(), ReadRegistryRecord(), dbTrial }
            .Where(r => r is not null).Cast<TrialRecord>().ToList();

        // With no records at all the trial starts now; a first-run date in the future is clamped
        // to now so it cannot lengthen the trial.
        var first = records.Count == 0 ? now : records.Min(r => r.FirstRun);
        var last  = records.Count == 0 ? now : records.Max(r => r.LastSeen);
        if (first > now) first = now;

        // A last-seen more than a day ahead of the clock means the clock was turned back; within
        // that tolerance last-seen simply advances to now.
        bool tampered = last > now.AddDays(1);
        if (!tampered) last = now;

        // Persist the earliest/latest back to the file and registry so tampering with one place is self-healing.
        Persist(new TrialRecord { FirstRun = first, LastSeen = last });

        // Calendar days, not a 24-hour window: installing at 6pm must not expire the trial at 6pm
        // on the 30th day — the trial covers the whole 30th day, and expires on the 31st.
        int elapsed = (int)Math.Floor((now.Date - first.Date).TotalDays);
        // Installing on day 0 gives 30 left; on the 30th calendar day after install, left reaches
        // 0 and the trial is expired.
        int left = TrialDays - elapsed;

        // Tampering is checked before expiry, so a turned-back clock is reported as tampered even
        // while days remain.
        if (tampered) return new LicenseStatus("tampered", machineId, TrialDays, Math.Max(left, 0), first, null, null, null, false);
        if (left <= 0) return new LicenseStatus("expired", machineId, TrialDays, 0, first, null, null, null, false);
        return new LicenseStatus("trial", machineId, TrialDays, left, first, null, null, null, true);
    }

    // —— persistence —————————————————————————————————————————————————————————

    public TrialRecord CurrentRecord()
    {
        // Only the file and registry are combined here; the database record is not included.
        var candidates = new List<TrialRecord?> { ReadFileRecord(), ReadRegistryRecord() }
            .Where(x => x is not null).Cast<TrialRecord>().ToList();
        return candidates.Count == 0
            ? new TrialRecord { FirstRun = DateTime.Now, LastSeen = DateTime.Now }
            : new TrialRecord { FirstRun = candidates.Min(x => x.FirstRun), LastSeen = candidates.Max(x => x.LastSeen) };
    }

    // —— activation ——————————————————————————————————————————————————————————

    public (bool ok, string message, LicensePayload? license) Activate(string key)
    {
        var lic = LicenseFormat.Verify(key, _publicKey);
        if (lic == null) return (false, "This licence key is not valid. Please copy the whole key exactly as you received it.", null);

        var mine = MachineId.Value;
        if (MachineId.Normalize(lic.MachineId) != MachineId.Normalize(mine))
            return (false, $"This key was issued for Machine ID {lic.MachineId}, but this PC's Machine ID is {mine}.", null);

        // An unparseable expiry date is not treated as expired here, matching the check in
        // Compute.
        if (lic.Expires != null && DateTime.TryParse(lic.Expires, out var exp) && exp.Date < DateTime.Today)
            return (false, "This licence key has expired.", null);

        // The trimmed key is stored as given and verified again on every read rather than trusted
        // from this point.
        File.WriteAllText(AppPaths.LicenseFile, key.Trim());
        Invalidate(); // the next read picks the new licence up immediately
        return (true, "Activated. Licensed to " + lic.LicensedTo + ".", lic);
    }

    LicensePayload? ReadInstalledLicense()
    {
        // A licence file that is missing, unreadable or fails verification leaves the trial logic
        // in charge.
        try { return File.Exists(AppPaths.LicenseFile) ? LicenseFormat.Verify(File.ReadAllText(AppPaths.LicenseFile), _publicKey) : null; }
        catch (IOException) { return null; }
    }

    // —— trial persistence ———————————————————————————————————————————————————

    static readonly string TrialFile = Path.Combine(AppPaths.DataDir, ".qbt");

    void Persist(TrialRecord r)
    {
        // Stores raw ticks, which Parse reads back; DateTime.Kind is not kept.
        var text = $"{r.FirstRun.Ticks}|{r.LastSeen.Ticks}";
        // Each store is written on a best-effort basis; a failure in one does not stop the other.
        try { File.WriteAllText(TrialFile, Secret.Protect(text)); File.SetAttributes(TrialFile, FileAttributes.Hidden); } catch { }
        if (!OperatingSystem.IsWindows()) return;                                   // macOS/Linux dev run: file only
        try { using var k = Registry.CurrentUser.CreateSubKey(RegPath); k.SetValue("t", Secret.Protect(text)); } catch { }
    }

    static TrialRecord? ReadFileRecord()
    {
        try { return File.Exists(TrialFile) ? Parse(Secret.Unprotect(File.ReadAllText(TrialFile))) : null; }
        catch { return null; }
    }

    static TrialRecord? ReadRegistryRecord()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            var rec = Parse(Secret.Unprotect(k?.GetValue("t") as string));
            // An unprotected InstallDate under the machine key is a second source that is
            // consulted alongside the protected one.
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(RegPath);
            if (hk?.GetValue("InstallDate") is string d && DateTime.TryParse(d, out var inst))
            {
                var installRec = new TrialRecord { FirstRun = inst, LastSeen = inst };
                // An earlier install date wins as first-run, while the protected record's
                // last-seen is kept when it exists.
                if (rec == null || inst < rec.FirstRun) return new TrialRecord { FirstRun = inst, LastSeen = rec?.LastSeen ?? inst };
                return rec ?? installRec;
            }
            return rec;
        }
        catch { return null; }
    }

    static TrialRecord? Parse(string? text)
    {
        var p = text?.Split('|');
        // Anything other than two integer tick values, including null, yields no record, so that
        // source is ignored.
        if (p == null || p.Length != 2 || !long.TryParse(p[0], out var a) || !long.TryParse(p[1], out var b)) return null;
        return new TrialRecord { FirstRun = new DateTime(a), LastSeen = new DateTime(b) };
    }
}
