/*
 * Persists label print jobs. CreateAsync returns the new job's id, and SaveProgressAsync later
 * takes that id with the printed count and status.
 */
namespace Pos.Core.Labels;

public interface ILabelJobStore
{
    /// <summary>The job plus one items row per distinct product at the requested quantity.</summary>
    Task<long> CreateAsync(LabelPrintRequest request, CancellationToken ct = default);
    /// <summary>Records how far the job got and its status.</summary>
    Task SaveProgressAsync(long jobId, int confirmedPrinted, LabelJobStatus status, CancellationToken ct = default);
}
