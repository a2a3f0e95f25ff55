namespace TelnoMex.App.Controllers;

/// <summary>Payload for a customer receipt.</summary>
public sealed record PartyPaymentInput(
    decimal Amount,
    string? Mode,
    string? Reference,
    string? Notes,
    DateTime? Date);
