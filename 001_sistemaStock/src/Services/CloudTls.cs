/*
 * Checks whether this PC can open a MySQL connection to the cloud server while requiring
 * verification of the server's CA, and sorts the outcome into verified, certificate rejected or
 * not conclusive. RunAsync rewrites the given connection string with that SSL mode and then opens
 * it, through OpenAsync or through a delegate passed in. IsCertificateRejection decides which
 * failures count as a rejection, and Describe picks the text for that log entry. Each outcome is
 * written to AppLog under the same module and action names.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    /// <summary>
    /// La PC no pudo verificar el certificado del servidor de la Nube con la CA guardada.
    /// </summary>
    public sealed class CloudTlsVerificationException : Exception
    {
        public CloudTlsVerificationException(string message) : base(message)
        {
        }
    }

    public static class CloudTlsVerificationProbe
    {
        private const string Module = "CloudTls";
        private const string Action = "VerifyProbe";

        /// <summary>
        /// Un intento MySQL mínimo exigiendo verificar la CA del servidor. <c>open</c> es solo para la
        /// prueba sin red.
        /// </summary>
        public static async Task<CloudTlsProbeResult> RunAsync(
            string connectionString,
            Func<string, CancellationToken, Task>? open = null,
            CancellationToken cancellationToken = default)
        {
            // The object initializer overrides whatever SslMode, pooling and timeout the incoming
            // string had. With pooling off, each probe opens its own physical connection and
            // performs a fresh TLS handshake. ConnectionTimeout is in seconds.
            var builder = new MySqlConnector.MySqlConnectionStringBuilder(connectionString)
            {
                SslMode = MySqlConnector.MySqlSslMode.VerifyCA,
                Pooling = false,
                ConnectionTimeout = 10,
            };

            try
            {
                var action = open ?? OpenAsync;
                await action(builder.ConnectionString, cancellationToken).ConfigureAwait(false);
                AppLog.Info(Module, Action,
                    "Esta PC verificó el certificado del servidor de PRIRATO Nube.",
                    "OK");
                return CloudTlsProbeResult.Verified;
            }
            catch (Exception ex) when (IsCertificateRejection(ex))
            {
                // The exception is built only to carry the details to the log. It is never thrown.
                AppLog.Error(Module, Action,
                    "Esta PC no pudo verificar el certificado del servidor de PRIRATO Nube: con la verificación exigida no se conectaría.",
                    new CloudTlsVerificationException(
                        "La PC no pudo verificar el certificado del servidor de PRIRATO Nube con la CA guardada. " +
                        Describe(ex)),
                    "RECHAZADO");
                return CloudTlsProbeResult.CertificateRejected;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // A cancellation requested through the caller's token is not caught and
                // propagates. Any other failure, including an OperationCanceledException raised
                // without that request, counts as inconclusive.
                AppLog.Advertencia(Module, Action,
                    $"No se pudo completar la prueba del certificado de la Nube ({ex.GetType().Name}); se repite en el próximo inicio.",
                    "SIN_RESULTADO");
                return CloudTlsProbeResult.NotConclusive;
            }
        }

        /// <summary>
        /// Opening and disposing at once is enough, because the open only succeeds after the TLS
        /// handshake passes.
        /// </summary>
        private static async Task OpenAsync(string connectionString, CancellationToken cancellationToken)
        {
            await using var connection = new MySqlConnector.MySqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// El rechazo del certificado, y solo ése: una <see cref="System.Security.Authentication.AuthenticationException"/>
        /// en la cadena de excepciones o el error "SSL Authentication Error" de MySQL.
        /// </summary>
        internal static bool IsCertificateRejection(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is System.Security.Authentication.AuthenticationException)
                    return true;
            }
            // This fallback applies only when the chain has no AuthenticationException. It
            // compares the outermost exception's message exactly, case included.
            return ex is MySqlConnector.MySqlException && ex.Message == "SSL Authentication Error";
        }

        private static string Describe(Exception ex)
        {
            // It walks the chain in the same order, so the message of the outermost
            // AuthenticationException is used. Otherwise the top-level message is used.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is System.Security.Authentication.AuthenticationException)
                    return current.Message;
            }
            return ex.Message;
        }

    }
}
