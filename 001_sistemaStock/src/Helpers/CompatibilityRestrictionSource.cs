namespace sistemaStock.Helpers;

/// <summary>
/// De dónde viene la versión mínima que impone una restricción de compatibilidad
/// (<see cref="CompatibilityBannerHelper.GetRestrictionMessage"/>).
/// </summary>
public enum CompatibilityRestrictionSource
{
    /// <summary>
    /// None means there is no restriction and so no minimum version.
    /// </summary>
    None = 0,

    /// <summary>El piso de MySQL del servidor en uso.</summary>
    MySqlFloor,

    /// <summary>La versión mínima que algún cliente remoto registró para un servicio.</summary>
    CloudMinVersion,
}
