namespace TelnoMex.Core.Services;

/// <summary>Pure billing math — kept free of DB/UI so it is unit-testable.</summary>
public static class BillingCalculator
{
    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 rather than banker's 2.34; money amounts
    /// use this everywhere.
    /// </summary>
    public static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    public static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Computes a full bill.
    /// Pipeline per line: gross = qty*rate → − line discount → − bill-disc share → tax.
    /// The bill discount is allocated to lines pro-rata on the post-line-discount base,
    /// rounding the share of every line but the last to 2 decimals; the last line takes
    /// the remainder so shares always sum exactly to the requested bill discount.
    /// </summary>
    public static CalcResult Calculate(IReadOnlyList<CalcLine> lines, decimal billDiscount,
        bool pricesIncludeTax, bool gstSplit, bool interState, bool roundOff)
    {
        foreach (var l in lines)
        {
            l.Gross = R2(l.Qty * l.Rate);
            var disc = l.DiscountPct > 0 ? R2(l.Gross * l.DiscountPct / 100m) : R2(l.DiscountAmount);
            // Caps the discount to the range 0..gross, so a line never goes negative from its own
            // discount; a negative gross gets zero discount.
            l.LineDiscount = Math.Clamp(disc, 0m, Math.Max(l.Gross, 0m));
        }

        var totalBase = lines.Sum(l => l.Gross - l.LineDiscount);
        // The bill discount cannot exceed the sum of line bases, so every line base stays at or
        // above zero in total.
        billDiscount = Math.Clamp(R2(billDiscount), 0m, Math.Max(totalBase, 0m));

        decimal billAllocated = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var baseAfterLine = l.Gross - l.LineDiscount;
            // When every base is zero no share is given, which also avoids dividing by zero.
            l.BillDiscountShare = totalBase == 0 ? 0
                : (i == lines.Count - 1
                    ? billDiscount - billAllocated
                    : R2(billDiscount * baseAfterLine / totalBase));
            billAllocated += l.BillDiscountShare;

            var lineBase = baseAfterLine - l.BillDiscountShare;
            if (pricesIncludeTax)
            {
                // Backs the tax out of an inclusive price: 118 at 18% gives taxable 100.00 and tax
                // 18.00.
                l.Taxable = R2(lineBase * 100m / (100m + l.TaxRate));
                // Tax is taken as the remainder so taxable plus tax equals the line amount
                // exactly, with no rounding gap.
                l.Tax = lineBase - l.Taxable;
                l.Total = lineBase;
            }
            else
            {
                l.Taxable = lineBase;
                l.Tax = R2(lineBase * l.TaxRate / 100m);
                l.Total = lineBase + l.Tax;
            }
        }

        var tax = lines.Sum(l => l.Tax);
        var net = lines.Sum(l => l.Total);
        var final = roundOff ? Math.Round(net, 0, MidpointRounding.AwayFromZero) : net;

        decimal cgst = 0, sgst = 0, igst = 0;
        // Splits tax in half with state tax taking the remainder: 10.01 gives 5.01 central and
        // 5.00 state, which still sum to the tax.
        if (gstSplit && !interState) { cgst = R2(tax / 2); sgst = tax - cgst; }
        else if (gstSplit) igst = tax;

        return new CalcResult
        {
            SubTotal = lines.Sum(l => l.Gross),
            LineDiscount = lines.Sum(l => l.LineDiscount),
            BillDiscount = billDiscount,
            Taxable = lines.Sum(l => l.Taxable),
            Tax = tax, Cgst = cgst, Sgst = sgst, Igst = igst,
            RoundOff = final - net,
            NetTotal = final,
            MrpTotal = R2(lines.Sum(l => (l.Mrp > 0 ? l.Mrp : l.Rate) * l.Qty)),
        };
    }

    /// <summary>Standard EAN-13 check digit over the first 12 digits.</summary>
    public static int Ean13CheckDigit(string twelveDigits)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            int d = twelveDigits[i] - '0';
            // Even positions (0-based) carry weight 1 and odd positions carry weight 3; a sum of 0
            // modulo 10 yields check digit 0.
            sum += (i % 2 == 0) ? d : d * 3;
        }
        return (10 - (sum % 10)) % 10;
    }

    public static bool IsValidEan13(string code) =>
        code.Length == 13 && code.All(char.IsDigit)
        && Ean13CheckDigit(code[..12]) == code[12] - '0';

    /// <summary>
    /// Parses a weigh-scale label, e.g. prefix "21", code 6 digits, value 5 digits.
    /// Returns (itemCode, weightKg or amount depending on ValueIsPrice).
    /// </summary>
    public static (string Code, decimal Value)? ParseWeighBarcode(string code, WeighScaleSettings s)
    {
        if (!s.Enabled || string.IsNullOrEmpty(s.Prefix) || !code.StartsWith(s.Prefix)
            || !code.All(char.IsDigit)) return null;
        // The trailing check digit is counted in the length but is not verified here.
        int total = s.Prefix.Length + s.ItemCodeLength + s.ValueLength + 1; // + check digit
        if (code.Length != total) return null;
        var itemCode = code.Substring(s.Prefix.Length, s.ItemCodeLength);
        var raw = decimal.Parse(code.Substring(s.Prefix.Length + s.ItemCodeLength, s.ValueLength));
        // value digits are grams → convert to kg; or price in hundredths → amount
        decimal value = s.ValueIsPrice ? raw / 100m : raw / 1000m;
        return (itemCode, value);
    }
}
