using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Controllers;

public sealed class ItemInput
{
    public string Name { get; set; } = "";
    public string? Code { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>
    /// Unit starts as "Nos" but may be set to null explicitly.
    /// </summary>
    public string? Unit { get; set; } = "Nos";
    public string? Brand { get; set; }
    public int? CategoryId { get; set; }
    public string? Hsn { get; set; }
    public decimal TaxRate { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal Mrp { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal ReorderLevel { get; set; }
    public bool IsWeighed { get; set; }
    public bool TrackSerial { get; set; }
    public string? StyleCode { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
    public string? Material { get; set; }
    public string? Model { get; set; }
    public int WarrantyMonths { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal OpeningStock { get; set; }
    /// <summary>
    /// New items are active unless the input says otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>A copy of this input.</summary>
    public ItemInput Clone() => (ItemInput)MemberwiseClone();
}

/// <summary>
/// Base item fields plus the sizes and colors to create variants for.
/// </summary>
public sealed class VariantInput
{
    public ItemInput Base { get; set; } = new();
    /// <summary>
    /// Sizes and Colors start as empty lists, never null, when the client omits them.
    /// </summary>
    public List<string> Sizes { get; set; } = new();
    public List<string> Colors { get; set; } = new();
    /// <summary>Opening stock for each variant. Optional.</summary>
    public decimal OpeningStockEach { get; set; }
}
