using Dapper;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Configuración efectiva de MySQL resuelta según el modo de la instalación.
    /// </summary>
    internal sealed class MySqlConfig
    {
        public string Host { get; init; } = string.Empty;
        public int Port { get; init; } = 3306;
        public string Database { get; init; } = string.Empty;
        public string User { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
        public bool IsCloudMode { get; init; }
    }

    /// <summary>
    /// Resuelve la configuración efectiva a usar: si la instalación está en modo "Nube"
    /// toma los valores embebidos (<see cref="CloudSecretsConfig"/>),
    /// caso contrario lee los valores de usuario (<see cref="Settings.Default"/>).
    /// </summary>
    internal static class DbConfigHelper
    {
        public static bool IsCloudMode =>
            string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// In cloud mode each embedded value takes precedence, and only an empty value or a port of
        /// zero or less falls back to the user setting.
        /// </summary>
        public static MySqlConfig GetEffectiveMySqlConfig()
        {
            var cloud = IsCloudMode;

            string host;
            int port;
            string database;
            string user;
            string password;

            if (cloud)
            {
                // Cuando hay credenciales embebidas, se respetan con precedencia sobre la
                // configuración del usuario; los valores vacíos caen a la configuración del usuario.
                host = CloudSecretsConfig.GetDbHost() ?? string.Empty;
                // Zero marks a missing embedded port so that the user port is used instead.
                port = CloudSecretsConfig.GetDbPort() ?? 0;
                database = CloudSecretsConfig.GetDbName() ?? string.Empty;
                user = CloudSecretsConfig.GetDbUser() ?? string.Empty;
                password = CloudSecretsConfig.GetDbPassword() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(host)) host = Settings.Default.DbHost ?? string.Empty;
                if (port <= 0) port = Settings.Default.DbPort;
                if (string.IsNullOrWhiteSpace(database)) database = Settings.Default.DbName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(user)) user = Settings.Default.DbUser ?? string.Empty;
                // The password fallback is decrypted only when needed, and Unprotect returns empty
                // if the stored value cannot be decrypted.
                if (string.IsNullOrWhiteSpace(password)) password = DbPasswordProtector.Unprotect(Settings.Default.DbPassword);
            }
            else
            {
                host = Settings.Default.DbHost ?? string.Empty;
                port = Settings.Default.DbPort;
                database = Settings.Default.DbName ?? string.Empty;
                user = Settings.Default.DbUser ?? string.Empty;
                password = DbPasswordProtector.Unprotect(Settings.Default.DbPassword);
            }

            // A port of zero or less after both sources falls back to the MySQL default, 3306.
            if (port <= 0) port = 3306;
            // Runs last, so it sees the port that was already resolved and defaulted.
            if (cloud) port = CloudDbPortFallback.Apply(host, port);

            return new MySqlConfig
            {
                Host = host,
                Port = port,
                Database = database,
                User = user,
                Password = password,
                IsCloudMode = cloud
            };
        }
    }
}
