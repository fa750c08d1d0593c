/*
 * Drives the calculator two ways and checks the text it shows: key presses on CalculatorViewModel,
 * and expression strings passed to CalculatorMath.TryEvaluate and then Format, plus the reason
 * given when an expression is refused.
 */
using Pos.Presentation.Shell;
using Xunit;

namespace Pos.Tests.Presentation;

public class CalculatorMathTests
{
    [Fact]
    public void Keys_pressed_on_the_calculator_work_out_a_share()
    {
        var calc = new CalculatorViewModel();
        // The keys use the display minus sign. 200 − 5% reads as 200 minus 5% of 200, which gives
        // 190, so a percent after minus is a share of the left operand.
        foreach (var key in new[] { "2", "0", "0", "−", "5", "%", "=" }) calc.Press(key);

        Assert.Equal("190", calc.ResultText);
        // Pressing × after = continues from 190, and ResultText already shows 190 × 3 = 570
        // without another =.
        calc.Press("×");
        calc.Press("3");
        Assert.Equal("570", calc.ResultText);
    }

    /// <summary>
    /// A lone 50% is 0.5 and 200*5% is 200 × 0.05 = 10. In 200+10%*2 the percent feeds a
    /// multiplication, so it stays 0.1 and adds 0.2. Format groups thousands and rounds to four
    /// decimals.
    /// </summary>
    [Theory]
    [InlineData("2+3*4", "14")]
    [InlineData("(2+3)*4", "20")]
    [InlineData("200-5%", "190")]
    [InlineData("50%", "0.5")]
    [InlineData("200*5%", "10")]
    [InlineData("200+10%*2", "200.2")]
    [InlineData("-4+10/4", "-1.5")]
    [InlineData("1234.56789*1", "1,234.5679")]
    public void Evaluates_with_precedence_and_percent(string expression, string shown)
    {
        Assert.True(CalculatorMath.TryEvaluate(expression, out var value, out var problem));
        Assert.Null(problem);
        Assert.Equal(shown, CalculatorMath.Format(value));
    }

    /// <summary>
    /// The overflow case multiplies the largest decimal value by 2, so it reports TooBig rather
    /// than failing with an error.
    /// </summary>
    [Theory]
    [InlineData("1/0", CalculatorMath.DivideByZero)]
    [InlineData("5)", CalculatorMath.NotACalculation)]
    [InlineData("(5+3", CalculatorMath.NotACalculation)]
    [InlineData("2+", CalculatorMath.NotACalculation)]
    [InlineData("1.2.3", CalculatorMath.NotACalculation)]
    [InlineData("79228162514264337593543950335*2", CalculatorMath.TooBig)]
    public void Refuses_with_the_reason(string expression, string reason)
    {
        Assert.False(CalculatorMath.TryEvaluate(expression, out _, out var problem));
        Assert.Equal(reason, problem);
    }
}
