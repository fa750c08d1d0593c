/*
 * Describes a device as not set up, ready, or having a problem.
 */
namespace Pos.Presentation.Shell;

/// <summary>How a connected device such as a printer stands.</summary>
public enum DeviceState
{
    NotConfigured,
    Ready,
    Problem,
}
