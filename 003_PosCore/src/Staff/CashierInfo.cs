/*
 * A cashier for the sign-in screen and the session: no PIN, only who they are, whether they are an
 * owner and their screen language. Initials are the letters shown where the name has no room.
 */
using Pos.Core.Localization;

namespace Pos.Core.Staff;

public sealed record CashierInfo(int Id, string Name, bool IsOwner, UiLanguage Language = UiLanguage.English)
{
    /// <summary>The first letter of the first two words, upper-cased: "Ali Raza" gives "AR", "sana" gives "S".</summary>
    public string Initials => string.Concat(Name
        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Take(2)
        .Select(word => char.ToUpperInvariant(word[0])));
}
