using System.Security.Claims;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Web;

/// <summary>Reads the signed-in user out of the token's claims.</summary>
public static class ActorClaims
{
    /// <summary>The claim that carries the counter name of the PC the user signed in at.</summary>
    public const string Counter = "counter";

    public static Actor ToActor(this ClaimsPrincipal user) => new(
        int.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null,
        user.FindFirstValue(ClaimTypes.Name) ?? "",
        Enum.TryParse<UserRole>(user.FindFirstValue(ClaimTypes.Role), out var role) ? role : UserRole.User,
        user.FindFirstValue(Counter));
}
