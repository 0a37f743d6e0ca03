/*
 * Carries setup progress as a phase, a percentage and done-of-total counts.
 */
namespace ALLELIN.Core;

public readonly record struct SetupProgress(SetupPhase Phase, double Percent, int Done, int Total);

public enum SetupPhase { Verify, Install, Finalize }
