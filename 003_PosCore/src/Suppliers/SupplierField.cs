namespace Pos.Core.Suppliers;

/// <summary>The supplier form's boxes a refused save can mark.</summary>
public enum SupplierField
{
    // The form's fields, in the order the section lists them — a refused save shows the first wrong box's message.
    Name, ContactPerson, Mobile, OtherPhone, Email, Address, City, Ntn, Strn, Terms, CreditDays, Notes,
}
