/*
 * Checks the Code 128 encoder: Symbols picks the start code, switches between sets B and C, and
 * appends the checksum and stop. Widths and Modules then turn those symbols into bar and space
 * widths.
 */
using Pos.Core.Labels;
using Xunit;

namespace Pos.Tests.Core;

public class Code128Tests
{
    /// <summary>
    /// The value before 106 is the checksum. For ABC it is 104 + 33×1 + 34×2 + 35×3 = 310, and 310
    /// mod 103 = 1.
    /// </summary>
    [Theory]
    [InlineData("ABC", new[] { 104, 33, 34, 35, 1, 106 })]
    [InlineData("12345678", new[] { 105, 12, 34, 56, 78, 47, 106 })]
    [InlineData("AB1234", new[] { 104, 33, 34, 99, 12, 34, 102, 106 })]
    [InlineData("1234AB", new[] { 105, 12, 34, 100, 33, 34, 66, 106 })]
    [InlineData("A12B", new[] { 104, 33, 17, 18, 34, 52, 106 })] // one digit pair isn't worth a switch
    public void Symbols_match_known_values(string value, int[] expected) => Assert.Equal(expected, Code128.Symbols(value));

    [Theory]
    [InlineData("ABC")]
    [InlineData("12345678")]
    [InlineData("AB1234")]
    public void Widths_alternate_bars_and_spaces_and_end_on_the_stop_pattern(string value)
    {
        var symbols = Code128.Symbols(value);
        var widths = Code128.Widths(value);

        // Each symbol, counting the stop, gives six elements of 11 modules. The stop pattern adds
        // one more bar, which is two more modules.
        Assert.Equal(6 * symbols.Count + 1, widths.Count);
        Assert.Equal(11 * symbols.Count + 2, widths.Sum());
        Assert.Equal([2, 3, 3, 1, 1, 1, 2], widths.TakeLast(7));
        Assert.Equal(widths.Sum(), Code128.Modules(value));
    }

    [Fact]
    public void Start_b_pattern_leads_and_abc_is_68_modules()
    {
        Assert.Equal([2, 1, 1, 2, 1, 4], Code128.Widths("ABC").Take(6));
        Assert.Equal(68, Code128.Modules("ABC"));
    }

    [Theory]
    [InlineData("line\nbreak")]
    [InlineData("café")]
    public void Characters_outside_printable_ascii_are_refused(string value) =>
        Assert.Throws<ArgumentException>(() => Code128.Symbols(value));
}
