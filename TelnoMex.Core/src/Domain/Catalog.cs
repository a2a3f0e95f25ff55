/*
 * Entity classes for stock items, categories, customers, suppliers, users and sale lines. EF Core
 * maps each public property to a column of the same name: a string? becomes a nullable column and
 * a string becomes a required one. Initializer defaults such as IsActive = true, Unit = "Nos" and
 * CreatedAt = DateTime.Now apply to objects created in code; a row read back carries its stored
 * values instead.
 */
namespace TelnoMex.Core.Domain;

/// <summary>
/// A stock item; Stock is the running quantity on hand, changed only through Stock.Move.
/// </summary>
public class Item
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Name { get; set; } = "";
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public string? Brand { get; set; }
    public string Unit { get; set; } = "Nos";
    public string? Hsn { get; set; }
    public decimal TaxRate { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal Mrp { get; set; }
    public decimal WholesalePrice { get; set; }
    /// <summary>
    /// A decimal, so a weighed item can hold fractional stock such as 2.375; AppDbContext declares
    /// it with precision 18 and scale 3.
    /// </summary>
    public decimal Stock { get; set; }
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
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// DateTime.Now is the local clock, read once when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }
}

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Balance is what the customer owes the shop; Points is the loyalty balance.
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public decimal Balance { get; set; }
    /// <summary>
    /// Whole points only; the PointsEarned and PointsRedeemed columns on Sales are integers too.
    /// </summary>
    public int Points { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// Balance is what the shop owes the supplier.
/// </summary>
public class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public decimal Balance { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    /// <summary>
    /// Read by PasswordHasher.Verify at login; the plain password is not a field of User.
    /// </summary>
    public string PasswordHash { get; set; } = "";
    /// <summary>
    /// Stored as the enum's integer value, while the login token carries Role.ToString().
    /// </summary>
    public UserRole Role { get; set; } = UserRole.User;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Set to DateTime.Now on each successful login, and null until a login sets it.
    /// </summary>
    public DateTime? LastLoginAt { get; set; }
}

/// <summary>
/// One item line of a sale or return, holding its own copies of the item's name, codes and prices.
/// </summary>
public class SaleLine
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    /// <summary>
    /// A plain id with no navigation property, so loading a line never pulls in the Item.
    /// </summary>
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public string? Barcode { get; set; }
    public string? Hsn { get; set; }
    public string Unit { get; set; } = "Nos";
    public decimal Qty { get; set; }
    public decimal Mrp { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal Taxable { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public decimal PurchasePrice { get; set; }
    public string? SerialNo { get; set; }
    public int WarrantyMonths { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
}
