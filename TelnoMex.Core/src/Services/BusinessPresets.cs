/*
 * Holds a fixed table of four business presets and a lookup over it. Each preset is built once,
 * when the class is first used, from literal values: a type, a title, a description, category and
 * unit name lists, a prices-include-tax flag, a default tax figure, a weighing-scale flag and
 * sample items. Callers either enumerate All directly or call For with a BusinessType. For scans
 * All on every call, so whatever the array holds at that moment decides the result. Nothing else
 * here holds state, and no call order is required.
 */
using System.Linq;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>
/// Pre-built configurations for the business types PRIRINO BillSoft serves — change a single setting
/// <em>Business type</em> in Settings and the app re-shapes itself: the entry form (barcode vs. item-wise picker,
/// size &amp; colour variants, loose-weight sale, IMEI tracking, expiry/MRP), the bill look, default categories and
/// units, and the POS screen. A shop can still switch these things individually afterwards; the preset only sets the
/// starting point, so "combined" shops simply turn the features they want on.
/// </summary>
public static class BusinessPresets
{
    /// <summary>
    /// Entries run Barcode, Supermarket, Textile, MobileShop, and each of these four types appears
    /// exactly once, so For finds a single match for any of them. Anything that enumerates All sees
    /// this order. Each size of the shirt is a separate sample, so the Textile preset lists three
    /// shirt entries that differ only in Size. Weighed samples appear only under Supermarket, the
    /// one preset with WeighScale set to true. Serial samples appear only under MobileShop. Sample
    /// numbers are literals and are not copied from DefaultTax. For example, Supermarket has a
    /// DefaultTax of 5 but holds samples showing 0 and 18 in that position.
    /// </summary>
    public static readonly BusinessPreset[] All = new[]
    {
        new BusinessPreset(
            BusinessType.Barcode,
            "Barcode Billing",
            "General retail: stationery, hardware, gifts, cosmetics, footwear, toys, electricals.",
            new[] { "General", "Stationery", "Gifts", "Cosmetics", "Hardware", "Electricals", "Toys", "Footwear" },
            new[] { "Nos", "Pcs", "Box", "Pkt", "Set", "Pair", "Dozen" },
            PricesIncludeTax: true,
            DefaultTax: 18m,
            WeighScale: false,
            Samples: new[]
            {
                new SampleItem("Ball Pen Blue", "Stationery", "Nos", 10m, 10m, 6m, 18m, "9608"),
                new SampleItem("A4 Notebook 200 Pages", "Stationery", "Nos", 85m, 90m, 60m, 12m, "4820"),
                new SampleItem("LED Bulb 9W", "Electricals", "Nos", 99m, 120m, 70m, 12m, "8539", Brand: "Philips"),
                new SampleItem("Gift Box Medium", "Gifts", "Nos", 150m, 150m, 95m, 18m, "4819"),
                new SampleItem("Face Wash 100ml", "Cosmetics", "Nos", 145m, 160m, 110m, 18m, "3304"),
            }),

        new BusinessPreset(
            BusinessType.Supermarket,
            "Supermarket",
            "Grocery & kirana: loose items by weight, weighing-scale barcodes, MRP savings, expiry dates.",
            new[] { "Grocery", "Rice & Pulses", "Oil & Ghee", "Spices", "Snacks", "Beverages",
                    "Dairy", "Personal Care", "Household", "Fruits & Vegetables" },
            new[] { "Nos", "Kg", "g", "Ltr", "ml", "Pkt", "Box" },
            PricesIncludeTax: true,
            DefaultTax: 5m,
            WeighScale: true,
            Samples: new[]
            {
                new SampleItem("Sona Masoori Rice (Loose)", "Rice & Pulses", "Kg", 62m, 65m, 52m, 0m, "1006", Weighed: true),
                new SampleItem("Toor Dal (Loose)", "Rice & Pulses", "Kg", 140m, 150m, 120m, 0m, "0713", Weighed: true),
                new SampleItem("Sunflower Oil 1L", "Oil & Ghee", "Nos", 145m, 165m, 128m, 5m, "1512"),
                new SampleItem("Tea Powder 250g", "Beverages", "Nos", 135m, 145m, 112m, 5m, "0902"),
                new SampleItem("Milk 500ml", "Dairy", "Nos", 28m, 28m, 25m, 0m, "0401"),
                new SampleItem("Bath Soap 100g", "Personal Care", "Nos", 38m, 42m, 30m, 18m, "3401"),
                new SampleItem("Onion", "Fruits & Vegetables", "Kg", 40m, 40m, 30m, 0m, "0703", Weighed: true),
            }),

        new BusinessPreset(
            BusinessType.Textile,
            "Textile",
            "Garments, sarees, readymades & boutiques: size × colour variants, sale by metre, labels for every piece.",
            new[] { "Men's Wear", "Women's Wear", "Kids Wear", "Sarees", "Dress Materials",
                    "Innerwear", "Fabric (Metre)", "Accessories" },
            new[] { "Pcs", "Mtr", "Set", "Pair" },
            PricesIncludeTax: true,
            DefaultTax: 5m,
            WeighScale: false,
            Samples: new[]
            {
                new SampleItem("Cotton Formal Shirt", "Men's Wear", "Pcs", 799m, 999m, 450m, 5m, "6205", Brand: "Pririno", Size: "M", Color: "White", Material: "Cotton"),
                new SampleItem("Cotton Formal Shirt", "Men's Wear", "Pcs", 799m, 999m, 450m, 5m, "6205", Brand: "Pririno", Size: "L", Color: "White", Material: "Cotton"),
                new SampleItem("Cotton Formal Shirt", "Men's Wear", "Pcs", 799m, 999m, 450m, 5m, "6205", Brand: "Pririno", Size: "XL", Color: "White", Material: "Cotton"),
                new SampleItem("Silk Saree", "Sarees", "Pcs", 2499m, 2999m, 1600m, 5m, "5007", Color: "Maroon", Material: "Silk"),
                new SampleItem("Shirting Fabric", "Fabric (Metre)", "Mtr", 180m, 220m, 110m, 5m, "5208", Material: "Cotton"),
                new SampleItem("Kids T-Shirt", "Kids Wear", "Pcs", 299m, 349m, 160m, 5m, "6109", Size: "4-5Y", Color: "Blue"),
            }),

        new BusinessPreset(
            BusinessType.MobileShop,
            "Mobile Shop",
            "Phones & accessories: IMEI / serial tracking, warranty on the bill, brand & model, find any phone by IMEI.",
            new[] { "Smartphones", "Feature Phones", "Tablets", "Chargers & Cables",
                    "Earphones", "Covers & Guards", "Power Banks", "Service" },
            new[] { "Nos", "Pcs", "Set" },
            PricesIncludeTax: true,
            DefaultTax: 18m,
            WeighScale: false,
            Samples: new[]
            {
                new SampleItem("Smartphone 8GB/128GB", "Smartphones", "Nos", 18999m, 19999m, 16500m, 18m, "8517", Brand: "Samsung", Model: "Galaxy M35", Warranty: 12, Serial: true),
                new SampleItem("Smartphone 6GB/128GB", "Smartphones", "Nos", 13999m, 14999m, 12100m, 18m, "8517", Brand: "Redmi", Model: "Note 13", Warranty: 12, Serial: true),
                new SampleItem("Fast Charger 25W Type-C", "Chargers & Cables", "Nos", 899m, 1299m, 520m, 18m, "8504", Brand: "Samsung", Warranty: 6),
                new SampleItem("Tempered Glass", "Covers & Guards", "Nos", 199m, 299m, 40m, 18m, "7007"),
                new SampleItem("Wireless Earbuds", "Earphones", "Nos", 1499m, 2999m, 900m, 18m, "8518", Brand: "boAt", Warranty: 12),
            }),
    };

    /// <summary>
    /// First throws InvalidOperationException when no preset matches, so every BusinessType that
    /// reaches this method needs exactly one entry in All. If two entries share a type, the earlier
    /// one wins silently.
    /// </summary>
    public static BusinessPreset For(BusinessType t) => All.First(p => p.Type == t);
}
