using System.Globalization;
using System.Text;

namespace TelnoMex.App.Services;

/// <summary>RFC 4180 CSV text, numbers in the invariant culture.</summary>
public static class Csv
{
    /// <summary>A header line and one line per row, CRLF-separated.</summary>
    public static string Write(IEnumerable<string> header, IEnumerable<object?[]> rows)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", header.Select(Field))).Append("\r\n");
        foreach (var r in rows)
            sb.Append(string.Join(",", r.Select(v => Field(Convert.ToString(v, CultureInfo.InvariantCulture))))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>A field with a comma, quote or line break is quoted, with its quotes doubled.</summary>
    private static string Field(string? s) =>
        s is null ? "" : s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>The rows of the text (quoted fields, CRLF or LF line ends); blank lines are skipped.</summary>
    public static List<string[]> Parse(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var f = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"') f.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { f.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(f.ToString()); f.Clear(); }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else f.Append(ch);
        }
        EndRow();
        return rows;

        void EndRow()
        {
            row.Add(f.ToString()); f.Clear();
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
            row.Clear();
        }
    }

    /// <summary>A decimal, int or bool read in the invariant culture, else the fallback.</summary>
    public static T To<T>(string? text, T fallback) where T : IParsable<T> =>
        T.TryParse(text?.Trim(), CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
