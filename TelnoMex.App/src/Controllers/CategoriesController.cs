/*
 * Serves create, read, update and delete for categories straight over AppDbContext. Failures
 * surface as AppException carrying an HTTP status. The list endpoint adds item counts by running
 * one grouped query and joining its result in memory, and every write validates the name and saves
 * at once.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>
/// Item categories (Electronics, Clothing, Groceries…), used to group inventory. Reading is
/// open to any signed-in user; creating / renaming / deleting is Admin-only.
/// </summary>
[ApiController]
[Route("api/categories")]
[Authorize]
public sealed class CategoriesController : ControllerBase
{
    private readonly AppDbContext _db;

    public CategoriesController(AppDbContext db) => _db = db;

    /// <summary>
    /// IsActive defaults to true when the request body leaves it out.
    /// </summary>
    public sealed record CategoryInput(string Name, bool IsActive = true);

    /// <summary>All categories (A-Z), each with a count of the active items filed under it.</summary>
    [HttpGet]
    public async Task<object> List()
    {
        // One grouped query counts only active items that have a category, so categories without
        // active items are missing from this list.
        var counts = await _db.Items.Where(i => i.IsActive && i.CategoryId != null)
            .GroupBy(i => i.CategoryId).Select(g => new { Id = g.Key, Count = g.Count() }).ToListAsync();
        var cats = await _db.Categories.OrderBy(c => c.Name).ToListAsync();
        // The join runs in memory. A category with two active items gets 2, and one with none
        // misses the lookup and falls to 0 through the ??.
        return cats.Select(c => new
        {
            c.Id, c.Name, c.IsActive,
            ItemCount = counts.FirstOrDefault(x => x.Id == c.Id)?.Count ?? 0
        });
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<Category> Create(CategoryInput input)
    {
        // A blank or whitespace-only name is rejected with 400 before anything is added. The
        // stored name is trimmed, and duplicate names are not checked.
        if (string.IsNullOrWhiteSpace(input.Name)) throw new AppException("Enter a category name.", 400);
        var c = new Category { Name = input.Name.Trim(), IsActive = input.IsActive };
        _db.Categories.Add(c);
        await _db.SaveChangesAsync();
        return c;
    }

    [HttpPut("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<Category> Update(int id, CategoryInput input)
    {
        // The lookup runs before validation, so an unknown id returns 404 even when the name is
        // blank.
        var c = await _db.Categories.FindAsync(id) ?? throw new AppException("Category not found.", 404);
        if (string.IsNullOrWhiteSpace(input.Name)) throw new AppException("Enter a category name.", 400);
        c.Name = input.Name.Trim();
        c.IsActive = input.IsActive;
        await _db.SaveChangesAsync();
        return c;
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(int id)
    {
        // Returns 204 with no body once the removal is saved.
        var c = await _db.Categories.FindAsync(id) ?? throw new AppException("Category not found.", 404);
        _db.Categories.Remove(c);
        await _db.SaveChangesAsync();
        return NoContent();
    }
}
