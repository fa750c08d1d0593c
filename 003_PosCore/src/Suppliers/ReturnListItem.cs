/*
 * Flat list row for a supplier return; the unit word, status text and open flag are computed on
 * each read.
 */
namespace Pos.Core.Suppliers;

/// <summary>List row for a return — everything the list needs, no header join.</summary>
public sealed record ReturnListItem(
    long Id, string ReturnNo, SupplierReturnStatus Status,
    SupplierDecision Decision, RejectedOutcome? Outcome,
    string SupplierName, DateTime AtUtc, int Items, int Pieces,
    decimal ClaimTotal, decimal? AgreedAmount, string By, bool InTablets = false)
{
    /// <summary>Tablet products break pieces (box 10 tablets) — the line name scales the unit.</summary>
    public string PiecesUnit => InTablets ? "tablets" : "pcs";
    /// <summary>
    /// Builds a throwaway SupplierReturn carrying only these four fields, reusing the shared status
    /// wording.
    /// </summary>
    public string StatusText => SupplierReturnRules.StatusText(
        new SupplierReturn { Status = Status, Decision = Decision, Outcome = Outcome, CreatedBy = By });
    /// <summary>
    /// Only Draft and HandedOver (sent to the supplier) count as open.
    /// </summary>
    public bool IsOpen => Status is SupplierReturnStatus.Draft or SupplierReturnStatus.HandedOver;
}
