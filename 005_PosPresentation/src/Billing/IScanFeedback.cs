/*
 * Names the two scan outcomes and the interface that plays a sound for each.
 */
namespace Pos.Presentation.Billing;

/// <summary>
/// The short confirmation a scan gets: whether the scanned item was added
/// to the sale or not.
/// </summary>
public enum ScanSound { Added, NotAdded }

/// <summary>The sound the till makes when a scan is taken.</summary>
public interface IScanFeedback
{
    void Play(ScanSound sound);
}
