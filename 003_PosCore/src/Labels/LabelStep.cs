/*
 * The result of one label print step: whether a batch printed, the whole job finished or the job
 * paused, the running count of labels confirmed as printed, and a message for the cashier when
 * it paused.
 */
namespace Pos.Core.Labels;

/// <summary>
/// What one call to <see cref="LabelJobRunner.PrintNextBatchAsync"/> achieved.
/// <see cref="ConfirmedPrinted"/> is the job's running total, not the batch size;
/// <see cref="Message"/> says why it paused and is null otherwise.
/// </summary>
public sealed record LabelStep(LabelStepOutcome Outcome, int ConfirmedPrinted, string? Message);
