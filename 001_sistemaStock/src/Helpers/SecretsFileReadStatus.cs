namespace sistemaStock.Helpers;

/// <summary>Resultado de leer un archivo de secretos protegido.</summary>
internal enum SecretsFileReadStatus
{
    Ok,
    Missing,
    RecoveredFromBackup,
    Unreadable,
    Unavailable
}
