using System.IO;
using sistemaStock.Properties;

namespace sistemaStock.Services;

/// <summary>
/// Settings of this installation that documents read at print time.
/// </summary>
public static class ConfiguracionLocalService
{
    /// <summary>
    /// Path of the business logo currently configured, or null when none is set or the file is
    /// no longer there.
    /// </summary>
    public static string? ObtenerLogoPathActual()
    {
        var path = Settings.Default.BusinessLogoPath;
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
    }
}
