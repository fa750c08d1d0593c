namespace Pos.Presentation.Updates;

/// <summary>
/// The one per-till setting the update screen owns — which version to stop
/// advertising — kept behind an interface so the view model stays testable
/// against a fake.
/// </summary>
public interface IUpdatePreferences
{
    /// <summary>
    /// The version a cashier has chosen to stop hearing about, or <c>null</c>.
    /// </summary>
    string? SkippedVersion { get; set; }
}
