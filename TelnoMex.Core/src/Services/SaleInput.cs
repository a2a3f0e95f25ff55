/*
 * Request shapes for sales, sale lines, payments and returns, read by SaleService;
 * QuotationService reuses SaleLineInput.
 */
namespace TelnoMex.Core.Services;

public sealed class SaleInput
{
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerTaxNumber { get; set; }
    public string? CustomerAddress { get; set; }
    public bool IsInterState { get; set; }
    public decimal BillDiscount { get; set; }
    public string? Notes { get; set; }
    public List<SaleLineInput> Lines { get; set; } = [];
    public List<PaymentInput> Payments { get; set; } = [];
    public int? HeldBillId { get; set; }
    public int? QuotationId { get; set; }
}

public sealed class SaleLineInput
{
    public int ItemId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// In PriceAsync's cashier check a positive DiscountPct wins; otherwise the percentage is
    /// derived from DiscountAmount.
    /// </summary>
    public decimal DiscountPct { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Required for serial-tracked items on a sale, whose line must then have Qty 1. It is stored
    /// trimmed and upper-cased.
    /// </summary>
    public string? SerialNo { get; set; }
}

public sealed class PaymentInput
{
    /// <summary>
    /// "Credit" and "Points" are handled specially by SaleService; every other mode counts as money
    /// tendered.
    /// </summary>
    public string Mode { get; set; } = "Cash";
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}

public sealed class ReturnInput
{
    public List<ReturnLineInput> Lines { get; set; } = [];
    /// <summary>
    /// "Adjust" takes the refund off the customer's balance instead of paying it out.
    /// </summary>
    public string RefundMode { get; set; } = "Cash";
    public string? Notes { get; set; }
}

public sealed class ReturnLineInput
{
    /// <summary>
    /// This is the id of a line on the original bill. Lines with Qty 0 or less are ignored.
    /// </summary>
    public int SaleLineId { get; set; }
    public decimal Qty { get; set; }
}
