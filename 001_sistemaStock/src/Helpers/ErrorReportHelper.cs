using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Muestra errores al usuario, los registra y los pasa a la cola de incidentes de soporte.
    /// </summary>
    public static class ErrorReportHelper
    {
        // MySQL: 1042 no se pudo conectar al host, 1129 host bloqueado, 2002/2003 sin servidor,
        // 2006 servidor desaparecido, 2013 conexión perdida durante la consulta.
        private const int MySqlHostBlocked = 1129;
        private static readonly int[] MySqlConnectivityNumbers = { 1042, 1129, 2002, 2003, 2006, 2013 };

        private static readonly string[] ConnectivityFragments =
        {
            "unable to connect",
            "connect timeout",
            "connection timed out",
            "connection refused",
            "no connection could be made",
            "actively refused",
            "host is unreachable",
            "network is unreachable",
            "no such host",
            "name or service not known",
            "lost connection",
            "server has gone away",
            "is blocked because of many connection errors",
            "no se puede establecer una conexión",
            "no se pudo conectar"
        };

        public static void ShowError(Exception ex, string mensaje, string titulo = "Error",
            bool mostrarUsuario = true, bool logErrors = true, bool attemptAutomaticReport = false)
        {
            if (logErrors)
                AppLog.Error("Error", titulo, mensaje, ex);

            if (attemptAutomaticReport)
                _ = SendErrorReportAsync(ex);

            if (!mostrarUsuario)
                return;

            // Un mensaje que termina en ':' espera el detalle de la excepción a continuación.
            var texto = mensaje.TrimEnd().EndsWith(':')
                ? mensaje.TrimEnd() + " " + ex.Message
                : mensaje;
            texto = DescribeForUser(ex, texto);

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                CustomMessageBox.Show(texto, titulo, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                dispatcher.Invoke(() => CustomMessageBox.Show(texto, titulo, MessageBoxButton.OK, MessageBoxImage.Error));
        }

        /// <summary>
        /// Texto para el usuario: una falla de red o de disco lleno se explica como tal; cualquier
        /// otra muestra el texto recibido.
        /// </summary>
        public static string DescribeForUser(Exception ex, string fallback)
        {
            if (DiskSpaceHelper.IsDiskFull(ex))
                return "No hay espacio libre suficiente en el disco. Liberá espacio y volvé a intentar.";
            if (IsClientConnectivityError(ex))
                return "No se pudo conectar con el servidor de datos. Revisá la red o que el servidor esté encendido y volvé a intentar.";
            return fallback;
        }

        /// <summary>Deja un mensaje en el registro y en la cola de incidentes de soporte.</summary>
        public static void ReportMessage(string message)
        {
            AppLog.Advertencia("ErrorReport", "ReportMessage", message);
            IncidentReporting.Capture(new InvalidOperationException(message), "ErrorReport", "ReportMessage", message);
        }

        /// <summary>Encola la excepción como incidente e intenta enviarlo sin esperar al temporizador.</summary>
        public static Task SendErrorReportAsync(Exception ex)
        {
            IncidentReporting.Capture(ex, "ErrorReport", "SendErrorReport", ex.Message);
            return IncidentReporting.AttemptDeliveryAsync();
        }

        /// <summary>Falla de red entre esta PC y el servidor (MySQL, HTTP o socket) en la cadena de la excepción.</summary>
        public static bool IsClientConnectivityError(Exception? ex)
        {
            for (var current = ex; current is not null; current = current.InnerException)
            {
                switch (current)
                {
                    case SocketException:
                    case TimeoutException:
                    case HttpRequestException:
                        return true;
                    case MySqlException mySql when Array.IndexOf(MySqlConnectivityNumbers, mySql.Number) >= 0:
                        return true;
                }

                if (IsClientConnectivityMessage(current.Message))
                    return true;
            }

            return false;
        }

        public static bool IsClientConnectivityMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            var lower = message.ToLowerInvariant();
            foreach (var fragment in ConnectivityFragments)
            {
                if (lower.Contains(fragment, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>El servidor MySQL bloqueó a esta PC por demasiados errores de conexión.</summary>
        public static bool IsMySqlHostBlockedConnectivityError([NotNullWhen(true)] MySqlException? ex)
        {
            return ex is not null
                   && (ex.Number == MySqlHostBlocked
                       || ex.Message.Contains("is blocked because of many connection errors", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Cuerpo de un correo a soporte: el contenido y los datos del equipo.</summary>
        public static string BuildMailBody(string contenido)
        {
            var version = typeof(ErrorReportHelper).Assembly.GetName().Version;
            return contenido + "\n\n" +
                   "----\n" +
                   $"Equipo={Environment.MachineName}\n" +
                   $"LicenciaPC={GetLicenseLabel()}\n" +
                   $"{AppLog.Context}\n" +
                   $"SesionId={AppLog.SessionId}\n" +
                   $"Version={version}";
        }

        /// <summary>
        /// Identifica la licencia de esta PC sin exponer la clave: los primeros 12 caracteres del
        /// SHA-256 de la clave guardada.
        /// </summary>
        public static string GetLicenseLabel()
        {
            var clave = Properties.Settings.Default.LicenseKey;
            if (string.IsNullOrWhiteSpace(clave))
                return "SIN_LICENCIA";

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(clave.Trim()));
            return Convert.ToHexString(hash, 0, 6);
        }
    }
}
