/*
 * Names the till's billing input boxes: bill, discount, cash and payment.
 */
namespace Pos.Core.Billing;

public enum BillingField { Bill, Discount, Cash, Payment }
