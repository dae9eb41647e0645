/*
 * Turns the license server's answers into application state and enforces demo expiry while a
 * session runs. A connectivity failure is classified by walking the exception, its inner
 * exceptions and its socket codes, which yields a user message and a log category. Server errors
 * and denials show a message, log, clear license state and mostly shut the application down. A
 * valid response is parsed from JSON that must contain can_use, then persisted to settings,
 * license storage and an offline cache, with expiration and days left derived along the way. For
 * demos, ConfigureDemoSessionWindow fixes a UTC expiry and starts a stopwatch, StartDemoTimer
 * checks that expiry every minute and on Windows resume, and TryDeferDemoClose may hold the close
 * back while an operation is pending.
 */
using sistemaStock;
using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace sistemaStock
{
    public partial class App : Application
    {
        /// <summary>
        /// Maneja fallas de conectividad al validar o revalidar la licencia completa.
        /// </summary>
        /// <param name="message">Mensaje amigable a mostrar al usuario.</param>
        /// <param name="extra">Datos adicionales para diagnóstico.</param>
        /// <param name="kind">Clasificación de error de conectividad.</param>
        private void HandleFullLicenseConnectivityIssue(
            string message,
            Dictionary<string, string>? extra = null,
            LicenseConnectivityKind kind = LicenseConnectivityKind.Unknown)
        {
            // A null argument gets a fresh dictionary; a caller-supplied dictionary is changed in
            // place, so the caller sees Detalle and ConnectivityKind added to it afterwards.
            extra ??= new Dictionary<string, string>();
            extra["Detalle"] = message;
            extra["ConnectivityKind"] = kind.ToString();

            // Any kind not listed, including Unknown, is logged under the plain
            // "ConnectivityIssue" action.
            var logAction = kind switch
            {
                LicenseConnectivityKind.Timeout => "ConnectivityIssue/Timeout",
                LicenseConnectivityKind.Dns => "ConnectivityIssue/Dns",
                LicenseConnectivityKind.NetworkDownOrUnreachable => "ConnectivityIssue/Network",
                LicenseConnectivityKind.SslTls => "ConnectivityIssue/SslTls",
                _ => "ConnectivityIssue"
            };

            AppLog.Advertencia(
                "Licencia",
                logAction,
                "No se pudo validar la licencia por conectividad.",
                "FALLA",
                extra: extra);

            // Callers pass only the cause; the closing notice is appended here, so every
            // connectivity path tells the user the application will close.
            CustomMessageBox.Show(
                $"{message}\nLa aplicación se cerrará.",
                "Licencia",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // In-memory full-license fields are cleared before Shutdown is requested, and the
            // process exit code becomes -1.
            _fullLicenseExpiration = null;
            _fullLicenseDaysLeft = null;
            _fullLicenseStatus = null;
            Current.Shutdown(-1);
        }

        /// <summary>
        /// Indica si el fallo debe reportarse al servidor de errores.
        /// Los problemas de conectividad del usuario no se reportan.
        /// </summary>
        /// <param name="ex">Excepción ocurrida al comunicarse con el servidor.</param>
        private static bool ShouldReportConnectivityIssue(Exception ex)
        {
            // TLS failures, DNS failures, missing network and HTTP timeouts are not reported;
            // every other exception, including server-side faults, is reported.
            return !IsUserConnectivityIssue(ex);
        }

        /// <summary>
        /// Construye un mensaje amigable para fallas de conectividad durante la validación.
        /// </summary>
        /// <param name="ex">Excepción HTTP recibida desde la consulta remota.</param>
        private static string BuildConnectivityIssueMessage(HttpRequestException ex)
        {
            // TLS is tested first because a handshake failure arrives as an HttpRequestException
            // with the real cause further down the chain, and it would otherwise get the generic
            // text.
            if (IsSslTlsConnectivityIssue(ex))
            {
                return "No se pudo establecer una conexión segura (SSL/TLS) con el servidor de licencias.\n" +
                       "Verificá la fecha y hora del equipo. Si usás Windows 7, asegurate de tener habilitado TLS 1.2 y certificados raíz actualizados.";
            }

            // Only the SocketException that FindSocketException returns is inspected; codes other
            // than the ones listed below fall through to the timeout check.
            var socketEx = FindSocketException(ex);
            if (socketEx != null)
            {
                switch (socketEx.SocketErrorCode)
                {
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                        return "No se pudo validar la licencia porque el equipo no tiene acceso a Internet en este momento.\n" +
                               "Conectate a una red con Internet y luego intentá nuevamente.";
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                    case SocketError.NoRecovery:
                    case SocketError.TryAgain:
                        return "No se pudo validar la licencia porque el equipo no pudo resolver el servidor de licencias.\n" +
                               "Conectate a Internet y asegurate de que el servicio de DNS funcione correctamente antes de intentar nuevamente.";
                }
            }

            // StatusCode is null when no HTTP response was received, so this test is false for
            // pure transport failures.
            if (ex.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout)
            {
                return "La conexión con el servidor de licencias tardó demasiado. Verificá tu conexión a Internet e intentá nuevamente.";
            }

            // Fallback for any HttpRequestException that none of the checks above recognized.
            return "Ocurrió un problema al validar la licencia. Intentalo de nuevo más tarde.";
        }

        /// <summary>
        /// Indica si el error corresponde a un fallo del canal seguro TLS/SSL.
        /// </summary>
        /// <param name="ex">Excepción a analizar.</param>
        private static bool IsSslTlsConnectivityIssue(Exception ex)
        {
            // AuthenticationException is the exception type that SslStream raises when a TLS
            // handshake fails.
            if (ex is AuthenticationException)
            {
                return true;
            }

            // Matching on the message text catches wrapper exceptions whose type says nothing
            // about TLS; the comparisons ignore case.
            var msg = ex.Message ?? string.Empty;
            if (msg.Contains("SSL connection could not be established", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("secure channel", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("SSL/TLS", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Recurses down the InnerException chain until a match is found or the chain ends, so
            // a TLS failure nested at any depth is detected.
            return ex.InnerException != null && IsSslTlsConnectivityIssue(ex.InnerException);
        }

        /// <summary>
        /// Evalúa si una excepción corresponde a problemas de conectividad del usuario
        /// (sin red, DNS o ruta caída) y no a un fallo del servidor.
        /// </summary>
        /// <param name="ex">Excepción a evaluar.</param>
        private static bool IsUserConnectivityIssue(Exception ex)
        {
            // Because the TLS test runs first, a TLS failure anywhere in the chain counts as a
            // user issue whatever the outer exception type is.
            if (IsSslTlsConnectivityIssue(ex))
            {
                return true;
            }

            switch (ex)
            {
                // Flatten unwraps nested aggregates, and All requires every inner exception to be
                // a user issue. An aggregate with no inner exceptions returns true, because All
                // over an empty set is true.
                case AggregateException aggregate:
                    return aggregate.Flatten().InnerExceptions
                        .All(IsUserConnectivityIssue);

                case HttpRequestException httpEx:
                {
                    // A 408 or 504 from an intermediary is treated as the user's connection, not
                    // as a server fault.
                    if (httpEx.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout)
                    {
                        return true;
                    }

                    // When a SocketException is found, its code alone decides the result and the
                    // rest of the chain is not examined.
                    var socketEx = FindSocketException(httpEx);
                    if (socketEx != null)
                    {
                        return socketEx.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable
                               || socketEx.SocketErrorCode == SocketError.HostUnreachable
                               || socketEx.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.NoRecovery or SocketError.TryAgain;
                    }

                    // Otherwise the inner exception decides, for example an HttpRequestException
                    // wrapping a WebException whose status is NameResolutionFailure.
                    return httpEx.InnerException != null && IsUserConnectivityIssue(httpEx.InnerException);
                }

                // Same code set as the HttpRequestException branch: no network, host unreachable,
                // or DNS failure.
                case SocketException socketException:
                    return socketException.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable
                           || socketException.SocketErrorCode == SocketError.HostUnreachable
                           || socketException.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.NoRecovery or SocketError.TryAgain;

                // Statuses not listed here, such as ProtocolError, defer to the inner exception.
                case WebException webException:
                    if (webException.Status is WebExceptionStatus.ProxyNameResolutionFailure or
                        WebExceptionStatus.NameResolutionFailure or
                        WebExceptionStatus.ConnectFailure or
                        WebExceptionStatus.Timeout)
                    {
                        return true;
                    }

                    return webException.InnerException != null && IsUserConnectivityIssue(webException.InnerException);

                // Any other type, such as a TaskCanceledException, returns false unless the TLS
                // test above matched, so it gets reported.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Procesa los errores devueltos por el servidor durante la validación de licencia completa.
        /// </summary>
        /// <param name="statusCode">Código HTTP retornado por el servidor.</param>
        /// <param name="body">Cuerpo JSON recibido.</param>
        private void HandleFullLicenseServerError(HttpStatusCode statusCode, string body)
        {
            // A 400 response whose body mentions missing device_id is handled on its own path.
            // This path needs a non-null body, because Contains on null would throw.
            if (statusCode == HttpStatusCode.BadRequest && body.Contains("missing device_id", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Advertencia(
                    "Licencia",
                    "ServerError",
                    "Servidor reportó cliente antiguo sin device_id.",
                    "BLOQUEADO");

                // The error icon and the update prompt separate this case from the generic
                // server-error message shown further down.
                CustomMessageBox.Show(
                    "Esta versión de la app es antigua y no envía la huella del equipo. Actualizá la app.\nLa aplicación se cerrará.",
                    "Licencia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                _fullLicenseExpiration = null;
                _fullLicenseDaysLeft = null;
                _fullLicenseStatus = null;
                // The early return keeps execution from falling into the generic handling, which
                // would show a second message.
                Current.Shutdown(-1);
                return;
            }

            // ExtractMessage derives from the raw body the text that is both logged and shown to
            // the user.
            var message = ExtractMessage(body);
            AppLog.Advertencia(
                "Licencia",
                "ServerError",
                "Servidor de licencias devolvió error.",
                "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["StatusCode"] = ((int)statusCode).ToString(),
                    ["Detalle"] = message
                });

            // Only 5xx responses go to the error reporter. For example, a 503 is reported, while a
            // 403 is only logged.
            if ((int)statusCode >= 500)
            {
                ErrorReportHelper.ReportMessage(message);
            }

            // A blank extracted message falls back to a generic sentence; otherwise the server's
            // text is embedded and followed by a period.
            CustomMessageBox.Show(
                (string.IsNullOrWhiteSpace(message)
                    ? "No se pudo validar la licencia debido a un error del servidor."
                    : $"No se pudo validar la licencia: {message}.") + "\nLa aplicación se cerrará.",
                "Licencia",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Every path through this method ends with cleared state and shutdown.
            _fullLicenseExpiration = null;
            _fullLicenseDaysLeft = null;
            _fullLicenseStatus = null;
            Current.Shutdown(-1);
        }

        /// <summary>
        /// Guarda los datos de una licencia completa válida para reutilizarlos al reiniciar.
        /// </summary>
        /// <param name="key">Clave ingresada por el usuario.</param>
        /// <param name="status">Respuesta del servidor de validación.</param>
        /// <param name="deviceId">Huella local usada como fallback si el set llega incompleto.</param>
        /// <param name="validatedAtUtc">Momento local de la validación exitosa.</param>
        private void PersistFullLicense(
            string key,
            FullLicenseValidationResult status,
            string deviceId,
            DateTimeOffset validatedAtUtc)
        {
            // The key and the validated flag are written to user settings first and then saved.
            Settings.Default.LicenseKey = key;
            Settings.Default.LicenseValidated = true;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            // The key is also written to separate license storage, so it exists in two places
            // besides the offline cache.
            LicenseStorageHelper.SaveLicense(key);

            AppLog.Info(
                "Licencia",
                "PersistFullLicense",
                "Licencia completa persistida localmente.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Status"] = status.Status,
                    ["DaysLeft"] = status.DaysLeft?.ToString()
                });

            // The server's status wins. When it is null, the value is "active" if can_use is true,
            // otherwise the reason. For example, status null with can_use true gives "active".
            _fullLicenseStatus = status.Status ?? (status.CanUse ? "active" : status.Reason);
            // The end of the updates period is kept as received from the server, which can be
            // null.
            _fullUpdatesUntilUtc = status.UpdatesUntilUtc;

            // expire_at is in Unix seconds and is converted to local time. FromUnixTimeSeconds
            // throws for values outside its supported range, and that case leaves the expiration
            // null instead of failing the whole persist.
            if (status.ExpireAt.HasValue)
            {
                try
                {
                    _fullLicenseExpiration = DateTimeOffset.FromUnixTimeSeconds(status.ExpireAt.Value).LocalDateTime;
                }
                catch
                {
                    _fullLicenseExpiration = null;
                }
            }
            else
            {
                // Without expire_at, DefaultFullLicenseExpiration is used. Days left then stays
                // null, because the branch below needs ExpireAt.
                _fullLicenseExpiration = DefaultFullLicenseExpiration;
            }

            if (status.DaysLeft.HasValue)
            {
                // The server's days_left wins, and negative values are clamped to 0.
                _fullLicenseDaysLeft = Math.Max(0, status.DaysLeft.Value);
            }
            else if (status.ExpireAt.HasValue && _fullLicenseExpiration.HasValue)
            {
                // The fallback compares local calendar dates only. Expiring on day D at 23:00 when
                // today is D-2 at 09:00 gives 2 days; a past date gives 0.
                var diff = _fullLicenseExpiration.Value.Date - DateTime.Now.Date;
                _fullLicenseDaysLeft = diff.TotalDays >= 0 ? (int)Math.Floor(diff.TotalDays) : 0;
            }
            else
            {
                _fullLicenseDaysLeft = null;
            }

            // This UTC form is null when expire_at is absent or out of range. Unlike
            // _fullLicenseExpiration, it is not replaced with the default.
            var expireAtUtc = TryGetUnixTimeUtc(status.ExpireAt);

            // A cache failure is only logged. The settings and storage writes above are not rolled
            // back.
            if (LicenseOfflineCacheHelper.SaveFullLicense(
                    key,
                    deviceId,
                    _fullLicenseStatus,
                    validatedAtUtc,
                    expireAtUtc,
                    out var cacheError,
                    status.UpdatesUntilUtc))
            {
                AppLog.Info(
                    "Licencia",
                    "PersistFullLicense",
                    "Cache offline de licencia completa actualizado.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["ValidatedAtUtc"] = validatedAtUtc.ToUniversalTime().ToString("O"),
                        ["OfflineGraceDays"] = LicenseOfflineCacheHelper.FullOfflineGrace.TotalDays.ToString(CultureInfo.InvariantCulture),
                        ["ExpireAtUtc"] = expireAtUtc?.ToString("O")
                    });
            }
            else
            {
                AppLog.Advertencia(
                    "Licencia",
                    "PersistFullLicense",
                    "No se pudo guardar el cache offline de licencia completa.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = cacheError
                    });
            }
        }

        /// <summary>
        /// Maneja una licencia rechazada aplicando la política de clave demo o completa.
        /// </summary>
        /// <param name="status">Estado devuelto por el servidor.</param>
        private void HandleFullLicenseDenial(FullLicenseValidationResult status)
        {
            // Status falls back to the raw reason, so the stored status can hold values like
            // "revoked".
            _fullLicenseStatus = status.Status ?? status.Reason;
            // The reason is trimmed and lowercased before the switch, so " Revoked " matches
            // "revoked"; a null reason becomes empty and lands in the default case.
            var reason = status.Reason?.Trim().ToLowerInvariant() ?? string.Empty;

            DateTime? expiration = null;
            // The expiration is used only in the text for "expired", and an out-of-range timestamp
            // simply drops the date from that text.
            if (status.ExpireAt.HasValue)
            {
                try
                {
                    expiration = DateTimeOffset.FromUnixTimeSeconds(status.ExpireAt.Value).LocalDateTime;
                }
                catch
                {
                    expiration = null;
                }
            }

            string message;
            MessageBoxImage icon;
            // Only revoked, expired, updates_expired, missing_used_at and device_mismatch set
            // shutdown. unknown_key, already_used and unrecognized reasons leave the application
            // running.
            bool shouldShutdown = false;

            switch (reason)
            {
                case "revoked":
                    message =
                        "Tu licencia ha sido revocada. Muchas gracias por utilizar PRIRATO.";
                    icon = MessageBoxImage.Error;
                    shouldShutdown = true;
                    break;
                case "expired":
                    // In the custom format, "/" is the date separator of the current culture, not
                    // always a literal slash.
                    message = expiration.HasValue
                        ? $"Tu licencia ha expirado el {expiration:dd/MM/yyyy}. Contactanos si necesitás renovarla."
                        : "Tu licencia ha expirado. Contactanos si necesitás renovarla.";
                    icon = MessageBoxImage.Warning;
                    shouldShutdown = true;
                    break;
                case "updates_expired":
                    message = "Tu licencia no incluye actualizaciones a esta versión. Contactá a soporte para renovar el período de actualizaciones o instalá una versión compatible.";
                    icon = MessageBoxImage.Warning;
                    shouldShutdown = true;
                    break;
                case "missing_used_at":
                    message = "No se pudo validar el período de actualizaciones de esta licencia. Contactá a soporte para regularizar la situación.";
                    icon = MessageBoxImage.Warning;
                    shouldShutdown = true;
                    break;
                case "unknown_key":
                    message = "La licencia no existe o es incorrecta. Verificá la clave e ingresala nuevamente.";
                    icon = MessageBoxImage.Warning;
                    break;
                case "already_used":
                    message = "Esta clave ya fue usada en otro equipo. Ingresá otra clave o contactá soporte.";
                    icon = MessageBoxImage.Error;
                    shouldShutdown = false;
                    break;
                case "device_mismatch":
                    message = "Esta clave está activada en otra computadora. Esta PC no coincide con la registrada.";
                    icon = MessageBoxImage.Error;
                    shouldShutdown = true;
                    break;
                default:
                    // An unrecognized reason is shown to the user verbatim, in parentheses.
                    message = string.IsNullOrWhiteSpace(reason)
                        ? "No se pudo validar la licencia. Verificá la clave e intentá nuevamente."
                        : $"No se pudo validar la licencia ({reason}). Verificá la clave e intentá nuevamente.";
                    icon = MessageBoxImage.Warning;
                    break;
            }

            // The message is shown before logging and before the stored credentials are cleared.
            CustomMessageBox.Show(message, "Licencia", MessageBoxButton.OK, icon);

            var extra = new Dictionary<string, string>
            {
                ["Reason"] = reason,
                ["Status"] = status.Status,
                ["ShouldShutdown"] = shouldShutdown ? "SI" : "NO"
            };
            // Fingerprint resolution diagnostics are added only for device_mismatch, and they
            // overwrite any entries with the same key.
            if (string.Equals(reason, "device_mismatch", StringComparison.Ordinal))
            {
                foreach (var kv in DeviceFingerprint.GetDeviceIdResolutionDiagnostics().ToLogExtra())
                    extra[kv.Key] = kv.Value;
            }
            AppLog.Advertencia(
                "Licencia",
                "HandleFullLicenseDenial",
                "Licencia rechazada por servidor.",
                "BLOQUEADO",
                extra: extra);

            // Stored credentials are cleared for every denial, including the ones that do not shut
            // down, so the key must be entered again.
            ClearStoredFullLicense();

            // Shutdown(-1) is requested only for the reasons flagged above.
            if (shouldShutdown)
            {
                Current.Shutdown(-1);
            }
        }

        /// <summary>
        /// Limpia las credenciales almacenadas en disco y memoria para evitar reusos indebidos.
        /// </summary>
        private void ClearStoredFullLicense()
        {
            // Settings, license storage and the offline cache are all cleared, so afterwards
            // neither the online nor the offline startup path finds a key.
            Settings.Default.LicenseKey = string.Empty;
            Settings.Default.LicenseValidated = false;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            LicenseStorageHelper.DeleteLicense();
            LicenseOfflineCacheHelper.Delete();

            // The in-memory fields are reset too, so the current session no longer shows stale
            // expiration or status.
            _fullLicenseExpiration = null;
            _fullLicenseDaysLeft = null;
            _fullLicenseStatus = null;

            AppLog.Info("Licencia", "ClearStoredFullLicense", "Se limpiaron credenciales locales de licencia.", "OK");
        }

        /// <summary>
        /// Convierte un timestamp Unix opcional en UTC absoluto.
        /// Los timestamps inválidos se ignoran para no invalidar una respuesta válida del servidor.
        /// </summary>
        private static DateTimeOffset? TryGetUnixTimeUtc(long? unixSeconds)
        {
            // A missing timestamp passes through as null.
            if (!unixSeconds.HasValue)
            {
                return null;
            }

            try
            {
                // An out-of-range value becomes null instead of throwing, so a response that is
                // otherwise valid is still accepted.
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value).ToUniversalTime();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calcula los días restantes respetando el fin de día UTC del vencimiento.
        /// </summary>
        private static int? CalculateFullLicenseDaysLeft(DateTimeOffset? expiresAtUtc)
        {
            // No expiry means days left is unknown, not zero.
            if (!expiresAtUtc.HasValue)
            {
                return null;
            }

            // UTC calendar dates are compared. Expiring on day D at 23:00 UTC when it is D-2 at
            // 01:00 UTC gives 2, and the same day gives 0.
            var nowUtc = DateTimeOffset.UtcNow;
            var diff = expiresAtUtc.Value.UtcDateTime.Date - nowUtc.UtcDateTime.Date;
            return diff.TotalDays >= 0 ? (int)Math.Floor(diff.TotalDays) : 0;
        }

        /// <summary>
        /// Analiza la respuesta de validación completa.
        /// Exige can_use porque sin ese flag no se puede contestar la pregunta mínima de licenciamiento.
        /// </summary>
        private static FullLicenseValidationResult ParseFullLicenseResponse(string body)
        {
            // An invalid JSON body throws JsonException. If the root is not an object,
            // TryGetProperty throws. The document is disposed on return, so every value is copied
            // out before then.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // can_use must be a literal JSON true or false; a string "true" or the number 1 causes
            // a FormatException.
            if (!root.TryGetProperty("can_use", out var canUseElement) ||
                canUseElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                throw new FormatException("Falta el campo 'can_use' o no es booleano.");
            }

            var canUse = canUseElement.GetBoolean();

            string? reason = null;
            if (root.TryGetProperty("reason", out var reasonElement))
            {
                // GetString returns null for JSON null and throws if reason holds a number or
                // another non-string value.
                reason = reasonElement.GetString();
            }

            string? status = null;
            if (root.TryGetProperty("status", out var statusElement))
            {
                // A JSON null status becomes null, so PersistFullLicense and
                // HandleFullLicenseDenial fall back to their defaults.
                status = statusElement.ValueKind == JsonValueKind.Null ? null : statusElement.GetString();
            }

            // expire_at is read as 64-bit Unix seconds; days_left is read through the saturating
            // 32-bit conversion.
            var expireAt = TryGetOptionalInt64(root, "expire_at");
            var daysLeft = TryGetOptionalInt32(root, "days_left");
            // The updates deadline is read by ActualizacionesAvisoPolicy straight from the root
            // element.
            var updatesUntilUtc = ActualizacionesAvisoPolicy.LeerHastaUtc(root);

            return new FullLicenseValidationResult(canUse, reason, status, expireAt, daysLeft, updatesUntilUtc);
        }

        /// <summary>
        /// Convierte valores opcionales que pueden llegar como número o cadena numérica.
        /// Un valor presente y malformado falla explícitamente.
        /// </summary>
        private static long? TryGetOptionalInt64(JsonElement element, string propertyName)
        {
            // A missing property and an explicit null are treated the same way and give null.
            if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (prop.ValueKind == JsonValueKind.Number)
            {
                // A number that does not fit in a long or has a fraction, such as 1.5, throws
                // instead of being truncated.
                return prop.TryGetInt64(out var number)
                    ? number
                    : throw new FormatException($"El valor numérico de '{propertyName}' es inválido.");
            }

            if (prop.ValueKind == JsonValueKind.String)
            {
                // Numeric strings such as "1700000000" are accepted. NumberStyles.Integer allows
                // surrounding whitespace and a leading sign, while "12.0" is rejected.
                return long.TryParse(prop.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : throw new FormatException($"El valor de cadena de '{propertyName}' es inválido.");
            }

            // Booleans, objects and arrays throw.
            throw new FormatException($"El valor de '{propertyName}' tiene un tipo no soportado.");
        }

        /// <summary>
        /// Convierte valores opcionales de 32 bits con saturación.
        /// </summary>
        private static int? TryGetOptionalInt32(JsonElement element, string propertyName)
        {
            var int64 = TryGetOptionalInt64(element, propertyName);
            if (!int64.HasValue)
            {
                return null;
            }

            // Out-of-range values saturate instead of wrapping. For example, 3000000000 becomes
            // 2147483647.
            return int64.Value switch
            {
                > int.MaxValue => int.MaxValue,
                < int.MinValue => int.MinValue,
                _ => (int)int64.Value
            };
        }

        /// <summary>
        /// Returns false without calling the server when no demo key is held. Otherwise it
        /// delegates to ValidateDemoKeyAsync, passing false as the second argument.
        /// </summary>
        private async Task<bool> CheckDemoValidityAsync()
        {
            if (string.IsNullOrWhiteSpace(_demoKey))
            {
                return false;
            }

            return await ValidateDemoKeyAsync(_demoKey!, false);
        }

        /// <summary>
        /// Inicia el control del vencimiento de la demo durante la sesión.
        /// Un temporizador cada minuto y la reanudación de Windows disparan la evaluación.
        /// </summary>
        private void StartDemoTimer()
        {
            // Stopping first means repeated calls never leave two timers running or two
            // power-event subscriptions.
            StopDemoTimer();

            // Both timestamps come from ConfigureDemoSessionWindow. Without them, no timer is
            // created at all.
            if (!_demoValidatedAtUtc.HasValue || !_demoExpireAtUtc.HasValue)
            {
                AppLog.Advertencia(
                    "Licencia",
                    "StartDemoTimer",
                    "No se pudo iniciar el control de vencimiento en sesión porque faltan marcas de tiempo de demo.",
                    "FALLA");
                return;
            }

            // The interval starts at one minute. TryDeferDemoClose may shorten it to one second,
            // and a restart always creates a new timer at one minute.
            _demoTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            _demoTimer.Tick += DemoTimer_Tick;
            _demoTimer.Start();

            // PowerModeChanged is a static event, so the flag keeps the handler from being
            // attached more than once, and StopDemoTimer detaches it.
            if (!_demoPowerModeSubscribed)
            {
                SystemEvents.PowerModeChanged += App_PowerModeChanged;
                _demoPowerModeSubscribed = true;
            }

            // An immediate check catches a demo that is already past its expiry without waiting a
            // full minute.
            CheckDemoSessionExpiration("Start");
        }

        /// <summary>
        /// Detiene el monitoreo y libera la suscripción de suspensión/reanudación de Windows.
        /// </summary>
        private void StopDemoTimer()
        {
            if (_demoTimer != null)
            {
                // The handler is detached before the timer is stopped and dropped, so the
                // discarded timer no longer calls back into the application.
                _demoTimer.Tick -= DemoTimer_Tick;
                _demoTimer.Stop();
                _demoTimer = null;
            }

            // The power subscription is removed together with the timer, so resume events stop
            // triggering checks.
            if (_demoPowerModeSubscribed)
            {
                SystemEvents.PowerModeChanged -= App_PowerModeChanged;
                _demoPowerModeSubscribed = false;
            }
        }

        /// <summary>
        /// Evaluación periódica de caducidad.
        /// </summary>
        private void DemoTimer_Tick(object? sender, EventArgs e)
        {
            CheckDemoSessionExpiration("Timer");
        }

        // Evaluar vencimiento al reanudar cubre equipos suspendidos cuando el timer no acumuló tiempo real.
        private void App_PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            // Suspend and status-change notifications are ignored; only resume triggers a check.
            if (e.Mode != PowerModes.Resume)
            {
                return;
            }

            try
            {
                // The check is posted to the application dispatcher at Background priority, the
                // same priority as the timer, instead of running on the thread that raised the
                // event.
                Dispatcher.BeginInvoke(new Action(() => CheckDemoSessionExpiration("Resume")), DispatcherPriority.Background);
            }
            catch
            {
                // El aplicativo puede estar cerrándose mientras Windows notifica la reanudación.
            }
        }

        /// <summary>
        /// Configura la ventana de demo usando la fecha oficial del servidor y un reloj monotónico local.
        /// Si el servidor no entrega cabecera Date se usa el reloj UTC local.
        /// </summary>
        private void ConfigureDemoSessionWindow(HttpResponseMessage response, int daysLeft)
        {
            // When the Date header is missing or unparsable, the out value is default and is
            // immediately replaced with the local UTC clock.
            var hasServerDate = TryGetServerDateUtc(response, out var serverDateUtc);
            if (!hasServerDate)
            {
                serverDateUtc = DateTimeOffset.UtcNow;
                AppLog.Advertencia(
                    "Licencia",
                    "ValidateDemoKey",
                    "La respuesta demo no incluyó header Date; se usa reloj UTC local como fallback.",
                    "FALLA",
                    extra: new Dictionary<string, string> { ["UsedServerDateHeader"] = "False" });
            }

            // Truncates to UTC midnight of the server's day, so the expiry always falls on a UTC
            // day boundary.
            var todayUtc = new DateTimeOffset(serverDateUtc.UtcDateTime.Date, TimeSpan.Zero);

            // daysLeft define días completos restantes. El día actual también vale,
            // por eso el vencimiento se extiende hasta UTC 00:00 del día siguiente.
            var expireAtUtc = todayUtc.AddDays(daysLeft);

            // With a server date of day D at 15:30 UTC and daysLeft 3, the expiry is D+3 at 00:00
            // UTC. With daysLeft 0, the expiry is D at 00:00, already in the past, so the first
            // check expires the demo.
            _demoValidatedAtUtc = serverDateUtc;
            _demoExpireAtUtc = expireAtUtc;
            // The stopwatch measures elapsed time regardless of system clock changes, and
            // GetEstimatedDemoNowUtc builds on it.
            _demoSessionStopwatch = Stopwatch.StartNew();
            // Resetting the handled flag re-arms expiry detection after a new validation.
            _demoSessionExpiredHandled = false;

            // Conserva DemoExpiration como datos existentes para bundle/logging/fallback defensivo,
            // pero el vencimiento principal ya no depende de DateTime.Now local.
            _demoExpiration = expireAtUtc.UtcDateTime.Date;

            // The log records whether the server header or the local clock was used, along with
            // the computed expiry.
            AppLog.Info(
                "Licencia",
                "ValidateDemoKey",
                "Servidor validó la licencia demo.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["DaysLeft"] = daysLeft.ToString(),
                    ["ServerDateUtc"] = serverDateUtc.ToString("O"),
                    ["ExpireAtUtc"] = expireAtUtc.ToString("O"),
                    ["UsedServerDateHeader"] = hasServerDate ? "True" : "False"
                });
        }

        /// <summary>
        /// Obtiene la fecha UTC del header Date de la respuesta.
        /// </summary>
        private static bool TryGetServerDateUtc(HttpResponseMessage response, out DateTimeOffset serverDateUtc)
        {
            // The typed Date header is used when HttpClient parsed it; otherwise the raw values
            // are tried one by one.
            if (response.Headers.Date.HasValue)
            {
                serverDateUtc = response.Headers.Date.Value.ToUniversalTime();
                return true;
            }

            if (response.Headers.TryGetValues("Date", out var dateValues))
            {
                foreach (var value in dateValues)
                {
                    // A value without an offset is taken as UTC, and the first value that parses
                    // wins.
                    if (DateTimeOffset.TryParse(
                            value,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                            out var parsedDate))
                    {
                        serverDateUtc = parsedDate.ToUniversalTime();
                        return true;
                    }
                }
            }

            // No usable header: the out value is default and the caller must not use it.
            serverDateUtc = default;
            return false;
        }

        /// <summary>
        /// Estima la hora UTC actual: nunca queda por debajo del instante validado más el tiempo transcurrido.
        /// </summary>
        private DateTimeOffset GetEstimatedDemoNowUtc()
        {
            // Before any validation stamp exists, the plain system clock is used.
            if (!_demoValidatedAtUtc.HasValue)
            {
                return DateTimeOffset.UtcNow;
            }

            // A missing stopwatch counts as zero elapsed time, so the estimate is just the
            // validation instant.
            var elapsed = _demoSessionStopwatch?.Elapsed ?? TimeSpan.Zero;
            var elapsedBasedNow = _demoValidatedAtUtc.Value + elapsed;
            var currentSystemNow = DateTimeOffset.UtcNow;

            // The later of the two times is used, so moving the system clock back cannot extend
            // the demo. For example, validated at 10:00 with 30 minutes elapsed and the system
            // showing 09:00 gives 10:30; moving the clock forward still counts.
            return currentSystemNow > elapsedBasedNow ? currentSystemNow : elapsedBasedNow;
        }

        /// <summary>
        /// Detecta el vencimiento al llegar o superar el límite UTC definido para la demo.
        /// El cierre puede posponerse mientras haya una operación en curso.
        /// </summary>
        private void CheckDemoSessionExpiration(string source)
        {
            // Nothing happens once expiry was handled, outside demo mode, or before an expiry was
            // configured.
            if (_demoSessionExpiredHandled || !IsDemo || !_demoExpireAtUtc.HasValue)
            {
                return;
            }

            // Checks are skipped while the dispatcher is shutting down, which avoids showing
            // anything during application exit.
            if (Current?.Dispatcher?.HasShutdownStarted == true ||
                Current?.Dispatcher?.HasShutdownFinished == true)
            {
                return;
            }

            var estimatedNowUtc = GetEstimatedDemoNowUtc();
            // The comparison is strict, so reaching exactly the expiry instant counts as expired.
            if (estimatedNowUtc < _demoExpireAtUtc.Value)
            {
                return;
            }

            // A deferral takes precedence. While it holds, the expiry handling is not run and
            // later ticks re-evaluate.
            if (TryDeferDemoClose(source, estimatedNowUtc))
            {
                return;
            }

            // Once no deferral applies, expiry is handed to HandleDemoSessionExpired.
            HandleDemoSessionExpired(source, estimatedNowUtc);
        }

        /// <summary>
        /// Intenta diferir el cierre de la demo mientras haya una operación en curso.
        /// </summary>
        private bool TryDeferDemoClose(string source, DateTimeOffset estimatedNowUtc)
        {
            try
            {
                // The null-forgiving access relies on the caller having checked
                // _demoExpireAtUtc.HasValue, which CheckDemoSessionExpiration does.
                var expireAtUtc = _demoExpireAtUtc!.Value;
                string? motivo = null;
                // DemoAvisosPolicy makes the decision. The lambda checks DemoCierrePendiente and,
                // as a side effect, captures its reason in motivo for logging.
                var decision = DemoAvisosPolicy.DecidirCierre(
                    expireAtUtc,
                    estimatedNowUtc,
                    () =>
                    {
                        motivo = DemoCierrePendiente();
                        return motivo != null;
                    });
                // Cerrar returns false so the caller closes. The end-of-wait entry is logged only
                // if a deferral had already started, labelled by whether the wait limit was
                // reached.
                if (decision == DemoCierre.Cerrar)
                {
                    // Si se estaba esperando y ya cerró, dejar rastro explícito
                    if (_demoCierreDiferidoDesdeUtc.HasValue)
                    {
                        AppLog.Info(
                            "Licencia", "DemoCloseAfterWait",
                            "Termina la espera del cierre de la demo.",
                            "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["WaitedSeconds"] = Math.Round((estimatedNowUtc - _demoCierreDiferidoDesdeUtc.Value).TotalSeconds).ToString(CultureInfo.InvariantCulture),
                                ["Reason"] = estimatedNowUtc >= DemoAvisosPolicy.LimiteCierre(expireAtUtc)
                                    ? "WaitLimitReached" : "NothingInProgress"
                            });
                    }
                    return false;
                }

                // The first deferral records its start, switches the timer to one-second checks,
                // logs and raises DemoEstadoCambio. Later deferred ticks only return true.
                if (!_demoCierreDiferidoDesdeUtc.HasValue)
                {
                    // The recorded start is used later to compute WaitedSeconds when the close
                    // finally happens.
                    _demoCierreDiferidoDesdeUtc = estimatedNowUtc;

                    // Revisión rápida: se comprueba cada segundo si la operación terminó.
                    if (_demoTimer is not null) _demoTimer.Interval = TimeSpan.FromSeconds(1);

                    AppLog.Advertencia(
                        "Licencia", "DemoCloseDeferred",
                        "La demo venció con una operación en curso: se espera a que termine.",
                        "PENDIENTE",
                        extra: new Dictionary<string, string>
                        {
                            ["Source"] = source,
                            ["Reason"] = motivo!,
                            ["ExpireAtUtc"] = expireAtUtc.ToString("O"),
                            ["WaitLimitUtc"] = DemoAvisosPolicy.LimiteCierre(expireAtUtc).ToString("O")
                        });

                    // Listeners are notified once, when the waiting state begins.
                    DemoEstadoCambio?.Invoke();
                }

                // True tells CheckDemoSessionExpiration not to close on this tick.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while deciding ends the wait. Returning false lets the caller close
                // instead of deferring indefinitely.
                AppLog.Advertencia(
                    "Licencia", "DemoCloseDeferred",
                    "No se pudo evaluar la espera del cierre de la demo: se cierra.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = $"{ex.GetType().Name}: {ex.Message}"
                    });
                return false;
            }
        }
    }
}
