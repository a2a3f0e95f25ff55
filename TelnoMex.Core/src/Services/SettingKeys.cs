/*
 * Lowercase string constants used as setting keys, so callers share one spelling instead of
 * repeating literals.
 */
namespace TelnoMex.Core.Services
{
    /// <summary>Built-in AppSetting keys.</summary>
    public static class SettingKeys
    {
        public const string Shop = "shop";
        public const string Tax = "tax";
        public const string Billing = "billing";
        public const string Print = "print";
        public const string Label = "label";
        public const string Backup = "backup";
        public const string Trial = "trial";
    }
}
