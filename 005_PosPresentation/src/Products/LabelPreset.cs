/*
 * One quick-pick quantity on the print labels screen: the count it fills in, the grouped text on
 * its button and whether it matches the count typed now.
 */
namespace Pos.Presentation.Products;

/// <summary>A quick-pick label count: <see cref="Count"/> is what choosing it types,
/// <see cref="Text"/> its caption ("1,000"), and <see cref="IsSelected"/> marks the
/// preset equal to the typed count.</summary>
public sealed record LabelPreset(int Count, string Text, bool IsSelected);
