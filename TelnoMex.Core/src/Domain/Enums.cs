/*
 * Domain enumerations with explicit values, so stored integers stay stable if members are
 * reordered.
 */
namespace TelnoMex.Core.Domain
{
    public enum BusinessType { Barcode = 1, Supermarket = 2, Textile = 3, MobileShop = 4 }
    public enum PartyType { Customer = 1, Supplier = 2 }
    public enum StockMoveKind
    {
        Opening = 1, Purchase = 2, Sale = 3, SaleReturn = 4, Adjustment = 5,
        PurchaseCancel = 6, SaleCancel = 7
    }
    public enum SaleKind { Invoice = 1, Return = 2 }
    public enum DocStatus { Completed = 1, Cancelled = 2 }
    public enum SerialStatus { InStock = 1, Sold = 2 }
    public enum QuoteStatus { Open = 1, Converted = 2, Cancelled = 3 }
    /// <summary>
    /// Value 2 is unused, so no stored role 2 maps to a named member.
    /// </summary>
    public enum UserRole { Admin = 1, User = 3 }
}
