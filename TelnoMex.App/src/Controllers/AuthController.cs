/*
 * Checks a username and password against the Users table and, on success, records the login time
 * and returns a signed JWT with basic user details. The lookup, the password check and the active
 * check run in that order, and nothing is written until all three pass.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>Sign-in: trades a username and password for the bearer token every other route asks for.</summary>
[ApiController]
[Route("api/auth")]
public sealed class AuthController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly ConfigStore _config;

    public AuthController(AppDbContext db, ConfigStore config)
    {
        _db = db;
        _config = config;
    }

    [HttpPost("login")]
    public async Task<object> Login(LoginRequest req)
    {
        var cfg = _config.Current;
        // Before setup finishes, no login can succeed; 409 rather than 401 marks the shop's state
        // as the problem, not the credentials.
        if (!cfg.SetupCompleted) throw new AppException("Setup is not complete yet.", 409);

        // Usernames are stored trimmed and lower-cased (UsersController).
        var name = (req.Username ?? "").Trim().ToLowerInvariant();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == name);
        // An unknown user and a wrong password get the same message and status, so the reply does
        // not show which usernames exist. A null password is checked as an empty string.
        if (user is null || !PasswordHasher.Verify(req.Password ?? "", user.PasswordHash))
            throw new AppException("Wrong username or password.", 401);
        // This is checked after the password, so the disabled message only reaches someone who
        // gave the right password.
        if (!user.IsActive)
            throw new AppException("This user is disabled. Ask an admin to enable it.", 401);

        // Local time, saved before the token is built; if saving throws, no token is returned.
        user.LastLoginAt = DateTime.Now;
        await _db.SaveChangesAsync();

        // The claims are what ToActor reads back; the counter is this PC's.
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(
            [
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Role, user.Role.ToString()),
                new Claim(ActorClaims.Counter, cfg.Device.CounterName),
            ]),
            Expires = DateTime.UtcNow.AddHours(12),
            SigningCredentials = new SigningCredentials(AppServer.SigningKey(cfg), SecurityAlgorithms.HmacSha256),
        });
        return new { token, user = new { user.Id, user.Username, user.FullName, role = user.Role.ToString() } };
    }

    public sealed record LoginRequest(string? Username, string? Password);
}
