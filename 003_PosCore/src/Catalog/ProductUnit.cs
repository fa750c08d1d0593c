namespace Pos.Core.Catalog;

/// <summary>The selling units a product can be in — a dropdown in the item form.</summary>
public enum ProductUnit { Piece, Pack, Dozen, Kg, Litre }
