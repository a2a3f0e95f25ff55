/*
 * Holds product-wide constants: the display name, the site, update-feed and purchase links, and a
 * lifetime price in rupees.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelnoMex.Core;

public static class Product
{
    public const string Name = "QuPOS";
    public const string SiteUrl = "https://shop.example";
    public const string UpdateFeedUrl = "https://shop.example/version.json";
    public const string BuyUrl = "https://shop.example/buy/";

    public const decimal LifetimePriceInr = 1500m;
}
