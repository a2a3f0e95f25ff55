/*
 * Quotation header and lines: Quotation keeps customer details, totals, status and an optional
 * SaleId/SaleNo pair, while each QuotationLine carries a QuotationId and its own per-line amounts.
 */
namespace TelnoMex.Core.Domain;

public class Quotation
{
    public int Id { get; set; }

    public string QuoteNo { get; set; } = "";

    public DateTime Date { get; set; } = DateTime.Now;
    public DateTime? ValidUntil { get; set; }

    /// <summary>
    /// CustomerId is nullable and the name, phone, tax number and address are kept as separate
    /// text, so a quote can stand without a linked customer.
    /// </summary>
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerTaxNumber { get; set; }
    public string? CustomerAddress { get; set; }
    public bool IsInterState { get; set; }

    /// <summary>
    /// All totals are stored values; nothing in this class derives NetTotal or the tax fields from
    /// the lines.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal Taxable { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
    public decimal Igst { get; set; }
    public decimal RoundOff { get; set; }
    public decimal NetTotal { get; set; }
    public decimal MrpTotal { get; set; }

    /// <summary>
    /// A new quotation starts Open; SaleId and SaleNo stay null until set.
    /// </summary>
    public QuoteStatus Status { get; set; } = QuoteStatus.Open;
    public int? SaleId { get; set; }
    public string? SaleNo { get; set; }
    public string? UserName { get; set; }
    public string? Notes { get; set; }

    public List<QuotationLine> Lines { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class QuotationLine
{
    public int Id { get; set; }
    public int QuotationId { get; set; }
    public int ItemId { get; set; }

    public string ItemName { get; set; } = "";
    public string? Barcode { get; set; }
    public string Unit { get; set; } = "Nos";
    public string? Hsn { get; set; }

    public decimal Qty { get; set; }
    public decimal Mrp { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// DiscountPct and DiscountAmount are both stored, and neither is computed from the other here.
    /// </summary>
    public decimal DiscountPct { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal Taxable { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }

    public int WarrantyMonths { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
}
