/*
 * Carries bill-calculation data: the inputs and computed amounts for each line, and the bill-level
 * totals. Line amounts from Gross on have internal setters, so only code in this assembly fills
 * them.
 */
namespace TelnoMex.Core.Services;

public sealed class CalcLine
{
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Mrp { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal Gross { get; internal set; }
    public decimal LineDiscount { get; internal set; }
    public decimal BillDiscountShare { get; internal set; }
    public decimal Taxable { get; internal set; }
    public decimal Tax { get; internal set; }
    public decimal Total { get; internal set; }
}

/// <summary>
/// Bill-level totals.
/// </summary>
public sealed class CalcResult
{
    /// <summary>
    /// Every total is init-only, so a result cannot change after it is built.
    /// </summary>
    public decimal SubTotal { get; init; }
    public decimal LineDiscount { get; init; }
    public decimal BillDiscount { get; init; }
    public decimal Taxable { get; init; }
    public decimal Tax { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Igst { get; init; }
    public decimal RoundOff { get; init; }
    public decimal NetTotal { get; init; }
    public decimal MrpTotal { get; init; }
}
