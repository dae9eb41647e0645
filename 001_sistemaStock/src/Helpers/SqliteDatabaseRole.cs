namespace sistemaStock.Helpers;

/// <summary>Papel de una base SQLite abierta por DatabaseHelper.</summary>
public enum SqliteDatabaseRole
{
    MainLocal = 0,
    Main = MainLocal,
    CloudMirror,
    CloudMirrorStaging,
    Backup,
    Snapshot
}
