using System.Security.Cryptography;
using TelnoMex.Core.Data;
using TelnoMex.Core.Licensing;
using TelnoMex.Core.Services;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>The pure rules under billing, numbering, barcodes, licence keys and connection strings.</summary>
public class CoreRulesTests
{
    static CalcLine Line(decimal qty, decimal rate, decimal tax = 0, decimal discPct = 0, decimal disc = 0) =>
        new() { Qty = qty, Rate = rate, TaxRate = tax, DiscountPct = discPct, DiscountAmount = disc };

    [Fact]
    public void Line_discount_is_capped_at_the_line_gross()
    {
        var l = Line(1, 50, disc: 80);
        var r = BillingCalculator.Calculate([l], 0, false, false, false, false);
        Assert.Equal(50m, l.LineDiscount);
        Assert.Equal(0m, r.NetTotal);
    }

    [Fact]
    public void Bill_discount_is_shared_pro_rata_with_the_remainder_on_the_last_line()
    {
        var lines = new[] { Line(1, 100), Line(1, 100), Line(1, 100) };
        var r = BillingCalculator.Calculate(lines, 10, false, false, false, false);
        Assert.Equal([3.33m, 3.33m, 3.34m], lines.Select(l => l.BillDiscountShare));
        Assert.Equal(10m, r.BillDiscount);
        Assert.Equal(290m, r.NetTotal);
    }

    [Fact]
    public void Inclusive_prices_back_the_tax_out_and_split_cgst_sgst_or_igst()
    {
        var l = Line(1, 118, tax: 18);
        var r = BillingCalculator.Calculate([l], 0, true, true, false, false);
        Assert.Equal((100m, 18m, 118m), (r.Taxable, r.Tax, r.NetTotal));
        Assert.Equal((9m, 9m, 0m), (r.Cgst, r.Sgst, r.Igst));

        // An odd paisa goes to SGST: 10.01 tax splits 5.01 + 5.00.
        var odd = BillingCalculator.Calculate([Line(1, 100.1m, tax: 10)], 0, false, true, false, false);
        Assert.Equal((10.01m, 5.01m, 5.00m), (odd.Tax, odd.Cgst, odd.Sgst));
        var inter = BillingCalculator.Calculate([Line(1, 118, tax: 18)], 0, true, true, true, false);
        Assert.Equal((0m, 18m), (inter.Cgst, inter.Igst));
    }

    [Fact]
    public void Round_off_brings_the_net_to_whole_rupees()
    {
        var r = BillingCalculator.Calculate([Line(1, 99.5m)], 0, false, false, false, true);
        Assert.Equal((100m, 0.5m), (r.NetTotal, r.RoundOff));
        var down = BillingCalculator.Calculate([Line(1, 99.49m)], 0, false, false, false, true);
        Assert.Equal((99m, -0.49m), (down.NetTotal, down.RoundOff));
    }

    [Theory]
    [InlineData(2025, 3, 4, "24-25")]
    [InlineData(2025, 4, 4, "25-26")]
    [InlineData(2099, 12, 4, "99-00")]
    [InlineData(2025, 3, 1, "2025")]
    public void Financial_year_counts_from_the_start_month(int year, int month, int start, string expected) =>
        Assert.Equal(expected, Numbering.FinancialYear(new DateTime(year, month, 15), start));

    [Fact]
    public void Ean13_falls_back_to_200_and_refuses_a_full_range()
    {
        Assert.Equal("2000000000428", BarcodeGen.Ean13("200", 42));
        Assert.Equal(BarcodeGen.Ean13("200", 42), BarcodeGen.Ean13("2", 42));
        Assert.Equal(BarcodeGen.Ean13("200", 42), BarcodeGen.Ean13("x2y", 42));
        Assert.True(BillingCalculator.IsValidEan13(BarcodeGen.Ean13("8901", 7)));
        var ex = Assert.Throws<AppException>(() => BarcodeGen.Ean13("200", 1_000_000_000));
        Assert.Equal(400, ex.Status);
    }

    [Fact]
    public void Weigh_scale_labels_give_the_item_code_and_weight_or_price()
    {
        var s = new WeighScaleSettings { Enabled = true, Prefix = "21", ItemCodeLength = 5, ValueLength = 5 };
        Assert.Equal(("00123", 1.25m), BillingCalculator.ParseWeighBarcode("2100123012505", s));
        s.ValueIsPrice = true;
        Assert.Equal(("00123", 12.5m), BillingCalculator.ParseWeighBarcode("2100123012505", s));
        Assert.Null(BillingCalculator.ParseWeighBarcode("2200123012505", s));
        Assert.Null(BillingCalculator.ParseWeighBarcode("210012301250", s));
        s.Enabled = false;
        Assert.Null(BillingCalculator.ParseWeighBarcode("2100123012505", s));
    }

    [Fact]
    public void A_licence_key_not_signed_by_the_vendor_is_refused()
    {
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = LicenseFormat.Sign(new LicensePayload { MachineId = MachineId.Value, LicensedTo = "Me" }, forger);
        Assert.Null(LicenseFormat.Verify(forged, LicenseFormat.PublicKey));
        Assert.Null(LicenseFormat.Verify("QB1.not-base64!.x", LicenseFormat.PublicKey));
        Assert.Null(LicenseFormat.Verify("XYZ.a.b", LicenseFormat.PublicKey));

        // The same key verifies against the forger's own public key, so only the signature failed.
        var own = Convert.ToBase64String(forger.ExportSubjectPublicKeyInfo());
        Assert.Equal("Me", LicenseFormat.Verify(forged, own)!.LicensedTo);
    }

    [Fact]
    public void A_sql_login_without_a_stored_password_gives_an_empty_password()
    {
        var cfg = new AppConfig { Provider = "SqlServer", SqlServer = new() { WindowsAuth = false, User = "sa" } };
        Assert.Equal("", new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cfg.ConnectionString()).Password);
    }
}
