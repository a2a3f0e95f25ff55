/*
 * Plain row classes for party payments, expenses, held bills, key/value settings and named long
 * counters.
 */
namespace TelnoMex.Core.Domain;

public class PartyPayment
{
    public int Id { get; set; }
    public PartyType PartyType { get; set; }
    public int PartyId { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>
    /// Mode defaults to "Cash" here and in Expense, as in SalePayment.
    /// </summary>
    public string Mode { get; set; } = "Cash";

    public decimal Amount { get; set; }

    public string? Reference { get; set; }

    public string? Notes { get; set; }

    public string? UserName { get; set; }
    public string? Counter { get; set; }
}

public class Expense
{
    public int Id { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;

    public string Category { get; set; } = "General";

    public string Mode { get; set; } = "Cash";

    public decimal Amount { get; set; }

    public string? Notes { get; set; }

    public string? UserName { get; set; }
    public string? Counter { get; set; }
}

public class HeldBill
{
    public int Id { get; set; }

    public string Label { get; set; } = "";

    /// <summary>
    /// Defaults to the text of an empty JSON object, as does Setting.Value.
    /// </summary>
    public string Payload { get; set; } = "{}";

    public string? UserName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class Setting
{
    /// <summary>
    /// Setting and Counter use a string Key instead of an int Id.
    /// </summary>
    public string Key { get; set; } = "";

    public string Value { get; set; } = "{}";
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public class Counter
{
    public string Key { get; set; } = "";

    public long Value { get; set; }
}
