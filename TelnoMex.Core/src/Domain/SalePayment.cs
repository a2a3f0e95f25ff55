/*
 * One payment row toward a sale, keyed by SaleId; Mode defaults to "Cash".
 */
namespace TelnoMex.Core.Domain;

public class SalePayment
{
    public int Id { get; set; }
    public int SaleId { get; set; }

    public string Mode { get; set; } = "Cash";

    public decimal Amount { get; set; }

    public string? Reference { get; set; }
}
