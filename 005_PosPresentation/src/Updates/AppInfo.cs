/*
 * Immutable installed-product details with value equality; VersionText prefixes Version for
 * display.
 */
namespace Pos.Presentation.Updates;

public sealed record AppInfo(
    string ProductName,
    string Version,
    string Publisher)
{
    public string VersionText => $"Version {Version}";
}
