namespace sistemaStock.Helpers;

/// <summary>Estado de un intento de actualización.</summary>
internal enum UpdateAttemptOutcome
{
    Installing,
    Verified,
    Completed,
    Failed,
    InvalidState,
}
