/*
 * Holds one device's reported state and works out its status line again on every read, so the line
 * is never stored.
 */
namespace Pos.Presentation.Shell;

/// <summary>
/// One piece of shop-floor hardware as the shell reports it. The two text
/// properties are the whole copy contract — <c>Text</c> is the plain-language
/// fallback built from Name + State and <c>Label</c> overrides it when a
/// native adapter knows something better.
/// </summary>
public sealed record DeviceStatus(string Name, DeviceState State, string? Detail = null, string? Label = null)
{
    /// <summary>
    /// Detail never affects the line; e.g. "Scanner" with Problem and no Label gives "Scanner needs
    /// attention", and every state other than Ready or Problem gives "not set up".
    /// </summary>
    public string Text => Label ?? State switch
    {
        DeviceState.Ready => Name + " ready",
        DeviceState.Problem => Name + " needs attention",
        _ => Name + " not set up",
    };
}
