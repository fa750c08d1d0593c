/*
 * Prices a requested return against a sale without reading a database or the clock: every fact
 * arrives through a ReturnContext, a ReturnRequest and the current time. Price drops zero-quantity
 * picks and checks the reason, then walks each chosen line through bill membership, whole-unit,
 * remaining-quantity and return-window checks, stopping at the first refusal. It prices passing
 * lines with UnitRefund, caps or pins the total to what is still refundable, and lets Settle push
 * any rounding gap onto the last line. The result is either a NewReturn or a refusal message,
 * never both.
 */
using System.Globalization;
using System.Linq;

namespace Pos.Core.Sales;

/// <summary>
/// Pure-function return pricing. Nothing here touches the database or the
/// clock: every input is passed in. An agreement, not a gauge —
/// if the issuing screen and the committing transaction could price a
/// return differently, a cashier should never be trusted to notice.
/// </summary>
public sealed record ReturnRequest(
    long SaleId,
    IReadOnlyList<ReturnRequestLine> Lines,
    string? Reason);

/// <summary>
/// UnitRefund holds the per-unit figure rounded to two places, while Amount is rounded to whole
/// units and may be adjusted afterwards by Settle.
/// </summary>
public sealed record NewReturnLine(
    long SaleLineId,
    int ProductId,
    string Name,
    decimal Qty,
    decimal UnitRefund,
    decimal Amount,
    bool Restock);

public sealed record NewReturn(
    long SaleId,
    string BillNo,
    int CounterId,
    string Cashier,
    string? Reason,
    IReadOnlyList<NewReturnLine> Lines,
    decimal Total)
{
    /// <summary>
    /// Counts units across all lines rather than the number of lines.
    /// </summary>
    public decimal Items => Lines.Sum(l => l.Qty);
}

public static class ReturnRules
{
    public const string NothingChosen = "Choose at least one item to return";
    public const string ReasonTooLong = "Keep the reason under 200 characters";
    public const int ReasonMax = 200;

    /// <summary>
    /// Formats with up to three decimals in a fixed culture, so the separator does not depend on
    /// the machine's settings.
    /// </summary>
    public static string TooMany(string name, decimal left) =>
        left == 0m ? $"{name}: all of it is already returned"
                   : $"{name}: only {left.ToString("0.###", Display)} can be returned";

    /// <summary>
    /// The agreed refund per unit. Full hands back what was paid; Share
    /// takes off the line's share of the bill-level discount.
    /// </summary>
    public static decimal UnitRefund(ReturnableLine line, Sale sale, RefundDiscountMode mode)
    {
        // Also falls back to the paid price when the bill has no discount or a non-positive
        // subtotal, which keeps the division below from running on zero.
        if (mode == RefundDiscountMode.Full || sale.Subtotal <= 0m || sale.Discount <= 0m)
        {
            return line.UnitPrice;
        }
        // Example: Amount 300, Subtotal 1000 and Total 900 give a share of 270, so 3 sold units
        // refund 90 each.
        var share = line.Amount * (sale.Total / sale.Subtotal);
        return share / line.SoldQty;
    }

    public static string? WindowProblem(
        ReturnableLine line,
        Sale sale,
        DateTimeOffset now)
    {
        // Moves the UTC sale time into the caller's offset so both dates are calendar days in the
        // same zone; 20:00 UTC read at +05:30 counts as the next day.
        var soldAt = new DateTimeOffset(
            DateTime.SpecifyKind(sale.CreatedAtUtc, DateTimeKind.Utc)).ToOffset(now.Offset);
        var soldOn = DateOnly.FromDateTime(soldAt.DateTime);
        var today = DateOnly.FromDateTime(now.DateTime);
        return ReturnWindows.Allows(line.WindowDays, soldOn, today)
            ? null
            : ReturnWindows.Refusal(line.Category, line.WindowDays, soldOn, today);
    }

    public static (NewReturn? Return, string? Problem) Price(
        ReturnContext context,
        ReturnRequest request,
        string cashier,
        int counterId,
        DateTimeOffset now)
    {
        // Zero and negative quantities are treated as not chosen.
        var chosen = request.Lines.Where(l => l.Qty > 0m).ToList();
        if (chosen.Count == 0)
        {
            return (null, NothingChosen);
        }
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
        if (reason is not null && reason.Length > ReasonMax)
        {
            return (null, ReasonTooLong);
        }

        var lines = new List<NewReturnLine>();
        foreach (var want in chosen)
        {
            // Only lines listed in the context qualify, so a line from another bill is refused.
            var line = context.Lines.FirstOrDefault(l => l.SaleLineId == want.SaleLineId);
            if (line is null)
            {
                return (null, "An item isn't on this bill");
            }
            if (want.Qty != decimal.Floor(want.Qty))
            {
                return (null, $"{line.Name}: return whole items");
            }
            // Returnable already excludes earlier returns, so a fully returned line yields the
            // "all of it" message.
            var picked = lines.Where(n => n.SaleLineId == line.SaleLineId).Sum(n => n.Qty);
            if (want.Qty + picked > line.Returnable)
            {
                return (null, TooMany(line.Name, line.Returnable - picked));
            }
            var problem = WindowProblem(line, context.Sale, now);
            if (problem is not null)
            {
                return (null, problem);
            }
            var perUnit = UnitRefund(line, context.Sale, context.Mode);
            // Rounds to whole units, midpoint away from zero: 33.335 × 3 = 100.005 becomes 100.
            var amount = Math.Round(perUnit * want.Qty, 0, MidpointRounding.AwayFromZero);
            lines.Add(new NewReturnLine(
                line.SaleLineId,
                line.ProductId,
                line.Name,
                want.Qty,
                Math.Round(perUnit, 2),
                amount,
                want.Restock));
        }

        var total = lines.Sum(l => l.Amount);
        // Settle the total to what is genuinely left to give back. A
        // full-bill return lands exactly on it anyway; anything that would
        // go over is cut down instead.
        if (context.Lines.All(l => l.Returnable == lines.Where(n => n.SaleLineId == l.SaleLineId).Sum(n => n.Qty))
            && context.Mode == RefundDiscountMode.Full)
        {
            total = context.RefundableLeft;
        }
        else if (total > context.RefundableLeft)
        {
            total = context.RefundableLeft;
        }
        // Runs after the total is settled, so the lines absorb any cap or pin.
        lines = Settle(lines, total);

        var priced = new NewReturn(
            context.Sale.Id,
            context.Sale.BillNo,
            counterId,
            cashier,
            reason,
            lines,
            total);
        return (priced, null);
    }

    /// <summary>
    /// Absorbs per-line rounding into the last line so the stored total is
    /// exactly what was handed back — no quiet pennies. A cut larger than the
    /// last line carries on into the lines before it, none going below zero.
    /// </summary>
    private static List<NewReturnLine> Settle(List<NewReturnLine> lines, decimal total)
    {
        // lines is never empty here, because an empty choice was refused earlier.
        var diff = total - lines.Sum(l => l.Amount);
        for (var i = lines.Count - 1; i >= 0 && diff != 0m; i--)
        {
            var amount = Math.Max(0m, lines[i].Amount + diff);
            diff -= amount - lines[i].Amount;
            lines[i] = lines[i] with { Amount = amount };
        }
        return lines;
    }

    /// <summary>
    /// Used only by TooMany.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");
}

/// <summary>
/// Carries a refusal message as the exception text.
/// </summary>
public sealed class ReturnRefusedException : Exception
{
    public ReturnRefusedException(string message) : base(message) { }
}
