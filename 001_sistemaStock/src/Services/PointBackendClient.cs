using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Disposing cancels every in-flight operation through the lifetime token and releases the
    /// HttpClient only when this instance created it.
    /// </summary>
    public sealed class PointBackendClient : IPointBackendClient, IDisposable
    {
        /// <summary>
        /// Relative path appended to the chosen base address; ComposePointBaseUri avoids appending
        /// it twice when the base already ends with it.
        /// </summary>
        private const string PointApiPath = "/api/v1/integrations/point";
        /// <summary>
        /// Header carrying the session token on every request except the session creation POST
        /// itself.
        /// </summary>
        private const string SessionHeaderName = "X-Point-Session";
        /// <summary>
        /// Upper bound on server error text copied into exception messages; longer text is cut and
        /// suffixed with "...".
        /// </summary>
        private const int MaxServerMessageLength = 300;
        /// <summary>
        /// Error code that GetOrderAsync turns into a null result on HTTP 404 instead of an
        /// exception.
        /// </summary>
        private const string OrderNotFoundCode = "order_not_found";

        /// <summary>
        /// Applies to every call except order creation, including the session POST.
        /// </summary>
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Longer limit used only by CreateOrderAsync and CreateQrOrderAsync.
        /// </summary>
        private static readonly TimeSpan CreateOrderTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// A token counts as stale this long before its stated expiry, so a request is never sent
        /// with a token about to lapse in flight.
        /// </summary>
        private static readonly TimeSpan SessionRenewWindow = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Used when the server's expiry is missing or already in the past, so a fresh token is
        /// still kept for a bounded time.
        /// </summary>
        private static readonly TimeSpan FallbackSessionLifetime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Total length 8 to 64: one leading letter or digit followed by 7 to 63 letters, digits,
        /// dots, underscores or hyphens; "abc12345" passes, "ab:12345" and "-abc1234" do not.
        /// </summary>
        private static readonly Regex OperationIdPattern = new(
            @"^[A-Za-z0-9][A-Za-z0-9._-]{7,63}$", RegexOptions.Compiled);
        /// <summary>
        /// Unlike operation ids, colons are allowed and any of the listed characters may lead;
        /// length is 8 to 128.
        /// </summary>
        private static readonly Regex DraftHashPattern = new(
            @"^[A-Za-z0-9._:-]{8,128}$", RegexOptions.Compiled);

        /// <summary>
        /// Shared by request bodies and response parsing; numbers sent as JSON strings are still
        /// read into numeric properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        private readonly HttpClient _httpClient;
        private readonly bool _ownsHttpClient;
        private readonly IPointSessionIdentityProvider _identityProvider;
        private readonly Uri _baseUri;
        /// <summary>
        /// Queried on every link start, so a later change in the returned country is picked up
        /// without recreating the client.
        /// </summary>
        private readonly Func<string> _countryProvider;
        /// <summary>
        /// One-slot gate so only one caller at a time can create a session; readers check freshness
        /// before and after waiting on it.
        /// </summary>
        private readonly SemaphoreSlim _sessionGate = new(1, 1);
        /// <summary>
        /// Cancelled by Dispose; every operation scope links to it so disposal aborts waiting and
        /// in-flight requests.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();

        private string _sessionToken;
        /// <summary>
        /// The dataset, device and fingerprint below record the context the current token was
        /// issued for; EnsureSessionAsync compares them with the live identity before reusing the
        /// token.
        /// </summary>
        private string _sessionDatasetId;
        private string _sessionDeviceId;
        private string _sessionSourceFingerprint;
        /// <summary>
        /// MinValue makes IsSessionFresh false until a session has been created.
        /// </summary>
        private DateTimeOffset _sessionExpiresUtc = DateTimeOffset.MinValue;
        private bool _disposed;

        public PointBackendClient(
            HttpClient httpClient = null,
            IPointSessionIdentityProvider identityProvider = null,
            Uri baseUriOverride = null,
            Func<string> countryProvider = null)
        {
            // The default is a lambda, so BusinessRegion.CountryCode is read at each use rather
            // than captured now.
            _countryProvider = countryProvider ?? (() => BusinessRegion.CountryCode);
            // A caller-supplied client is used as is: its handler's redirect policy and its own
            // Timeout stay as configured and it is not disposed here.
            HttpClient client = httpClient;
            if (client == null)
            {
                // AllowAutoRedirect = false: ninguna cabecera (sesión o token del backend) debe
                // seguirse a otro host. Un redirect se trata como error.
                client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                {
                    // El timeout por request lo aplica cada método (ver SendOnceAsync).
                    Timeout = System.Threading.Timeout.InfiniteTimeSpan
                };
            }

            // Ownership is decided by whether a client was passed in, not by whether the handler
            // was created here.
            _httpClient = client;
            _ownsHttpClient = httpClient == null;
            _identityProvider = identityProvider;
            // Resolved once; all later BuildUri calls are relative to this fixed base.
            _baseUri = ResolveBaseUri(baseUriOverride);
        }

        public void Dispose()
        {
            // Repeated Dispose calls are no-ops.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Cancelling before disposing the client lets pending operations end through
            // cancellation of their linked scope.
            _lifetimeCts.Cancel();
            if (_ownsHttpClient)
            {
                _httpClient.Dispose();
            }
        }

        #region API pública

        public async Task<PointStatusDto> GetStatusAsync(CancellationToken ct = default)
        {
            // The linked scope ends this call when either the caller's token or Dispose cancels.
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Get, BuildUri("status")),
                DefaultRequestTimeout, "GetStatus", scope.Token).ConfigureAwait(false);
            // Any non-success status is thrown here before the body is read as a status object.
            PointStatusDto status = await ReadRequiredJsonAsync<PointStatusDto>(
                response, "GetStatus", scope.Token).ConfigureAwait(false);
            // Se recuerda la cuenta para el diagnóstico de Mercado Pago.
            MpDiagnostics.RememberAccount(status);
            return status;
        }

        public async Task<PointLinkDto> StartLinkAsync(CancellationToken ct = default)
        {
            using var scope = CreateOperationScope(ct);
            // The country sent is only ever "UY" or "AR", derived from the country provider.
            var payload = new PointLinkStartRequestDto { Country = ResolveLinkCountry() };
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post, BuildUri("link/start"), payload),
                DefaultRequestTimeout, "StartLink", scope.Token).ConfigureAwait(false);
            return await ReadRequiredJsonAsync<PointLinkDto>(
                response, "StartLink", scope.Token).ConfigureAwait(false);
        }

        public async Task<PointLinkDto> GetLinkStatusAsync(string linkId, CancellationToken ct = default)
        {
            // Validation runs before the scope is created, so bad input throws ArgumentException
            // without touching the network or the session.
            string normalizedLinkId = RequireNonEmpty(linkId, nameof(linkId),
                "El identificador de vinculación es obligatorio.");
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Get,
                    BuildUri("link/" + Uri.EscapeDataString(normalizedLinkId))),
                DefaultRequestTimeout, "GetLinkStatus", scope.Token).ConfigureAwait(false);
            PointLinkDto link = await ReadRequiredJsonAsync<PointLinkDto>(
                response, "GetLinkStatus", scope.Token).ConfigureAwait(false);
            // The backend may send link-specific fields; when LinkStatus or LinkReason has text it
            // overrides the generic field, otherwise the generic value is kept.
            link.Status = FirstNonEmpty(link.LinkStatus, link.Status);
            link.Reason = FirstNonEmpty(link.LinkReason, link.Reason);
            return link;
        }

        public async Task<IReadOnlyList<PointTerminalDto>> GetTerminalsAsync(CancellationToken ct = default)
        {
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Get, BuildUri("terminals")),
                DefaultRequestTimeout, "GetTerminals", scope.Token).ConfigureAwait(false);
            PointTerminalListDto list = await ReadRequiredJsonAsync<PointTerminalListDto>(
                response, "GetTerminals", scope.Token).ConfigureAwait(false);
            // A missing list in the response yields an empty list rather than null.
            return list.Terminals ?? new List<PointTerminalDto>();
        }

        public async Task<PointTerminalDto> SelectTerminalAsync(string terminalId, CancellationToken ct = default)
        {
            string normalizedTerminalId = RequireNonEmpty(terminalId, nameof(terminalId),
                "Indicá una terminal válida.");
            using var scope = CreateOperationScope(ct);
            var payload = new PointTerminalSelectionDto { TerminalId = normalizedTerminalId };
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post, BuildUri("terminal"), payload),
                DefaultRequestTimeout, "SelectTerminal", scope.Token).ConfigureAwait(false);
            TerminalPayload terminal = await ReadRequiredJsonAsync<TerminalPayload>(
                response, "SelectTerminal", scope.Token).ConfigureAwait(false);
            // The response is read into a private shape that accepts either Id or TerminalId; when
            // Id is blank, TerminalId is used, and when both are missing the id becomes an empty
            // string.
            return new PointTerminalDto
            {
                Id = string.IsNullOrWhiteSpace(terminal.Id) ? terminal.TerminalId ?? string.Empty : terminal.Id,
                Name = terminal.Name,
                StoreId = terminal.StoreId,
                PosId = terminal.PosId,
                OperatingMode = terminal.OperatingMode
            };
        }

        public async Task<PointOrderDto> CreateOrderAsync(
            string operationId, decimal amount, string currency, string terminalId,
            string draftHash, CancellationToken ct = default)
        {
            // Each validator trims and checks its value in this order, so the first invalid
            // argument decides which ArgumentException is thrown; terminalId is only trimmed, with
            // null sent as an empty string.
            string normalizedOperationId = ValidateOperationId(operationId);
            // The amount goes out as an invariant-culture string with exactly two decimals, e.g.
            // 1500.5 becomes "1500.50".
            string normalizedAmount = ValidateAmount(amount);
            string normalizedCurrency = ValidateChargeCurrency(currency);
            string normalizedDraftHash = ValidateDraftHash(draftHash);
            using var scope = CreateOperationScope(ct);
            var payload = new PointOrderRequestDto
            {
                OperationId = normalizedOperationId,
                Amount = normalizedAmount,
                Currency = normalizedCurrency,
                TerminalId = terminalId?.Trim() ?? string.Empty,
                DraftHash = normalizedDraftHash
            };
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post, BuildUri("orders"), payload),
                CreateOrderTimeout, "CreateOrder", scope.Token).ConfigureAwait(false);
            PointOrderEnvelopeDto envelope = await ReadRequiredJsonAsync<PointOrderEnvelopeDto>(
                response, "CreateOrder", scope.Token).ConfigureAwait(false);
            // A success response without an order object is turned into an exception instead of
            // returning null.
            return RequireOrder(envelope, "CreateOrder");
        }

        public async Task<PointOrderDto> GetOrderAsync(string operationId, CancellationToken ct = default)
        {
            string normalizedOperationId = ValidateOperationId(operationId);
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Get,
                    BuildUri("orders/" + Uri.EscapeDataString(normalizedOperationId))),
                DefaultRequestTimeout, "GetOrder", scope.Token).ConfigureAwait(false);
            // A 404 is handled before ReadRequiredJsonAsync, which would otherwise throw on it.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // The error body is parsed here only to learn the server's code; the exception is
                // returned, not thrown, so it can be discarded.
                PointBackendException notFound = await CreateHttpErrorAsync(
                    response, "GetOrder", scope.Token).ConfigureAwait(false);
                if (string.Equals(notFound.Code, OrderNotFoundCode, StringComparison.Ordinal))
                {
                    // Null means the backend has no order for this operation id; callers must
                    // handle it distinctly from a failure.
                    return null;
                }

                // Any other 404, such as a wrong route, still surfaces as an error.
                throw notFound;
            }

            PointOrderEnvelopeDto envelope = await ReadRequiredJsonAsync<PointOrderEnvelopeDto>(
                response, "GetOrder", scope.Token).ConfigureAwait(false);
            return RequireOrder(envelope, "GetOrder");
        }

        public async Task<PointOrderDto> CancelOrderAsync(string operationId, CancellationToken ct = default)
        {
            string normalizedOperationId = ValidateOperationId(operationId);
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Post,
                    BuildUri("orders/" + Uri.EscapeDataString(normalizedOperationId) + "/cancel")),
                DefaultRequestTimeout, "CancelOrder", scope.Token).ConfigureAwait(false);
            PointOrderEnvelopeDto envelope = await ReadRequiredJsonAsync<PointOrderEnvelopeDto>(
                response, "CancelOrder", scope.Token).ConfigureAwait(false);
            return RequireOrder(envelope, "CancelOrder");
        }

        public async Task<bool> AcknowledgeAsync(
            string operationId, string ventaId, string draftHash, CancellationToken ct = default)
        {
            string normalizedOperationId = ValidateOperationId(operationId);
            string normalizedDraftHash = ValidateDraftHash(draftHash);
            string normalizedVentaId = RequireNonEmpty(ventaId, nameof(ventaId),
                "El identificador de venta es obligatorio.");
            using var scope = CreateOperationScope(ct);
            var payload = new PointOrderAckDto
            {
                VentaId = normalizedVentaId,
                DraftHash = normalizedDraftHash
            };
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post,
                    BuildUri("orders/" + Uri.EscapeDataString(normalizedOperationId) + "/ack"), payload),
                DefaultRequestTimeout, "Acknowledge", scope.Token).ConfigureAwait(false);
            PointOrderEnvelopeDto envelope = await ReadRequiredJsonAsync<PointOrderEnvelopeDto>(
                response, "Acknowledge", scope.Token).ConfigureAwait(false);
            // Only the acknowledgement flag is returned; the envelope's order is not required
            // here, unlike the other order calls.
            return envelope.Acked;
        }

        /// <summary>
        /// Walks the pending list page by page, concatenating orders until the server signals the
        /// end, stops advancing or returns an empty page.
        /// </summary>
        public async Task<IReadOnlyList<PointOrderDto>> GetPendingAsync(CancellationToken ct = default)
        {
            using var scope = CreateOperationScope(ct);
            var pending = new List<PointOrderDto>();
            // Null selects the first page; only cursors above zero are ever sent.
            long? cursor = null;
            while (true)
            {
                // Example: the first request goes to "pending"; if that page returns NextCursor
                // 42, the next goes to "pending?cursor=42".
                Uri uri = cursor is > 0
                    ? BuildUri("pending?cursor=" + cursor.Value.ToString(CultureInfo.InvariantCulture))
                    : BuildUri("pending");
                using HttpResponseMessage response = await SendWithSessionAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, uri),
                    DefaultRequestTimeout, "GetPending", scope.Token).ConfigureAwait(false);
                PointPendingDto page = await ReadRequiredJsonAsync<PointPendingDto>(
                    response, "GetPending", scope.Token).ConfigureAwait(false);

                if (page.Orders is { Count: > 0 })
                {
                    pending.AddRange(page.Orders);
                }

                // A missing, zero or negative next cursor ends the walk; this also covers a last
                // page that still contains orders.
                if (page.NextCursor is not > 0)
                {
                    break;
                }

                // Guards against loops: if the page fetched with cursor 42 reports NextCursor 42
                // or lower, paging stops with a "pagination_stalled" error rather than repeating
                // pages forever.
                if (cursor is not null && page.NextCursor <= cursor.Value)
                {
                    throw new PointBackendException(
                        "Point no avanzó el cursor de pendientes; se detuvo la paginación para no repetir resultados.",
                        null, "pagination_stalled", null);
                }

                // A page with no orders but a forward cursor also ends paging, so what was
                // collected so far is returned.
                if (page.Orders is not { Count: > 0 })
                {
                    break;
                }

                cursor = page.NextCursor;
            }

            return pending;
        }

        public async Task<bool> UnlinkAsync(CancellationToken ct = default)
        {
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Post, BuildUri("unlink")),
                DefaultRequestTimeout, "Unlink", scope.Token).ConfigureAwait(false);
            PointUnlinkDto result = await ReadRequiredJsonAsync<PointUnlinkDto>(
                response, "Unlink", scope.Token).ConfigureAwait(false);
            // Returns the server's unlinked flag; the local session token is left as it is.
            return result.Unlinked;
        }

        public async Task<PointOrderDto> CreateQrOrderAsync(
            string operationId, decimal amount, string currency, string posExternalId,
            string draftHash, CancellationToken ct = default)
        {
            // All arguments are validated while building the payload, before the scope and before
            // any request, in the order the properties are listed.
            var payload = new PointQrOrderRequestDto
            {
                OperationId = ValidateOperationId(operationId),
                Amount = ValidateAmount(amount),
                Currency = ValidateChargeCurrency(currency),
                PosExternalId = RequireNonEmpty(posExternalId, nameof(posExternalId),
                    "Elegí la caja de Mercado Pago de esta PC."),
                DraftHash = ValidateDraftHash(draftHash)
            };
            // Shares the longer order-creation timeout with CreateOrderAsync.
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post, BuildUri("orders/qr"), payload),
                CreateOrderTimeout, "CreateQrOrder", scope.Token).ConfigureAwait(false);
            PointOrderEnvelopeDto envelope = await ReadRequiredJsonAsync<PointOrderEnvelopeDto>(
                response, "CreateQrOrder", scope.Token).ConfigureAwait(false);
            return RequireOrder(envelope, "CreateQrOrder");
        }

        public async Task<IReadOnlyList<MpQrStoreDto>> GetQrStoresAsync(CancellationToken ct = default)
        {
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Get, BuildUri("qr/stores")),
                DefaultRequestTimeout, "GetQrStores", scope.Token).ConfigureAwait(false);
            MpQrStoreListDto list = await ReadRequiredJsonAsync<MpQrStoreListDto>(
                response, "GetQrStores", scope.Token).ConfigureAwait(false);
            return list.Stores ?? new List<MpQrStoreDto>();
        }

        public async Task<MpQrStoreDto> CreateQrStoreAsync(MpQrStoreRequestDto request, CancellationToken ct = default)
        {
            // The three required fields are checked for non-blank text, but the trimmed results
            // are discarded and the request object is serialized exactly as passed in.
            ArgumentNullException.ThrowIfNull(request);
            RequireNonEmpty(request.Name, nameof(request.Name), "Indicá el nombre de la sucursal.");
            RequireNonEmpty(request.CityName, nameof(request.CityName), "Indicá la localidad de la sucursal.");
            RequireNonEmpty(request.StateName, nameof(request.StateName),
                "Indicá la provincia o el departamento de la sucursal.");
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post, BuildUri("qr/stores"), request),
                DefaultRequestTimeout, "CreateQrStore", scope.Token).ConfigureAwait(false);
            MpQrStoreEnvelopeDto envelope = await ReadRequiredJsonAsync<MpQrStoreEnvelopeDto>(
                response, "CreateQrStore", scope.Token).ConfigureAwait(false);
            // Unlike order calls, a missing store in the envelope is returned as null rather than
            // thrown.
            return envelope.Store;
        }

        public async Task<IReadOnlyList<MpQrCajaDto>> GetQrCajasAsync(CancellationToken ct = default)
        {
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => new HttpRequestMessage(HttpMethod.Get, BuildUri("qr/cajas")),
                DefaultRequestTimeout, "GetQrCajas", scope.Token).ConfigureAwait(false);
            MpQrCajaListDto list = await ReadRequiredJsonAsync<MpQrCajaListDto>(
                response, "GetQrCajas", scope.Token).ConfigureAwait(false);
            return list.Cajas ?? new List<MpQrCajaDto>();
        }

        public async Task<MpQrCajaDto> EnsureQrCajaAsync(
            string storeId, string name, string deviceKey, CancellationToken ct = default)
        {
            // Unlike CreateQrStoreAsync, the trimmed values are what get sent.
            var payload = new MpQrCajaRequestDto
            {
                StoreId = RequireNonEmpty(storeId, nameof(storeId), "Elegí la sucursal de Mercado Pago."),
                Name = RequireNonEmpty(name, nameof(name), "Indicá el nombre de la caja."),
                DeviceKey = RequireNonEmpty(deviceKey, nameof(deviceKey), "No se pudo identificar esta PC.")
            };
            using var scope = CreateOperationScope(ct);
            using HttpResponseMessage response = await SendWithSessionAsync(
                () => CreateJsonRequest(HttpMethod.Post, BuildUri("qr/cajas"), payload),
                DefaultRequestTimeout, "EnsureQrCaja", scope.Token).ConfigureAwait(false);
            MpQrCajaEnvelopeDto envelope = await ReadRequiredJsonAsync<MpQrCajaEnvelopeDto>(
                response, "EnsureQrCaja", scope.Token).ConfigureAwait(false);
            // The register comes straight from the envelope and may be null if the response lacks
            // it.
            return envelope.Caja;
        }

        #endregion

        #region Sesión y transporte

        /// <summary>
        /// Every public operation wraps the caller's token with the client's lifetime token;
        /// disposal checks happen here, so a disposed client throws before any network work.
        /// </summary>
        private CancellationTokenSource CreateOperationScope(CancellationToken ct)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PointBackendClient),
                    "El cliente de Point ya fue liberado.");
            }

            return CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
        }

        /// <summary>
        /// Envía la solicitud autenticada con sesión. Ante 401 invalida la sesión y reintenta
        /// una única vez (la request factory reproduce un HttpRequestMessage fresco).
        /// </summary>
        private async Task<HttpResponseMessage> SendWithSessionAsync(
            Func<HttpRequestMessage> requestFactory, TimeSpan timeout, string action, CancellationToken ct)
        {
            // The token value is kept so that a 401 can invalidate exactly this token and not one
            // another caller has already renewed.
            string sessionToken = await EnsureSessionAsync(ct).ConfigureAwait(false);
            // A message cannot be sent twice, so the first one is disposed here and the retry uses
            // a new one from the factory.
            using (HttpRequestMessage first = requestFactory())
            {
                HttpResponseMessage firstResponse = await SendOnceAsync(
                    first, sessionToken, timeout, action, ct).ConfigureAwait(false);
                if (firstResponse.StatusCode != HttpStatusCode.Unauthorized)
                {
                    // Any non-401 response, including other errors, is returned to the caller to
                    // inspect or throw.
                    return firstResponse;
                }

                firstResponse.Dispose();
            }

            // After a 401 the token is cleared so EnsureSessionAsync is forced to create a new
            // session.
            InvalidateSession(sessionToken);
            string renewedToken = await EnsureSessionAsync(ct).ConfigureAwait(false);
            using HttpRequestMessage retry = requestFactory();
            // The retry's response is returned whatever its status, so a second 401 surfaces as an
            // ordinary HTTP error instead of retrying again.
            return await SendOnceAsync(retry, renewedToken, timeout, action, ct).ConfigureAwait(false);
        }

        private async Task<string> EnsureSessionAsync(CancellationToken ct)
        {
            // Once a token exists, each call rechecks that dataset, device and source fingerprint
            // still match those it was issued for; a mismatch throws "context_changed" even when
            // the token is still fresh, and it does not clear the token.
            if (_identityProvider is not null && _sessionToken is not null)
            {
                PointSessionIdentity identity = await _identityProvider.GetIdentityAsync(ct).ConfigureAwait(false);
                string currentFingerprint = _identityProvider.ResolveSourceFingerprint();
                if (!string.Equals(identity.DatasetId, _sessionDatasetId, StringComparison.Ordinal)
                    || !string.Equals(identity.DeviceId, _sessionDeviceId, StringComparison.Ordinal)
                    || !string.Equals(currentFingerprint, _sessionSourceFingerprint, StringComparison.Ordinal))
                {
                    throw new PointBackendException(
                        "Cambió el origen de los datos. Volvé a abrir la integración desde la base correspondiente antes de continuar.",
                        null, "context_changed", null);
                }
            }

            // Fast path without the gate: a fresh token is returned immediately.
            string token = _sessionToken;
            if (IsSessionFresh(token))
            {
                return token;
            }

            // Double-checked: after waiting, another caller may already have created a session, so
            // freshness is tested again before creating one.
            await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                token = _sessionToken;
                if (IsSessionFresh(token))
                {
                    return token;
                }

                return await CreateSessionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _sessionGate.Release();
            }
        }

        /// <summary>
        /// Example: with an expiry of 10:05:00 the token is reused only until 10:04:00; an empty or
        /// null token is never fresh.
        /// </summary>
        private bool IsSessionFresh(string token) =>
            !string.IsNullOrEmpty(token) && DateTimeOffset.UtcNow < _sessionExpiresUtc - SessionRenewWindow;

        /// <summary>
        /// Alta de sesión con la clave de licencia, el dispositivo y el dataset de esta PC.
        /// Corre bajo el gate.
        /// </summary>
        private async Task<string> CreateSessionAsync(CancellationToken ct)
        {
            // A client built without an identity provider can never create a session, so every
            // public call fails here with InvalidOperationException.
            IPointSessionIdentityProvider provider = _identityProvider
                ?? throw new InvalidOperationException(
                    "El cliente de Point no tiene un proveedor de identidad de sesión configurado.");

            // La identidad va en el cuerpo del POST; sólo se confirma el token si el contexto
            // sigue siendo el mismo después del alta.
            PointSessionIdentity identity = await provider.GetIdentityAsync(ct).ConfigureAwait(false);
            // The fingerprint is captured before the POST so it can be compared again after the
            // response.
            string sourceFingerprint = provider.ResolveSourceFingerprint();
            var payload = new PointSessionRequestDto
            {
                LicenseKey = identity.LicenseKey ?? string.Empty,
                DeviceId = identity.DeviceId ?? string.Empty,
                DatasetId = identity.DatasetId ?? string.Empty
            };

            using HttpRequestMessage request = CreateJsonRequest(
                HttpMethod.Post, BuildUri("session"), payload);
            using HttpResponseMessage response = await SendOnceAsync(
                request, null, DefaultRequestTimeout, "CreateSession", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The license key is passed as the secret so it is masked out of any server
                // message copied into the exception.
                throw await CreateHttpErrorAsync(
                    response, "CreateSession", ct, identity.LicenseKey).ConfigureAwait(false);
            }

            // Deserialized directly rather than through ReadRequiredJsonAsync because the success
            // check was already made above.
            PointSessionDto session = await DeserializeAsync<PointSessionDto>(
                response, "CreateSession", ct).ConfigureAwait(false);
            if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            {
                throw new PointBackendException(
                    "Point no devolvió una sesión válida.", (int)response.StatusCode, null, null);
            }

            // The identity is read a second time after the network round trip; if dataset, device
            // or fingerprint moved meanwhile, the new token is discarded and nothing is stored.
            PointSessionIdentity currentIdentity = await provider.GetIdentityAsync(ct).ConfigureAwait(false);
            if (!string.Equals(identity.DatasetId, currentIdentity.DatasetId, StringComparison.Ordinal)
                || !string.Equals(identity.DeviceId, currentIdentity.DeviceId, StringComparison.Ordinal)
                || !string.Equals(sourceFingerprint, provider.ResolveSourceFingerprint(), StringComparison.Ordinal))
            {
                throw new PointBackendException(
                    "Cambió el origen de los datos durante la conexión. No se enviará ninguna operación con esa sesión.",
                    null, "context_changed", null);
            }

            // Example: if the server sends an expiry already past or unset, the token is kept for
            // five minutes from now instead.
            _sessionExpiresUtc = session.ExpiresUtc > DateTimeOffset.UtcNow
                ? session.ExpiresUtc
                : DateTimeOffset.UtcNow + FallbackSessionLifetime;
            // Fields are written only after all checks passed, so a failed creation leaves the
            // previous session state untouched.
            _sessionToken = session.SessionToken;
            _sessionDatasetId = identity.DatasetId;
            _sessionDeviceId = identity.DeviceId;
            _sessionSourceFingerprint = sourceFingerprint;
            return session.SessionToken;
        }

        private void InvalidateSession(string staleToken)
        {
            // Only clears the session if it still holds the token that got the 401; a token
            // already replaced by a concurrent renewal is kept.
            if (string.Equals(_sessionToken, staleToken, StringComparison.Ordinal))
            {
                _sessionToken = null;
                _sessionExpiresUtc = DateTimeOffset.MinValue;
            }
        }

        private async Task<HttpResponseMessage> SendOnceAsync(
            HttpRequestMessage request, string sessionToken, TimeSpan timeout,
            string action, CancellationToken ct)
        {
            // Fails fast if the operation was already cancelled, before any header or request
            // work.
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(sessionToken))
            {
                // TryAddWithoutValidation adds the raw token without header format parsing.
                request.Headers.TryAddWithoutValidation(SessionHeaderName, sessionToken);
            }

            // The per-request timeout is a linked source, so it fires on its own deadline or when
            // the outer scope cancels.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                timeoutCts.CancelAfter(timeout);
                HttpResponseMessage response = await _httpClient.SendAsync(
                    request, timeoutCts.Token).ConfigureAwait(false);
                int code = (int)response.StatusCode;
                // The self-built client does not follow redirects, so 3xx codes reach here and are
                // rejected; the response is disposed before throwing.
                if (code is >= 300 and < 400)
                {
                    // Sin redirects automáticos, una 3xx aquí es un redirect inesperado.
                    response.Dispose();
                    throw new PointBackendException(
                        $"Point respondió con una redirección inesperada (HTTP {code}).", code, null, null);
                }

                return response;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw new PointBackendException(
                    $"Point no respondió en {(int)timeout.TotalSeconds} segundos ({action}).", null, null, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new PointBackendException(
                    $"No se pudo contactar el servicio Point ({action}).", null, null, ex);
            }
        }

        /// <summary>
        /// Combines the status check and deserialization; a JSON null body is treated as an empty
        /// response and thrown, so callers never receive null from it.
        /// </summary>
        private static async Task<T> ReadRequiredJsonAsync<T>(
            HttpResponseMessage response, string action, CancellationToken ct) where T : class
        {
            await ThrowIfNotSuccessAsync(response, action, ct).ConfigureAwait(false);
            T payload = await DeserializeAsync<T>(response, action, ct).ConfigureAwait(false);
            if (payload is null)
            {
                throw new PointBackendException(
                    $"Point devolvió una respuesta vacía ({action}).", (int)response.StatusCode, null, null);
            }

            return payload;
        }

        private static async Task<T> DeserializeAsync<T>(
            HttpResponseMessage response, string action, CancellationToken ct) where T : class
        {
            try
            {
                // Only JSON syntax or shape errors are converted; other exceptions from reading
                // the content propagate as they are.
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
                    .ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                throw new PointBackendException(
                    $"Point devolvió una respuesta ilegible ({action}).", (int)response.StatusCode,
                    null, ex);
            }
        }

        private static async Task ThrowIfNotSuccessAsync(
            HttpResponseMessage response, string action, CancellationToken ct)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // The built exception is thrown here, so error responses never reach the deserializer.
            throw await CreateHttpErrorAsync(response, action, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Construye la excepción con el error estructurado que devuelve el servicio Point:
        /// {"error":"...","code":"..."}. El secreto de licencia se sanitiza del mensaje.
        /// </summary>
        private static async Task<PointBackendException> CreateHttpErrorAsync(
            HttpResponseMessage response, string action, CancellationToken ct, string secret = null)
        {
            // The status stays in the exception even when the body cannot be read.
            int status = (int)response.StatusCode;
            string code = null;
            string serverMessage = null;
            try
            {
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Bodies longer than 8 KiB or blank are not parsed, and the generic status message
                // is used.
                if (!string.IsNullOrWhiteSpace(body) && body.Length <= 8 * 1024)
                {
                    using JsonDocument document = JsonDocument.Parse(body);
                    // Only a JSON object yields a code and message; an array or scalar root leaves
                    // both null.
                    if (document.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        code = ReadStringProperty(document.RootElement, "code");
                        serverMessage = ReadStringProperty(document.RootElement, "error");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through; every other failure while reading or parsing the
                // body is swallowed so the HTTP error itself still gets reported.
                throw;
            }
            catch (Exception)
            {
                // Sin cuerpo legible: se usa el mensaje genérico por estado HTTP.
            }

            string message;
            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                // Line breaks are flattened and the secret is masked before truncation, so cutting
                // at 300 characters cannot expose part of an unmasked secret.
                string sanitized = Sanitize(serverMessage.Trim(), secret);
                if (sanitized.Length > MaxServerMessageLength)
                {
                    sanitized = sanitized[..MaxServerMessageLength] + "...";
                }

                // Example: status 409 with code "order_exists" and error text "ya existe" gives
                // "Point respondió HTTP 409 (order_exists): ya existe".
                message = code is { Length: > 0 }
                    ? $"Point respondió HTTP {status} ({code}): {sanitized}"
                    : $"Point respondió HTTP {status}: {sanitized}";
            }
            else
            {
                // Without server text the action name replaces it, and the code, if one was
                // parsed, is still kept on the exception.
                message = $"Point respondió HTTP {status} ({action}).";
            }

            return new PointBackendException(message, status, code, null);
        }

        /// <summary>
        /// Property names match case-insensitively and the first match wins; a non-string value is
        /// rendered as its JSON text, so a numeric code 42 becomes "42".
        /// </summary>
        private static string ReadStringProperty(JsonElement element, string name)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => property.Value.ToString()
                };
            }

            return null;
        }

        /// <summary>
        /// Carriage returns and newlines become spaces so server text stays on one line in the
        /// message.
        /// </summary>
        private static string Sanitize(string text, string secret)
        {
            string sanitized = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Secrets shorter than four characters are not masked.
            if (!string.IsNullOrWhiteSpace(secret) && secret.Length >= 4)
            {
                sanitized = sanitized.Replace(secret, "***", StringComparison.Ordinal);
            }

            return sanitized;
        }

        #endregion

        #region Utilidades

        /// <summary>
        /// Returns the first argument with visible text, or null when all are null, empty or
        /// whitespace.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Shared by order-returning calls so that a missing envelope or order always yields a
        /// PointBackendException, never a null order.
        /// </summary>
        private static PointOrderDto RequireOrder(PointOrderEnvelopeDto envelope, string action)
        {
            if (envelope?.Order is null)
            {
                throw new PointBackendException(
                    $"Point devolvió una orden incompleta ({action}).", null, null, null);
            }

            return envelope.Order;
        }

        private static HttpRequestMessage CreateJsonRequest<T>(
            HttpMethod method, Uri uri, T payload) =>
            new(method, uri) { Content = JsonContent.Create(payload, options: JsonOptions) };

        /// <summary>
        /// Relative paths resolve against a base ending in a slash, e.g. base
        /// ".../integrations/point/" plus "orders/abc12345" gives
        /// ".../integrations/point/orders/abc12345".
        /// </summary>
        private Uri BuildUri(string relativePath) => new(_baseUri, relativePath);

        private static Uri ResolveBaseUri(Uri baseUriOverride)
        {
            // An override that is relative, hostless or not accepted by host falls back silently
            // to the build channel's cloud address.
            if (baseUriOverride is not null && IsAcceptableOverride(baseUriOverride))
            {
                return ComposePointBaseUri(baseUriOverride);
            }

            Uri cloudBase = CloudApiEndpointHelper.GetCloudApiBaseUriForBuildChannel();
            return ComposePointBaseUri(cloudBase);
        }

        /// <summary>
        /// Overrides aceptados: hosts locales y hosts que contienen "staging". Cualquier otro
        /// se ignora y se usa la nube del canal de build.
        /// </summary>
        private static bool IsAcceptableOverride(Uri candidate)
        {
            if (!candidate.IsAbsoluteUri || string.IsNullOrWhiteSpace(candidate.Host))
            {
                return false;
            }

            // Brackets are removed so an IPv6 literal host such as "[::1]" is compared as "::1".
            string host = candidate.Host.Trim('[', ']');
            // Accepted hosts are those CloudApiEndpointHelper treats as local and any host whose
            // name contains "staging" in any letter case.
            return CloudApiEndpointHelper.IsLocalHost(host)
                   || host.Contains("staging", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes a base so the integration path appears once and ends with "/"; without the
        /// trailing slash, Uri resolution would drop the last path segment.
        /// </summary>
        private static Uri ComposePointBaseUri(Uri cloudBase)
        {
            string trimmed = cloudBase.AbsoluteUri.TrimEnd('/');
            if (trimmed.EndsWith(PointApiPath, StringComparison.OrdinalIgnoreCase))
            {
                return new Uri(trimmed + "/");
            }

            return new Uri(trimmed + PointApiPath + "/");
        }

        /// <summary>
        /// Null and whitespace-only values count as empty; the result is trimmed, and the error
        /// names the parameter given by the caller.
        /// </summary>
        private static string RequireNonEmpty(string value, string parameterName, string message)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                throw new ArgumentException(message, parameterName);
            }

            return normalized;
        }

        private static string ValidateOperationId(string operationId)
        {
            // Surrounding whitespace is removed before matching, and the trimmed id is what gets
            // sent and put into request paths.
            string normalized = (operationId ?? string.Empty).Trim();
            if (!OperationIdPattern.IsMatch(normalized))
            {
                throw new ArgumentException(
                    "El identificador de operación es inválido (8 a 64 caracteres alfanuméricos, sin dos puntos).",
                    nameof(operationId));
            }

            return normalized;
        }

        private static string ValidateDraftHash(string draftHash)
        {
            string normalized = (draftHash ?? string.Empty).Trim();
            if (!DraftHashPattern.IsMatch(normalized))
            {
                throw new ArgumentException(
                    "El hash del borrador es inválido (8 a 128 caracteres).",
                    nameof(draftHash));
            }

            return normalized;
        }

        /// <summary>Moneda aceptada por el cobro: la que admite MpQrCheckoutRules.</summary>
        private static string ValidateChargeCurrency(string currency)
        {
            string normalized = (currency ?? string.Empty).Trim();
            // The accepted set is decided by MpQrCheckoutRules; the value is only trimmed, not
            // upper-cased, before that check.
            if (!MpQrCheckoutRules.IsSupportedQrCurrency(normalized))
            {
                throw new ArgumentException(
                    "Mercado Pago sólo opera en pesos argentinos (ARS) o uruguayos (UYU).",
                    nameof(currency));
            }

            return normalized;
        }

        // País de vinculación: UY o, en cualquier otro caso, AR.
        private string ResolveLinkCountry() =>
            (_countryProvider() ?? string.Empty).Trim().ToUpperInvariant() == "UY"
                ? "UY"
                : "AR";

        private static string ValidateAmount(decimal amount)
        {
            // Accepts values from 0.01 up to 999999999.99 with at most two decimals; 10.005
            // differs from its rounded value and is rejected, as are 0 and 1000000000.
            if (amount <= 0m || amount >= 1000000000m || decimal.Round(amount, 2) != amount)
            {
                throw new ArgumentException(
                    "El importe debe ser un número positivo con hasta dos decimales (hasta 9 dígitos enteros).",
                    nameof(amount));
            }

            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Response shape for terminal selection, accepting both id spellings the server may send
        /// before SelectTerminalAsync maps it to PointTerminalDto.
        /// </summary>
        private sealed class TerminalPayload
        {
            public string Id { get; set; }
            public string TerminalId { get; set; }
            public string Name { get; set; }
            public string StoreId { get; set; }
            public string PosId { get; set; }
            public string OperatingMode { get; set; }
        }

        #endregion
    }
}
