namespace sistemaStock.Helpers;

/// <summary>Clase de falla de un archivo SQLite.</summary>
public enum SqliteFailureKind
{
    Unknown,
    Locked,
    AccessOrIo,
    DiskFull,
    NotADatabaseOrWrongKey,
    Corrupt
}
