/*
 * Admin-only endpoints for listing, adding and editing sign-in accounts. Create normalises the
 * username, validates it together with the role and password, rejects duplicates and stores only a
 * password hash. Update keeps at least one active admin and stops callers from disabling their own
 * login. Both actions add an audit entry on the same context before a single SaveChangesAsync, so
 * the change and its audit row are saved together.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>Manage who can sign in. Admin only — keeps the staff list in one place.</summary>
[ApiController]
[Route("api/users")]
[Authorize(Roles = "Admin")]
public sealed class UsersController : ControllerBase
{
    private readonly AppDbContext _db;

    public UsersController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<object> List()
    {
        // Projecting to an anonymous shape keeps PasswordHash out of the response, and the role is
        // sent as its enum name.
        return await _db.Users.AsNoTracking()
            .OrderBy(u => u.Username)
            .Select(u => new
            {
                u.Id,
                u.Username,
                u.FullName,
                role = u.Role.ToString(),
                u.IsActive,
                u.CreatedAt,
                u.LastLoginAt
            }).ToListAsync();
    }

    [HttpPost]
    public async Task<object> Create(UserInput input)
    {
        // Usernames are stored trimmed and in lower case, so "  Bob " becomes "bob"; a null
        // username becomes empty and then fails the length check.
        var name = (input.Username ?? "").Trim().ToLowerInvariant();
        if (name.Length < 2) throw new AppException("Username must have at least 2 characters.");
        if (name.Any(char.IsWhiteSpace)) throw new AppException("Username cannot contain spaces.");
        CheckRole(input.Role);
        if (string.IsNullOrWhiteSpace(input.Password) || input.Password.Length < 4)
            throw new AppException("Password must have at least 4 characters.");

        // The check uses the normalised name, so "Bob" and "bob" collide; a clash is reported with
        // status 409.
        if (await _db.Users.AnyAsync(u => u.Username == name))
            throw new AppException("That username is taken.", 409);

        var user = new User
        {
            Username = name,
            FullName = string.IsNullOrWhiteSpace(input.FullName) ? name : input.FullName.Trim(),
            Role = input.Role,
            IsActive = input.IsActive,
            PasswordHash = PasswordHasher.Hash(input.Password)
        };
        _db.Users.Add(user);

        Audit.Log(_db, User.ToActor(), "User added", user.Username, $"{user.FullName} · {user.Role}");
        await _db.SaveChangesAsync();
        return new { id = user.Id };
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, UserInput input)
    {
        var user = await _db.Users.FindAsync(id)
                   ?? throw new AppException("User not found.", 404);
        CheckRole(input.Role);

        var me = User.ToActor().UserId;

        // Never leave the system without an active admin who can sign in.
        var losingLastAdmin = user.Role == UserRole.Admin && user.IsActive
            && (input.Role != UserRole.Admin || !input.IsActive);
        if (losingLastAdmin && await _db.Users.CountAsync(x => x.Role == UserRole.Admin && x.IsActive) <= 1)
            throw new AppException("Keep at least one active admin.");

        if (id == me && !input.IsActive)
            throw new AppException("You cannot disable your own login.");

        // Differences are collected before the fields are overwritten, because they compare the
        // stored values with the input.
        var changes = new List<string>();
        if (user.Role != input.Role) changes.Add($"role {user.Role} → {input.Role}");
        if (user.IsActive != input.IsActive) changes.Add(input.IsActive ? "enabled" : "disabled");

        user.FullName = string.IsNullOrWhiteSpace(input.FullName) ? user.Username : input.FullName.Trim();
        user.Role = input.Role;
        user.IsActive = input.IsActive;

        // A blank password leaves the existing hash in place; only a non-blank password is
        // length-checked and rehashed.
        if (!string.IsNullOrWhiteSpace(input.Password))
        {
            if (input.Password.Length < 4)
                throw new AppException("Password must have at least 4 characters.");
            user.PasswordHash = PasswordHasher.Hash(input.Password);
            changes.Add("password reset");
        }

        Audit.Log(_db, User.ToActor(), "User changed", user.Username,
            changes.Count == 0 ? "details" : string.Join(", ", changes));
        await _db.SaveChangesAsync();
        return NoContent();
    }

    private static void CheckRole(UserRole role)
    {
        // Enum.IsDefined rejects numeric values that bind to UserRole without matching a named
        // member, such as 7.
        if (!Enum.IsDefined(role)) throw new AppException("Role must be Admin or User.");
    }

    public sealed record UserInput(string Username, string? FullName, UserRole Role, bool IsActive, string? Password);
}
