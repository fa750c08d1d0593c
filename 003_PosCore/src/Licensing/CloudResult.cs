/*
 * Wraps the outcome of one cloud request so callers can branch on the result instead of catching
 * exceptions, with factories for a success, a refusal and an unreachable server.
 */
namespace Pos.Core.Licensing;

/// <summary>The answer to one cloud request: a value, or an error with an optional code.
/// <see cref="Offline"/> is set only when the server couldn't be reached.</summary>
public sealed record CloudResult<T>(T? Value, string? Error, string? ErrorCode, bool Offline)
{
    /// <summary>
    /// NoConnection sets both Error and Offline, so a refusal and an unreachable server each make
    /// this false.
    /// </summary>
    public bool IsOk => Error is null && !Offline;

    public static CloudResult<T> Ok(T value) => new(value, null, null, false);

    public static CloudResult<T> Fail(string message, string? code = null) =>
        new(default, message, code, false);

    public static CloudResult<T> NoConnection() => new(default,
        "The server can't be reached. Check the internet connection (a phone hotspot works) and try again.",
        null, true);
}
