using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Orquesta el cobro con Point o QR de Mercado Pago a través del backend: crea la orden,
    /// la consulta y la cancela, y guarda cada intento en un journal duradero y reanudable.
    /// El estado del pago se lee de la respuesta de la orden.
    /// </summary>
    public sealed partial class PointCheckoutCoordinator
    {
        /// <summary>
        /// Wait used when the caller gives zero, a negative value or nothing.
        /// </summary>
        private static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Upper bound for WaitForCompletionAsync; larger requests are cut to this.
        /// </summary>
        private static readonly TimeSpan MaxWaitTimeout = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// 8 to 64 characters, starting with a letter or digit. The -aN suffix on retries has to
        /// fit within the same 64.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OperationIdPattern =
            new System.Text.RegularExpressions.Regex("^[A-Za-z0-9][A-Za-z0-9._-]{7,63}$", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex DraftHashPattern =
            new System.Text.RegularExpressions.Regex("^[A-Za-z0-9._:-]{8,128}$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Prefijo del campo Detail de un intento que se dio por rechazado; el código
        /// sigue a los dos puntos.
        /// </summary>
        public const string RefusalDetailPrefix = "request_rejected:";

        /// <summary>
        /// Detail del intento que se da por rechazado porque la orden no apareció en el
        /// backend pasado <see cref="NeverRegisteredMargin"/>.
        /// </summary>
        public const string NeverRegisteredDetail = RefusalDetailPrefix + "order_not_found";
        /// <summary>
        /// How long an Unknown attempt with no order ids can go missing from the backend before it
        /// is given up as rejected.
        /// </summary>
        public static readonly TimeSpan NeverRegisteredMargin = TimeSpan.FromMinutes(5);

        // Códigos del error del cliente del backend (PointBackendException.Code) que
        // corresponden a un rechazo determinístico por el cual la orden nunca se creó
        // en Mercado Pago.
        public static readonly IReadOnlySet<string> RefusalBeforeOrderCodes =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "test_amount_limit",
                "invalid_amount",
                "unsupported_currency",
                "invalid_pos_id",
                "qr_disabled",
                "membership_required",
                "not_linked",
                "token_refresh_required",
                "live_not_allowed",
                "account_kind_unknown",
                "terminal_not_assigned",
                "terminal_not_pdv",
                "account_currency_mismatch"
            };

        private readonly IPointBackendClient _backendClient;
        private readonly IPointJournalStore _journalStore;
        private readonly IPointDatasetIdProvider _datasetIdProvider;
        private readonly IPointSessionIdentityProvider? _identityProvider;
        private readonly Func<string> _sourceFingerprintProvider;
        private readonly Func<DateTimeOffset> _clock;
        /// <summary>
        /// Semaphores per OperationId; see GetOperationGate.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _operationGates = new(StringComparer.Ordinal);
        /// <summary>
        /// Process-memory cache only, lost on restart. It holds the last order seen even if the
        /// journal didn't accept it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PointOrderDto> _observedOrders = new(StringComparer.Ordinal);

        public PointCheckoutCoordinator(
            IPointBackendClient backendClient,
            IPointJournalStore journalStore,
            IPointDatasetIdProvider datasetIdProvider,
            IPointSessionIdentityProvider? identityProvider = null,
            Func<string>? sourceFingerprintProvider = null,
            Func<DateTimeOffset>? clock = null)
        {
            _backendClient = backendClient ?? throw new ArgumentNullException(nameof(backendClient));
            _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
            _datasetIdProvider = datasetIdProvider ?? throw new ArgumentNullException(nameof(datasetIdProvider));
            _identityProvider = identityProvider;
            // When no provider is passed, the identity provider is used, and failing that the
            // static resolver. It is evaluated on every call, not once at construction.
            _sourceFingerprintProvider = sourceFingerprintProvider
                ?? (() => _identityProvider?.ResolveSourceFingerprint() ?? PointIdentityProvider.ResolveSourceFingerprint());
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public event EventHandler<PointCheckoutStateChangedEventArgs>? StateChanged;

        /// <summary>
        /// Última orden observada del backend para un OperationId. Permite leer campos
        /// de la orden que el intento no guarda.
        /// </summary>
        public bool TryGetObservedOrder(string operationId, out PointOrderDto? order)
            => _observedOrders.TryGetValue(operationId ?? string.Empty, out order);

        /// <summary>
        /// Guarda la orden más reciente del backend para exponerla a través de
        /// <see cref="TryGetObservedOrder"/>; se llama desde todas las llamadas que
        /// consultan al backend.
        /// </summary>
        private void Observe(string operationId, PointOrderDto? order)
        {
            if (order is not null)
            {
                _observedOrders[operationId] = order;
            }
        }

        private async Task<PointOrderDto?> CreateRemoteOrderAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            // A partir del segundo intento el OperationId que viaja lleva el sufijo -aN
            // (ver BuildWireOperationId).
            var wireOperationId = BuildWireOperationId(attempt);
            // The TerminalId decides the channel: if it decodes as a QR target a QR order is
            // created, otherwise a Point order.
            var order = MpQrCheckoutRules.TryDecodeTarget(attempt.TerminalId, out var qrTarget)
                ? await _backendClient.CreateQrOrderAsync(wireOperationId, attempt.Amount, attempt.Currency, qrTarget, attempt.DraftHash, ct).ConfigureAwait(false)
                : await _backendClient.CreateOrderAsync(wireOperationId, attempt.Amount, attempt.Currency, attempt.TerminalId, attempt.DraftHash, ct).ConfigureAwait(false);
            // Cached under the plain OperationId, not the wire id, so the lookup doesn't depend on
            // the attempt number.
            Observe(attempt.OperationId, order);
            return order;
        }

        private async Task<PointOrderDto?> GetRemoteOrderAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            var order = await _backendClient.GetOrderAsync(BuildWireOperationId(attempt), ct).ConfigureAwait(false);
            Observe(attempt.OperationId, order);
            return order;
        }

        /// <summary>
        /// Cambia el cobro de una venta Mixta de <b>Point a QR</b>: si hay un intento Point para el
        /// mismo OperationId, lo conserva cuando ya quedó aprobado o, si corresponde, lo cancela y
        /// espera como mucho <paramref name="maxWait"/> (por defecto <see cref="DefaultWaitTimeout"/>)
        /// a que se cierre; luego crea o reanuda la orden QR.
        /// </summary>
        /// <param name="qrRequest">Datos para crear la orden QR (OperationId, importe y moneda de la
        /// porción QR, caja QR y hash de esta venta).</param>
        /// <param name="beforeCreate">
        /// Se invoca antes de crear la orden QR cuando había un intento Point que no quedó aprobado.
        /// Si lanza una excepción, no se crea la orden QR y la excepción se propaga.
        /// </param>
        public async Task<QrSwitchResult> SwitchPointToQrAsync(
            PointCheckoutRequest qrRequest,
            TimeSpan? maxWait = null,
            TimeSpan? pollInterval = null,
            CancellationToken ct = default,
            Func<CancellationToken, Task>? beforeCreate = null)
        {
            if (qrRequest is null)
            {
                throw new ArgumentNullException(nameof(qrRequest));
            }

            ValidateRequest(qrRequest);
            // Only the QR request needs a QR till; the previous attempt found in the journal is
            // the Point one.
            if (!MpQrCheckoutRules.IsQrTarget(qrRequest.TerminalId))
            {
                throw new ArgumentException("El cambio de Point a QR necesita la caja de Mercado Pago.", nameof(qrRequest));
            }

            var operationId = qrRequest.OperationId.Trim();
            var attempt = await _journalStore.GetAsync(operationId, ct).ConfigureAwait(false);
            // An existing attempt that is already QR skips the whole Point step and goes straight
            // to StartAsync, which resumes it.
            if (attempt is not null && !MpQrCheckoutRules.IsQrTarget(attempt.TerminalId))
            {
                attempt = await FlagContextIfChangedAsync(attempt, ct).ConfigureAwait(false);
                if (attempt.ContextChanged)
                {
                    return new QrSwitchResult(QrSwitchOutcome.ContextChanged, attempt);
                }

                var decision = MpQrCheckoutRules.PlanPointToQr(attempt.Phase);
                // An already approved Point charge wins over the switch. Charging by QR as well
                // would collect the sale twice.
                if (decision == PointToQrDecision.KeepPointPayment)
                {
                    // Se conserva el cobro por Point: no se cancela ni se crea la orden QR.
                    return new QrSwitchResult(QrSwitchOutcome.PointApproved, attempt);
                }

                if (decision == PointToQrDecision.CancelPointFirst)
                {
                    // Un intento todavía Prepared se resuelve primero contra el backend: si la
                    // orden Point nunca se creó, no hay nada que cancelar.
                    var point = attempt.Phase == PointCheckoutPhase.Prepared
                        ? await ResolveUnsentPointAsync(operationId, ct).ConfigureAwait(false)
                        : attempt;
                    // Cancellation is requested only if the attempt is still open; an already
                    // closed one goes straight to waiting, which ends at once.
                    if (!IsClosedOrApproved(point.Phase))
                    {
                        point = await RequestCancelAsync(operationId, ct).ConfigureAwait(false);
                    }

                    // The deadline is taken after the cancel, so the full maxWait goes to waiting
                    // for it to close.
                    var deadline = Now() + (maxWait ?? DefaultWaitTimeout);
                    var interval = pollInterval ?? PollInterval;
                    // ResumeAsync may send a Prepared attempt, but by this point it is no longer
                    // Prepared.
                    while (!IsClosedOrApproved(point.Phase) && !point.ContextChanged && Now() < deadline)
                    {
                        await Task.Delay(interval, ct).ConfigureAwait(false);
                        point = await ResumeAsync(operationId, ct).ConfigureAwait(false);
                    }

                    // A late approval during the wait also keeps the Point charge, with no QR
                    // created.
                    if (point.Phase is PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence or PointCheckoutPhase.Persisted)
                    {
                        return new QrSwitchResult(QrSwitchOutcome.PointApproved, point);
                    }

                    if (point.ContextChanged)
                    {
                        return new QrSwitchResult(QrSwitchOutcome.ContextChanged, point);
                    }

                    // If time runs out with Point still open, no QR is created, to avoid two live
                    // charges at once.
                    if (!IsClosedOrApproved(point.Phase))
                    {
                        return new QrSwitchResult(QrSwitchOutcome.PointStillPending, point);
                    }
                }

                // Runs only when there was a Point attempt not approved; a sale with no prior
                // Point attempt doesn't call it.
                if (beforeCreate is not null)
                {
                    await beforeCreate(ct).ConfigureAwait(false);
                }
            }

            var qr = await StartAsync(qrRequest, ct).ConfigureAwait(false);
            return new QrSwitchResult(QrSwitchOutcome.QrStarted, qr);
        }

        /// <summary>
        /// Fases en las que el intento ya no espera respuesta de la terminal: aprobado,
        /// persistido, o rechazado/cancelado/expirado.
        /// </summary>
        private static bool IsClosedOrApproved(PointCheckoutPhase phase)
            => phase is PointCheckoutPhase.Approved
                or PointCheckoutPhase.ApprovedPendingPersistence
                or PointCheckoutPhase.Persisted
                or PointCheckoutPhase.Rejected
                or PointCheckoutPhase.Canceled
                or PointCheckoutPhase.Expired;

        /// <summary>
        /// Resuelve un intento Point todavía Prepared: si la orden no existe en el backend, el
        /// intento se cancela localmente ("point_never_sent"); si existe, el intento toma el
        /// estado que informa el backend. Adquiere el gate del intento.
        /// </summary>
        private async Task<PointCheckoutState> ResolveUnsentPointAsync(string operationId, CancellationToken ct)
        {
            var gate = GetOperationGate(operationId);
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Releemos bajo el gate y re-verificamos: el intento pudo cambiar entre
                // la inspección previa y acá (p.ej. recién envió la orden).
                var attempt = await LoadRequiredAsync(operationId, ct).ConfigureAwait(false);
                // Something other than Prepared means another call already sent or resolved it; it
                // is returned without querying.
                if (attempt.Phase != PointCheckoutPhase.Prepared)
                {
                    return attempt;
                }

                try
                {
                    var order = await GetRemoteOrderAsync(attempt, ct).ConfigureAwait(false);
                    // Not found means it never reached the backend: closing it as Canceled lets
                    // the QR be created without any cancel request.
                    if (order is null)
                    {
                        return await SaveAsync(attempt with
                        {
                            Phase = PointCheckoutPhase.Canceled,
                            StatusDetail = "point_never_sent",
                            LastError = null,
                            UpdatedUtc = Now()
                        }, ct).ConfigureAwait(false);
                    }

                    // La orden sí se había creado: el intento toma el estado que informa el backend.
                    var (phase, detail) = MapOrder(order, attempt);
                    return await SaveAsync(attempt with
                    {
                        Phase = phase,
                        OrderId = order.OrderId ?? attempt.OrderId,
                        PaymentId = order.PaymentId ?? attempt.PaymentId,
                        PaymentNumber = order.PaymentNumber ?? attempt.PaymentNumber,
                        StatusDetail = detail ?? attempt.StatusDetail,
                        UpdatedUtc = Now(),
                        LastError = null
                    }, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
                {
                    // No se pudo consultar: queda pendiente de reintentar.
                    return await SaveAsync(attempt with { LastError = ex.Message, UpdatedUtc = Now() }, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Respuesta a un pedido de cobro que choca con un intento ya registrado con otros datos: se
        /// informa como rechazado, con el motivo, sin guardar nada en el journal (el intento
        /// existente queda como estaba).
        /// </summary>
        private PointCheckoutState RejectPreparedAttempt(PointCheckoutAttempt existing, string motivo)
            => new PointCheckoutState
            {
                OperationId = existing.OperationId,
                Phase = PointCheckoutPhase.Rejected,
                Amount = existing.Amount,
                Currency = existing.Currency,
                TerminalId = existing.TerminalId,
                AttemptSequence = existing.AttemptSequence,
                StatusDetail = "request_mismatch",
                LastError = motivo,
                UpdatedUtc = Now()
            };

        public async Task<PointCheckoutState> StartAsync(PointCheckoutRequest request, CancellationToken ct = default)
        {
            ValidateRequest(request);

            // The dataset and fingerprint are resolved before taking the gate; a missing dataset
            // throws before the journal is touched.
            var datasetId = await ResolveDatasetIdAsync(ct).ConfigureAwait(false);
            var fingerprint = _sourceFingerprintProvider();
            var gate = GetOperationGate(request.OperationId);
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var existing = await _journalStore.GetAsync(request.OperationId, ct).ConfigureAwait(false);
                if (existing is not null)
                {
                    existing = await FlagContextIfChangedAsync(existing, ct).ConfigureAwait(false);
                    // Closed, approved or foreign-context attempts are returned as they are, never
                    // sent again.
                    if (existing.IsTerminal
                        || existing.Phase is PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence
                        || existing.ContextChanged)
                    {
                        return existing;
                    }

                    // Intento existente: se retoma sólo si tiene los mismos datos que el pedido.
                    if (!MatchesRequest(existing, request))
                    {
                        return RejectPreparedAttempt(existing, "Ya existe un intento Point con otros datos para ese identificador.");
                    }

                    // Un intento ya enviado no se reenvía: su estado se sigue con ResumeAsync.
                    if (existing.Phase != PointCheckoutPhase.Prepared)
                    {
                        return existing;
                    }

                    return await SubmitPreparedAsync(existing, ct).ConfigureAwait(false);
                }

                // CreateAsync may return an existing entry if another process got there first;
                // MatchesRequest checks for that below.
                var created = await _journalStore.CreateAsync(request.OperationId, new PointCheckoutPreparation
                {
                    DatasetId = datasetId,
                    TerminalId = request.TerminalId,
                    DraftHash = request.DraftHash,
                    Amount = request.Amount,
                    Currency = request.Currency,
                    SourceFingerprint = fingerprint
                }, ct).ConfigureAwait(false);

                if (!MatchesRequest(created, request))
                {
                    // Carrera: otro proceso/worker creó el journal antes que nosotros con
                    // datos distintos. Rechazamos el intento sin tocar el journal del otro.
                    return RejectPreparedAttempt(created, "Ya existe un intento Point con otros datos para ese identificador.");
                }

                return await SubmitPreparedAsync(created, ct).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        public Task<PointCheckoutState> ResumeAsync(string operationId, CancellationToken ct = default)
            => ResumeCoreAsync(operationId, allowSend: true, ct);

        /// <summary>
        /// Igual que <see cref="ResumeAsync"/>, pero nunca envía la orden a la terminal cuando el
        /// intento aún está en <see cref="PointCheckoutPhase.Prepared"/>: en ese caso devuelve el
        /// estado leído sin enviar nada. El resto del comportamiento es idéntico a
        /// <see cref="ResumeAsync"/>.
        /// </summary>
        public Task<PointCheckoutState> CheckStatusAsync(string operationId, CancellationToken ct = default)
            => ResumeCoreAsync(operationId, allowSend: false, ct);

        private async Task<PointCheckoutState> ResumeCoreAsync(string operationId, bool allowSend, CancellationToken ct)
        {
            ValidateOperationId(operationId);
            var gate = GetOperationGate(operationId);
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var attempt = await LoadRequiredAsync(operationId, ct).ConfigureAwait(false);
                attempt = await FlagContextIfChangedAsync(attempt, ct).ConfigureAwait(false);
                if (attempt.ContextChanged)
                {
                    return attempt;
                }

                // Checked after the context: a changed context wins even if the phase is terminal.
                if (attempt.Phase.IsTerminal())
                {
                    return attempt;
                }

                if (attempt.Phase == PointCheckoutPhase.Prepared)
                {
                    // Envía la orden sólo cuando el llamador lo permite.
                    return allowSend ? await SubmitPreparedAsync(attempt, ct).ConfigureAwait(false) : attempt;
                }

                try
                {
                    var order = await GetRemoteOrderAsync(attempt, ct).ConfigureAwait(false);
                    // An Unknown attempt whose order still doesn't exist after the margin is
                    // closed as Rejected, which frees the origin for a new charge. Before the
                    // margin it only records LastError and stays open.
                    if (order is null && IsNeverRegistered(attempt))
                    {
                        return await SaveAsync(attempt with
                        {
                            Phase = PointCheckoutPhase.Rejected,
                            StatusDetail = NeverRegisteredDetail,
                            LastError = "order_not_found",
                            UpdatedUtc = Now()
                        }, ct).ConfigureAwait(false);
                    }

                    if (order is null)
                    {
                        return await SaveAsync(attempt with { LastError = "order_not_found", UpdatedUtc = Now() }, ct).ConfigureAwait(false);
                    }

                    var (phase, detail) = MapOrder(order, attempt);
                    return await SaveAsync(attempt with
                    {
                        Phase = phase,
                        OrderId = order.OrderId ?? attempt.OrderId,
                        PaymentId = order.PaymentId ?? attempt.PaymentId,
                        PaymentNumber = order.PaymentNumber ?? attempt.PaymentNumber,
                        AuthorizationCode = order.AuthorizationCode ?? attempt.AuthorizationCode,
                        StatusDetail = detail ?? attempt.StatusDetail,
                        UpdatedUtc = Now(),
                        LastError = null
                    }, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
                {
                    return await SaveAsync(attempt with { LastError = ex.Message, UpdatedUtc = Now() }, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task<PointCheckoutState> WaitForCompletionAsync(string operationId, TimeSpan timeout, CancellationToken ct = default)
        {
            ValidateOperationId(operationId);
            // Example: 0 gives 90 s, 15 minutes gives 10, 30 s stays 30 s.
            var effectiveTimeout = timeout <= TimeSpan.Zero ? DefaultWaitTimeout : (timeout > MaxWaitTimeout ? MaxWaitTimeout : timeout);
            var deadline = Now() + effectiveTimeout;
            var state = await ResumeAsync(operationId, ct).ConfigureAwait(false);
            // It also stops on Unknown: more polling won't resolve an uncertain create, so the
            // decision goes back to the caller.
            while (!ShouldStopWaiting(state) && Now() < deadline)
            {
                var remaining = deadline - Now();
                // The last wait is cut to what remains, so the deadline isn't overshot by a full
                // interval.
                var delay = remaining < PollInterval ? remaining : PollInterval;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }

                state = await ResumeAsync(operationId, ct).ConfigureAwait(false);
            }

            return state;
        }

        public async Task<PointCheckoutState?> GetStateAsync(string operationId, CancellationToken ct = default)
        {
            ValidateOperationId(operationId);
            var attempt = await _journalStore.GetAsync(operationId, ct).ConfigureAwait(false);
            if (attempt is null)
            {
                return null;
            }

            return await FlagContextIfChangedAsync(attempt, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Registra de forma duradera la venta que cobró el intento Point.
        /// Es idempotente: repetirlo con la misma venta no hace nada; asociar el intento a
        /// otra venta distinta es un error del caller.
        /// <paramref name="expectedDraftHash"/> confirma que la venta guardada es justamente el
        /// borrador que se envió a Mercado Pago. Si el contexto del intento había cambiado, el
        /// cierre contra el backend queda pendiente.
        /// </summary>
        public async Task<PointCheckoutState> MarkPersistedAsync(string operationId, string ventaId, string? expectedDraftHash = null, CancellationToken ct = default)
        {
            ValidateOperationId(operationId);
            var venta = RequireNonEmpty(ventaId, nameof(ventaId), "El identificador de venta es obligatorio.");

            var gate = GetOperationGate(operationId);
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var attempt = await LoadRequiredAsync(operationId, ct).ConfigureAwait(false);
                // Repeating with the same sale is a no-op, even without checking the hash.
                if (attempt.Phase == PointCheckoutPhase.Persisted)
                {
                    if (string.Equals(attempt.VentaId, venta, StringComparison.Ordinal))
                    {
                        return attempt;
                    }

                    throw new InvalidOperationException("El intento Point ya está asociado a otra venta.");
                }

                if (attempt.Phase is not (PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence))
                {
                    throw new InvalidOperationException("Sólo un cobro aprobado puede asociarse a una venta.");
                }

                // The hash is checked only when it is given; without it, any sale can be tied to
                // the approved charge.
                if (!string.IsNullOrWhiteSpace(expectedDraftHash)
                    && !string.Equals(attempt.DraftHash, expectedDraftHash.Trim(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("El borrador del intento no coincide con la venta que se quiere asociar.");
                }

                var persisted = attempt with { Phase = PointCheckoutPhase.Persisted, VentaId = venta, AckPending = true, UpdatedUtc = Now() };
                // Persisted with AckPending before the acknowledgement, so if the backend fails
                // the entry remains to be retried by recovery.
                await SaveAsync(persisted, ct).ConfigureAwait(false);
                // Con el contexto cambiado, el cierre contra el backend queda pendiente (AckPending).
                if (attempt.ContextChanged)
                {
                    return persisted;
                }

                return await TryAcknowledgeAsync(persisted, ct).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Conserva el intento como aprobado y pendiente de persistencia cuando la venta no
        /// pudo guardarse: queda duradero en el journal.
        /// </summary>
        public async Task<PointCheckoutState> MarkPersistencePendingAsync(string operationId, string? detail = null, CancellationToken ct = default)
        {
            ValidateOperationId(operationId);
            var gate = GetOperationGate(operationId);
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var attempt = await LoadRequiredAsync(operationId, ct).ConfigureAwait(false);
                if (attempt.Phase == PointCheckoutPhase.ApprovedPendingPersistence)
                {
                    return attempt;
                }

                if (attempt.Phase != PointCheckoutPhase.Approved)
                {
                    throw new InvalidOperationException("Sólo un cobro aprobado puede quedar pendiente de persistencia.");
                }

                var pending = attempt with
                {
                    Phase = PointCheckoutPhase.ApprovedPendingPersistence,
                    StatusDetail = detail ?? attempt.StatusDetail,
                    UpdatedUtc = Now()
                };
                return await SaveAsync(pending, ct).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Includes open attempts and closed ones that still owe an acknowledgement, oldest update
        /// first.
        /// </summary>
        public async Task<IReadOnlyList<PointCheckoutState>> GetPendingAsync(CancellationToken ct = default)
        {
            var attempts = await _journalStore.ListAsync(ct).ConfigureAwait(false);
            return attempts
                .Where(a => !a.IsTerminal || a.AckPending)
                .OrderBy(a => a.UpdatedUtc)
                .Cast<PointCheckoutState>()
                .ToList();
        }

        /// <summary>
        /// Recorre los intentos pendientes y, por cada uno bajo su gate: omite los de contexto
        /// cambiado, reintenta el cierre contra el backend si quedó pendiente y, para los no
        /// terminales que ya no están Prepared, refresca el estado desde el backend. Pensado para
        /// la recuperación tras un reinicio; devuelve los intentos que siguen pendientes.
        /// </summary>
        public async Task<IReadOnlyList<PointCheckoutState>> RecoverPendingAsync(CancellationToken ct = default)
        {
            var pending = await GetPendingAsync(ct).ConfigureAwait(false);
            foreach (var state in pending)
            {
                ct.ThrowIfCancellationRequested();
                // Only journal attempts are processed; another kind of state is skipped.
                if (state is not PointCheckoutAttempt snapshot)
                {
                    continue;
                }

                var gate = GetOperationGate(state.OperationId);
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Re-read under the gate: the snapshot may be stale by the time the gate is
                    // acquired.
                    var current = await LoadRequiredAsync(state.OperationId, ct).ConfigureAwait(false);
                    current = await FlagContextIfChangedAsync(current, ct).ConfigureAwait(false);
                    if (current.ContextChanged)
                    {
                        continue;
                    }

                    if (current.AckPending)
                    {
                        // The acknowledgement result isn't used; current stays as read and the
                        // refresh below works from it.
                        await TryAcknowledgeAsync(current, ct).ConfigureAwait(false);
                    }

                    // Recovery never sends orders: Prepared attempts wait for an explicit resume.
                    if (current.Phase == PointCheckoutPhase.Prepared || current.Phase.IsTerminal())
                    {
                        continue;
                    }

                    await RefreshFromBackendForRecoveryAsync(current, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
                {
                    // Un fallo del backend no interrumpe el recorrido del resto de los intentos.
                    continue;
                }
                finally
                {
                    gate.Release();
                }
            }

            return await GetPendingAsync(ct).ConfigureAwait(false);
        }

        public async Task<bool> IsOriginBlockedAsync(string operationId, CancellationToken ct = default)
        {
            ValidateOperationId(operationId);
            var attempt = await _journalStore.GetAsync(operationId, ct).ConfigureAwait(false);
            if (attempt is null)
            {
                return false;
            }

            attempt = await FlagContextIfChangedAsync(attempt, ct).ConfigureAwait(false);
            // Blocks a new charge from the same origin while there is a charge in flight, an
            // acknowledgement owed or an attempt from another context.
            return attempt.Phase.BlocksNewCharge() || attempt.AckPending || attempt.ContextChanged;
        }

        public async Task<PointCheckoutState> RequestCancelAsync(string operationId, CancellationToken ct = default)
        {
            ValidateOperationId(operationId);
            var gate = GetOperationGate(operationId);
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var attempt = await LoadRequiredAsync(operationId, ct).ConfigureAwait(false);
                attempt = await FlagContextIfChangedAsync(attempt, ct).ConfigureAwait(false);
                if (attempt.ContextChanged || attempt.Phase.IsTerminal())
                {
                    // Un intento de un contexto distinto del actual o ya cerrado no se cancela.
                    return attempt;
                }

                try
                {
                    var order = await _backendClient.CancelOrderAsync(BuildWireOperationId(attempt), ct).ConfigureAwait(false);
                    Observe(attempt.OperationId, order);
                    // A null cancel response leaves the attempt unchanged and unsaved.
                    if (order is null)
                    {
                        return attempt;
                    }

                    var (mapped, detail) = MapOrder(order, attempt);
                    // A cancel response can only move the attempt to a closed phase. An approval
                    // that arrives during the cancel goes to ApprovedPendingPersistence so the
                    // charge isn't lost, and pending states keep the current phase.
                    var phase = mapped switch
                    {
                        PointCheckoutPhase.Approved => PointCheckoutPhase.ApprovedPendingPersistence,
                        PointCheckoutPhase.Rejected or PointCheckoutPhase.Canceled or PointCheckoutPhase.Expired => mapped,
                        _ => attempt.Phase
                    };

                    return await SaveAsync(attempt with
                    {
                        Phase = phase,
                        OrderId = order.OrderId ?? attempt.OrderId,
                        PaymentId = order.PaymentId ?? attempt.PaymentId,
                        PaymentNumber = order.PaymentNumber ?? attempt.PaymentNumber,
                        AuthorizationCode = order.AuthorizationCode ?? attempt.AuthorizationCode,
                        StatusDetail = detail ?? attempt.StatusDetail,
                        UpdatedUtc = Now(),
                        LastError = null
                    }, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
                {
                    // The qr_cancel_not_allowed code is kept as is in LastError so callers can
                    // recognise it; any other failure stores the exception message.
                    string lastError = ex is PointBackendException cancelEx && cancelEx.Code == "qr_cancel_not_allowed"
                        ? "qr_cancel_not_allowed"
                        : ex.Message;
                    return await SaveAsync(attempt with { LastError = lastError, UpdatedUtc = Now() }, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<PointCheckoutState> SubmitPreparedAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            try
            {
                var order = await CreateRemoteOrderAsync(attempt, ct).ConfigureAwait(false);
                var (phase, detail) = MapOrder(order, attempt);
                return await SaveAsync(attempt with
                {
                    Phase = phase,
                    OrderId = order?.OrderId,
                    PaymentId = order?.PaymentId,
                    PaymentNumber = order?.PaymentNumber ?? attempt.PaymentNumber,
                    AuthorizationCode = order?.AuthorizationCode ?? attempt.AuthorizationCode,
                    StatusDetail = detail,
                    UpdatedUtc = Now(),
                    LastError = null
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
            {
                if (ex is PointBackendException refusal && IsRefusalBeforeOrder(refusal))
                {
                    LogOrderFailure(attempt, ex, "RECHAZADO");
                    return await SaveAsync(attempt with
                    {
                        Phase = PointCheckoutPhase.Rejected,
                        StatusDetail = RefusalDetailPrefix + refusal.Code,
                        LastError = ex.Message,
                        UpdatedUtc = Now()
                    }, ct).ConfigureAwait(false);
                }

                LogOrderFailure(attempt, ex, "INCIERTO");
                return await SaveAsync(attempt with
                {
                    Phase = PointCheckoutPhase.Unknown,
                    LastError = ex.Message,
                    UpdatedUtc = Now()
                }, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Registra que la creación de la orden falló; <c>ex.Message</c> trae el detalle y
        /// <paramref name="resultado"/> el caso. El OperationId y el tipo de cobro viajan como datos
        /// adicionales.
        /// </summary>
        private static void LogOrderFailure(PointCheckoutAttempt attempt, Exception ex, string resultado)
        {
            var qr = MpQrCheckoutRules.IsQrTarget(attempt.TerminalId);
            MpDiagnostics.LogFailure(
                qr ? "MercadoPagoQr" : "MercadoPagoPoint",
                "CrearOrden",
                qr
                    ? "Mercado Pago no creó la orden del cobro con QR."
                    : "Mercado Pago no creó la orden del cobro con Point.",
                attempt.Currency,
                ex,
                new Dictionary<string, string>
                {
                    ["OperationId"] = attempt.OperationId,
                    ["Tipo"] = qr ? "qr" : "point"
                },
                resultado);
        }

        private async Task<PointCheckoutState> TryAcknowledgeAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            // Without a sale there is nothing to acknowledge; AckPending is left as it is.
            if (string.IsNullOrWhiteSpace(attempt.VentaId))
            {
                return attempt;
            }

            bool acknowledged;
            try
            {
                acknowledged = await _backendClient.AcknowledgeAsync(BuildWireOperationId(attempt), attempt.VentaId!, attempt.DraftHash, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
            {
                acknowledged = false;
            }

            // Rejection or error keeps AckPending true for the next recovery.
            if (!acknowledged)
            {
                return attempt;
            }

            return await SaveAsync(attempt with { AckPending = false, UpdatedUtc = Now() }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Actualiza un intento no terminal con el estado del backend; el caller
        /// (RecoverPendingAsync) ya lo leyó bajo el gate. Un cobro aprobado queda pendiente de
        /// persistencia.
        /// </summary>
        private async Task RefreshFromBackendForRecoveryAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            try
            {
                var order = await GetRemoteOrderAsync(attempt, ct).ConfigureAwait(false);
                if (order is null)
                {
                    // La orden no aparece en el backend: el intento queda como estaba y la
                    // próxima recuperación lo vuelve a intentar.
                    return;
                }

                var (phase, detail) = MapOrder(order, attempt);
                // During recovery no caller is waiting to save the sale, so an approval goes
                // straight to ApprovedPendingPersistence and stays visible in GetPendingAsync
                // until it is tied to a sale.
                if (phase == PointCheckoutPhase.Approved)
                {
                    phase = PointCheckoutPhase.ApprovedPendingPersistence;
                }

                await SaveAsync(attempt with
                {
                    Phase = phase,
                    OrderId = order.OrderId ?? attempt.OrderId,
                    PaymentId = order.PaymentId ?? attempt.PaymentId,
                    PaymentNumber = order.PaymentNumber ?? attempt.PaymentNumber,
                    AuthorizationCode = order.AuthorizationCode ?? attempt.AuthorizationCode,
                    StatusDetail = detail ?? attempt.StatusDetail,
                    UpdatedUtc = Now(),
                    LastError = null
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is PointBackendException or ObjectDisposedException)
            {
                // Un fallo del backend deja el intento como estaba.
            }
        }

        private static bool ShouldStopWaiting(PointCheckoutState state)
            => state.IsTerminal
               || state.ContextChanged
               || state.Phase == PointCheckoutPhase.Approved
               || state.Phase == PointCheckoutPhase.Unknown
               || state.Phase == PointCheckoutPhase.ApprovedPendingPersistence;

        /// <summary>
        /// Maps the backend order to a journal phase. Any mismatch in id, amount or currency gives
        /// Unknown instead of a final phase, so an order that doesn't match what was requested is
        /// never taken as approved or closed.
        /// </summary>
        private static (PointCheckoutPhase Phase, string? Detail) MapOrder(PointOrderDto? order, PointCheckoutAttempt attempt)
        {
            if (order is null)
            {
                return (PointCheckoutPhase.Unknown, "respuesta_vacia");
            }

            // Defensa extra en el cliente: el id, el importe y la moneda de la orden deben
            // coincidir con lo que se pidió, so pena de quedar en incertidumbre.
            if (!string.IsNullOrWhiteSpace(order.OperationId)
                && !string.Equals(order.OperationId, BuildWireOperationId(attempt), StringComparison.Ordinal))
            {
                return (PointCheckoutPhase.Unknown, "operation_mismatch");
            }

            // Amount is compared exactly, with no tolerance. ValidateRequest already requires at
            // most two decimals, so 100.50 against 100.5 compares equal as decimal, while 100.51
            // counts as a mismatch.
            if (order.Amount != attempt.Amount)
            {
                return (PointCheckoutPhase.Unknown, "amount_mismatch");
            }

            if (!string.IsNullOrWhiteSpace(order.Currency)
                && !string.Equals(order.Currency, attempt.Currency, StringComparison.OrdinalIgnoreCase))
            {
                return (PointCheckoutPhase.Unknown, "currency_mismatch");
            }

            var detail = order.StatusDetail;
            // LocalStatus is trimmed and lowercased before matching, so " Approved " maps to
            // Approved. A null LocalStatus becomes empty and falls through to Unknown, with the
            // raw Status as the detail.
            var normalized = (order.LocalStatus ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                "approved" => (PointCheckoutPhase.Approved, detail),
                "rejected" => (PointCheckoutPhase.Rejected, detail),
                "canceled" or "cancelled" => (PointCheckoutPhase.Canceled, detail),
                "expired" => (PointCheckoutPhase.Expired, detail),
                "action_required" => (PointCheckoutPhase.ActionRequired, detail),
                "pending" => (PointCheckoutPhase.OrderCreated, detail),
                "refunded" => (PointCheckoutPhase.Unknown, detail ?? "refunded"),
                _ => (PointCheckoutPhase.Unknown, detail ?? order.Status)
            };
        }

        /// <summary>
        /// Marca el intento con ContextChanged cuando el dataset o el fingerprint de origen
        /// actuales difieren de los guardados en el intento.
        /// </summary>
        private async Task<PointCheckoutAttempt> FlagContextIfChangedAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            // ContextChanged is sticky: once set it is never cleared here, even if the dataset
            // goes back to matching.
            if (attempt.ContextChanged)
            {
                return attempt;
            }

            var datasetId = await ResolveDatasetIdAsync(ct).ConfigureAwait(false);
            var fingerprint = _sourceFingerprintProvider();
            // The dataset must always match. The fingerprint only counts when the attempt stored
            // one, so attempts saved without a fingerprint are judged on the dataset alone.
            var changed = !string.Equals(attempt.DatasetId, datasetId, StringComparison.Ordinal)
                          || (!string.IsNullOrWhiteSpace(attempt.SourceFingerprint)
                              && !string.Equals(attempt.SourceFingerprint, fingerprint, StringComparison.Ordinal));
            // The flag is returned in a copy and isn't saved here; each caller decides whether to
            // persist it.
            return changed ? attempt with { ContextChanged = true } : attempt;
        }

        private async Task<string> ResolveDatasetIdAsync(CancellationToken ct)
        {
            var datasetId = (await _datasetIdProvider.GetDatasetIdAsync(ct).ConfigureAwait(false) ?? string.Empty).Trim();
            if (datasetId.Length == 0)
            {
                throw new InvalidOperationException("El dataset de Point no está configurado en esta instalación.");
            }

            return datasetId;
        }

        private async Task<PointCheckoutAttempt> LoadRequiredAsync(string operationId, CancellationToken ct)
        {
            var attempt = await _journalStore.GetAsync(operationId, ct).ConfigureAwait(false);
            if (attempt is null)
            {
                throw new InvalidOperationException("No existe un intento Point para ese identificador.");
            }

            return attempt;
        }

        /// <summary>
        /// The journal is written before StateChanged fires, so event handlers never see a state
        /// that hasn't been persisted. If the save throws, no event fires.
        /// </summary>
        private async Task<PointCheckoutState> SaveAsync(PointCheckoutAttempt attempt, CancellationToken ct)
        {
            await _journalStore.SaveAsync(attempt, ct).ConfigureAwait(false);
            // StateChanged se emite después de persistir el journal.
            StateChanged?.Invoke(this, new PointCheckoutStateChangedEventArgs(attempt));
            return attempt;
        }

        /// <summary>
        /// One gate per OperationId, kept for the life of the coordinator. Every step that reads
        /// and writes an attempt takes it, so two calls for the same operation never interleave.
        /// The dictionary is never trimmed.
        /// </summary>
        private SemaphoreSlim GetOperationGate(string operationId)
            => _operationGates.GetOrAdd(operationId, static _ => new SemaphoreSlim(1, 1));

        private DateTimeOffset Now() => _clock();

        /// <summary>
        /// True only for an attempt still Unknown, with no OrderId or PaymentId and a known
        /// CreatedUtc, that has gone at least NeverRegisteredMargin without the order appearing.
        /// Example: created 10:00, checked at 10:05 or later, gives true. A default CreatedUtc
        /// never qualifies, so an undated attempt is never given up on.
        /// </summary>
        private bool IsNeverRegistered(PointCheckoutAttempt attempt)
        {
            if (attempt.Phase != PointCheckoutPhase.Unknown
                || !string.IsNullOrWhiteSpace(attempt.OrderId)
                || !string.IsNullOrWhiteSpace(attempt.PaymentId)
                || attempt.CreatedUtc == default)
            {
                return false;
            }

            return Now() - attempt.CreatedUtc >= NeverRegisteredMargin;
        }

        /// <summary>
        /// Only a 4xx response with a non-empty code from the list counts as a refusal before the
        /// order existed. 5xx responses and unlisted codes stay uncertain.
        /// </summary>
        internal static bool IsRefusalBeforeOrder(PointBackendException ex)
        {
            if (ex.StatusCode is >= 400 and < 500
                && ex.Code is { Length: > 0 } code
                && RefusalBeforeOrderCodes.Contains(code))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Id que viaja al backend para el intento: <paramref name="attempt"/>.OperationId tal cual en el
        /// primer intento, y OperationId + "-a" + AttemptSequence a partir del reenvío, sin superar los
        /// 64 caracteres.
        /// </summary>
        internal static string BuildWireOperationId(PointCheckoutAttempt attempt)
            => BuildWireOperationId(attempt.OperationId, attempt.AttemptSequence);

        internal static string BuildWireOperationId(string operationId, int attemptSequence)
        {
            if (attemptSequence <= 1)
            {
                return operationId;
            }

            var suffix = "-a" + attemptSequence.ToString(CultureInfo.InvariantCulture);
            var wireOperationId = operationId + suffix;
            if (wireOperationId.Length > 64)
            {
                throw new InvalidOperationException("El OperationId es demasiado largo para un reintento de Point.");
            }

            return wireOperationId;
        }

        internal static void ValidateRequest(PointCheckoutRequest request)
        {
            ValidateOperationId(request.OperationId);
            // Example: 10.50 is valid; 10.505 rounds to 10.50, differs, and is rejected; 0 and
            // negative amounts are rejected.
            if (request.Amount <= 0m || decimal.Round(request.Amount, 2) != request.Amount)
            {
                throw new ArgumentException("El importe de la porción Point debe ser positivo y con hasta dos decimales.", nameof(request));
            }

            var moneda = (request.Currency ?? string.Empty).Trim();
            if (!MpQrCheckoutRules.IsSupportedQrCurrency(moneda))
            {
                throw new ArgumentException("Mercado Pago sólo opera en pesos argentinos (ARS) o uruguayos (UYU).", nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.TerminalId))
            {
                throw new ArgumentException("La terminal Point es obligatoria para el cobro.", nameof(request));
            }

            // The hash is trimmed only for validation; MatchesRequest trims it again when
            // comparing.
            if (!DraftHashPattern.IsMatch((request.DraftHash ?? string.Empty).Trim()))
            {
                throw new ArgumentException("El hash del borrador es inválido (8 a 128 caracteres).", nameof(request));
            }

            // Los límites de QR se validan acá: el coordinator no debe crear una orden QR fuera de rango.
            if (MpQrCheckoutRules.IsQrTarget(request.TerminalId))
            {
                var mensaje = MpQrCheckoutRules.ValidateAmount(request.Amount, moneda);
                if (mensaje is not null)
                {
                    throw new ArgumentException(mensaje, nameof(request));
                }
            }
        }

        /// <summary>
        /// True si el journal ya guarda este mismo cobro: hash del borrador, importe, moneda y terminal.
        /// </summary>
        private static bool MatchesRequest(PointCheckoutAttempt attempt, PointCheckoutRequest request)
            => string.Equals(attempt.DraftHash, (request.DraftHash ?? string.Empty).Trim(), StringComparison.Ordinal)
               && attempt.Amount == request.Amount
               && string.Equals(attempt.Currency, (request.Currency ?? string.Empty).Trim(), StringComparison.Ordinal)
               && string.Equals(attempt.TerminalId, (request.TerminalId ?? string.Empty).Trim(), StringComparison.Ordinal);

        private static void ValidateOperationId(string operationId)
        {
            // A surrounding space is tolerated here, but callers use the id without trimming
            // except in SwitchPointToQrAsync.
            var normalized = (operationId ?? string.Empty).Trim();
            if (!OperationIdPattern.IsMatch(normalized))
            {
                throw new ArgumentException("El identificador de operación es inválido (8 a 64 caracteres alfanuméricos, punto, guion o guion bajo).", nameof(operationId));
            }
        }

        private static string RequireNonEmpty(string? value, string parameterName, string message)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                throw new ArgumentException(message, parameterName);
            }

            return normalized;
        }
    }
}
