using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>A payment/receipt total per mode.</summary>
public sealed record ModeTotal(string Mode, decimal Amount);

/// <summary>The day-close snapshot for one cashier shift (or one counter's finance day).</summary>
public sealed record CashSummary(
    string Counter,
    DateTime From, DateTime To,
    decimal OpeningCash,
    bool FirstClosing,
    int Bills, int Returns, int Cancelled,
    decimal GrossSales, decimal ReturnsTotal, decimal NetSales,
    decimal Discount, decimal Tax,
    decimal CreditGiven,
    List<ModeTotal> Modes,                 // bill payments by mode
    List<ModeTotal> Receipts,              // receipt-voucher collections by mode
    decimal CashSales,                     // cash revenue from bills
    decimal CashRefunds,                   // cash returned on cash refunds
    decimal CashReceipts,                  // cash from customer receipts
    decimal CashExpenses,
    decimal CashSupplierPayments,
    decimal ExpectedCash);                 // opening + cash in − cash out

/// <summary>What the cashier counted at close.</summary>
public sealed class CloseInput
{
    /// <summary>
    /// This is the physical cash the cashier counted, compared against CashSummary.ExpectedCash at
    /// close.
    /// </summary>
    public decimal CountedCash { get; set; }
    /// <summary>
    /// This is cash taken out of the drawer at close. It is recorded separately from CountedCash.
    /// </summary>
    public decimal Withdrawn { get; set; }
    /// <summary>First closing of a fresh counter: the float the cashier counts. Null otherwise.</summary>
    public decimal? OpeningCash { get; set; }
    /// <summary>
    /// This maps a denomination label to a note or coin count. It is optional, and null means no
    /// breakdown was entered.
    /// </summary>
    public Dictionary<string, int>? Denominations { get; set; }
    /// <summary>
    /// Free text kept with the close. It may be null.
    /// </summary>
    public string? Notes { get; set; }
}
