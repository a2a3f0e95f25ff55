namespace TelnoMex.App.Models;

/// <summary>Facts about the shop that the screens pre-fill from.</summary>
public static class AppInfo
{
    /// <summary>
    /// First and last day of the financial year holding today, counted from startMonth as
    /// Numbering.FinancialYear counts it (1 or lower is the calendar year).
    /// </summary>
    public static (DateTime From, DateTime To) FinancialYear(int startMonth)
    {
        var today = DateTime.Today;
        if (startMonth <= 1) return (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31));
        var start = new DateTime(today.Month >= startMonth ? today.Year : today.Year - 1, startMonth, 1);
        return (start, start.AddYears(1).AddDays(-1));
    }
}

/// <summary>The financial year as the Reports screen's date boxes take it.</summary>
public static class FinancialYearHttp
{
    public static object ToDto((DateTime From, DateTime To) year) =>
        new { from = year.From.ToString("yyyy-MM-dd"), to = year.To.ToString("yyyy-MM-dd") };
}
