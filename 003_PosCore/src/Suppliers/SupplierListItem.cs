/*
 * A read-only row for the supplier list, copied field by field from a stored Supplier, with the
 * payment terms shown through SupplierRules.TermsText.
 */
namespace Pos.Core.Suppliers;

/// <param name="Terms">What a purchase from this supplier is bought on.</param>
/// <param name="CreditDays">
/// Days after purchase that payment falls due. Null where the terms are Cash — a
/// counter sale has no due date.
/// </param>
public sealed record SupplierListItem(
    int Id,
    string Code,
    string Name,
    string? ContactPerson,
    string? Mobile,
    string? City,
    PaymentTerms Terms,
    int? CreditDays,
    bool IsActive)
{
    /// <summary>"Credit, 30 days" or "Cash" — the one line the Suppliers list shows.</summary>
    public string TermsText => SupplierRules.TermsText(Terms, CreditDays);

    /// <summary>
    /// Takes the stored values as they are, so CreditDays is null whenever the stored supplier's
    /// is.
    /// </summary>
    public static SupplierListItem From(Supplier s) => new(
        s.Id, s.Code, s.Name, s.ContactPerson, s.Mobile, s.City, s.Terms, s.CreditDays, s.IsActive);
};
