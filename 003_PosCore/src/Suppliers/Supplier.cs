/*
 * A plain supplier record: Code, Name and CreatedBy must be set when it is created. The created
 * and updated fields record who made or last changed it, and when.
 */
namespace Pos.Core.Suppliers;

/// <summary>
/// A supplier the shop buys from — the name on the goods-received note.
/// </summary>
public class Supplier
{
    public int Id { get; set; }

    public required string Code { get; set; }

    public required string Name { get; set; }

    public string? ContactPerson { get; set; }
    public string? Mobile { get; set; }
    public string? OtherPhone { get; set; }

    public string? Email { get; set; }

    public string? Address { get; set; }
    public string? City { get; set; }

    public string? Ntn { get; set; }

    public string? Strn { get; set; }

    public PaymentTerms Terms { get; set; }

    public int? CreditDays { get; set; }

    /// <summary>Free text — delivery days, minimum order, anything the shop wants to remember.</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// This defaults to true. Suppliers set to false are left out of the list SuppliersAsync offers
    /// for receipts.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public required string CreatedBy { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public string? UpdatedBy { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }

    public uint RowVersion { get; set; }
}
