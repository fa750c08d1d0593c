/*
 * Names the settings area shown on the right of Administration.
 */
namespace Pos.Presentation.Settings;

/// <summary>What Administration is editing on the right while the list on the left stays put.</summary>
public enum SettingsSection
{
    /// <summary>
    /// As the first member, this is the default value of the enum.
    /// </summary>
    StoreInformation,
    Categories,
    Preferences,
    Cashiers,
    ReceiptPrinter,
    LabelPrinter,
    About,

    /// <summary>The add-ons offered beyond the core counter.</summary>
    BusinessFeatures,

    /// <summary>Where each product sits in the store.</summary>
    Racks,

    /// <summary>Where the backup copies go.</summary>
    Backups
}
