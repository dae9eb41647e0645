using System.Configuration;
using System.Xml;

namespace sistemaStock.Helpers;

/// <summary>
/// Protección y resguardo de los archivos de configuración: la sección de usuario queda cifrada
/// con DPAPI, las escrituras sensibles son atómicas con copia <c>.bak</c> y un .config con XML
/// roto puede volver desde esa copia.
/// </summary>
internal static class ConfigSecurity
{
    private const string UserSettingsSection = "userSettings/sistemaStock.Settings";
    private const string ProtectionProvider = "DataProtectionConfigurationProvider";

    /// <summary>
    /// Cifra la sección de configuración de usuario si todavía no lo está. Un fallo no impide
    /// arrancar: se deja registrado y se reintenta en el próximo inicio.
    /// </summary>
    public static void ProtectUserConfig()
    {
        try
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            var section = configuration.GetSection(UserSettingsSection);
            if (section == null || section.SectionInformation.IsProtected)
                return;

            section.SectionInformation.ProtectSection(ProtectionProvider);
            section.SectionInformation.ForceSave = true;
            configuration.Save(ConfigurationSaveMode.Modified);
            if (File.Exists(configuration.FilePath))
                File.Copy(configuration.FilePath, configuration.FilePath + ".bak", overwrite: true);
        }
        catch (Exception ex) when (ex is ConfigurationErrorsException or IOException or UnauthorizedAccessException
                                       or PlatformNotSupportedException)
        {
            AppLog.Advertencia("Configuracion", "ProtegerUserConfig",
                "No se pudo proteger la configuración de usuario; se reintentará en el próximo inicio.",
                resultado: "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name });
        }
    }

    /// <summary>El error viene de un XML mal formado (archivo cortado o con basura).</summary>
    public static bool IsCorruptXmlConfigurationError(ConfigurationErrorsException? ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is XmlException)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Repone <paramref name="configPath"/> desde su <c>.bak</c> si la copia es XML válido; el
    /// archivo roto se conserva como <c>.corrupt</c>.
    /// </summary>
    public static bool TryRestoreXmlConfigFromBackup(string configPath)
    {
        var backupPath = configPath + ".bak";
        try
        {
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(backupPath))
                return false;

            new XmlDocument().Load(backupPath);
            if (File.Exists(configPath))
                File.Copy(configPath, configPath + ".corrupt", overwrite: true);
            File.Copy(backupPath, configPath, overwrite: true);
            AppLog.Advertencia("Configuracion", "RestaurarConfig",
                "Se restauró la configuración desde su copia de respaldo.", resultado: "OK",
                extra: new Dictionary<string, string> { ["Archivo"] = LogSanitizer.SafePath(configPath) });
            return true;
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Escribe en un temporal y lo reemplaza de forma atómica; el contenido anterior queda en
    /// <c>.bak</c>.
    /// </summary>
    public static void WriteAtomicWithBackup(string path, byte[] bytes)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true);
            else
                File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
