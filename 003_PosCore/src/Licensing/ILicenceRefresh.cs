/*
 * Sends the licence heartbeat and returns either the server's renewal or the failure.
 */
using Pos.Licensing;

namespace Pos.Core.Licensing;

/// <summary>Sends the enrolled PC's heartbeat and reads the answer. The result variant lets the caller tell
/// "the internet failed" apart from "the server refused" without exceptions as a control path.</summary>
public interface ILicenceRefresh
{
    /// <summary>
    /// Null when no check-in is known.
    /// </summary>
    DateTime? LastCheckInUtc { get; }
    Task<CloudResult<RenewResponse>> RenewAsync(CancellationToken ct = default);
}
