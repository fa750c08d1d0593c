/*
 * Whether a supplier is paid in cash or on credit.
 */
namespace Pos.Core.Suppliers;

public enum PaymentTerms { Cash, Credit }
