using System.Text;
using Pos.Core.Sales;
using Xunit;

namespace Pos.Tests.Core;

public class EscPosTests
{
    private static byte[] Bytes(params object[] parts) =>
        [.. parts.SelectMany(p => p is string s ? Encoding.ASCII.GetBytes(s) : [Convert.ToByte(p)])];

    [Theory]
    [InlineData("ABC", new object[] { "{BABC" })]
    [InlineData("12345678", new object[] { "{C", 12, 34, 56, 78 })]
    [InlineData("1234AB", new object[] { "{C", 12, 34, "{BAB" })]
    [InlineData("AB1234", new object[] { "{BAB{C", 12, 34 })]
    [InlineData("A{", new object[] { "{BA{{" })]
    public void Code128_data_selects_sets_and_leaves_out_check_and_stop(string value, object[] expected) =>
        Assert.Equal(Bytes(expected), EscPos.Code128Data(value));

    [Fact]
    public void Barcode_command_is_centred_with_readable_text_below()
    {
        Assert.Equal(Bytes(0x0A, 0x1B, 0x61, 1, 0x1D, 0x48, 2, 0x1D, 0x66, 0, 0x1D, 0x68, 80, 0x1D, 0x77, 3,
                0x1D, 0x6B, 0x49, 6, "{C", 12, 34, 56, 78, 0x0A, 0x1B, 0x61, 0),
            EscPos.Barcode("12345678", 80));
    }

    [Theory]
    [InlineData("ABC", 80, 3)]
    [InlineData("ABC", 58, 2)]
    [InlineData("ABCDEFGHIJKLMNOPQRST", 80, 2)]
    [InlineData("ABCDEFGHIJKLMNOPQRST", 58, 1)]
    // 20 letters: 22 symbols, 244 modules + 20 quiet = 264, which fits twice on 576 dots but not on 384.
    public void Module_width_is_the_largest_that_fits_with_quiet_zones(string value, int paperMm, int dots) =>
        Assert.Equal(dots, EscPos.ModuleDots(value, paperMm));

    [Fact]
    public void Document_stream_resets_marks_bold_joins_rules_and_cuts()
    {
        var nl = Environment.NewLine;
        var text = $"Corner Shop{nl}┌──┐{nl}└──┘{nl}TOTAL 2 × 5{nl}price…{nl}";

        var bytes = EscPos.BuildDocument(text, ["Corner Shop"], "TOTAL");

        var cp437 = CodePagesEncodingProvider.Instance.GetEncoding(437)!;
        Assert.Equal(Bytes(0x1B, 0x40, 0x1B, 0x74, 0, 0x1B, 0x61, 0,
                0x1B, 0x45, 1, "Corner Shop", 0x0A, 0x1B, 0x45, 0,
                0x1B, 0x33, 24).Concat(cp437.GetBytes("┌──┐\n└──┘\n"))
                .Concat(Bytes(0x1B, 0x32, 0x1B, 0x45, 1, "TOTAL 2 x 5", 0x0A, 0x1B, 0x45, 0, "price.", 0x0A,
                    0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0)),
            bytes);
    }

    [Fact]
    public void Sale_stream_prints_the_shop_name_as_a_title_and_the_bill_number_as_a_barcode()
    {
        var sale = ReceiptTextTests.SplitSale();
        var bytes = EscPos.Build(ReceiptTextTests.Header, sale, ReceiptTextTests.At);

        Assert.True(Contains(bytes, Bytes(0x1B, 0x61, 1, 0x1B, 0x21, 0x38, "Corner Shop", 0x0A, 0x1B, 0x21, 0, 0x1B, 0x61, 0)));
        Assert.True(Contains(bytes, EscPos.Barcode(sale.BillNo, 80)));
        Assert.Equal(Bytes(0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0), bytes[^7..]);
    }

    private static bool Contains(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle) >= 0;
}
