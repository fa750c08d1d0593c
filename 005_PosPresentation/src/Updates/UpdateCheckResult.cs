/*
 * Outcome of an update check: up to date, an offer, or a failure reason.
 */
namespace Pos.Presentation.Updates;

public abstract record UpdateCheckResult
{
    /// <summary>
    /// Private, so only the nested records can derive from this type.
    /// </summary>
    private UpdateCheckResult()
    {
    }

    public sealed record UpToDate : UpdateCheckResult;

    public sealed record Available(UpdateOffer Offer) : UpdateCheckResult;

    public sealed record Unavailable(string Reason) : UpdateCheckResult;
}
