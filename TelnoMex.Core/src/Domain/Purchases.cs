/*
 * Purchase header and its lines: Purchase holds the supplier, totals and status, and each
 * PurchaseLine carries a PurchaseId for its header.
 */
namespace TelnoMex.Core.Domain;

public class Purchase
{
    public int Id { get; set; }

    public string PurchaseNo { get; set; } = "";

    public DateTime Date { get; set; } = DateTime.Now;
    /// <summary>
    /// SupplierId and SupplierName are set independently and both are nullable, so a purchase can
    /// carry a supplier name with no linked id.
    /// </summary>
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierInvoiceNo { get; set; }

    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal RoundOff { get; set; }
    public decimal NetTotal { get; set; }
    public decimal Paid { get; set; }
    public decimal Due { get; set; }

    /// <summary>
    /// A new purchase starts as DocStatus.Completed unless set otherwise.
    /// </summary>
    public DocStatus Status { get; set; } = DocStatus.Completed;
    public string? Notes { get; set; }
    public string? UserName { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is not null on construction.
    /// </summary>
    public List<PurchaseLine> Lines { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class PurchaseLine
{
    public int Id { get; set; }
    public int PurchaseId { get; set; }
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// Nullable free text; the class places no format on it.
    /// </summary>
    public string? Serials { get; set; }
}
