/*
 * Immutable record pairing an update attempt's outcome with its version strings and UTC attempt
 * time.
 */
namespace sistemaStock.Helpers;
internal sealed record UpdateAttemptResolution(
    UpdateAttemptOutcome Outcome,
    string TargetVersion,
    string SourceVersion,
    string CurrentVersion,
    string AttemptedAtUtc
);
