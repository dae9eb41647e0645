/*
 * Sends license validation requests for demo and full keys, each with short per-attempt timeouts
 * and one automatic retry, then turns the server's answer into application state, user messages
 * and log entries. A successful demo validation configures the session and marks the demo as ever
 * activated. That mark is a settings flag plus two DPAPI-protected locks, one in a file and one in
 * the current user's registry hive. It also stores an offline cache entry tied to the device
 * fingerprint. When the server can't be reached, the offline cache helpers let a demo or full
 * license start from a stored entry, restoring instance fields and writing an audit record. The
 * remaining helpers classify server status codes and cache refusal reasons, and build the text
 * shown when the offline cache can't be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock;
#pragma warning disable CA1416

namespace sistemaStock
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Sends a prepared request up to twice, with a 15 s budget and then a 10 s budget, each on
        /// its own cancellation source. Every attempt sends a fresh clone, because HttpClient
        /// refuses to send the same HttpRequestMessage twice. Only exceptions that
        /// IsLicenseRequestTimeout accepts are retried. Any other exception, and any HTTP response
        /// whatever its status, goes straight back to the caller. The mode and endpoint are used
        /// only for logging, and the endpoint passes through LogSanitizer first.
        /// </summary>
        private async Task<SendUpdateAuthResult> SendUpdateAuthWithRetryAsync(
            HttpClient client,
            HttpRequestMessage request,
            string mode,
            string endpoint)
        {
            var attemptTimeouts = new[] { TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(10) };
            Exception? lastException = null;
            // The stopwatch spans every attempt and the retry delay, so ElapsedMs reports total
            // wall time. For example, a timed-out first attempt (about 15 s) followed by a 2 s
            // success reports about 17 s plus the delay.
            var sw = Stopwatch.StartNew();

            for (int attempt = 0; attempt < attemptTimeouts.Length; attempt++)
            {
                try
                {
                    // Disposed at the end of each iteration, so each attempt's timer starts fresh
                    // from its own entry in attemptTimeouts.
                    using var cts = new CancellationTokenSource(attemptTimeouts[attempt]);
                    var clonedRequest = await CloneHttpRequestMessageAsync(request);
                    var resp = await client.SendAsync(clonedRequest, cts.Token);
                    // Attempt is zero-based and the log records attempt + 1, so a success on the
                    // retry logs Attempt = 2 with its 10 s budget.
                    if (attempt > 0)
                    {
                        AppLog.Info("Licencia", "ValidateFullKeyRetry", "La validación de licencia completa respondió correctamente tras un reintento automático.", "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["Mode"] = mode,
                                ["Attempt"] = (attempt + 1).ToString(),
                                ["TimeoutSeconds"] = attemptTimeouts[attempt].TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["Endpoint"] = LogSanitizer.SanitizeUrl(endpoint),
                                ["ElapsedMs"] = sw.ElapsedMilliseconds.ToString()
                            });
                    }
                    else
                    {
                        AppLog.Info("Licencia", "ValidateFullKeySent", "Solicitud de validación de licencia completa enviada.", "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["Mode"] = mode,
                                ["Endpoint"] = LogSanitizer.SanitizeUrl(endpoint),
                                ["ElapsedMs"] = sw.ElapsedMilliseconds.ToString()
                            });
                    }
                    sw.Stop();
                    return new SendUpdateAuthResult { Response = resp, ElapsedMs = sw.ElapsedMilliseconds };
                }
                catch (Exception ex) when (IsLicenseRequestTimeout(ex))
                {
                    lastException = ex;
                    // On the last attempt the bare throw rethrows the original exception with its
                    // stack, so callers see the transport's own timeout exception rather than a
                    // wrapped one.
                    if (attempt >= attemptTimeouts.Length - 1)
                    {
                        sw.Stop();
                        throw;
                    }

                    AppLog.Advertencia("Licencia", "ValidateFullKeyRetry", "El intento de validación de licencia completa superó el tiempo de espera; se reintenta automáticamente.", "REINTENTO",
                        extra: new Dictionary<string, string>
                        {
                            ["Mode"] = mode,
                            ["Attempt"] = (attempt + 1).ToString(),
                            ["TimeoutSeconds"] = attemptTimeouts[attempt].TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Endpoint"] = LogSanitizer.SanitizeUrl(endpoint),
                            ["ElapsedMs"] = sw.ElapsedMilliseconds.ToString()
                        });
                    // Waits between attempts, then loops to the next budget.
                    await DelayLicenseRetryAsync();
                }
            }

            sw.Stop();
            // Fallback throw after the loop; each pass above either returns or, on the final
            // attempt, rethrows.
            throw lastException ?? new TimeoutException("La validación de licencia completa agotó todos los intentos.");
        }

        /// <summary>
        /// Builds a sendable copy of a request: method, URI, request headers, and the content read
        /// fully into a byte array together with its content headers. Headers are added without
        /// validation, so values accepted on the original aren't rejected on the copy. Other
        /// request properties, such as version or options, are left at their defaults.
        /// </summary>
        private static async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage original)
        {
            var clone = new HttpRequestMessage(original.Method, original.RequestUri);
            foreach (var header in original.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (original.Content != null)
            {
                var bytes = await original.Content.ReadAsByteArrayAsync();
                // ByteArrayContent is created with no headers of its own here, so Content-Type and
                // similar headers come only from the copy loop below.
                clone.Content = new ByteArrayContent(bytes);
                foreach (var header in original.Content.Headers)
                {
                    clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return clone;
        }

        /// <summary>
        /// GETs the relative "validate" path with the key URI-escaped into the query string, using
        /// budgets of 10 s and then 5 s. The relative path is resolved against the named client's
        /// base address. Only classified timeouts are retried, and the final one is rethrown
        /// unchanged; HTTP error statuses are returned, not retried. Example: key "a b&amp;c"
        /// becomes "validate?key=a%20b%26c".
        /// </summary>
        private async Task<HttpResponseMessage> SendDemoValidationRequestAsync(HttpClient client, string key)
        {
            var requestPath = "validate?key=" + Uri.EscapeDataString(key);
            var attemptTimeouts = new[] { TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5) };
            Exception? lastException = null;

            for (int attempt = 0; attempt < attemptTimeouts.Length; attempt++)
            {
                try
                {
                    using var cts = new CancellationTokenSource(attemptTimeouts[attempt]);
                    var response = await client.GetAsync(requestPath, cts.Token);
                    if (attempt > 0)
                    {
                        AppLog.Info("Licencia", "ValidateDemoRetry", "La validación demo respondió correctamente tras un reintento automático.", "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["Attempt"] = (attempt + 1).ToString(),
                                ["TimeoutSeconds"] = attemptTimeouts[attempt].TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            });
                    }

                    return response;
                }
                catch (Exception ex) when (IsLicenseRequestTimeout(ex))
                {
                    lastException = ex;
                    if (attempt >= attemptTimeouts.Length - 1)
                        throw;

                    // With two budgets, only attempt 0 can reach this warning, which is why its
                    // text speaks of the first attempt.
                    AppLog.Advertencia("Licencia", "ValidateDemoRetry", "El primer intento de validación demo superó el tiempo de espera; se reintenta automáticamente.", "REINTENTO",
                        extra: new Dictionary<string, string>
                        {
                            ["Attempt"] = (attempt + 1).ToString(),
                            ["TimeoutSeconds"] = attemptTimeouts[attempt].TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                    await DelayLicenseRetryAsync();
                }
            }

            throw lastException ?? new TimeoutException("La validación demo agotó todos los intentos.");
        }

        /// <summary>
        /// Same retry shape as the demo sender, but the caller supplies the full request path, and
        /// activate only picks the "activate" or "check" label for the logs. When both attempts
        /// time out, the loop breaks instead of rethrowing. Callers therefore receive a
        /// TimeoutException whose InnerException is the last timeout.
        /// </summary>
        private async Task<HttpResponseMessage> SendFullValidationRequestAsync(HttpClient client, string requestPath, bool activate)
        {
            var attemptTimeouts = new[] { TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5) };
            Exception? lastException = null;
            var mode = activate ? "activate" : "check";

            for (int attempt = 0; attempt < attemptTimeouts.Length; attempt++)
            {
                try
                {
                    using var cts = new CancellationTokenSource(attemptTimeouts[attempt]);
                    var response = await client.GetAsync(requestPath, cts.Token);
                    if (attempt > 0)
                    {
                        AppLog.Info("Licencia", "ValidateFullKeyRetry", "La validación de licencia completa respondió correctamente tras un reintento automático.", "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["Mode"] = mode,
                                ["Attempt"] = (attempt + 1).ToString(),
                                ["TimeoutSeconds"] = attemptTimeouts[attempt].TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            });
                    }

                    return response;
                }
                catch (Exception ex) when (IsLicenseRequestTimeout(ex))
                {
                    lastException = ex;
                    // Uses break rather than throw, so the wrapping TimeoutException after the
                    // loop is the exit once all budgets are spent.
                    if (attempt >= attemptTimeouts.Length - 1)
                        break;

                    AppLog.Advertencia("Licencia", "ValidateFullKeyRetry", "El primer intento de validación de licencia completa superó el tiempo de espera; se reintenta automáticamente.", "REINTENTO",
                        extra: new Dictionary<string, string>
                        {
                            ["Mode"] = mode,
                            ["Attempt"] = (attempt + 1).ToString(),
                            ["TimeoutSeconds"] = attemptTimeouts[attempt].TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                    await DelayLicenseRetryAsync();
                }
            }

            throw new TimeoutException("La validación de licencia completa agotó todos los intentos.", lastException);
        }

        /// <summary>
        /// Validates a demo key online and applies the result. Returns true only when the server
        /// answers with a success status and a JSON body whose "valid" is true and whose
        /// "days_left" is above zero. showWelcome separates a key the user just typed (welcome
        /// window and explanatory messages) from a silent recheck. Exceptions from the send,
        /// including the final timeout, are not caught here and propagate to the caller.
        /// </summary>
        private async Task<bool> ValidateDemoKeyAsync(string key, bool showWelcome)
        {
            // Creates a client from the "LicenseCheckerDemo" named registration; the response is
            // disposed when the method returns.
            var client = ServiceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("LicenseCheckerDemo");
            using var resp = await SendDemoValidationRequestAsync(client, key);
            var body = await resp.Content.ReadAsStringAsync();
            // Solo se registran códigos/mensajes funcionales de validación; cuerpo y endpoint quedan fuera del log.
            var testMode = UpdateChecker.GetManifestUrl().Contains("/test/", StringComparison.OrdinalIgnoreCase);
            if (!resp.IsSuccessStatusCode)
            {
                // ExtractMessage turns the error body into the text shown or reported below.
                var msg = ExtractMessage(body);
                // Un 5xx indica problema del servidor, no de esta PC concreta.
                if ((int)resp.StatusCode >= 500)
                {
                    ErrorReportHelper.ReportMessage(msg);
                    MostrarMensajeActivacion(showWelcome, DemoClaveFalla.SinRespuesta);
                }
                else
                {
                    // Cualquier otra respuesta del server es por clave (inválida/no autorizada/etc).
                    CustomMessageBox.Show(msg, "Licencia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            try
            {
                // GetProperty throws when "valid" or "days_left" is missing, and GetBoolean or
                // GetInt32 throw on the wrong JSON kind. All of these, like malformed JSON, fall
                // into the catch below as an invalid server response.
                using var doc = JsonDocument.Parse(body);
                var valid = doc.RootElement.GetProperty("valid").GetBoolean();
                var daysLeft = doc.RootElement.GetProperty("days_left").GetInt32();
                // Example: valid true with days_left 0 leads to the Rechazada message and returns
                // false, the same as valid false.
                if (valid && daysLeft > 0)
                {
                    // validate ok -> guardar estado: la demo está activada para esta instalación
                    // Estado seguro por equipo (cifrado con DPAPI)

                    ConfigureDemoSessionWindow(resp, daysLeft);
                    // Sets the ever-activated flag and writes the locks only on the first
                    // activation; later successes return early inside.
                    MarkDemoAsActivated();
                    // Order matters here: PersistDemoOfflineCache reads _demoValidatedAtUtc and
                    // _demoExpireAtUtc and skips the cache with a warning if either is unset, so
                    // it runs after the session window has been configured from this response.
                    PersistDemoOfflineCache(key);

                    if (showWelcome)
                    {
                        MostrarBienvenidaDemo(daysLeft);
                    }

                    return true;
                }

                MostrarMensajeActivacion(showWelcome, DemoClaveFalla.Rechazada);
                return false;
            }
            catch
            {
                // The bare catch covers anything thrown by the calls inside the try, not only
                // parsing, and all such cases show this same message.
                ErrorReportHelper.ReportMessage("Respuesta no válida del servidor");
                CustomMessageBox.Show("Respuesta no válida del servidor", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }

        // Por qué: explica al usuario final por qué la clave demo ingresada no se aceptó,
        // en lugar de salir silenciosamente del programa. Sin entrada manual (chequeo previo
        // de vencimiento) no se muestra nada.
        private static void MostrarMensajeActivacion(bool entradaManual, DemoClaveFalla falla)
        {
            try
            {
                // DemoBienvenidaPolicy decides the text from both inputs; a null result means
                // nothing is logged either.
                var mensaje = DemoBienvenidaPolicy.MensajeActivacion(entradaManual, falla);
                if (mensaje == null)
                    return;

                // The log records only the enum name of the failure reason, such as "Rechazada" or
                // "SinRespuesta".
                AppLog.Info("Licencia", "DemoClaveRechazada",
                    "Se explicó al usuario por qué la clave demo ingresada no se aceptó.",
                    "RECHAZADO", extra: new Dictionary<string, string>
                    {
                        ["Motivo"] = falla.ToString()
                    });

                CustomMessageBox.Show(mensaje, "Licencia", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception)
            {
                // Best-effort: si la UI no se puede mostrar, el flujo de arranque sigue igual.
            }
        }

        /// <summary>
        /// Shows the modal welcome window for a newly accepted demo key. Failures to build or show
        /// it are logged as a warning and never stop the caller.
        /// </summary>
        private void MostrarBienvenidaDemo(int daysLeft)
        {
            try
            {
                // Prefers the stored expiration date; otherwise it derives one from today's UTC
                // date. For example, 7 days left on UTC day 10 of a month gives day 17.
                var expire = _demoExpiration ?? DateTime.UtcNow.Date.AddDays(daysLeft);
                var window = new sistemaStock.Ventanas.DemoBienvenidaWindow(expire, daysLeft);
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Licencia", "DemoBienvenida", "No se pudo mostrar la bienvenida de la demo.", "OMITIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.GetType().Name + ": " + ex.Message
                    });
            }
        }

        /// <summary>
        /// Records that a demo has run on this installation. The settings flag works as a once-only
        /// guard: when it is already true nothing is written. File and registry locks are therefore
        /// written here only on the first activation, and EnsureDemoLocksPersisted is what restores
        /// them afterwards.
        /// </summary>
        private static void MarkDemoAsActivated()
        {
            if (Settings.Default.DemoEverActivated)
            {
                return;
            }

            Settings.Default.DemoEverActivated = true;
            // Settings are saved before the lock writes; a failure in both lock stores is only
            // reported, so the flag stays set either way.
            UserSettingsSaveHelper.TrySaveFromCaller();
            PersistDemoLocksWithFallback();
        }

        /// <summary>
        /// Reads the file lock through DemoLockFile using the shared entropy and this device's
        /// fingerprint; the reader sets tampered.
        /// </summary>
        private static bool HasSecureDemoLock(out bool tampered)
        {
            return DemoLockFile.Read(DemoLockPath, DemoEntropyBytes, DeviceFingerprint.GetDeviceId(), out tampered);
        }

        /// <summary>
        /// Single-store variant that reports a failed file write on its own, regardless of the
        /// registry lock.
        /// </summary>
        private static void PersistDemoLock()
        {
            if (!TryPersistDemoLock(out var errorMessage))
            {
                ErrorReportHelper.ReportMessage("No se pudo persistir el bloqueo de demo: " + errorMessage);
            }
        }

        private static bool TryPersistDemoLock(out string? errorMessage)
        {
            // The plain lock text is the device id, machine name and a round-trip UTC timestamp
            // joined by "|". The registry lock uses the same layout, and HasRegistryDemoLock
            // checks that the decrypted text begins with the device id.
            var plain = $"{DeviceFingerprint.GetDeviceId()}|{Environment.MachineName}|{DateTime.UtcNow:O}";
            return DemoLockFile.TryWrite(DemoLockPath, plain, DemoEntropyBytes, out errorMessage);
        }

        /// <summary>
        /// Repairs the two demo locks. Each lock that is missing or flagged as tampered is
        /// rewritten, and an intact one is left alone. A report is raised only when both were
        /// missing and both writes failed. For example, an intact file lock with a failing registry
        /// write stays silent, because one valid lock remains.
        /// </summary>
        private static void EnsureDemoLocksPersisted()
        {
            var hasFileLock = HasSecureDemoLock(out var fileTampered);
            var hasRegistryLock = HasRegistryDemoLock(out var registryTampered);

            var missingFileLock = !hasFileLock || fileTampered;
            var missingRegistryLock = !hasRegistryLock || registryTampered;
            if (!missingFileLock && !missingRegistryLock)
                return;

            var fileWriteOk = true;
            var registryWriteOk = true;
            string? fileWriteError = null;
            string? registryWriteError = null;
            if (missingFileLock)
                fileWriteOk = TryPersistDemoLock(out fileWriteError);
            if (missingRegistryLock)
                registryWriteOk = TryPersistRegistryDemoLock(out registryWriteError);

            if (missingFileLock && missingRegistryLock && !fileWriteOk && !registryWriteOk)
            {
                ErrorReportHelper.ReportMessage($"No se pudo persistir el bloqueo de demo (archivo y registro). Archivo: {fileWriteError}. Registro: {registryWriteError}.");
            }
        }

        /// <summary>
        /// Returns whether a registry lock value exists, and sets tampered when its content doesn't
        /// match this device. A missing subkey, or a value that isn't a byte array, counts as no
        /// lock (false, not tampered). Two cases count as present but tampered, which makes
        /// EnsureDemoLocksPersisted overwrite the value: a value that decrypts but doesn't start
        /// with this device's id, or any cryptographic, I/O or access failure while reading.
        /// </summary>
        private static bool HasRegistryDemoLock(out bool tampered)
        {
            tampered = false;
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DemoRegistrySubkey, false);
                if (key == null)
                {
                    return false;
                }

                var encryptedBytes = key.GetValue("DemoEverActivated") as byte[];
                if (encryptedBytes == null)
                {
                    return false;
                }

                // Uses DPAPI with CurrentUser scope: bytes protected under another Windows user,
                // or altered bytes, fail here with a CryptographicException.
                var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encryptedBytes,
                    DemoEntropyBytes,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var stored = Encoding.UTF8.GetString(plainBytes);
                // Ordinal prefix check against the device id, which is written first in the plain
                // text.
                if (!stored.StartsWith(DeviceFingerprint.GetDeviceId(), StringComparison.Ordinal))
                {
                    tampered = true;
                }

                return true;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                tampered = true;
                return true;
            }
            catch (IOException)
            {
                tampered = true;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                tampered = true;
                return true;
            }
        }

        /// <summary>
        /// Single-store variant that reports a failed registry write on its own.
        /// </summary>
        private static void PersistRegistryDemoLock()
        {
            if (!TryPersistRegistryDemoLock(out var errorMessage))
            {
                ErrorReportHelper.ReportMessage("No se pudo registrar el bloqueo de demo: " + errorMessage);
            }
        }

        /// <summary>
        /// Creates or opens the subkey as writable, protects the plain text with DPAPI for the
        /// current user plus the shared entropy, and stores it as the binary "DemoEverActivated"
        /// value. Only cryptographic, I/O and access exceptions become a false result carrying
        /// their message; any other exception propagates.
        /// </summary>
        private static bool TryPersistRegistryDemoLock(out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(DemoRegistrySubkey, true);
                var plain = $"{DeviceFingerprint.GetDeviceId()}|{Environment.MachineName}|{DateTime.UtcNow:O}";
                var plainBytes = Encoding.UTF8.GetBytes(plain);
                var encryptedBytes = System.Security.Cryptography.ProtectedData.Protect(plainBytes, DemoEntropyBytes, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                key!.SetValue("DemoEverActivated", encryptedBytes, Microsoft.Win32.RegistryValueKind.Binary);
                return true;
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException ||
                                        ex is IOException ||
                                        ex is UnauthorizedAccessException)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes both locks unconditionally and reports only when both fail, so one successful
        /// store is enough.
        /// </summary>
        private static void PersistDemoLocksWithFallback()
        {
            var fileWriteOk = TryPersistDemoLock(out var fileWriteError);
            var registryWriteOk = TryPersistRegistryDemoLock(out var registryWriteError);
            if (!fileWriteOk && !registryWriteOk)
            {
                ErrorReportHelper.ReportMessage($"No se pudo persistir el bloqueo de demo (archivo y registro). Archivo: {fileWriteError}. Registro: {registryWriteError}.");
            }
        }

        /// <summary>
        /// Saves the demo key to the offline cache, bound to this device's fingerprint, using the
        /// validation and expiry instants already held in the demo fields. Without both instants
        /// nothing is written and a warning is logged. A failed save is logged with the helper's
        /// error text and not rethrown. Nothing is returned, so callers can't tell whether the
        /// cache was written.
        /// </summary>
        private void PersistDemoOfflineCache(string key)
        {
            if (!_demoValidatedAtUtc.HasValue || !_demoExpireAtUtc.HasValue)
            {
                AppLog.Advertencia("Licencia", "PersistDemoOfflineCache", "No se guardó cache offline demo porque faltan fechas de validación.", "FALLA");
                return;
            }

            var fingerprint = DeviceFingerprint.GetDeviceId();
            if (LicenseOfflineCacheHelper.SaveDemoLicense(key, fingerprint, _demoValidatedAtUtc.Value, _demoExpireAtUtc.Value, out var error))
            {
                AppLog.Info("Licencia", "PersistDemoOfflineCache", "Cache offline demo actualizado.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["ExpireAtUtc"] = _demoExpireAtUtc.Value.ToString("O")
                    });
                return;
            }

            AppLog.Advertencia("Licencia", "PersistDemoOfflineCache", "No se pudo guardar el cache offline demo.", "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["Error"] = error
                });
        }

        /// <summary>
        /// Offline fallback for a demo key. It asks LicenseOfflineCacheHelper whether a stored
        /// "Demo" entry for this key and fingerprint may be used, and logs the decision with
        /// connectivity details from the exception that prevented the online check. The decision is
        /// returned in every case, so the caller can read CanUse and Reason.
        /// </summary>
        private LicenseOfflineCacheHelper.OfflineLicenseCacheDecision TryUseStoredDemoOfflineCache(string key, Exception ex)
        {
            var fingerprint = DeviceFingerprint.GetDeviceId();
            var decision = LicenseOfflineCacheHelper.TryUse(key, "Demo", fingerprint);
            var extra = BuildLicenseConnectivityLogExtra(ex, "demo_offline");
            extra["OfflineCache"] = decision.ToLogSummary();
            // An entry without an expiration is refused here even when the helper allows it,
            // because every demo field below is derived from it.
            if (!decision.CanUse || decision.Entry?.ExpiresAtUtc == null)
            {
                AppLog.Advertencia("Licencia", "DemoOfflineCache", "No se pudo usar cache offline demo.", "FALLA",
                    extra: extra);
                return decision;
            }

            // Restores demo session state from the cache entry: the key, the validation and expiry
            // instants converted to UTC, a new session stopwatch and a cleared expired-handled
            // flag.
            _demoKey = key;
            _demoValidatedAtUtc = decision.Entry.ValidatedAtUtc.ToUniversalTime();
            _demoExpireAtUtc = decision.Entry.ExpiresAtUtc.Value.ToUniversalTime();
            _demoSessionStopwatch = Stopwatch.StartNew();
            _demoSessionExpiredHandled = false;
            // The displayed expiration is the UTC calendar date of the expiry instant. For
            // example, an expiry at 02:00 UTC keeps that day even where local time is still the
            // previous evening.
            _demoExpiration = _demoExpireAtUtc.Value.UtcDateTime.Date;
            MarkDemoAsActivated();

            AppLog.Info("Licencia", "DemoOfflineCache", "Se habilitó demo por cache offline vigente.", "OK",
                extra: extra);
            AppLog.Info("Licencia", "OfflineGraceUsed", "La aplicacion inicio usando gracia offline de demo.", "OK",
                extra: BuildOfflineGraceAuditExtra("demo", decision));
            return decision;
        }

        /// <summary>
        /// Offline fallback for a full license. It copies the caller's log fields without mutating
        /// baseExtra, adds the source and the cache decision, and applies the entry when the helper
        /// allows it. Unlike the demo path, a missing expiration doesn't block use, because
        /// ApplyFullOfflineCache falls back to a default. The decision is handed back through out
        /// in both outcomes.
        /// </summary>
        private bool TryUseStoredFullOfflineCache(
            string key,
            string source,
            Dictionary<string, string>? baseExtra,
            out LicenseOfflineCacheHelper.OfflineLicenseCacheDecision decision)
        {
            var fingerprint = DeviceFingerprint.GetDeviceId();
            decision = LicenseOfflineCacheHelper.TryUse(key, "Full", fingerprint);
            var extra = baseExtra == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(baseExtra);
            extra["Source"] = source;
            extra["OfflineCache"] = decision.ToLogSummary();
            if (!decision.CanUse || decision.Entry == null)
            {
                AppLog.Advertencia("Licencia", "FullOfflineCache", "No se pudo usar cache offline de licencia completa.", "FALLA",
                    extra: extra);
                return false;
            }

            ApplyFullOfflineCache(key, decision.Entry);
            AppLog.Info("Licencia", "FullOfflineCache", "Se habilitó licencia completa por cache offline vigente.", "OK",
                extra: extra);
            AppLog.Info("Licencia", "OfflineGraceUsed", "La aplicacion inicio usando gracia offline de licencia completa.", "OK",
                extra: BuildOfflineGraceAuditExtra("full", decision));
            return true;
        }

        /// <summary>
        /// Builds the audit fields for an offline start. RemainingHours is the whole hours from the
        /// decision's own NowUtc to AllowedUntilUtc, floored and clamped at zero. For example, 5.7
        /// h gives "5", and an allowance already 2.3 h past gives "0". Fields with no source value
        /// are stored as null.
        /// </summary>
        private static Dictionary<string, string> BuildOfflineGraceAuditExtra(
            string mode,
            LicenseOfflineCacheHelper.OfflineLicenseCacheDecision decision)
        {
            var validatedAt = decision.Entry?.ValidatedAtUtc;
            var allowedUntil = decision.AllowedUntilUtc;
            var remaining = allowedUntil.HasValue
                ? allowedUntil.Value - decision.NowUtc
                : (TimeSpan?)null;

            return new Dictionary<string, string>
            {
                ["Mode"] = mode,
                ["Reason"] = decision.Reason,
                ["ValidatedAtUtc"] = validatedAt?.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ["AllowedUntilUtc"] = allowedUntil?.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ["RemainingHours"] = remaining?.TotalHours is double hours
                    ? Math.Max(0, Math.Floor(hours)).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : null
            };
        }

        /// <summary>
        /// Applies a cached full license. It persists the key and the validated flag to user
        /// settings, then fills the in-memory status, expiration, days left and update window. A
        /// blank cached status becomes "active". A missing expiration uses
        /// DefaultFullLicenseExpiration for the displayed date, while days left are computed from
        /// the null value as given.
        /// </summary>
        private void ApplyFullOfflineCache(string key, LicenseOfflineCacheHelper.LicenseOfflineCacheEntry entry)
        {
            Settings.Default.LicenseKey = key;
            Settings.Default.LicenseValidated = true;
            UserSettingsSaveHelper.TrySaveFromCaller();

            _fullLicenseStatus = string.IsNullOrWhiteSpace(entry.Status) ? "active" : entry.Status;
            // Expiration is kept in local time here, unlike the demo fields, which stay in UTC.
            _fullLicenseExpiration = entry.ExpiresAtUtc.HasValue
                ? entry.ExpiresAtUtc.Value.LocalDateTime
                : DefaultFullLicenseExpiration;
            _fullLicenseDaysLeft = CalculateFullLicenseDaysLeft(entry.ExpiresAtUtc);
            _fullUpdatesUntilUtc = entry.UpdatesUntilUtc;
        }

        /// <summary>
        /// Server statuses treated as transient are 408, 429 and every status of 500 or above.
        /// Example: 502 and 599 qualify; 404 and 401 don't.
        /// </summary>
        private static bool IsTransientLicenseServerStatus(System.Net.HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            return statusCode == HttpStatusCode.RequestTimeout
                || statusCode == HttpStatusCode.TooManyRequests
                || statusCode == HttpStatusCode.InternalServerError
                || statusCode == HttpStatusCode.BadGateway
                || statusCode == HttpStatusCode.ServiceUnavailable
                || statusCode == HttpStatusCode.GatewayTimeout
                || code >= 500;
        }

        /// <summary>
        /// Only the exact, case-sensitive reasons "EXPIRED" and "CLOCK_ROLLBACK" count as blocking.
        /// </summary>
        private static bool IsOfflineCacheBlockingReason(string reason)
        {
            return string.Equals(reason, "EXPIRED", StringComparison.Ordinal)
                || string.Equals(reason, "CLOCK_ROLLBACK", StringComparison.Ordinal);
        }

        /// <summary>
        /// Chooses the message shown when the offline cache was refused. CLOCK_ROLLBACK replaces
        /// the base message with a request to correct the system clock. EXPIRED appends the end of
        /// the offline allowance in local time, or a generic sentence when that instant is unknown.
        /// Any other reason returns the base message unchanged.
        /// </summary>
        private static string BuildOfflineCacheUnavailableMessage(
            string baseMessage,
            LicenseOfflineCacheHelper.OfflineLicenseCacheDecision decision)
        {
            if (string.Equals(decision.Reason, "CLOCK_ROLLBACK", StringComparison.Ordinal))
            {
                return "No se pudo usar la licencia sin conexión porque la fecha u hora del equipo parece incorrecta.\n" +
                       "Corregí la fecha y hora de Windows y conectate a Internet para validar nuevamente.";
            }

            if (string.Equals(decision.Reason, "EXPIRED", StringComparison.Ordinal))
            {
                // Formatted as day/month/year with 24-hour time, with the "/" replaced by the
                // current culture's date separator.
                var expiredLocal = decision.AllowedUntilUtc?.LocalDateTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                return string.IsNullOrWhiteSpace(expiredLocal)
                    ? baseMessage + "\nLa autorización temporal sin conexión ya venció. Conectate a Internet para validar nuevamente."
                    : baseMessage + "\nLa autorización temporal sin conexión venció el " + expiredLocal + ". Conectate a Internet para validar nuevamente.";
            }

            return baseMessage;
        }
    }
}
