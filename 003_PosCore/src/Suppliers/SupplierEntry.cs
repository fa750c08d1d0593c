/*
 * SupplierDraft and ValidSupplier carry the same fields in the same order and differ only in how
 * credit days are held, while SupplierMatch reports a single duplicate candidate.
 */
namespace Pos.Core.Suppliers;

public sealed record SupplierDraft
{
    /// <summary>
    /// Every text field starts empty rather than null, so a blank draft can be read without null
    /// checks; Terms is left at its default enum value.
    /// </summary>
    public SupplierDraft()
    {
        Name = string.Empty;
        ContactPerson = string.Empty;
        Mobile = string.Empty;
        OtherPhone = string.Empty;
        Email = string.Empty;
        Address = string.Empty;
        City = string.Empty;
        Ntn = string.Empty;
        Strn = string.Empty;
        CreditDaysText = string.Empty;
        Notes = string.Empty;
        IsActive = true;
    }

    public string Name { get; init; }
    public string ContactPerson { get; init; }
    public string Mobile { get; init; }
    public string OtherPhone { get; init; }
    public string Email { get; init; }
    public string Address { get; init; }
    public string City { get; init; }
    public string Ntn { get; init; }
    public string Strn { get; init; }
    public PaymentTerms Terms { get; init; }
    public string CreditDaysText { get; init; }
    public string Notes { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// CreditDays is nullable, so a supplier can hold no credit period at all.
/// </summary>
public sealed record ValidSupplier(
    string Name,
    string ContactPerson,
    string Mobile,
    string OtherPhone,
    string Email,
    string Address,
    string City,
    string Ntn,
    string Strn,
    PaymentTerms Terms,
    int? CreditDays,
    string Notes,
    bool IsActive);

public sealed record SupplierMatch(int Id, string Code, string Name, string Reason);
