namespace TelnoMex.Core.Licensing;

/// <summary>
/// CanWrite is true only for "licensed" and "trial"; TrialStarted is the current time for the
/// licensed states.
/// </summary>
public sealed record LicenseStatus(
    string State,          // "licensed" | "trial" | "expired" | "tampered"
    string MachineId,
    int TrialDays, int TrialDaysLeft,
    DateTime TrialStarted,
    string? LicensedTo, string? Plan, string? Issued,
    bool CanWrite);        // false when expired/tampered — the app goes read-only
