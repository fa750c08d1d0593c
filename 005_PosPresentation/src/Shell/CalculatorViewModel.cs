/*
 * Keeps one typed sum as a string: keys from Press are appended, replaced or refused, and
 * CalculatorMath evaluates the line on every read of ResultText and Problem to give a live
 * preview. Equal moves a finished sum into History and into the shown answer, and that answer's
 * value starts the next sum when an operator is pressed first. Pretty and GroupDigits change only
 * how the line looks, and Plain gives the digits handed out for copying.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Shell;

/// <summary>A small register calculator. Every key lands at the end of one expression line; <c>=</c>
/// works it out. The answer can be copied out with <see cref="AnswerForCopy"/>.</summary>
public sealed partial class CalculatorViewModel : ObservableObject
{
  /// <summary>
  /// Equal keeps the newest entries at the front and drops the oldest once there are more than this
  /// many.
  /// </summary>
  public const int HistoryLimit = 4;
  /// <summary>
  /// Press refuses further keys once the line holds this many characters; Backspace and Clear still
  /// work.
  /// </summary>
  public const int MaxLength = 60;

  /// <summary>
  /// Fixed so that grouping is always a comma and the decimal point a dot, whatever the machine's
  /// culture.
  /// </summary>
  private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

  /// <summary>What is being worked out, as typed: "500+3".</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(ExpressionText), nameof(ResultText), nameof(Problem), nameof(HasProblem))]
  private string _expression = string.Empty;

  /// <summary>The last worked-out sum, shown while the line is empty; its answer can be the start of the next sum.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(ResultText), nameof(ExpressionText))]
  private string? _answered;

  /// <summary>
  /// Unrounded value behind Answered; Equal sets it before Answered, so the ResultText notification
  /// raised by Answered already sees the new value.
  /// </summary>
  private decimal _answer;

  public ObservableCollection<string> History { get; } = new();

  /// <summary>What is being typed, with a comma between every three digits.</summary>
  public string ExpressionText => Answered is not null && Expression.Length == 0 ? Answered : Pretty(Expression);

  /// <summary>
  /// Trailing operators are trimmed first, so "500+" previews 500; a line that still fails shows
  /// "…", and an empty line shows the last answer or 0.
  /// </summary>
  public string ResultText => Expression.Length > 0
      ? (CalculatorMath.TryEvaluate(TrimTrailingOperator(Expression), out var value, out _)
          ? CalculatorMath.Format(value)
          : "…")
      : Answered is not null
          ? CalculatorMath.Format(_answer)
          : "0";

  /// <summary>The reason the line won't work out, once it won't.</summary>
  public string? Problem => Expression.Length > 0 && !CalculatorMath.TryEvaluate(TrimTrailingOperator(Expression), out _, out var problem)
      ? problem
      : null;

  /// <summary>
  /// Problem stays null for an empty line, or for one that only lacks its last operand such as
  /// "5*", because the trailing operator is trimmed before evaluating.
  /// </summary>
  public bool HasProblem => Problem is not null;

  public event Action? CloseRequested;

  [RelayCommand]
  public void Press(string key)
  {
    if (string.IsNullOrEmpty(key))
    {
      return;
    }

    switch (key)
    {
      case "=":
        Equal();
        return;
      case "C":
        Clear();
        return;
      case "⌫":
        Backspace();
        return;
    }

    // Only the first character counts; the display signs ×, ÷ and − and the letter x map to the
    // ASCII operators the parser reads.
    var symbol = key[0] switch { 'X' or 'x' or '×' => '*', '÷' => '/', '−' => '-', var other => other };
    if (!"0123456789.+-*/%()".Contains(symbol, StringComparison.Ordinal) || Expression.Length >= MaxLength)
    {
      return;
    }

    // With 190 shown after "=", pressing "+" gives "190+"; pressing a digit instead starts a fresh
    // sum, because Answered is cleared just below.
    if (Expression.Length == 0 && Answered is not null && "+-*/%".Contains(symbol, StringComparison.Ordinal))
    {
      Expression = Plain(_answer);
    }

    Answered = null;

    var last = Expression.Length > 0 ? Expression[^1] : '\0';
    // Two operators in a row: the new one replaces the old ("5+" then "*" gives "5*"), except a
    // minus after × or ÷, which is kept so that "5*-3" can be typed.
    if ("+-*/".Contains(symbol, StringComparison.Ordinal) && "+-*/".Contains(last, StringComparison.Ordinal))
    {
      if (symbol == '-' && last is '*' or '/')
      {
        Expression += symbol;
      }
      else
      {
        Expression = Expression[..^1] + symbol;
      }
      return;
    }

    // A second point in the number being typed is ignored, so "1.5" followed by "." stays "1.5".
    if (symbol == '.' && CurrentNumber().Contains('.', StringComparison.Ordinal))
    {
      return;
    }

    Expression += symbol;
  }

  public void Equal()
  {
    // A trailing "+" or "(" is dropped, so "12*3+" is recorded as 12 × 3 = 36; a sum that still
    // fails leaves everything unchanged.
    var expression = TrimTrailingOperator(Expression);
    if (expression.Length == 0 || !CalculatorMath.TryEvaluate(expression, out var value, out _))
    {
      return;
    }

    var entry = Pretty(expression) + " = " + CalculatorMath.Format(value);
    History.Insert(0, entry);
    while (History.Count > HistoryLimit)
    {
      History.RemoveAt(History.Count - 1);
    }

    _answer = value;
    Answered = entry;
    Expression = string.Empty;
  }

  public void Backspace()
  {
    if (Expression.Length > 0)
    {
      Expression = Expression[..^1];
    }
    else
    {
      // On an empty line, Backspace dismisses the shown answer, so the next operator no longer
      // continues from it.
      Answered = null;
    }
  }

  public void Clear()
  {
    Expression = string.Empty;
    Answered = null;
  }

  /// <summary>
  /// Returns the rounded value without separators, taken from the typed line if there is one and
  /// otherwise from the last answer; returns null when nothing evaluates.
  /// </summary>
  public string? AnswerForCopy()
  {
    if (Expression.Length == 0)
    {
      return Answered is not null ? Plain(_answer) : null;
    }

    return CalculatorMath.TryEvaluate(TrimTrailingOperator(Expression), out var value, out _)
        ? Plain(value)
        : null;
  }

  /// <summary>A scanned barcode can type its digits into the line; this takes those keys back off the end.</summary>
  public void UndoScan(string code)
  {
    // Only an exact match at the end is removed, so digits typed after the scan leave the line
    // untouched.
    if (code.Length > 0 && Expression.EndsWith(code, StringComparison.Ordinal))
    {
      Expression = Expression[..^code.Length];
    }
  }

  [RelayCommand]
  private void Close() => CloseRequested?.Invoke();

  /// <summary>The answer as plain digits, without thousands separators, rounded to four places.</summary>
  private static string Plain(decimal value) =>
      Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);

  /// <summary>
  /// Walks back over digits and points to the start of the number at the end of the line; "12+3.4"
  /// gives "3.4", and a line ending in an operator gives "".
  /// </summary>
  private string CurrentNumber()
  {
    var i = Expression.Length;
    while (i > 0 && (char.IsAsciiDigit(Expression[i - 1]) || Expression[i - 1] == '.'))
    {
      i--;
    }
    return Expression[i..];
  }

  /// <summary>
  /// Drops an opening bracket only at the end and leaves an unclosed one inside, so "(5+3" still
  /// fails.
  /// </summary>
  private static string TrimTrailingOperator(string expression) => expression.TrimEnd('+', '-', '*', '/', '(');

  /// <summary>
  /// For example, "1500*-2" becomes "1,500 × −2": digits are grouped, binary operators get spaces,
  /// and a minus at the start or after a space or "(" is shown tight as a sign. Doubled spaces are
  /// collapsed and the ends trimmed.
  /// </summary>
  private static string Pretty(string expression)
  {
    var result = new StringBuilder(expression.Length + 8);
    for (var i = 0; i < expression.Length;)
    {
      var current = expression[i];
      if (char.IsAsciiDigit(current) || current == '.')
      {
        var start = i;
        while (i < expression.Length && (char.IsAsciiDigit(expression[i]) || expression[i] == '.'))
        {
          i++;
        }
        result.Append(GroupDigits(expression[start..i]));
      }
      else
      {
        var unary = current == '-' && (result.Length == 0 || result[^1] is ' ' or '(');
        result.Append(current switch
        {
          '*' => " × ",
          '/' => " ÷ ",
          '+' => " + ",
          '-' => unary ? "−" : " − ",
          _ => current.ToString()
        });
        i++;
      }
    }
    return result.ToString().Replace("  ", " ", StringComparison.Ordinal).Trim();
  }

  /// <summary>
  /// Only a whole part longer than three digits is regrouped, and the fraction is copied as typed,
  /// so "1234.50" becomes "1,234.50" and ".5" stays ".5".
  /// </summary>
  private static string GroupDigits(string number)
  {
    var dot = number.IndexOf('.', StringComparison.Ordinal);
    var whole = dot < 0 ? number : number[..dot];
    var result = whole.Length > 3 && decimal.TryParse(whole, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
        ? value.ToString("#,0", Display)
        : whole;
    return dot < 0 ? result : result + number[dot..];
  }
}
