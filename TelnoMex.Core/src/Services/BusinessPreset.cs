/*
 * Immutable records for an industry template: a BusinessPreset bundles category and unit lists,
 * tax defaults and a weigh-scale flag with SampleItem entries, whose optional attributes default
 * to null, zero or false.
 */
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>Sample catalogue item for an industry template.</summary>
public sealed record SampleItem(string Name, string Category, string Unit, decimal Price,
    decimal Mrp, decimal Cost, decimal Tax, string Hsn,
    string? Brand = null, string? Size = null, string? Color = null,
    string? Model = null, int Warranty = 0,
    bool Weighed = false, bool Serial = false, string? Material = null);

/// <summary>
/// Record equality compares the array members by reference, so two presets with equal contents but
/// separate arrays are not equal.
/// </summary>
public sealed record BusinessPreset(
    BusinessType Type, string Title, string Description,
    string[] Categories, string[] Units, bool PricesIncludeTax,
    decimal DefaultTax, bool WeighScale,
    SampleItem[] Samples);
