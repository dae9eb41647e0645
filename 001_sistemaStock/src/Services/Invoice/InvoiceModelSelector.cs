/*
 * Sends an invoice-reading request to a chain of Gemini or Gemma models and tries them in order
 * until one returns a usable response. GenerateAsync first checks that Google is reachable, then
 * pairs each configured model with its free-plan quota and passes them to RunChainAsync.
 * RunChainAsync throttles calls per minute, counts them per day, races each call against a
 * per-attempt timeout, and sorts failures by walking exception chains and matching message text.
 * The per-minute windows and daily counters are static, so every instance in the process shares
 * them. The failed-model set and the invoice clock live in AsyncLocal slots that BeginInvoiceScope
 * opens and that are restored when the scope is disposed.
 */
using GenerativeAI;
using GenerativeAI.Types;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace sistemaStock.Services.Invoice
{
    /// <summary>
    /// Elige qué modelo lee una factura, por cupo y por intentos reales.
    /// Reconoce en los errores de la llamada si se agotó el cupo, si el
    /// servicio no responde o si la falla es común a todos los modelos.
    /// </summary>
    public sealed partial class InvoiceModelSelector
    {
        private readonly GeminiServiceSettings _settings;
        /// <summary>
        /// One entry per configured model name, built once in the constructor; the list order is
        /// the order of attempts.
        /// </summary>
        private readonly IReadOnlyList<(GenerativeModel Model, string Name)> _chain;
        /// <summary>
        /// Set once from the GEMINI_PARSER_LOGS variable, and only the exact value "1" turns it on;
        /// it controls the success log only.
        /// </summary>
        private readonly bool _logCalls;

        /// <summary>
        /// Written into GenerationConfig.MaxOutputTokens before every attempt, whatever the model.
        /// </summary>
        internal const int InvoiceMaxOutputTokens = 32768;

        internal const string MensajeGoogleNoResponde = "El servicio de inteligencia artificial de Google no está respondiendo en este momento. No es un problema del sistema ni de tu factura. Probá de nuevo en unos minutos.";

        internal const string MensajeGoogleLimite = "Google alcanzó por ahora el límite de lecturas con inteligencia artificial de tu cuenta. No es un problema del sistema ni de tu factura. Probá de nuevo más tarde.";

        /// <summary>
        /// Starts as the first model in the chain and changes only when a model returns a usable
        /// response, so after a failed run it still names the last model that succeeded.
        /// </summary>
        public string ActiveModelName { get; private set; }

        /// <summary>
        /// Pause between one attempted model and the next: 500 ms plus Next(200, 800), so 700 to
        /// 1299 ms. Being settable, a different delay can be supplied; it receives the caller's
        /// token.
        /// </summary>
        internal Func<CancellationToken, Task> BackoffAsync { get; set; } =
            token => Task.Delay(TimeSpan.FromMilliseconds(500 + Random.Shared.Next(200, 800)), token);

        /// <summary>
        /// Pause before the single retry on the same model: 2000 ms plus 0 to 999 ms.
        /// </summary>
        internal Func<CancellationToken, Task> RetrySameModelDelayAsync { get; set; } =
            token => Task.Delay(TimeSpan.FromMilliseconds(2000 + Random.Shared.Next(0, 1000)), token);

        /// <summary>
        /// Invoice-wide ceiling, counted from the first attempt inside a BeginInvoiceScope; it
        /// applies only when the per-call timeout is positive.
        /// </summary>
        internal TimeSpan InvoiceMaxWait { get; set; } = TimeSpan.FromSeconds(120);

        public InvoiceModelSelector(GeminiServiceSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _settings.NormalizeConfiguredModelNames();
            // The key is checked after normalization, and a blank key stops construction.
            if (string.IsNullOrWhiteSpace(_settings.ApiKey))
            {
                throw new InvalidOperationException("Falta la API Key de Gemini.");
            }

            _logCalls = Environment.GetEnvironmentVariable("GEMINI_PARSER_LOGS") == "1";
            var httpClient = GeminiConnectivityHelper.Client;
            // An empty chain falls back to the single GeminiModelName, so _chain has at least one
            // entry and _chain[0] below can be read.
            var names = _settings.InvoiceModelChain();
            if (names.Count == 0)
            {
                names = new[] { _settings.GeminiModelName };
            }

            // Each name gets its own GenerativeModel built with the same key and the shared
            // HttpClient from GeminiConnectivityHelper.
            _chain = names
                .Select(name => (new GenerativeModel(
                    _settings.ApiKey,
                    name,
                    null,
                    null,
                    null,
                    httpClient), name))
                .ToList();
            ActiveModelName = _chain[0].Name;
        }

        /// <summary>
        /// Comprueba que el servicio de Google sea alcanzable y manda el
        /// pedido a la cadena de modelos.
        /// </summary>
        public async Task<GenerateContentResponse> GenerateAsync(
            GenerateContentRequest req,
            int perCallTimeoutSeconds,
            CancellationToken ct = default)
        {
            // Runs before any model is tried, so an unreachable service fails without using minute
            // slots or daily counts.
            await GeminiConnectivityHelper.EnsureReachableAsync(ct);
            // Quotas are looked up again on every call, because slots are rebuilt here rather than
            // kept.
            var models = _chain.Select(slot => Slot(slot.Model, slot.Name)).ToArray();
            return await RunChainAsync(models, req, perCallTimeoutSeconds, ct);
        }

        /// <summary>
        /// Prueba los modelos en orden hasta obtener una respuesta utilizable. Cada modelo respeta
        /// su cupo por minuto y por día, tiene su propio tiempo por intento y admite un reintento
        /// ante una falla transitoria del proveedor; el que falla queda marcado para el resto de la
        /// factura. Una clave inválida o un archivo demasiado grande cortan la cadena enseguida.
        /// </summary>
        private async Task<GenerateContentResponse> RunChainAsync(
            (Func<GenerateContentRequest, Task<GenerateContentResponse>> Call, string Name, GeminiModelQuota.Quota Quota)[] models,
            GenerateContentRequest req,
            int perCallTimeoutSeconds,
            CancellationToken ct)
        {
            // Captured once because PrepararPedidoParaModelo clears ThinkingConfig for slow
            // models. Each attempt restores it from this copy, so a Gemma attempt does not strip
            // thinking from a later model.
            var thinkingOriginal = req.GenerationConfig?.ThinkingConfig;
            // Infinite when perCallTimeoutSeconds is 0 or less; otherwise a limit on this whole
            // run, measured by chainClock.
            var budget = ChainBudgetFor(models.Select(m => m.Name), perCallTimeoutSeconds);
            var chainClock = Stopwatch.StartNew();
            Exception lastException = null;
            // soloCupo stays true only while every caught failure is a quota or rate-limit error.
            // todasExternas stays true only while every caught failure is provider-side. Models
            // skipped for daily quota change neither flag.
            var soloCupo = true;
            var todasExternas = true;

            for (var index = 0; index < models.Length; index++)
            {
                var (call, name, quota) = models[index];
                // Null calls come from Slot when a model is missing, and models already marked in
                // this invoice scope are skipped. Without an open scope the set is null and
                // nothing is skipped.
                if (call == null || _failedThisInvoice.Value?.Contains(name) == true)
                {
                    continue;
                }

                // The counter is keyed by exact name. A daily quota of zero or less disables this
                // check. A quota skip sets lastException to the limit message only when no earlier
                // failure was recorded.
                var daily = _dailyCounters.GetOrAdd(name, _ => new DailyCounter());
                // A negative daily quota means no daily limit.
                if (quota.RequestsPerDay > 0 && daily.TodayCount >= quota.RequestsPerDay)
                {
                    lastException ??= new GeminiServiceException(MensajeGoogleLimite, null, true, false, true, false);
                    continue;
                }

                // At most two attempts per model; the second runs only when
                // MerecerReintentoMismoModelo accepts the first failure.
                for (var intento = 0; intento < 2; intento++)
                {
                    ct.ThrowIfCancellationRequested();
                    // The invoice clock is still stopped before the first attempt, so the first
                    // check sees the whole InvoiceMaxWait left.
                    var left = InvoiceTimeLeft(perCallTimeoutSeconds);
                    if (left is TimeSpan restante && restante <= TimeSpan.Zero)
                    {
                        throw new GeminiServiceException("La lectura de la factura superó el tiempo máximo de espera. Probá de nuevo en unos minutos.", lastException, true, false, false, false);
                    }

                    // Both time checks run only before an attempt; a call already in flight is
                    // bounded only by its own timeout.
                    if (budget != Timeout.InfiniteTimeSpan && chainClock.Elapsed >= budget)
                    {
                        throw new GeminiServiceException("La lectura de la factura superó el tiempo máximo de espera. Probá de nuevo en unos minutos.", lastException, true, false, false, false);
                    }

                    // The minute slot and the daily count are taken before the call, so failed
                    // attempts and retries also use up quota.
                    await ThrottleRpmAsync(name, quota.RequestsPerMinute, ct);
                    daily.Increment();
                    PrepararPedidoParaModelo(req, name, thinkingOriginal);
                    // Start on a running Stopwatch does nothing, so the invoice clock keeps
                    // measuring from the first attempt of the first run in the scope.
                    _invoiceClock.Value?.Start();

                    // Example: a Gemma model with 60 gets 180, any other model with 60 gets 60,
                    // and 0 means no per-attempt limit, so the call is awaited directly.
                    var timeoutSeconds = AttemptTimeoutFor(name, perCallTimeoutSeconds);
                    var attemptClock = Stopwatch.StartNew();
                    // The call carries no cancellation token, so the timeout race below stops
                    // waiting but does not stop the request.
                    var callTask = call(req);
                    try
                    {
                        if (timeoutSeconds > 0)
                        {
                            // If ct is canceled, the delay finishes first as canceled, and the
                            // next line turns that into OperationCanceledException.
                            var completed = await Task.WhenAny(callTask, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), ct));
                            ct.ThrowIfCancellationRequested();
                            if (!ReferenceEquals(completed, callTask))
                            {
                                // The abandoned call keeps running; observing its fault keeps a
                                // later exception from surfacing as unobserved.
                                ObserveFaultedCall(callTask);
                                throw new TimeoutException($"El modelo '{name}' no respondió en {timeoutSeconds}s.");
                            }
                        }

                        var response = await callTask;
                        // A reply that arrives but cannot be used is turned into an exception so
                        // that it follows the same failure path as an error. Because it is neither
                        // external nor retryable, it clears todasExternas.
                        var unusable = DescribeUnusableResponse(response);
                        if (unusable != null)
                        {
                            throw new UnusableResponseException($"El modelo '{name}' devolvió una respuesta que no se puede usar: {unusable}.");
                        }

                        ActiveModelName = name;
                        if (_logCalls)
                        {
                            AppLog.Info("Facturas", "ModeloFacturaOK", $"'{name}' respondió en {attemptClock.Elapsed.TotalSeconds:F1}s.", "OK",
                                duracionMs: (long)attemptClock.Elapsed.TotalMilliseconds);
                        }

                        return response;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        // Failures are logged as warnings with the 1-based attempt number whether
                        // or not success logging is on.
                        AppLog.Advertencia("Facturas", "ModeloFacturaFalla", $"'{name}' falló en {attemptClock.Elapsed.TotalSeconds:F1}s: {DetalleError(ex)}", "FALLA",
                            extra: new Dictionary<string, string> { ["modelo"] = name, ["intento"] = (intento + 1).ToString() });

                        // An invalid key or an oversized file would fail on every model, so the
                        // chain stops at once instead of trying the rest.
                        if (IsSharedFailureForEveryModel(ex, out var reason))
                        {
                            throw reason == "api_key_invalida"
                                ? new GeminiServiceException("La API Key de Gemini no es válida. Verificala en Ajustes.", ex, false, false, false, true)
                                : new GeminiServiceException("El archivo de la factura es demasiado grande para leerlo con inteligencia artificial. Probá con una imagen o un PDF más liviano.", ex, false, false, false, true);
                        }

                        soloCupo &= IsRateLimitOrQuota(ex);
                        todasExternas &= EsFallaTransitoriaDelProveedor(ex);
                        // Only the first attempt may retry, and only on a 503/overload or
                        // 500/502/504 style error that is not a timeout or quota error. Anything
                        // else marks the model failed for the rest of the invoice and moves to the
                        // next one.
                        if (intento == 0 && MerecerReintentoMismoModelo(ex))
                        {
                            await RetrySameModelDelayAsync(ct);
                            continue;
                        }

                        MarkFailedThisInvoice(name);
                        break;
                    }
                }

                // Reached only after a model was actually attempted; skipped models jump past it,
                // and no backoff follows the last model.
                if (index < models.Length - 1)
                {
                    await BackoffAsync(ct);
                }
            }

            // Every model failed on Google's side (quota, outage, timeouts): the message says so,
            // so the user does not blame the invoice.
            if (lastException != null && todasExternas)
            {
                // When every model was skipped for daily quota, lastException is the limit message
                // and both flags are still true, so the limit message is thrown.
                throw BuildExternalFailure(lastException, soloCupo);
            }

            // If no model was attempted or quota-skipped, lastException is null and
            // BuildFinalFailure reports that no model is available.
            throw BuildFinalFailure(lastException);
        }

        /// <summary>
        /// Arma la etapa que llama a un modelo concreto, con el cupo del
        /// modelo en el plan gratuito.
        /// </summary>
        private static (Func<GenerateContentRequest, Task<GenerateContentResponse>> Call, string Name, GeminiModelQuota.Quota Quota) Slot(
            GenerativeModel model,
            string name)
        {
            // A null model yields a null call, which RunChainAsync skips, and a null name becomes
            // an empty string.
            return (
                model == null
                    ? null
                    : r => model.GenerateContentAsync(r, default(CancellationToken)),
                name ?? "",
                GeminiModelQuota.GetFor(name, GeminiQuotaPlan.Free));
        }

        /// <summary>
        /// Example: a message containing "Code: 503" earns one retry, while a TimeoutException or
        /// any 429 never retries on the same model.
        /// </summary>
        internal static bool MerecerReintentoMismoModelo(Exception ex)
            => !(ex is TimeoutException)
               && !IsRateLimitOrQuota(ex)
               && (IsServiceUnavailable(ex) || IsTransientProviderFailure(ex));

        internal static void AjustarLimiteDeSalida(GenerateContentRequest req, string modelName)
        {
            // Without a GenerationConfig the request is left as it is.
            if (req.GenerationConfig == null)
            {
                return;
            }

            req.GenerationConfig.MaxOutputTokens = InvoiceMaxOutputTokens;
        }

        /// <summary>
        /// The request object is changed in place before each attempt, so every model sees the
        /// settings meant for it.
        /// </summary>
        private static void PrepararPedidoParaModelo(GenerateContentRequest req, string modelName, ThinkingConfig thinkingOriginal)
        {
            AjustarLimiteDeSalida(req, modelName);
            if (req.GenerationConfig != null)
            {
                req.GenerationConfig.ThinkingConfig = IsSlowModel(modelName) ? null : thinkingOriginal;
            }
        }

        internal static GeminiServiceException BuildExternalFailure(Exception lastException, bool soloCupo)
        {
            // Any non-quota external failure in the run chooses the not-responding message; both
            // messages wrap the last exception.
            if (!soloCupo)
            {
                return new GeminiServiceException(MensajeGoogleNoResponde, lastException, true, true, false, false);
            }

            return new GeminiServiceException(MensajeGoogleLimite, lastException, true, false, true, false);
        }

        private static string DetalleError(Exception ex)
        {
            // Keeps log lines short by cutting messages longer than 300 characters to their first
            // 300.
            var message = ex.Message ?? string.Empty;
            return message.Length > 300 ? message.Substring(0, 300) : message;
        }

        /// <summary>
        /// Los modelos de la familia Gemma son lentos: cada intento con
        /// ellos aguanta al menos esta cantidad de segundos.
        /// </summary>
        internal const int SlowModelTimeoutSeconds = 180;

        internal static bool IsSlowModel(string name)
            => name?.StartsWith("gemma", StringComparison.OrdinalIgnoreCase) == true;

        internal static int AttemptTimeoutFor(string name, int perCallTimeoutSeconds)
            => perCallTimeoutSeconds > 0 && IsSlowModel(name)
                ? Math.Max(perCallTimeoutSeconds, SlowModelTimeoutSeconds)
                : perCallTimeoutSeconds;

        /// <summary>
        /// Presupuesto de la cadena cuando cada llamada trae su propio
        /// techo de tiempo: un poco más que la llamada lógica, y el
        /// respirado mínimo si algún modelo de la cadena es de la
        /// familia lenta.
        /// </summary>
        internal static TimeSpan ChainBudgetFor(IEnumerable<string> names, int perCallTimeoutSeconds)
        {
            if (perCallTimeoutSeconds <= 0)
            {
                return Timeout.InfiniteTimeSpan;
            }

            // Example: 60 s gives max(90, 80) = 90 s, and 20 s gives max(30, 40) = 40 s. With a
            // Gemma model in the chain, 60 s gives 60 + 180 + 20 = 260 s.
            var seconds = Math.Max(1.5 * perCallTimeoutSeconds, perCallTimeoutSeconds + 20d);
            if (names.Any(IsSlowModel))
            {
                seconds = Math.Max(seconds, perCallTimeoutSeconds + SlowModelTimeoutSeconds + 20d);
            }

            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Abre el alcance de una factura: los modelos marcados como
        /// fallados y el reloj empiezan en cero, para que no se arrastre
        /// el marcado de otra factura. Al cerrarlo vuelven los anteriores.
        /// </summary>
        internal static IDisposable BeginInvoiceScope()
        {
            // The method is not async, so the AsyncLocal values set here stay in the caller's flow
            // and reach every later await until the scope is disposed.
            var failed = _failedThisInvoice.Value;
            var clock = _invoiceClock.Value;
            // Names that differ only in case count as the same model.
            _failedThisInvoice.Value = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Created stopped; RunChainAsync starts it at the first attempt.
            _invoiceClock.Value = new Stopwatch();
            return new ScopeReset(failed, clock);
        }

        private TimeSpan? InvoiceTimeLeft(int perCallTimeoutSeconds)
        {
            // Null means no invoice-wide limit, either because calls have no timeout or because no
            // scope is open. Example: 45 s elapsed leaves 75 s of the default 120.
            if (perCallTimeoutSeconds > 0)
            {
                var clock = _invoiceClock.Value;
                if (clock != null)
                {
                    return InvoiceMaxWait - clock.Elapsed;
                }
            }

            return null;
        }

        private static void MarkFailedThisInvoice(string name)
        {
            // Without an open scope the set is null and the mark is dropped.
            _failedThisInvoice.Value?.Add(name);
        }

        public bool IsGemini3Flash
            => ActiveModelName.Contains("gemini-3", StringComparison.OrdinalIgnoreCase);

        private static async Task ThrottleRpmAsync(string modelName, int maxRpm, CancellationToken ct)
        {
            // A limit of zero or less is raised to one call per minute.
            var rpm = Math.Max(1, maxRpm);
            // One queue of send times per model name, all guarded by a single lock shared by every
            // model.
            var window = _rpmWindows.GetOrAdd(modelName, _ => new Queue<DateTime>());
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var now = DateTime.UtcNow;
                TimeSpan wait;
                lock (_rpmLock)
                {
                    // Drops send times older than 60 s, leaving only the sends of the last minute.
                    while (window.Count > 0 && now - window.Peek() > TimeSpan.FromSeconds(60))
                    {
                        window.Dequeue();
                    }

                    // The slot is reserved inside the lock, so concurrent callers cannot both take
                    // the last free place.
                    if (window.Count < rpm)
                    {
                        window.Enqueue(now);
                        break;
                    }

                    // Waits until the oldest send leaves the window. Example: with a limit of 2,
                    // sends at 0 s and 10 s, and now at 30 s, the wait is 0 + 60 − 30 = 30 s,
                    // after which the loop checks again.
                    wait = window.Peek() + TimeSpan.FromSeconds(60) - now;
                }

                // A floor of 100 ms keeps a near-zero or negative wait from looping without pause.
                if (wait < TimeSpan.FromMilliseconds(100))
                {
                    wait = TimeSpan.FromMilliseconds(100);
                }

                await Task.Delay(wait, ct);
            }
        }

        internal static bool IsRateLimitOrQuota(Exception ex)
        {
            // Walks the whole inner-exception chain, and any single link that qualifies is enough.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is GeminiServiceException gemini && gemini.IsRateLimited)
                {
                    return true;
                }

                if (current is HttpRequestException http && http.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    return true;
                }

                if (HasNumericStatus429(current))
                {
                    return true;
                }

                // A regex timeout counts as no match for that link, and the walk continues.
                try
                {
                    if (QuotaMessagePattern.IsMatch(current.Message ?? ""))
                    {
                        return true;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                }
            }

            return false;
        }

        private static bool HasNumericStatus429(Exception ex)
        {
            // Uses reflection, so any exception type with one of these property names is read; an
            // int 429 or HttpStatusCode 429 counts. Lookup or getter errors are ignored and the
            // next name is tried.
            foreach (var propertyName in new[] { "ErrorCode", "StatusCode", "Code" })
            {
                try
                {
                    var property = ex.GetType().GetProperty(propertyName);
                    if (property == null)
                    {
                        continue;
                    }

                    var value = property.GetValue(ex);
                    if (value is int code && code == 429)
                    {
                        return true;
                    }

                    if (value is HttpStatusCode status && status == HttpStatusCode.TooManyRequests)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        internal static bool IsServiceUnavailable(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message;
                // Plain substring tests without regard to case, applied to every exception in the
                // chain.
                if (message.Contains("Code: 503", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("HTTP 503", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("UNAVAILABLE", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("overloaded", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static Exception BuildFinalFailure(Exception lastException)
        {
            // The type is matched by simple name only, in any namespace.
            if (lastException != null
                && string.Equals(lastException.GetType().Name, "ApiException", StringComparison.Ordinal)
                && IsServiceUnavailable(lastException))
            {
                return new GeminiServiceException(
                    "El servicio de lectura de facturas no está disponible temporalmente. Reintentá en unos minutos.",
                    lastException,
                    true,
                    true,
                    false,
                    false);
            }

            if (lastException == null)
            {
                return new InvalidOperationException("No hay modelos disponibles para procesar la factura.");
            }

            // In any other case the same exception object the last model produced is thrown again.
            return lastException;
        }

        internal static bool IsTransientProviderFailure(Exception ex)
        {
            // Only this exception's own message is checked, and a null exception gives false.
            var message = ex?.Message ?? "";
            return message.IndexOf("Code: 500", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("Code: 502", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("Code: 504", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("HTTP 500", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("HTTP 502", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("HTTP 504", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("Internal error encountered", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool EsFallaTransitoriaDelProveedor(Exception ex)
            => ex is TimeoutException
               || IsRateLimitOrQuota(ex)
               || IsServiceUnavailable(ex)
               || IsTransientProviderFailure(ex);

        internal static string DescribeUnusableResponse(GenerateContentResponse response)
        {
            if (response == null)
            {
                return "respuesta nula";
            }

            // Checks run in order and the first hit wins; null means usable. Unspecified block and
            // finish reasons are not counted as problems.
            var blockReason = response.PromptFeedback?.BlockReason;
            if (blockReason.HasValue && blockReason.Value != BlockReason.BLOCK_REASON_UNSPECIFIED)
            {
                return $"prompt bloqueado ({blockReason.Value})";
            }

            var candidates = response.Candidates;
            if (candidates == null || candidates.Length == 0)
            {
                return "sin candidatos";
            }

            // Only the last candidate's finish reason is read.
            var finishReason = candidates[candidates.Length - 1].FinishReason;
            if (finishReason == FinishReason.MAX_TOKENS)
            {
                return "respuesta cortada por el límite de largo (MAX_TOKENS)";
            }

            if (finishReason.HasValue
                && finishReason.Value != FinishReason.STOP
                && finishReason.Value != FinishReason.FINISH_REASON_UNSPECIFIED)
            {
                return $"finalizó con {finishReason.Value}";
            }

            // Blank text counts as unusable even after a normal STOP.
            if (string.IsNullOrWhiteSpace(response.Text))
            {
                return "texto vacío";
            }

            return null;
        }

        internal static bool IsSharedFailureForEveryModel(Exception ex, out string reason)
        {
            // Left empty when nothing matches; RunChainAsync reads it only after a true result.
            reason = "";
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? "";
                try
                {
                    // A 403 counts as a key problem only when the same message also mentions "API
                    // key".
                    if (InvalidApiKeyPattern.IsMatch(message)
                        || (message.Contains("403", StringComparison.Ordinal)
                            && message.Contains("API key", StringComparison.OrdinalIgnoreCase)))
                    {
                        reason = "api_key_invalida";
                        return true;
                    }

                    // Checked after the key tests, so a message that matches both is reported as a
                    // key problem.
                    if (OversizedInputPattern.IsMatch(message))
                    {
                        reason = "entrada_demasiado_grande";
                        return true;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                }
            }

            return false;
        }

        private static void ObserveFaultedCall(Task<GenerateContentResponse> call)
        {
            // Reading t.Exception marks the fault as observed. The continuation runs only on
            // fault, not on success or cancellation, and ignores any token.
            call.ContinueWith(
                t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Static, so every selector instance in the process shares these per-model counters and
        /// windows, keyed by exact model name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DailyCounter> _dailyCounters = new ConcurrentDictionary<string, DailyCounter>();
        private static readonly object _rpmLock = new object();
        private static readonly ConcurrentDictionary<string, Queue<DateTime>> _rpmWindows = new ConcurrentDictionary<string, Queue<DateTime>>();
        /// <summary>
        /// AsyncLocal, so each async flow sees the set and clock of the scope it opened, and
        /// concurrent invoices do not mark each other's models.
        /// </summary>
        private static readonly AsyncLocal<HashSet<string>> _failedThisInvoice = new AsyncLocal<HashSet<string>>();
        private static readonly AsyncLocal<Stopwatch> _invoiceClock = new AsyncLocal<Stopwatch>();

        /// <summary>
        /// Each pattern has a one-second match timeout; callers catch the timeout and treat it as
        /// no match.
        /// </summary>
        private static readonly Regex QuotaMessagePattern = new Regex(
            @"RESOURCE_EXHAUSTED|\bquota\b|\brate[\s_-]?limit(?:ed|s|ing)?\b|\btoo\s+many\s+requests\b|(?:\bCode:?|\bHTTP|\bstatus(?:\s+code)?)\s*:?\s*429\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        private static readonly Regex InvalidApiKeyPattern = new Regex(
            @"API_KEY_INVALID|API_KEY_MISSING|API\s+key\s+(?:not\s+valid|is\s+invalid|expired|is\s+missing)|UNAUTHENTICATED|(?:\bCode:?|\bHTTP|\bstatus(?:\s+code)?)\s*:?\s*401\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        private static readonly Regex OversizedInputPattern = new Regex(
            @"(?:\bCode:?|\bHTTP|\bstatus(?:\s+code)?)\s*:?\s*413\b|request\s+(?:payload|entity|body)(?:\s+size)?\s+(?:exceeds|is\s+too\s+large|too\s+large)|payload\s+too\s+large|file\s+(?:is\s+)?too\s+large",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        /// <summary>
        /// Holds the values that were current before the scope opened and puts them back on
        /// Dispose, so nested scopes unwind to the outer invoice's state.
        /// </summary>
        private sealed class ScopeReset : IDisposable
        {
            private readonly HashSet<string> _previous;
            private readonly Stopwatch _previousClock;

            public ScopeReset(HashSet<string> previous, Stopwatch previousClock)
            {
                _previous = previous;
                _previousClock = previousClock;
            }

            public void Dispose()
            {
                _failedThisInvoice.Value = _previous;
                _invoiceClock.Value = _previousClock;
            }
        }

        /// <summary>
        /// Raised for replies that arrive but fail DescribeUnusableResponse, and caught in
        /// RunChainAsync like any other model failure.
        /// </summary>
        private sealed class UnusableResponseException : Exception
        {
            public UnusableResponseException(string message)
                : base(message)
            {
            }
        }

        private sealed class DailyCounter
        {
            private int _count;
            /// <summary>
            /// Day is the UTC day of the year; when it changes, the next read or increment resets
            /// the count to zero.
            /// </summary>
            private int _day = DateTime.UtcNow.DayOfYear;

            public int TodayCount
            {
                get
                {
                    ResetIfNewDay();
                    return _count;
                }
            }

            public void Increment()
            {
                ResetIfNewDay();
                Interlocked.Increment(ref _count);
            }

            private void ResetIfNewDay()
            {
                var today = DateTime.UtcNow.DayOfYear;
                if (today != _day)
                {
                    Interlocked.Exchange(ref _count, 0);
                    Interlocked.Exchange(ref _day, today);
                }
            }
        }
    }
}
