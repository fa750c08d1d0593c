/*
 * One audit trail row: which entity record changed, the action, a readable summary, the user and
 * counter, and a UTC time.
 */
namespace Pos.Core.Audit;

public class AuditEvent
{
    public long Id { get; set; }
    public required string Entity { get; set; }
    public required string EntityId { get; set; }
    public required string Action { get; set; }
    public required string Summary { get; set; }
    public required string UserName { get; set; }
    public int CounterId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
