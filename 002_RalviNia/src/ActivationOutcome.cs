namespace RalviNia;

/// <summary>Result of an activation; the installer returns it as its exit code.</summary>
internal enum ActivationOutcome
{
    Activated = 0,
    InvalidVersionDirectory = 1,
    AppRunning = 2,
    MigrationBlocked = 3,
    SwitchFailed = 4,
    DowngradeRefused = 5
}
