using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>Every change to an item's stock goes through here, so each one leaves a movement row.</summary>
public static class Stock
{
    /// <summary>Adds qty (negative takes stock out) and stages the movement; the caller saves.</summary>
    public static void Move(AppDbContext db, Item item, decimal qty, StockMoveKind kind, int? refId, string? refNo,
        string? userName, string? reason = null)
    {
        item.Stock += qty;
        db.StockMovements.Add(new StockMovement
        {
            ItemId = item.Id, Qty = qty, Kind = kind, RefId = refId, RefNo = refNo,
            Reason = reason, UserName = userName, Date = DateTime.Now,
        });
    }

    /// <summary>One unit per line, "IMEI1/IMEI2" when a unit has a second number.</summary>
    public static List<(string Primary, string? Secondary)> ParseSerials(string? text)
    {
        var list = new List<(string Primary, string? Secondary)>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            var parts = line.Split('/');
            var primary = parts[0].Trim().ToUpperInvariant();
            if (primary.Length == 0) continue;
            var second = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "";
            list.Add((primary, second.Length == 0 ? null : second));
        }
        return list;
    }
}
