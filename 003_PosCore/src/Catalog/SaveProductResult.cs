/*
 * Represents a product save's outcome as one of three nested cases.
 */
using System.Collections.Generic;

namespace Pos.Core.Catalog;

public abstract record SaveProductResult
{
    /// <summary>
    /// Private, so only these nested records can derive.
    /// </summary>
    private SaveProductResult() { }

    public sealed record Saved(Product Product) : SaveProductResult;
    public sealed record Invalid(IReadOnlyDictionary<ProductField, string> Errors) : SaveProductResult;
    public sealed record Conflict(string Message) : SaveProductResult;
}
