/*
 * Evaluates a sum by recursive descent: Expression handles + and −, Term handles × and ÷, and
 * Factor handles numbers, brackets, a leading minus and "%". All three share one cursor over the
 * text. A malformed spot, a division by zero or an overflow surfaces as an exception, which
 * TryEvaluate turns into one of the messages.
 */
using System;
using System.Globalization;

namespace Pos.Presentation.Shell;

/// <summary>A register calculator; <c>2 + 3 × 4</c> is 14. A trailing "%" means hundredths, and after
/// "+" or "−" it is a share of what came before, so 200 − 5% is 190. Rounding to four places is done
/// here.</summary>
public static class CalculatorMath
{
  private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

  public const string DivideByZero = "Can't divide by 0";
  public const string NotACalculation = "Finish the calculation";
  public const string TooBig = "The answer is too big";

  public static bool TryEvaluate(string expression, out decimal value, out string? problem)
  {
    value = 0;
    problem = null;
    try
    {
      var parser = new Parser(expression);
      value = parser.Expression();
      // Leftover text, such as the bracket in "5)", means the parser stopped before the end.
      if (!parser.AtEnd)
      {
        problem = NotACalculation;
        return false;
      }
      return true;
    }
    catch (DivideByZeroException)
    {
      problem = DivideByZero;
    }
    catch (OverflowException)
    {
      problem = TooBig;
    }
    catch (FormatException)
    {
      problem = NotACalculation;
    }
    return false;
  }

  /// <summary>
  /// 1234.56789 formats as "1,234.5679".
  /// </summary>
  public static string Format(decimal value) =>
      Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("#,0.####", Display);

  private sealed class Parser
  {
    private readonly string _text;
    private int _i;

    public Parser(string text) => _text = text;

    public bool AtEnd => _i >= _text.Length;

    public decimal Expression()
    {
      var value = Term(out _);
      while (!AtEnd && _text[_i] is '+' or '-')
      {
        var sign = _text[_i++];
        var operand = Term(out var percent);
        // Only a percent term directly after + or − is a share: in 200-5%, 5% is 0.05, times 200
        // gives 10, so the result is 190. A leading "50%" on its own is just 0.5.
        if (percent)
        {
          operand = value * operand;
        }
        value = sign == '+' ? value + operand : value - operand;
      }
      return value;
    }

    private decimal Term(out bool percent)
    {
      var value = Factor(out percent);
      while (!AtEnd && _text[_i] is '*' or '/')
      {
        var op = _text[_i++];
        var operand = Factor(out _);
        value = op == '*' ? value * operand : value / operand;
        // A term containing × or ÷ is no longer a share: "200+10%*2" is 200 + 0.2 = 200.2, while
        // "200*5%" is 10.
        percent = false;
      }
      return value;
    }

    private decimal Factor(out bool percent)
    {
      percent = false;
      if (AtEnd)
      {
        throw new FormatException();
      }
      if (_text[_i] == '-')
      {
        _i++;
        // The sign keeps the inner percent flag, so "200+-5%" is 200 + (−10) = 190.
        return -Factor(out percent);
      }
      decimal value;
      if (_text[_i] == '(')
      {
        _i++;
        value = Expression();
        if (AtEnd || _text[_i] != ')')
        {
          throw new FormatException();
        }
        _i++;
      }
      else
      {
        var start = _i;
        while (!AtEnd && (char.IsAsciiDigit(_text[_i]) || _text[_i] == '.'))
        {
          _i++;
        }
        // Only digits and points are read, and text such as "1.2.3" fails to parse, which raises a
        // format error.
        if (start == _i || !decimal.TryParse(_text[start.._i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
        {
          throw new FormatException();
        }
      }
      if (!AtEnd && _text[_i] == '%')
      {
        _i++;
        value /= 100m;
        percent = true;
      }
      return value;
    }
  }
}
