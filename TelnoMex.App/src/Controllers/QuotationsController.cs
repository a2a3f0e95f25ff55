using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>Quotations — priced offers with no stock or money; a bill takes one over through SaleInput.QuotationId.</summary>
[ApiController]
[Route("api/quotations")]
[Authorize]
public sealed class QuotationsController : ControllerBase
{
    private readonly AppDbContext _db;
    public QuotationsController(AppDbContext db) => _db = db;

    /// <summary>Newest first.</summary>
    [HttpGet]
    public async Task<List<Quotation>> List() =>
        await _db.Quotations.AsNoTracking().OrderByDescending(q => q.Id).ToListAsync();

    [HttpGet("{id:int}")]
    public async Task<Quotation> Get(int id) =>
        await _db.Quotations.Include(q => q.Lines).AsNoTracking().FirstOrDefaultAsync(q => q.Id == id)
        ?? throw new AppException("Quotation not found.", 404);

    /// <summary>Creates a quotation, or edits an open one when Id is set.</summary>
    [HttpPost]
    public async Task<Quotation> Save(QuoteInput input) =>
        await QuotationService.SaveAsync(_db, input, User.ToActor());

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id)
    {
        await QuotationService.CancelAsync(_db, id, User.ToActor());
        return NoContent();
    }
}
