/*
 * Holds one dated ledger line with its amount and balance effect.
 */
namespace TelnoMex.App.Controllers;

public sealed record LedgerRow(DateTime Date, string Type, string Ref, decimal Amount, decimal BalanceEffect, int? SaleId);
