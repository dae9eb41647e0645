using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

public static class IncidentReporting
{
    private static readonly object StoreLock = new();
    private static readonly CancellationTokenSource StopToken = new();
    private static IncidentOutbox? outbox;
    private static Timer? timer;
    private static int initialized;

    private const string SupportAddress = "soporte@soporte.example";
    private const string NoCloudChannel = " Sin canal Cloud configurado; se conserva el reporte.";
    private const int MaxUnconfirmedApiAttempts = 3;

    // Acciones que no deben convertirse en reporte porque ya son visibles para
    // el usuario o porque son ruido de entorno conocido. Cada incidente queda
    // registrado localmente y puede diagnosticarse sin saturar el buzón.
    private static readonly string[] AccionesSinMail =
    {
        // El usuario ya eligió continuar con SQLite local (servidor apagado).
        "BaseDatos/ProbarConexion",
        // El cable de la balanza está desconectado: su propio helper ya lo
        // informa, y el periodo de reintentos no debe transformarse en un mail.
        "Balanza/ProbarBalanza",
        // Cancela el diálogo ya visible: no es fallo técnico.
        "ConfigurarBD/ConfigurarServidor",
        // El diálogo ya avisa que la conexión o las credenciales fallaron.
        "ConfigurarBD/TestCloudConn",
        // Gemini sin modelos indica configuración pendiente. Ya se avisa al usuario.
        "Gemini/SinModelos",
        // Persistencia de último login: best-effort. El login y la sesión no
        // dependen de que esta fila se actualice.
        "Seguridad/UpdateLastLogin",
        // Auto-refresco del cálculo de stock en segundo plano: es best-effort, si falla
        // el snapshot es vigente hasta que el usuario recarga.
        "Stock/PreconstruirStock",
        "Stock/StockDependenciasWarmup",
        // Gestor AFIP: su carga en segundo plano es best-effort y ruidosa.
        // El estado real lo muestra la pantalla.
        "AFIP/EstadoRequiereRevision",
        // Respaldo en nube: su carga en segundo plano es best-effort igual que AFIP.
        // El estado real lo muestra la pantalla.
        "Respaldo/EstadoRequiereRevision",
    };
    private static readonly string[] AccionesConReintento =
    {
        "AFIP/ConsultarUltimoComprobante",
        "AFIP/EmitirFacturaReintentosAgotados",
        "AFIP/ProcesarPendiente",
        "AFIP/QueueLoop",
        "AFIP/QueueReconnect",
        // Equipo sin red o corte momentáneo: se reintenta en la siguiente
        // verificación, no es un fallo de código.
        "Actualizaciones/BackgroundCheck",
        // Mismo razonamiento para la descarga del instalador.
        "Actualizaciones/DownloadInstaller",
    };

    private static IncidentOutbox GetOutbox()
    {
        // The lock makes the outbox a lazily created singleton. Concurrent captures and drains all
        // share one instance over the same folder.
        lock (StoreLock)
            return outbox ??= new IncidentOutbox(Path.Combine(AppLog.GetLogDirectory(), "Incidents"));
    }

    public static void Initialize()
    {
        // Exchange makes this one-shot even under concurrent calls. A second call never registers
        // the event handler twice or creates a second timer.
        if (Interlocked.Exchange(ref initialized, 1) != 0)
            return;

        // Registration happens even in a test process, so observations still carry diagnostics
        // there. Only the periodic delivery timer is skipped.
        IncidentObservation.DiagnosticsProvider = IncidentDiagnostics.Capture;
        AppLog.IncidentObserved += CaptureObservation;
        if (AppLog.IsTestProcess)
            return;
        // The first drain runs 30 s after start and then every minute. The task is discarded,
        // which is acceptable because DrainSafelyAsync catches everything itself.
        timer = new Timer(_ => _ = DrainSafelyAsync(), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// After Stop, the token stays cancelled for the rest of the process. Later
    /// AttemptDeliveryAsync calls return without sending, and Initialize cannot restart the timer
    /// because the flag stays set.
    /// </summary>
    public static void Stop()
    {
        timer?.Dispose();
        StopToken.Cancel();
    }

    /// Dispara un reintento inmediato de la cola de reportes fuera del ciclo del
    /// timer (cada minuto), sin esperar al próximo tick. Nunca lanza.
    public static Task AttemptDeliveryAsync()
    {
        return DrainSafelyAsync();
    }

    public static void Capture(Exception ex, string module, string action,
        string description, string? operationId = null)
    {
        CaptureObservation(ex, IncidentObservation.Create(ex, module, action,
            operationId: operationId, description: description));
    }

    public static void CaptureObservation(Exception ex, IncidentObservation observation)
    {
        // Un proceso de prueba nunca crea tickets.
        if (AppLog.IsTestProcess)
            return;
        var (module, action, operationId) = (observation.Module, observation.Action,
            observation.OperationId);

        // Soporte y Diagnóstico son los canales de reporte: emitirles un ticket
        // por su propio recorrido de código cerraría un ciclo infinito.
        if (module is "Soporte" or "Diagnostico" or "EmailApi" or "Email")
            return;

        // Cancellation, version mismatch and raw socket errors are filtered here, before the
        // policy lists. All of them are only logged, with their incident id.
        if (IsCancellation(ex) || ex is VersionCompatibilityException ||
            ex is System.Net.Sockets.SocketException || IsRuidoSinMail(ex, module, action))
        {
            AppLog.Info("Soporte", "ReporteOmitido",
                "Ruido de entorno o flujo ya visible para el usuario; queda evidencia local.",
                "OMITIDO_POR_POLITICA", operacionId: AppLog.GetIncidentId(ex));
            return;
        }

        try
        {
            // Any failure while persisting, including building the body, goes only to the
            // emergency log. Capture never throws back into the caller.
            var outbox = GetOutbox();
            var identity = AppLog.GetIncidentId(ex);
            var fingerprint = observation.Fingerprint();
            // The enqueue call receives both the identity and the fingerprint, and the report it
            // returns carries the repeat count logged below.
            var report = outbox.Enqueue(identity, fingerprint,
                BuildIncidentBody(identity, observation));
            outbox.UpdateExamples(identity, observation.BuildBody(), observation.BuildBody());
            AppLog.Info("Soporte", "ReportePersistido",
                "Incidente conservado localmente.", report.State, operationId,
                entidadId: report.Id,
                extra: new Dictionary<string, string>
                {
                    ["EventoId"] = identity,
                    ["Repeticiones"] = report.Count.ToString(),
                });
        }
        catch (Exception persistEx)
        {
            AppLog.WriteEmergency("Persistencia de incidente fallida: " + persistEx.GetType().Name);
        }
    }

    internal static string BuildIncidentBody(string identity, IncidentObservation observation,
        string? licenseLabel = null)
    {
        var version = typeof(IncidentReporting).Assembly.GetName().Version;
        return $"IncidenteId={identity}\n" +
               $"Equipo={Environment.MachineName}\n" +
               $"LicenciaPC={licenseLabel ?? ErrorReportHelper.GetLicenseLabel()}\n" +
               $"{AppLog.Context}\n" +
               $"SesionId={AppLog.SessionId}\n" +
               $"Version={version}\n" +
               $"Modulo={observation.Module} / Accion={observation.Action}\n" +
               $"OperacionId={observation.OperationId ?? "(sin contexto)"}\n" +
               $"Descripcion={observation.Description}\n" +
               $"Mensaje={observation.Message}\n\n" +
               $"{observation.BuildBody()}";
    }

    // La cancelación pedida por el usuario o por la pantalla no es un incidente
    // accionable; también se reconoce cuando viene envuelta en otra excepción.
    public static bool IsCancellation(Exception ex)
    {
        // A cancellation counts only if its own token was actually cancelled. A timeout surfacing
        // as OperationCanceledException with an uncancelled token is still reported.
        if (ex is OperationCanceledException { CancellationToken.IsCancellationRequested: true }
            || (ex is AggregateException agg && agg.InnerExceptions.Count > 0
                && agg.InnerExceptions.All(IsCancellation)))
            return true;
        // Inner exceptions of an AggregateException are not followed through InnerException. That
        // would check only the first one, while the line above already required every one to be a
        // cancellation.
        return ex is not AggregateException && ex.InnerException is not null
            && IsCancellation(ex.InnerException);
    }

    /// Detecta fallos que el usuario ya vio (arranque en modo local, balanza
    /// desconectada), ruido de red conocido y esperas de proveedores con reintento.
    /// El error se sigue guardando localmente para diagnóstico; solo se evita
    /// duplicar el envío automático.
    internal static bool IsRuidoSinMail(Exception ex, string module, string action)
    {
        if (EsAccionSinMail(module, action))
            return true;

        for (var current = ex; current is not null; current = current.InnerException)
        {
            // The first DatabaseOutcomeUnknownException in the chain settles the result.
            // Everything later in this method, such as disk-full and connectivity checks, is
            // skipped for it. It is suppressed only for that one module/action and only when its
            // inner cause is a connectivity failure.
            if (current is DatabaseOutcomeUnknownException outcomeUnknown)
            {
                return string.Equals(module + "/" + action, "DatabaseHelper/GetNextNumeroInternoAsync",
                           StringComparison.Ordinal)
                       && outcomeUnknown.InnerException is { } inner
                       && (ErrorReportHelper.IsClientConnectivityError(inner)
                           || ErrorReportHelper.IsClientConnectivityMessage(inner.Message));
            }
        }

        // "Disco lleno": el usuario ya recibe la explicación con cuánto espacio
        // falta; un ticket por el mismo hecho solo aporta ruido a la cola de soporte.
        if (DiskSpaceHelper.IsDiskFull(ex))
            return true;

        // This flag is taken from the top exception only. When the outer error is already the
        // non-portable-data exception, the DPAPI and copied-SQLite causes below are still
        // reported.
        var esDatoNoPortable = ex is LocalDataNotPortableException;
        for (var current = ex; current is not null; current = current.InnerException)
        {
            var type = current.GetType();
            var typeName = type.FullName ?? string.Empty;
            var message = current.Message ?? string.Empty;
            // Una base cifrada movida a otra PC no puede descifrarse: es una falla
            // esperada del entorno local.
            if (!esDatoNoPortable && LocalDataPortability.IsDpapiInvalidData(current))
                return true;
            // La recuperación de SQLite ya detectó una copia de datos locales.
            if (!esDatoNoPortable
                && current is SqliteRecoveryRequiredException { LocalDataLikelyCopied: true })
                return true;
            if (typeName.StartsWith("Microsoft.VisualStudio.DesignTools.", StringComparison.Ordinal)
                || current is ArgumentException && message.Contains("Hwnd de cero no es válido", StringComparison.Ordinal)
                || ErrorReportHelper.IsClientConnectivityError(current)
                || ErrorReportHelper.IsClientConnectivityMessage(message)
                || current is sistemaStock.Services.AfipConfigurationException
                || current is StockCantidadFueraDeRangoException
                || current is RegionalOperationUnavailableException
                || current is MySqlSetupRequiredException
                || current is sistemaStock.Services.CloudOfflineWriteDeniedException
                || current is sistemaStock.Services.CloudResyncInProgressException
                || current is sistemaStock.Services.CloudOfflineOperationUnavailableException
                || EsRuidoDeIa(current, module)
                || EsEsperaDeProveedorConReintento(current, module, action)
                || EsArchivoDelInstaladorEnUso(current, module, action))
                return true;
        }

        // Reached only when no exception in the chain matched. The report the user explicitly
        // requested is excluded last, by its module/action pair alone.
        return string.Equals(module, "Aplicacion", StringComparison.Ordinal)
            && string.Equals(action, "ReporteSolicitado", StringComparison.Ordinal);
    }

    /// True si la pareja module/action aparece en <see cref="AccionesSinMail"/>.
    internal static bool EsAccionSinMail(string module, string action)
        => Array.IndexOf(AccionesSinMail, $"{module}/{action}") >= 0;

    /// True si el fallo es espera normal de un proveedor: solo acepta el tipado
    /// o mensajes de transporte, nunca un texto genérico.
    internal static bool EsEsperaDeProveedorConReintento(Exception ex, string module, string action)
    {
        // Ordinal matching on "module/action" applies here, so a different case or spacing in the
        // pair disables this filter.
        if (Array.IndexOf(AccionesConReintento, $"{module}/{action}") < 0)
            return false;

        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is TimeoutException or TaskCanceledException or System.Net.Sockets.SocketException)
                return true;
            var message = current.Message ?? string.Empty;
            if (message.Contains("agotó el tiempo", StringComparison.OrdinalIgnoreCase)
                || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || message.Contains("no respondió adecuadamente", StringComparison.OrdinalIgnoreCase)
                || message.Contains("transport connection", StringComparison.OrdinalIgnoreCase)
                || message.Contains("response ended prematurely", StringComparison.OrdinalIgnoreCase)
                || message.Contains("se cerró inesperadamente", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // The AFIP fallback uses that service's own connection test, and only after the text
        // checks above found nothing.
        return string.Equals(module, "AFIP", StringComparison.Ordinal)
            && sistemaStock.Services.AfipQueueService.EsExcepcionDeConexion(ex);
    }

    /// True si el módulo involucrado es de integración IA (Gemini, InvoiceParser, etc).
    internal static bool EsModuloDeIa(string module)
        => string.Equals(module, "Gemini", StringComparison.Ordinal)
        || string.Equals(module, "InvoiceParser", StringComparison.Ordinal)
        || string.Equals(module, "Facturas", StringComparison.Ordinal);

    /// True si el fallo es un incidente transitorio del proveedor de IA (hoy Gemini):
    /// un 503 del back, un 500 interno, el timeout de la operación, o la cuota.
    /// Son temporales y el usuario ya ve un cartel claro; reportarlos a soporte
    /// solo aporta ruido. Matchea por nombre de tipo y mensaje para no acoplar a
    /// namespaces concretos del SDK de Gemini.
    internal static bool EsRuidoDeIa(Exception ex, string module)
    {
        // El servicio Gemini clasifica el fallo por la causa tipada, sin depender de nombres
        // internos del SDK.
        if (ex is sistemaStock.Services.GeminiServiceException gemini
            && (gemini.IsTransient || gemini.IsRateLimited || gemini.IsServiceUnavailable || gemini.IsConfiguration))
            return true;

        // A typed Gemini exception is accepted for any module. Name and message matching below
        // applies only to the AI modules.
        if (!EsModuloDeIa(module))
            return false;

        for (var current = ex; current is not null; current = current.InnerException)
        {
            var message = current.Message ?? string.Empty;
            // This matches by short type name, so any type called ApiException in any namespace
            // qualifies.
            if (string.Equals(current.GetType().Name, "ApiException", StringComparison.Ordinal)
                && (message.Contains("Code: 503", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("HTTP 503", StringComparison.OrdinalIgnoreCase)))
                return true;
            // 500 del proveedor IA con cuerpo INTERNAL es transitorio.
            if (string.Equals(current.GetType().Name, "ApiException", StringComparison.Ordinal)
                && (message.Contains("Code: 500", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("HTTP 500", StringComparison.OrdinalIgnoreCase))
                && (message.Contains("INTERNAL", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Internal error encountered", StringComparison.OrdinalIgnoreCase)))
                return true;
            if (current is TimeoutException
                && (message.Contains("superó el tiempo máximo", StringComparison.OrdinalIgnoreCase)
                    || message.StartsWith("Timeout tras ", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        // API key inválida: es responsabilidad del dueño rotar la key; un
        // ticket automático por esta condición no aporta valor.
        var exMsg = ex.Message ?? string.Empty;
        // The key checks look only at the top-level message, not at inner exceptions.
        return exMsg.Contains("API key not valid", StringComparison.OrdinalIgnoreCase)
            || exMsg.Contains("api_key_invalid", StringComparison.OrdinalIgnoreCase)
            || exMsg.Contains("API Key de Gemini", StringComparison.OrdinalIgnoreCase);
    }

    /// E_ACCESSDENIED: el archivo del instalador todavía está tomado.
    private const int AccessDeniedHResult = unchecked((int)0x80070005);

    /// ERROR_SHARING_VIOLATION: otro proceso tiene el archivo abierto sin sharing.
    private const int SharingViolationHResult = unchecked((int)0x80070020);

    /// True cuando el "error" es la escritura del instalador tomada por otro
    /// proceso (por ejemplo un antivirus durante el escaneo) o un disco lleno
    /// durante la actualización: el reintento lo resuelve sin acción del cliente.
    internal static bool EsArchivoDelInstaladorEnUso(
        Exception ex, string module, string action)
    {
        if (!string.Equals(module, "Actualizaciones", StringComparison.Ordinal))
            return false;
        if (!string.Equals(action, "BackgroundCheck", StringComparison.Ordinal)
            && !string.Equals(action, "DownloadInstaller", StringComparison.Ordinal))
            return false;

        // The raw HResult checks below apply only to the top exception, not to inner ones.
        if (ex is UpdateInstallerInUseException or UpdateDiskFullException)
            return true;

        // HResults de FileStream sobre el archivo del instalador. ACCESS_DENIED
        // llega como UnauthorizedAccessException (no subclase de IOException).
        return (ex is IOException io && io.HResult == SharingViolationHResult)
            || (ex is UnauthorizedAccessException uae && uae.HResult == AccessDeniedHResult);
    }

    public static string StatusSummary()
    {
        try
        {
            var reports = GetOutbox().Snapshot();
            // The states compared here are literal strings, so they must match exactly the values
            // the outbox writes.
            return $"Reportes automáticos: {reports.Count(r => r.State == "Pending")} pendientes · " +
                   $"{reports.Count(r => r.State == "Accepted")} aceptados · " +
                   $"{reports.Count(r => r.State == "Uncertain")} por verificar.";
        }
        catch
        {
            return "No se pudo leer el estado de los reportes. Revisá permisos y espacio disponible.";
        }
    }

    private static async Task DrainSafelyAsync()
    {
        try
        {
            // Checked at each tick, so a drain that is due does nothing once Stop has run or
            // inside tests.
            if (AppLog.IsTestProcess || StopToken.IsCancellationRequested)
                return;
            await GetOutbox().DrainAsync(SendAsync,
                report => AppLog.Info("Soporte", "ReporteError", report.Detail,
                    report.State, null, "Incidente", report.Id,
                    extra: new Dictionary<string, string>
                    {
                        ["Intentos"] = report.Attempts.ToString(),
                        ["Repeticiones"] = report.Count.ToString()
                    }), StopToken.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (StopToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLog.WriteEmergency("IncidentWorker=" + ex.GetType().Name);
        }
    }

    private static async Task<IncidentDelivery> SendAsync(IncidentReport report, CancellationToken token)
    {
        // No network means the report is queued for retry without spending any channel budget.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            return IncidentDelivery.Retry("Sin red; conservado localmente.");

        // The label is read once, before sending, and passed to the support route. The API and
        // SMTP routes read it again inside BuildMailContent.
        var licenseLabel = ErrorReportHelper.GetLicenseLabel();
        return await DeliverWithinBudgetAsync(
                report.Attempts,
                ApiEmailSender.HasUsableApiKey(),
                ct => SendViaApiAsync(report, ct),
                ct => SendViaSupportAsync(report, licenseLabel, ct),
                ct => SendViaSmtpAsync(report, ct),
                token,
                DefaultApiBudget)
            .ConfigureAwait(false);
    }

    /// Límites de cada envío vía el correo transaccional (el API): acotan el
    /// intento individual y la fase completa.
    internal static readonly IncidentApiBudget DefaultApiBudget =
        new(Attempt: TimeSpan.FromSeconds(12), Phase: TimeSpan.FromSeconds(20));

    /// Ejecuta la entrega acotando cada envío vía el API. Si el API —lenta o colgada—
    /// excede <paramref name="budget"/>, aborta y cae a los canales siguientes.
    internal static async Task<IncidentDelivery> DeliverWithinBudgetAsync(
        int attempts, bool apiAvailable,
        Func<CancellationToken, Task<bool>> sendViaApi,
        Func<CancellationToken, Task<bool>> sendViaSupport,
        Func<CancellationToken, Task<SmtpAttempt>> sendViaSmtp,
        CancellationToken token, IncidentApiBudget budget)
    {
        using var phase = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The per-attempt budget (12 s) is shorter than the phase budget (20 s), so a slow API
        // send still leaves time for the support route. API plus support together get at most
        // about 20 s from this point.
        phase.CancelAfter(budget.Phase);
        async Task<bool> Attempt(Func<CancellationToken, Task<bool>> send)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(phase.Token);
            attempt.CancelAfter(budget.Attempt);
            // WaitAsync stops waiting once the token fires, even if the sender ignores its token.
            // The resulting cancellation exception is swallowed by DeliverAsync's per-channel
            // catch, so the next channel is tried.
            return await send(attempt.Token).WaitAsync(attempt.Token).ConfigureAwait(false);
        }

        // Order here is API, then support route, then SMTP. The SMTP delegate gets the outer token
        // directly, so the phase and attempt budgets bound only the API and support sends, and
        // SMTP can run past them.
        return await DeliverAsync(attempts, apiAvailable,
            () => Attempt(ct => sendViaApi(ct)),
            () => sendViaSmtp(token),
            () => Attempt(ct => sendViaSupport(ct)))
            .ConfigureAwait(false);
    }

    /// Orquesta la entrega combinando correo transaccional (API), la ruta de
    /// soporte y SMTP (backup). Exportado a internal para testearlo. Ni la
    /// aceptación del API ni del servidor SMTP confirman entrega al buzón. El
    /// reporte queda como aceptado por el primer canal que responda.
    internal static async Task<IncidentDelivery> DeliverAsync(
        int attempts,
        bool apiAvailable,
        Func<Task<bool>> sendViaApi,
        Func<Task<SmtpAttempt>> sendViaSmtp,
        Func<Task<bool>>? sendViaSupport = null)
    {
        try
        {
            if (apiAvailable)
            {
                try
                {
                    // Any exception from the API channel, including a timeout from the budget, is
                    // swallowed so the support route and SMTP still get their turn.
                    if (await sendViaApi().ConfigureAwait(false))
                        return IncidentDelivery.Accepted("API aceptó el correo; no confirma entrega al buzón.");
                }
                catch
                {
                }
            }

            if (sendViaSupport is not null)
            {
                try
                {
                    if (await sendViaSupport().ConfigureAwait(false))
                        return IncidentDelivery.Accepted("Ruta de soporte aceptó el correo; no confirma entrega al buzón.");
                }
                catch
                {
                }
            }

            // SMTP is not wrapped in a per-channel catch. Its exceptions, other than SmtpException
            // with a status of 400 or higher, reach the outer catch and are classified by the
            // outbox.
            var smtp = await sendViaSmtp().ConfigureAwait(false);
            if (smtp.Outcome == SmtpOutcome.Accepted)
                return IncidentDelivery.Accepted("SMTP aceptado; no confirma llegada al buzón.");

            // El API no estaba configurado y SMTP no pudo enviar: el incidente
            // queda pendiente (nunca se pierde) con la razón real.
            return apiAvailable
                ? InterpretApiResult(false, attempts)
                : IncidentDelivery.Retry(smtp.Reason + NoCloudChannel);
        }
        catch (Exception ex)
        {
            return IncidentOutbox.ClassifyFailure(ex);
        }
    }

    private static async Task<SmtpAttempt> SendViaSmtpAsync(IncidentReport report, CancellationToken token)
    {
        var config = SmtpConfig.Load();
        var from = config.GetFromAddress();
        if (string.IsNullOrEmpty(config.Host) || from == null)
            return new SmtpAttempt(SmtpOutcome.NotConfigured, "SMTP no configurado o remitente inválido.");

        using var client = new SmtpClient(config.Host, config.Port)
        {
            Credentials = new NetworkCredential(config.User, config.Pass),
            EnableSsl = true
        };
        using var message = new MailMessage(from, SupportAddress)
        {
            Subject = $"PRIRATO · Incidente {report.Id}",
            Body = BuildMailContent(report),
        };
        // Including the repeat count in the Message-ID means that resending the same report after
        // more repeats produces a different id, while a retry with an unchanged count reuses it.
        message.Headers.Add("Message-ID", $"<{report.Id}.{report.Count}@prirato.local>");
        try
        {
            await SmtpDelivery.SendAsync(client, message, token).ConfigureAwait(false);
            return new SmtpAttempt(SmtpOutcome.Accepted, "");
        }
        catch (SmtpException ex) when ((int)ex.StatusCode >= 400)
        {
            return new SmtpAttempt(SmtpOutcome.Rejected, "SMTP rechazó: " + ex.StatusCode);
        }
    }

    private static async Task<bool> SendViaApiAsync(IncidentReport report, CancellationToken token)
    {
        var subject = $"PRIRATO · Incidente {report.Id}";
        // The report text is HTML-encoded and wrapped in pre, so its content cannot inject markup
        // and line breaks are kept.
        var body = "<pre>" + WebUtility.HtmlEncode(BuildMailContent(report)) + "</pre>";
        return await ApiEmailSender.SendAsync(
            "",
            "PRIRATO Soporte",
            SupportAddress,
            subject,
            body,
            null,
            null,
            null,
            "application/pdf",
            token)
            .ConfigureAwait(false);
    }

    internal static async Task<bool> SendViaSupportAsync(
        IncidentReport report,
        string licenseLabel,
        CancellationToken token,
        SupportInstallInfo? info = null,
        HttpClient? client = null,
        Uri? baseUri = null)
    {
        // Tests can pass info, client and baseUri. Otherwise the install info is resolved on every
        // send.
        var support = info ?? await SupportInstallInfo.ResolveAsync().ConfigureAwait(false);
        return await ApiEmailSender.TrySendSupportAsync(new SupportMessage(
            Kind: "incident",
            Subject: $"PRIRATO · Incidente {report.Id}",
            Text: BuildMailContent(report, licenseLabel),
            ReplyTo: null,
            InstallId: support.InstallId,
            AppVersion: support.AppVersion), token, client, baseUri).ConfigureAwait(false);
    }

    /// <summary>
    /// With a limit of 3, attempts 0 to 3 give Retry and 4 or more give Uncertain. The comparison
    /// is strict, so exactly 3 attempts still retries.
    /// </summary>
    internal static IncidentDelivery InterpretApiResult(bool accepted, int attempts)
    {
        if (accepted)
            return IncidentDelivery.Accepted("API aceptó el correo; no confirma entrega al buzón.");
        // Si el backend no acepta, preferimos mantener el ticket antes que
        // perder el reporte. Pasado el límite de intentos queda por verificar.
        return attempts > MaxUnconfirmedApiAttempts
            ? IncidentDelivery.Uncertain("API no confirmó aceptación tras varios intentos; verificar antes de reenviar.")
            : IncidentDelivery.Retry("API no confirmó aceptación; se reintentará más tarde.");
    }

    public static string BuildMailContent(IncidentReport report) =>
        BuildMailContent(report, ErrorReportHelper.GetLicenseLabel());

    internal static string BuildMailContent(IncidentReport report, string licenseLabel)
    {
        // The license line is added only when the body does not already start a line with it. This
        // prevents a duplicate, since BuildIncidentBody already writes LicenciaPC.
        var body = report.BuildMailContent();
        return body.StartsWith("LicenciaPC=", StringComparison.Ordinal)
               || body.Contains("\nLicenciaPC=", StringComparison.Ordinal)
            ? body
            : $"LicenciaPC={licenseLabel}\n{body}";
    }
}
