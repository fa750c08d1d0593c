/*
 * A cashier as stored: the name shown on the sign-in screen, the PIN's hash (never the PIN), and
 * whether the cashier is active, an owner, and which language the screens use for them.
 */
using Pos.Core.Localization;

namespace Pos.Core.Staff;

public class Cashier
{
    public int Id { get; set; }
    public required string Name { get; set; }
    public required string PinHash { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsOwner { get; set; }
    public UiLanguage Language { get; set; } = UiLanguage.English;
    public DateTime CreatedAtUtc { get; set; }
}
