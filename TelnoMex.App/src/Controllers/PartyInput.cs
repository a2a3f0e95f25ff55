/*
 * Mutable holder for a party's name, contact and tax fields, opening balance and optional points;
 * new instances start active with an empty name.
 */
namespace TelnoMex.App.Controllers;

public sealed class PartyInput
{
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public decimal OpeningBalance { get; set; }
    public int? Points { get; set; }
    public bool IsActive { get; set; } = true;
}
