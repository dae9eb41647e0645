namespace sistemaStock.Helpers;

/// <summary>Si el servidor MySQL de la red anuncia soporte de TLS.</summary>
public enum LanTlsSupport
{
    Unknown,
    Supported,
    NotSupported
}
