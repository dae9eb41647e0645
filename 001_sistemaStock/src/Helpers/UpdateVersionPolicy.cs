namespace sistemaStock.Helpers;

/// <summary>Reglas de versión de las actualizaciones.</summary>
internal static class UpdateVersionPolicy
{
    /// <summary>
    /// El puente al instalador Inno reinstala la misma versión o sube; nunca baja. Con una versión
    /// que no se puede leer no hay puente.
    /// </summary>
    internal static bool AllowsInnoBridgeVersion(string? manifestVersion, string? currentVersion)
        => Version.TryParse(manifestVersion?.Trim(), out var manifest)
           && Version.TryParse(currentVersion?.Trim(), out var current)
           && Normalize(manifest) >= Normalize(current);

    // "1.7" y "1.7.0.0" son la misma versión.
    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
