using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

/// <summary>Day close for the signed-in user's counter: the day's cash from the books, then the count.</summary>
[ApiController]
[Route("api/cash")]
[Authorize]
public sealed class CashController : ControllerBase
{
    private readonly AppDbContext _db;
    public CashController(AppDbContext db) => _db = db;

    /// <summary>The day so far; opening is the float, used only before the counter's first close.</summary>
    [HttpGet("preview")]
    public async Task<CashSummary> Preview(decimal? opening) =>
        await CashService.PreviewAsync(_db, User.ToActor().Counter, opening);

    [HttpPost("close")]
    public async Task<CashClosing> Close(CloseInput input) =>
        await CashService.CloseAsync(_db, User.ToActor().Counter, input, User.ToActor());
}
