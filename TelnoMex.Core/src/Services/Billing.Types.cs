using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>The service-layer's result of running the pure <see cref="BillingCalculator"/>.
/// Lines preserve bill order (the order items were added) so the UI's running subtotal and
/// any Done-time validation log lines as the cashier built the bill.</summary>
public sealed record PricedBill(
    Dictionary<int, Item> Items,
    List<CalcLine> Lines,
    CalcResult Result,
    BillingSettings Billing,
    ShopSettings Shop);
