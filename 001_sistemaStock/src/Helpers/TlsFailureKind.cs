namespace sistemaStock.Helpers;

/// <summary>Causa probable de una falla de conexión segura.</summary>
public enum TlsFailureKind
{
    Tls12Disabled,
    Certificate,
    OldWindows,
    Interfered
}
