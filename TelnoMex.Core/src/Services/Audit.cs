/*
 * Queues one audit row stamped with local time, user and counter; it persists only when the caller
 * saves the context.
 */
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

public static class Audit
{
    /// <summary>
    /// Details over 1000 characters keep only the first 1000.
    /// </summary>
    public static void Log(AppDbContext db, Actor actor, string action, string? refNo = null, string? details = null)
        => db.AuditLogs.Add(new AuditLog
        {
            Date = DateTime.Now,
            UserName = actor.UserName,
            Counter = actor.Counter,
            Action = action,
            RefNo = refNo,
            Details = details is { Length: > 1000 } d ? d[..1000] : details,
        });
}
