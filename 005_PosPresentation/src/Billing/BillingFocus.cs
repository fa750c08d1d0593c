/*
 * Names the part of the billing page that holds the keyboard.
 */
namespace Pos.Presentation.Billing;

/// <summary>Which part of the billing page has the keyboard.</summary>
public enum BillingFocus
{
    Search,
    Discount,
    Cash,
    Bill,
    Payment,
}
