/*
 * Converts the turned-on optional payment methods to and from a stored comma-separated string of
 * lowercase enum names. The list is always in Optional's order, so saving and reading back give
 * the same list.
 */
using Pos.Core.Suppliers;

namespace Pos.Core.Billing;

/// <summary>How till payment shows and keeps the payment methods. Cash is always taken; JazzCash,
/// Easypaisa and Bank can each be turned on from Settings. Stored as comma-separated codes.</summary>
public static class PaymentModes
{
    /// <summary>The modes that can be turned on — Cash is always on, so it is not among them.</summary>
    public static readonly IReadOnlyList<PaymentMethod> Optional = [PaymentMethod.JazzCash, PaymentMethod.Easypaisa, PaymentMethod.Bank];

    /// <summary>The turned-on modes read back from the stored codes, in the order of <see cref="Optional"/>.</summary>
    public static IReadOnlyList<PaymentMethod> Parse(string stored) =>
    [
        .. Optional.Where(m => (stored ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(Code(m), StringComparer.OrdinalIgnoreCase)),
    ];

    /// <summary>
    /// Cash, Cheque and repeated methods drop out, because only Optional members are written, each
    /// once and in Optional's order.
    /// </summary>
    public static string Format(IEnumerable<PaymentMethod> methods)
    {
        HashSet<PaymentMethod> wanted = [.. methods];
        return string.Join(',', Optional.Where(wanted.Contains).Select(Code));
    }

    /// <summary>
    /// Returns the lowercase enum name, such as "jazzcash". Parse matches it ignoring case and
    /// surrounding spaces, and skips unknown codes.
    /// </summary>
    public static string Code(PaymentMethod method) => method.ToString().ToLowerInvariant();

    /// <summary>The label the pill and the till both show — one place, so they cannot drift.</summary>
    public static string Name(PaymentMethod method) => SupplierLedgerRules.MethodText(method);
}
