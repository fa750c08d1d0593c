namespace Pos.Core.Settings;

/// <summary>The store settings boxes a bad save can mark.</summary>
public enum StoreField { Name, Phone, Address, Header, Footer }
