/*
 * A closed set of outcomes for a rack change: saved with the rack, rejected by a rule, or failed.
 */
namespace Pos.Core.Catalog;

/// <summary>The outcome of one rack change.</summary>
public abstract record RackResult
{
    private RackResult()
    {
    }

    public sealed record Saved(RackInfo Rack) : RackResult;

    public sealed record Invalid(string Message) : RackResult;

    public sealed record Failed(string Message) : RackResult;
}
