namespace sistemaStock.Helpers;

/// <summary>Si esta versión del programa puede trabajar con la base compartida.</summary>
public enum ClientCompatibilityStatus
{
    UpToDate,
    Outdated,
}
