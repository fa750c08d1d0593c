using Pos.Core.Localization;

namespace Pos.Presentation.Billing;

/// <summary>
/// One chip on the sale screen's category filter. It stands for a category, or for a chip that has
/// no category behind it.
/// </summary>
/// <param name="CategoryId">The category it filters on; null for a chip with no category.</param>
/// <param name="Name">The category's name, or the text key of a chip with no category.</param>
public sealed record BillingChip(int? CategoryId, string Name)
{
    /// <summary>The chip's caption: a category's own name as stored, any other chip's name translated.</summary>
    public string Label => CategoryId.HasValue ? Name : L.T(Name);
}
