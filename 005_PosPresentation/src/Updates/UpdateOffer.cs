/*
 * Immutable description of an offered update; Message is null unless supplied.
 */
namespace Pos.Presentation.Updates;

public sealed record UpdateOffer(
    string Version,
    IReadOnlyList<string> Notes,
    bool Required,
    string? Message = null);
