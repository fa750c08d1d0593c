using Pos.Presentation.Input;
using Xunit;

namespace Pos.Tests.Presentation;

public class ScanInputTests
{
    /// <summary>Feeds text to the detector one key every <paramref name="gap"/> ms from <paramref name="at"/>;
    /// a group separator goes through OnSeparator. Returns the tick of the last key.</summary>
    private static long Type(ScanBurstDetector d, string text, long at, int gap)
    {
        foreach (var c in text)
        {
            if (c == ScanBurstDetector.Gs) d.OnSeparator(at); else d.OnCharacter(c, at);
            at += gap;
        }
        return at - gap;
    }

    [Fact]
    public void A_scanned_gs1_burst_is_read_back_to_its_gtin()
    {
        var d = new ScanBurstDetector();
        var last = Type(d, "]C10109501101530003\u001D10AB1", 1000, 5);

        Assert.True(d.IsInBurst(last + 5));
        Assert.Equal("9501101530003", ScanCode.Normalize(d.OnEnter(last + 5)!));
        Assert.Equal(0, d.BurstLength);
    }

    [Fact]
    public void Hand_typing_and_short_or_slow_bursts_are_not_scans()
    {
        var d = new ScanBurstDetector();
        Assert.True(d.OnCharacter('1', 1000));
        Assert.True(d.OnCharacter('2', 1150));              // a pause over MaxGapMs starts afresh
        Assert.False(d.IsInBurst(1160));                    // one character held gives no gap yet
        Assert.Null(d.OnEnter(1160));

        Assert.Null(d.OnEnter(Type(d, "12345", 2000, 5) + 5));       // under MinLength
        Assert.Null(d.OnEnter(Type(d, "12345678", 3000, 40) + 40));  // gaps average over 35 ms
        Assert.Null(d.OnEnter(Type(d, "12345678", 4000, 5) + 150));  // Enter too late
    }

    [Theory]
    [InlineData("  8964000123456 ", "8964000123456")]
    [InlineData("]E09501101530003", "9501101530003")]
    [InlineData("0109501101530003", "9501101530003")]
    [InlineData("0119501101530003", "19501101530003")]
    [InlineData("010950110153000317261231", "9501101530003")]
    [InlineData("0109501101530003X", "0109501101530003X")]
    [InlineData("AB\u001DCD\u001D", "ABCD")]
    public void Normalize_keeps_the_code_products_are_found_by(string raw, string code) =>
        Assert.Equal(code, ScanCode.Normalize(raw));
}
