/*
 * The machine's clock: the current local time with its UTC offset, read fresh on every call.
 */
using Pos.Core.Abstractions;

namespace Pos.Infrastructure;

/// <summary>The <see cref="IClock"/> the program runs on: this PC's own time.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>This PC's local time, with its offset from UTC.</summary>
    public DateTimeOffset Now => DateTimeOffset.Now;
}
