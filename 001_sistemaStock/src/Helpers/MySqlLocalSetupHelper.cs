using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Error controlado de la configuración de MySQL, con un <see cref="Reason"/> estable.
    /// </summary>
    internal sealed class MySqlSetupRequiredException : InvalidOperationException
    {
        internal string Reason { get; }

        internal MySqlSetupRequiredException(string reason, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Reason = reason;
        }
    }

    /// <summary>
    /// Reglas de la configuración asistida del MySQL instalado en esta PC: selección del servicio, hallazgo
    /// de «my.ini» y elección del mensaje.
    /// </summary>
    internal static class MySqlLocalSetupHelper
    {
        /// <summary>Prefiere el servicio del instalador de PRIRATO y luego el MySQL oficial.</summary>
        internal static string? SelectServiceName(IEnumerable<(string ServiceName, string DisplayName)> services)
        {
            // The list is read once into an array because it is searched up to four times.
            var all = services.ToArray();
            // The default of a value tuple has a null ServiceName, so each ?? falls through to the
            // next rule; with no match at all the result is null.
            return all.FirstOrDefault(s => string.Equals(s.ServiceName, "MySQLPRIRATO", StringComparison.OrdinalIgnoreCase)).ServiceName
                   ?? all.FirstOrDefault(s => string.Equals(s.ServiceName, "MySQL", StringComparison.OrdinalIgnoreCase)).ServiceName
                   ?? all.FirstOrDefault(s => s.ServiceName.StartsWith("MySQL", StringComparison.OrdinalIgnoreCase)).ServiceName
                   ?? all.FirstOrDefault(s => s.DisplayName.Contains("MySQL", StringComparison.OrdinalIgnoreCase)).ServiceName;
        }

        /// <summary>
        /// Localiza el «my.ini» efectivo del servidor: el parámetro <c>--defaults-file</c> del registro del
        /// servicio y, como respaldo, las rutas usuales del instalador y de MySQL 8. Devuelve <see langword="null"/>
        /// cuando no se encuentra.
        /// </summary>
        internal static string? FindConfigPath(string serviceName)
        {
            try
            {
                // Registry.GetValue returns null when the key or value is missing, and
                // ParseDefaultsFile then returns null too.
                var imagePath = Registry.GetValue(
                    "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + serviceName,
                    "ImagePath", null) as string;
                var fromRegistry = ParseDefaultsFile(imagePath);
                // The path from the registry is used only if the file exists; otherwise the usual
                // locations are tried.
                if (!string.IsNullOrWhiteSpace(fromRegistry) && File.Exists(fromRegistry))
                {
                    return fromRegistry;
                }
            }
            catch
            {
                // Sin registro legible se sigue con las rutas usuales.
            }

            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var candidates = new[]
                             {
                                 Path.Combine(common, "MySQL", "my.ini"),
                                 Path.Combine(programFiles, "MySQL", "MySQL Server 8.0", "my.ini"),
                             };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            try
            {
                // Any folder whose name starts with MySQL is scanned, in the order the file system
                // returns them.
                foreach (var directory in Directory.GetDirectories(programFiles, "MySQL*"))
                {
                    var candidate = Path.Combine(directory, "data", "my.ini");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
                // Program Files ilegible.
            }

            return null;
        }

        /// <summary>
        /// Extrae la ruta del <c>--defaults-file</c> de la línea de comandos del servicio, con o sin comillas.
        /// </summary>
        internal static string? ParseDefaultsFile(string? imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            var match = Regex.Match(
                imagePath,
                @"--defaults-file=(?:""([^""]+)""|(\S+))",
                RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        /// <summary>
        /// El servicio pedido no existe: 1060 «El servicio especificado no está instalado».
        /// <para>
        /// El <see cref="Win32Exception.NativeErrorCode"/> se busca en toda la cadena de
        /// <see cref="Exception.InnerException"/>: la falla puede llegar envuelta en otra excepción.
        /// </para>
        /// </summary>
        internal static bool IsMissingService(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                // Error 1060 means the named service is not installed.
                if (current is Win32Exception { NativeErrorCode: 1060 })
                {
                    return true;
                }
            }

            return false;
        }

        internal static MySqlSetupRequiredException MissingService(Exception? innerException = null) => new(
            "ServiceMissing",
            "No se encontró un servicio MySQL instalado en esta PC.\n\n" +
            "Instalá y configurá MySQL en la PC que funcionará como servidor y luego usá " +
            "«Configurar servidor». Si MySQL ya está instalado, verificá que su servicio de Windows esté registrado.",
            innerException);

        /// <summary>
        /// root picks the message for the root account login, as opposed to the application user.
        /// </summary>
        internal static MySqlSetupRequiredException CredentialsRejected(bool root, Exception innerException) => new(
            "CredentialsRejected",
            root
                ? "MySQL rechazó el acceso de root. Verificá la contraseña definida al instalar MySQL y volvé a " +
                  "usar «Configurar servidor»."
                : "MySQL no permitió acceder a la base con los datos configurados para PRIRATO.\n\n" +
                  "Revisá el usuario, la contraseña y sus permisos, y usá «Probar conexión». Si todavía no creaste " +
                  "la base y el usuario, completá «Configurar servidor» antes de migrar. La migración no se inició.",
            innerException);
    }
}
