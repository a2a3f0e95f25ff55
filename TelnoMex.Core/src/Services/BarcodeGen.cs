/*
 * Generates item codes and barcodes for new items from two rows of the Counter table, "item-code"
 * and "barcode". NextAsync advances both counters through Bump and retries until neither value is
 * already used by an item. PeekAsync predicts the same values without writing anything. The item
 * form can therefore show a suggestion that may still change before the item is saved. Ean13
 * builds the 12-digit body and appends its check digit.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Services;

public static class BarcodeGen
{
    /// <summary>
    /// EAN-13 from a prefix (2–4 digits, e.g. "200") + the Counter number. "200" + 9 digits = 12 digits,
    /// then the mod-10 check. Numbers ≤ 999999999 give "retail standard" codes.
    /// </summary>
    public static string Ean13(string prefix, long number)
    {
        // Non-digit characters are dropped. A prefix that is still not 2 to 4 digits long falls
        // back to "200".
        prefix = new string(prefix.Where(char.IsDigit).ToArray());
        if (prefix.Length is < 2 or > 4) prefix = "200";
        // The number fills whatever width the prefix leaves. For example, prefix "200" and number
        // 42 give "200000000042". A number wider than that space makes the body longer than 12
        // characters, which the next check rejects.
        var body = prefix + number.ToString().PadLeft(12 - prefix.Length, '0');
        if (body.Length != 12)
            throw new AppException("The barcode number range is full; change the barcode prefix in Settings.", 400);
        return body + BillingCalculator.Ean13CheckDigit(body);
    }

    /// <summary>Item code + barcode for a new item. Retries on the (unlikely) collision with a fixed one.</summary>
    public static async Task<(string Code, string Barcode)> NextAsync(AppDbContext db, BillingSettings s)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            // Bump saves each increment straight away, so numbers skipped by a collision are used
            // up for good.
            var codeNo = await Bump(db, "item-code");
            var barNo = await Bump(db, "barcode");
            var code = $"{codeNo:00000}";
            // CODE128 uses the prefix exactly as stored, followed by at least six digits. For
            // example, prefix "200" and number 7 give "200000007".
            var barcode = s.BarcodeType == "CODE128" ? $"{s.BarcodePrefix}{barNo:000000}" : Ean13(s.BarcodePrefix, barNo);
            if (!await db.Items.AnyAsync(i => i.Code == code || i.Barcode == barcode))
                return (code, barcode);
        }
        throw new AppException("Could not find a free barcode. Change the barcode prefix in Settings.", 400);
    }

    /// <summary>Preview (no increment) — for showing the suggested next code/barcode in the item form; CreateItem re-checks.</summary>
    public static async Task<(string Code, string Barcode)> PeekAsync(AppDbContext db, BillingSettings s)
    {
        // If a counter row is missing, the value comes back as 0, so the first suggestion is 1.
        // That matches what Bump creates.
        var codeNo = await db.Counters.Where(c => c.Key == "item-code").Select(c => c.Value).FirstOrDefaultAsync();
        var barNo = await db.Counters.Where(c => c.Key == "barcode").Select(c => c.Value).FirstOrDefaultAsync();
        for (var attempt = 1; attempt <= 50; attempt++)
        {
            // Adding attempt to the stored value mirrors NextAsync's increments without saving
            // them.
            var code = $"{codeNo + attempt:00000}";
            var barcode = s.BarcodeType == "CODE128" ? $"{s.BarcodePrefix}{barNo + attempt:000000}" : Ean13(s.BarcodePrefix, barNo + attempt);
            if (!await db.Items.AnyAsync(i => i.Code == code || i.Barcode == barcode))
                return (code, barcode);
        }
        // Empty strings mean all 50 candidates are taken. The preview is left blank rather than
        // throwing.
        return ("", "");
    }

    private static async Task<long> Bump(AppDbContext db, string key)
    {
        var counter = await db.Counters.FirstOrDefaultAsync(c => c.Key == key);
        // A missing counter starts at 1, so the first number handed out is 1.
        if (counter == null) { counter = new Counter { Key = key, Value = 1 }; db.Counters.Add(counter); }
        else counter.Value += 1;
        // SaveChangesAsync also commits any other changes pending on the same context.
        await db.SaveChangesAsync();
        return counter.Value;
    }
}
