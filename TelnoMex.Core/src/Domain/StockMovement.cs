/*
 * One stock change for an item, tagged with a kind, optional reference id and number, reason and
 * user.
 */
namespace TelnoMex.Core.Domain;

public class StockMovement
{
    public long Id { get; set; }
    public int ItemId { get; set; }
    public decimal Qty { get; set; }
    public StockMoveKind Kind { get; set; }
    public int? RefId { get; set; }
    public string? RefNo { get; set; }
    public string? Reason { get; set; }
    public string? UserName { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
}
