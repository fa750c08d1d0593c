/*
 * The rules for a cashier's name and PIN: a PIN is exactly four digits, a name is trimmed, not
 * blank and fits the 40 characters the cashiers table keeps.
 */
namespace Pos.Core.Staff;

public static class CashierRules
{
    /// <summary>The longest name the cashiers table keeps.</summary>
    public const int MaxName = 40;

    /// <summary>True for exactly four ASCII digits.</summary>
    public static bool IsPin(string? pin) => pin is { Length: 4 } && pin.All(char.IsAsciiDigit);

    /// <summary>The name as it is stored and compared: trimmed.</summary>
    public static string CleanName(string? name) => (name ?? string.Empty).Trim();

    /// <summary>
    /// Errors for a new cashier, by field; empty when the name, PIN and confirmation are all right.
    /// </summary>
    public static IReadOnlyDictionary<CashierField, string> ValidateNew(string? name, string pin, string confirmPin)
    {
        var errors = new Dictionary<CashierField, string>(CashierAdminRules.ValidatePin(pin, confirmPin));
        var clean = CleanName(name);
        if (clean.Length == 0) errors[CashierField.Name] = "Enter the cashier's name";
        else if (clean.Length > MaxName) errors[CashierField.Name] = $"Use {MaxName} characters at most";
        return errors;
    }
}
