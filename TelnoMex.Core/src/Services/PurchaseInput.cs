namespace TelnoMex.Core.Services;

/// <summary>A supplier bill as entered.</summary>
public sealed class PurchaseInput
{
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public DateTime? Date { get; set; }
    /// <summary>True when the entered rates already include tax.</summary>
    public bool RatesIncludeTax { get; set; }
    public decimal Discount { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal Paid { get; set; }
    public string? Notes { get; set; }
    public List<PurchaseLineInput> Lines { get; set; } = [];
}

public sealed class PurchaseLineInput
{
    public int ItemId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>IMEI / serial numbers, one unit per line.</summary>
    public string? Serials { get; set; }
    /// <summary>When set, the item's sale price or MRP is changed to this.</summary>
    public decimal? NewSalePrice { get; set; }
    public decimal? NewMrp { get; set; }
}
