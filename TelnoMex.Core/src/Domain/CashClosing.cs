/*
 * Cash-closing record for a From–To span, holding stored cash amounts, bill count and notes; none
 * of the amounts is computed by this class.
 */
namespace TelnoMex.Core.Domain;

public class CashClosing
{
    public int Id { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    /// <summary>
    /// Defaults to local time (DateTime.Now) at construction, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public decimal OpeningCash { get; set; }
    public decimal CashSales { get; set; }
    public decimal CashRefunds { get; set; }
    public decimal CashReceipts { get; set; }
    public decimal CashPaidOut { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }

    public decimal Difference { get; set; }

    public decimal Withdrawn { get; set; }

    public decimal CarryForward { get; set; }

    public int Bills { get; set; }
    public decimal NetSales { get; set; }

    public string? Notes { get; set; }

    public string? UserName { get; set; }

    public string Counter { get; set; } = "";

    /// <summary>
    /// Defaults to the text of an empty JSON object rather than null or empty.
    /// </summary>
    public string Details { get; set; } = "{}";
}
