/*
 * Checks how LabelQuantity.TryParse turns typed text into a label count, and the message it gives
 * for each kind of bad entry.
 */
using Pos.Presentation.Products;
using Xunit;

namespace Pos.Tests.Presentation;

public class LabelQuantityTests
{
    /// <summary>
    /// Surrounding spaces, thousands separators and leading zeros are accepted. Counts must be
    /// whole numbers from 1 to 10,000. A value too large for an int gets the same at-most message,
    /// and the value is 0 on every failure.
    /// </summary>
    [Theory]
    [InlineData("50", 50, null)]
    [InlineData(" 1,000 ", 1000, null)]
    [InlineData("010000", 10000, null)]
    [InlineData(" ", 0, "Enter how many labels to print.")]
    [InlineData("abc", 0, "Enter a whole number of labels, like 50.")]
    [InlineData("2.5", 0, "Enter a whole number of labels, like 50.")]
    [InlineData("0", 0, "Print at least 1 label.")]
    [InlineData("-3", 0, "Print at least 1 label.")]
    [InlineData("10001", 0, "Print at most 10,000 labels at a time.")]
    [InlineData("99999999999", 0, "Print at most 10,000 labels at a time.")]
    public void TryParse_reads_a_count_or_says_what_is_wrong(string text, int count, string? error)
    {
        Assert.Equal(error is null, LabelQuantity.TryParse(text, out var value, out var problem));
        Assert.Equal(count, value);
        Assert.Equal(error, problem);
    }
}
