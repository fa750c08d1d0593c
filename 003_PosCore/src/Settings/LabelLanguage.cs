namespace Pos.Core.Settings;

/// <summary>Which command language the shop's label printer speaks: "tspl" is the TSC/TSPL family, "zpl" is
/// Zebra's.</summary>
public enum LabelLanguage { Tspl, Zpl }
