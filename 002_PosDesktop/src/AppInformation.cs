/*
 * Holds the fixed product name, version and publisher that identify this app, combined into one
 * AppInfo value for the update code.
 */
using Pos.Infrastructure.Cloud;
using Pos.Presentation.Updates;

namespace Pos.Desktop;

/// <summary>What this copy of the app is called for updates: its product name, version and publisher.</summary>
public static class AppInformation
{
    public const string ProductName = "POS Desktop";

    /// <summary>Who publishes this copy of the app.</summary>
    public const string Publisher = "Garriro";

    public static AppInfo Current { get; } = new(ProductName, CloudConfig.AppVersion, Publisher);
}
