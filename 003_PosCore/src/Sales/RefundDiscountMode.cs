/*
 * Chooses how a sale's discount is handled when goods come back: shared against the refund, or
 * returned in full.
 */
namespace Pos.Core.Sales;

public enum RefundDiscountMode
{
    /// <summary>The discount counts against the money given back — "what the customer actually parted with".</summary>
    Share,
    /// <summary>The discount is returned in full; the customer's own money back is what returned minus it
    /// would have been.</summary>
    Full,
}
