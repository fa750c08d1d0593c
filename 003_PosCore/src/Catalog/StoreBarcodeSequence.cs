/*
 * Holds the store's barcode counter as a record with an Id and the next value, both starting at
 * one.
 */
namespace Pos.Core.Catalog;

/// <summary>Issues this store's next internally generated barcode.</summary>
public class StoreBarcodeSequence
{
    public int Id { get; set; } = 1;
    /// <summary>The next value to issue. 64-bit, since 12 decimal digits don't fit in 32 bits.</summary>
    public long NextValue { get; set; } = 1;
}
