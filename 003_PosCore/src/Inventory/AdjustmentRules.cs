/*
 * Checks a stock adjustment draft in two ways that share one quantity parser. Readout previews the
 * stock after the change, and Validate returns the per-field messages that block saving. Both turn
 * the direction into a signed change with Delta and refuse any result below zero. The allowed
 * reasons come from StockReasons, picked by direction.
 */
using System.Globalization;
using Pos.Core.Catalog;

namespace Pos.Core.Inventory;

public static class StockReasons
{
    public const string Opening = "Opening stock";

    /// <summary>
    /// Count correction is in both lists, so it passes for either direction.
    /// </summary>
    public static IReadOnlyList<string> For(Direction direction) => direction == Direction.In ? In : Out;

    public static readonly IReadOnlyList<string> In =
        ["New stock received", "Returned by customer", "Count correction"];

    public static readonly IReadOnlyList<string> Out =
        ["Damaged", "Expired", "Lost or missing", "Count correction"];
}

public sealed record AdjustmentDraft(
    int ProductId,
    Direction Direction,
    string QuantityText,
    string Reason,
    string Note);

public enum ReadoutState
{
    Empty,
    Valid,
    InvalidQuantity,
    BelowZero,
}

public static class AdjustmentRules
{
    public const int MaxQuantity = 999_999;
    public const int MaxNoteLength = 250;

    public const string QuantityInvalid = "Enter a whole number of 1 or more";
    public const string QuantityTooLarge = "Enter a quantity of 999,999 or less";
    public const string ReasonRequired = "Choose a reason";
    public const string ReasonNotInList = "Choose a reason from the list";
    public const string ReadoutInvalid = "Enter a valid quantity first";
    public const string ReadoutBelowZero = "Not possible: stock can't go below 0";

    public static string OnlyInStock(decimal stock)
    {
        var amount = ProductRules.FormatAmount(stock);
        return $"Only {amount} in stock. Enter {amount} or less.";
    }

    public static readonly string NoteTooLong = $"Use {MaxNoteLength} characters or fewer";

    /// <summary>Strict: ASCII digits, thousands separators, ≥ 1. No decimals, no negatives, no
    /// sign, no symbols, no exponents, no whitespace-then-letters. Fullwidth digits are refused.</summary>
    public static bool TryParseQuantity(string? text, out int quantity)
    {
        quantity = 0;
        // Commas are removed before the digit check, so "1,200" parses as 1200.
        var trimmed = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        // A number too long for int, such as "9999999999", passes this check but fails
        // int.TryParse. It counts as invalid rather than too large.
        if (trimmed.Length is 0 || !trimmed.All(char.IsAsciiDigit)) return false;

        // NumberStyles.None also refuses a leading plus or minus.
        return int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out quantity) && quantity >= 1;
    }

    public static decimal Delta(Direction direction, int quantity) =>
        direction == Direction.In ? quantity : -quantity;

    /// <summary>
    /// Blank text gives Empty rather than an error, unlike Validate. Every state other than Valid
    /// returns stockNow unchanged as After. Example: stock 5, Out, "7" gives 5 − 7 = −2, so
    /// (BelowZero, 5); In, "7" gives (Valid, 12).
    /// </summary>
    public static (ReadoutState State, decimal After) Readout(string? quantityText, Direction direction, decimal stockNow)
    {
        if (string.IsNullOrWhiteSpace(quantityText)) return (ReadoutState.Empty, stockNow);
        if (!TryParseQuantity(quantityText, out var quantity) || quantity > MaxQuantity)
            return (ReadoutState.InvalidQuantity, stockNow);

        var after = stockNow + Delta(direction, quantity);
        return after < 0 ? (ReadoutState.BelowZero, stockNow) : (ReadoutState.Valid, after);
    }

    /// <summary>
    /// Collects at most one message per field; an empty dictionary means the draft passes. Quantity
    /// rules are tried in order: unparseable, above MaxQuantity, then a result below zero, whose
    /// message quotes the current stock.
    /// </summary>
    public static IReadOnlyDictionary<AdjustmentField, string> Validate(AdjustmentDraft draft, decimal stockNow)
    {
        var errors = new Dictionary<AdjustmentField, string>();

        if (!TryParseQuantity(draft.QuantityText, out var quantity))
            errors[AdjustmentField.Quantity] = QuantityInvalid;
        else if (quantity > MaxQuantity)
            errors[AdjustmentField.Quantity] = QuantityTooLarge;
        else if (stockNow + Delta(draft.Direction, quantity) < 0)
            errors[AdjustmentField.Quantity] = OnlyInStock(stockNow);

        if (string.IsNullOrWhiteSpace(draft.Reason))
            errors[AdjustmentField.Reason] = ReasonRequired;
        else if (!StockReasons.For(draft.Direction).Contains(draft.Reason))
            errors[AdjustmentField.Reason] = ReasonNotInList;

        // The note is trimmed first, so surrounding spaces don't count toward the limit, and a
        // null note passes.
        if ((draft.Note ?? string.Empty).Trim().Length > MaxNoteLength)
            errors[AdjustmentField.Note] = NoteTooLong;

        return errors;
    }
}
