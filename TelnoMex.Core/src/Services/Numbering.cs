using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

/// <summary>Next bill / return / purchase numbers from the Counter table.</summary>
public static class Numbering
{
    /// <summary>
    /// Financial-year start month: 4 India / UAE (April), 1 calendar (Jan).
    /// </summary>
    public static string FinancialYear(DateTime date, int startMonth)
    {
        // Start month 1 or lower shows the plain calendar year, e.g. "2024"; a month above 12
        // never reaches the start, so the financial year is always the previous year.
        if (startMonth <= 1) return date.Year.ToString();
        // Dates before the start month belong to the year that began last calendar year: March
        // 2025 with start 4 gives 2024.
        var start = date.Month >= startMonth ? date.Year : date.Year - 1;
        // Two-digit years on both sides: start 2024 gives "24-25", and start 2099 gives "99-00".
        return $"{start % 100:00}-{(start + 1) % 100:00}";
    }

    /// <param name="perYear">Restart the sequence each year (India: financial year · UAE: calendar year).</param>
    public static async Task<string> NextAsync(
        AppDbContext db, string prefix, string series, bool perYear, DateTime date, int fyStartMonth)
    {
        var key = series;
        string? year = null;
        if (perYear)
        {
            // This matches FinancialYear's own check for months 1 or lower, so either path gives
            // the bare calendar year.
            year = fyStartMonth <= 1 ? date.Year.ToString() : FinancialYear(date, fyStartMonth);
            // Each year gets its own counter row, e.g. "bill-24-25", so the sequence starts again
            // at 1 when a new year begins.
            key = $"{series}-{year}";
        }
        // Reading the row and then incrementing it is not atomic. Two callers at once can read the
        // same value, and the unique key on a first insert can make one of them fail at save time.
        var counter = await db.Counters.FirstOrDefaultAsync(c => c.Key == key);
        if (counter == null)
        {
            counter = new Counter { Key = key, Value = 1 };
            db.Counters.Add(counter);
        }
        else
        {
            counter.Value += 1;
        }
        // This saves at once, so the number is used up even when the caller's later save fails.
        // Numbers can have gaps, but a number is not handed out twice from one context.
        await db.SaveChangesAsync();

        // Calendar years join with "-" and financial years with "/": "INV-2025-0001" against
        // "INV-24-25/0001".
        var yearPart = year != null ? (fyStartMonth <= 1 ? year + "-" : year + "/") : "";
        // The count is padded to four digits and grows wider past 9999, e.g. "INV-12345".
        return $"{prefix}{yearPart}{counter.Value:0000}";
    }
}
