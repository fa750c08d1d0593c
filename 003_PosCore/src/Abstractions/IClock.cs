/*
 * Gives the current time with its UTC offset from one injectable source.
 */
namespace Pos.Core.Abstractions;

public interface IClock
{
    DateTimeOffset Now { get; }
}
