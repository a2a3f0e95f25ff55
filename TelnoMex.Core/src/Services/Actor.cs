using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>
/// The identity performing a service action. In the desktop app the actor is the
/// signed-in user bound to the counter, so changes are logged with the username.
/// Counter is the counter name of the PC the user signed in at; null when unknown.
/// </summary>
public sealed record Actor(int? UserId, string UserName, UserRole Role, string? Counter = null);
