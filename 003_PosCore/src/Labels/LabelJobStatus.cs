/*
 * Defines the states of a label job and the result of one print step.
 */
namespace Pos.Core.Labels;

public enum LabelJobStatus { Queued, Printing, Paused, Done, Cancelled }
public enum LabelStepOutcome { Printed, Done, Paused }
