using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>
/// The identity performing a service action. In the desktop app the actor is the
/// signed-in user bound to the counter (BRD O.2 — "Changes logged with username"
/// + WF.5 operator login). Counter mirrors the devices.counter_code the sync
/// identifier is built from; null when unknown.
/// </summary>
public sealed record Actor(int? UserId, string UserName, UserRole Role, string? Counter = null);
