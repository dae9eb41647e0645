/*
 * Looks up a taxpayer's registration record in the ARCA padrón web service from a DNI or CUIT
 * typed by the user, and maps the SOAP reply to an AfipConstanciaPersona. BuscarPersonaAsync turns
 * the input into one or more 11-digit identifiers and queries each in turn through
 * BuscarPersonaPorIdentificadorAsync, which posts a hand-built getPersona_v2 envelope. Each
 * request needs a WSAA login ticket. ObtenerTicketAsync looks in an in-memory cache, then in the
 * database store, and only then asks WSAA for a new ticket, which it writes to the database and to
 * files under local application data. A token-expiry fault clears the cached ticket and retries
 * the request once. The parsing half extracts names, fiscal address and tax lists, and infers the
 * VAT condition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using sistemaStock.Helpers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using sistemaStock.Models;
using Wsaa;

namespace sistemaStock.Services
{
    /// <summary>
    /// The ticket cache and the active service name belong to each instance, but the lock that
    /// guards WSAA requests is static, so all instances share one refresh at a time.
    /// </summary>
    public sealed class ConstanciaInscripcionService : IConstanciaInscripcionService
    {
        /// <summary>
        /// Name of the IHttpClientFactory client requested in the constructor. It is public, so
        /// other code can refer to the same named client.
        /// </summary>
        public const string HttpClientName = "AfipConstancia";
        private const string PRIMARY_SERVICE_NAME = "ws_sr_constancia_inscripcion";
        private const string WSAA_URL_HOMO = "https://wsaahomo.afip.gov.ar/ws/services/LoginCms";
        private const string WSAA_URL_PROD = "https://wsaa.afip.gov.ar/ws/services/LoginCms";
        private const string SERVICE_URL_HOMO = "https://awshomo.afip.gov.ar/sr-padron/webservices/personaServiceA5";
        private const string SERVICE_URL_PROD = "https://aws.afip.gov.ar/sr-padron/webservices/personaServiceA5";
        /// <summary>
        /// Service names tried when looking up or requesting a ticket. It holds only the primary
        /// name, so EnumerateServiceNames yields that one name.
        /// </summary>
        private static readonly string[] ServiceCandidates = new[] { PRIMARY_SERVICE_NAME };

        /// <summary>
        /// Digit strings for which BuscarPersonaAsync skips the remote call and returns null after
        /// DelaySimulacionBusqueda. They are compared ordinally against the digits-only form of the
        /// input.
        /// </summary>
        private static readonly HashSet<string> DocumentosSinAutocompletado = new(StringComparer.Ordinal)
        {
            "12345678",
            "23456789",
            "20123456786",
            "27234567891"
        };

        /// <summary>
        /// Wait applied before returning null for those documents. A zero value would skip the
        /// wait.
        /// </summary>
        private static readonly TimeSpan DelaySimulacionBusqueda = TimeSpan.FromMilliseconds(350);

        private readonly LoginCMSClient _loginClient;
        private readonly DbAfipTicketStore _ticketStore;
        /// <summary>
        /// Tickets keyed by WSAA service name, ignoring case. It is filled from disk in the
        /// constructor, from the database store and from fresh WSAA replies. An entry is removed by
        /// InvalidateActiveTicket, or when it no longer outlives the expiry threshold.
        /// </summary>
        private readonly ConcurrentDictionary<string, LoginTicket> _ticketCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly HttpClient _httpClient;
        private readonly bool _isProd;
        private readonly string _environmentKey;
        private readonly string _cuitRepresentada;
        private readonly string _ticketDirectory;
        /// <summary>
        /// Static, so only one WSAA ticket request runs at a time across every instance of this
        /// class. ObtenerTicketAsync checks the caches both before and after acquiring it.
        /// </summary>
        private static readonly SemaphoreSlim _ticketLock = new(1, 1);
        /// <summary>
        /// Service whose ticket is tried first and whose entry InvalidateActiveTicket removes. It
        /// is updated whenever a ticket is returned.
        /// </summary>
        private string _activeServiceName = PRIMARY_SERVICE_NAME;
        /// <summary>
        /// Token of the last ticket dropped after a token fault. TryGetCachedTicketAsync refuses a
        /// database ticket carrying this token, so the same rejected ticket is not loaded again.
        /// </summary>
        private string? _rejectedToken;

        public ConstanciaInscripcionService(DbAfipTicketStore ticketStore, IHttpClientFactory httpClientFactory)
        {
            _ticketStore = ticketStore ?? throw new ArgumentNullException(nameof(ticketStore));
            ArgumentNullException.ThrowIfNull(httpClientFactory);

            // Production mode selects both the WSAA endpoint and the padrón endpoint. It also sets
            // the environment key under which tickets are stored in the database.
            _isProd = Settings.Default.AfipModoProduccion;
            _environmentKey = _isProd ? "prod" : "homo";

            var cuitValor = Settings.Default.CuitEmisor;
            // A zero or negative CUIT is fatal only when fiscal features are on. Otherwise the
            // service is built with an empty CUIT, which BuscarPersonaAsync rejects if a lookup is
            // attempted with fiscal features enabled.
            if (cuitValor <= 0)
            {
                if (BusinessRegion.FiscalEnabled)
                    throw new InvalidOperationException("El CUIT configurado en Ajustes de ARCA no es válido.");
                _cuitRepresentada = string.Empty;
            }
            else
            {
                // Zero-pads to the 11 digits sent as cuitRepresentada, e.g. 123 becomes
                // "00000000123". A value with more than 11 digits is written in full.
                _cuitRepresentada = cuitValor.ToString("00000000000", CultureInfo.InvariantCulture);
            }

            // Each request is sent with a null URI, so the padrón endpoint set here as BaseAddress
            // is where every call posts. An expired 45-second timeout surfaces as
            // TaskCanceledException and is wrapped as a connection failure. Clearing Accept first
            // leaves a single text/xml value.
            _httpClient = httpClientFactory.CreateClient(HttpClientName);
            _httpClient.BaseAddress = new Uri(_isProd ? SERVICE_URL_PROD : SERVICE_URL_HOMO);
            _httpClient.Timeout = TimeSpan.FromSeconds(45);
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));

            // The WSAA client uses transport security (HTTPS) and caps replies at 256 KB (262144
            // bytes). A larger loginCms reply would fail the call.
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
            {
                MaxReceivedMessageSize = 256 * 1024
            };
            var wsaaUrl = _isProd ? WSAA_URL_PROD : WSAA_URL_HOMO;
            _loginClient = new LoginCMSClient(binding, new EndpointAddress(wsaaUrl));

            // Ticket files live in a fixed folder under the user's local application data.
            // CreateDirectory does nothing when the folder exists, so later writes can count on it
            // being there.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _ticketDirectory = Path.Combine(localAppData, "JalraFen", "PRIRATO");
            Directory.CreateDirectory(_ticketDirectory);

            // Disk tickets are cached even when expired, and TryGetCachedTicketAsync drops them on
            // first use. The first service with an unexpired disk ticket becomes active, provided
            // the active name is still the primary one.
            foreach (var serviceName in ServiceCandidates)
            {
                var diskTicket = TryLoadTicketFromDisk(serviceName);
                if (diskTicket == null)
                    continue;

                _ticketCache[serviceName] = diskTicket;
                if (diskTicket.Expiration > DateTime.UtcNow && _activeServiceName == PRIMARY_SERVICE_NAME)
                    _activeServiceName = serviceName;
            }
        }

        public async Task<AfipConstanciaPersona?> BuscarPersonaAsync(string documento, CancellationToken ct = default)
        {
            // When fiscal features are off, lookups return null without validating the input or
            // calling out.
            if (!BusinessRegion.FiscalEnabled)
                return null;

            if (string.IsNullOrEmpty(_cuitRepresentada))
                throw new InvalidOperationException("El CUIT configurado en Ajustes de ARCA no es válido.");

            if (string.IsNullOrWhiteSpace(documento))
                throw new ArgumentException("Debe ingresar un documento.", nameof(documento));

            // Only digits are kept, so "20-11111111-2" and "20111111112" produce the same
            // identifier. Input with no digits at all is rejected.
            var digits = new string(documento.Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
                throw new ArgumentException("El documento debe contener números.", nameof(documento));

            // Listed documents return null, like a not-found lookup. If the wait is cancelled,
            // ThrowIfCancellationRequested rethrows the token's cancellation.
            if (DocumentosSinAutocompletado.Contains(digits))
            {
                if (DelaySimulacionBusqueda > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(DelaySimulacionBusqueda, ct).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                }

                return null;
            }

            // Candidates come in order. For a 7- or 8-digit DNI the derived CUITs come first and
            // the raw digits last, so the first candidate that returns a person wins.
            var candidatos = ConstruirCandidatosIdentificador(digits).ToList();

            if (candidatos.Count == 0)
                throw new ArgumentException("El documento ingresado no es válido.", nameof(documento));

            // "No data" faults are remembered instead of thrown, so the next candidate gets a
            // chance. Any other exception stops the loop at once. If no candidate matched and at
            // least one ended in such a fault, the last fault is rethrown; null comes back only
            // when none faulted.
            ConstanciaInscripcionException? ultimoSinDatos = null;

            foreach (var candidato in candidatos)
            {
                try
                {
                    var persona = await BuscarPersonaPorIdentificadorAsync(candidato, ct).ConfigureAwait(false);
                    if (persona is not null)
                        return persona;
                }
                catch (ConstanciaInscripcionException ex) when (EsRespuestaSinDatos(ex))
                {
                    ultimoSinDatos = ex;
                }
            }

            if (ultimoSinDatos is not null)
                throw ultimoSinDatos;

            return null;
        }

        private async Task<AfipConstanciaPersona?> BuscarPersonaPorIdentificadorAsync(string idPersona, CancellationToken ct)
        {
            // reintento allows one retry per identifier. The first token-expiry fault invalidates
            // the active ticket and loops to fetch a new one; a second such fault is thrown.
            var reintento = false;

            while (true)
            {
                var ticket = await ObtenerTicketAsync(ct).ConfigureAwait(false);
                var envelope = BuildSoapEnvelope(ticket, idPersona);

                // The null URI makes HttpClient use BaseAddress. The SOAPAction header is sent
                // empty, added without header validation.
                using var request = new HttpRequestMessage(HttpMethod.Post, (Uri?)null);
                using var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
                if (content.Headers.ContentType != null)
                {
                    content.Headers.ContentType.CharSet = "utf-8";
                }

                request.Content = content;
                request.Headers.TryAddWithoutValidation("SOAPAction", "");

                HttpResponseMessage response;
                try
                {
                    // Connection errors and timeouts, including cancellation through ct, become a
                    // ConstanciaInscripcionException. Its text does not match the "no data"
                    // phrases, so it ends the whole lookup in BuscarPersonaAsync.
                    response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    throw new ConstanciaInscripcionException("No se pudo conectar con el servicio de ARCA.", inner: ex);
                }

                // The body is read before the status check because an error reply can carry a SOAP
                // fault whose faultstring becomes the exception message.
                var responseXml = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var faultMessage = TryExtractFaultMessage(responseXml);
                    if (!string.IsNullOrEmpty(faultMessage))
                    {
                        var faultEx = new ConstanciaInscripcionException(faultMessage, responseXml);
                        // A token-expiry faultstring on an error status triggers the single retry,
                        // and any other faultstring is thrown as is. A failed status without a
                        // readable fault becomes a generic status-code error, e.g. "estado
                        // inesperado 503".
                        if (!reintento && IsTokenExpiredFault(faultEx))
                        {
                            InvalidateActiveTicket();
                            reintento = true;
                            continue;
                        }

                        throw faultEx;
                    }

                    throw new ConstanciaInscripcionException($"ARCA devolvió un estado inesperado {(int)response.StatusCode}.", responseXml);
                }

                try
                {
                    // ParsePersona also throws for a fault inside a successful reply, so the
                    // token-expiry retry is checked here too. Other
                    // ConstanciaInscripcionExceptions pass through unchanged. Any other parse
                    // error, such as malformed XML, is wrapped together with the raw reply.
                    return ParsePersona(responseXml, idPersona);
                }
                catch (ConstanciaInscripcionException ex) when (!reintento && IsTokenExpiredFault(ex))
                {
                    AppLog.Advertencia(
                        "AFIP",
                        "ConstanciaRenovarTicket",
                        "El ticket de acceso de constancia no es válido; se solicitará uno nuevo.",
                        "REINTENTO");
                    InvalidateActiveTicket();
                    reintento = true;
                    continue;
                }
                catch (ConstanciaInscripcionException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ConstanciaInscripcionException("No se pudo interpretar la respuesta de ARCA.", responseXml, ex);
                }
            }
        }

        private async Task<LoginTicket> ObtenerTicketAsync(CancellationToken ct)
        {
            // A ticket must stay valid for more than ten minutes from now to be reused. For
            // example, a ticket expiring in eight minutes is treated as expired and triggers a
            // refresh.
            var threshold = DateTime.UtcNow.AddMinutes(10);
            // This first pass runs without the lock, for the common case where a usable ticket is
            // already cached.
            foreach (string serviceName in EnumerateServiceNames())
            {
                var activeCandidate = await TryGetCachedTicketAsync(serviceName, threshold, ct).ConfigureAwait(false);
                if (activeCandidate is not null)
                {
                    _activeServiceName = serviceName;
                    return activeCandidate;
                }
            }

            // A second pass runs under the lock, because another caller may have stored a fresh
            // ticket while this one waited. The caches are checked again before contacting WSAA.
            await _ticketLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                foreach (string serviceName in EnumerateServiceNames())
                {
                    var activeCandidate = await TryGetCachedTicketAsync(serviceName, threshold, ct).ConfigureAwait(false);
                    if (activeCandidate is not null)
                    {
                        _activeServiceName = serviceName;
                        return activeCandidate;
                    }
                }

                // Each service is asked in turn. Authorization faults are logged and the next
                // service is tried, while any other failure leaves at once. The new ticket is
                // cached in memory only after RequestTicketFromWsaaAsync has persisted it.
                ConstanciaInscripcionException? lastAuthorizationFault = null;

                foreach (string serviceName in EnumerateServiceNames())
                {
                    try
                    {
                        var refreshed = await RequestTicketFromWsaaAsync(serviceName, ct).ConfigureAwait(false);
                        _ticketCache[serviceName] = refreshed;
                        _activeServiceName = serviceName;
                        return refreshed;
                    }
                    catch (ConstanciaInscripcionException ex) when (IsAuthorizationFault(ex))
                    {
                        lastAuthorizationFault = ex;
                        AppLog.Advertencia(
                            "AFIP",
                            "ConstanciaAutenticacion",
                            "WSAA rechazó la autenticación para constancia de inscripción.",
                            "FALLA",
                            extra: new Dictionary<string, string>
                            {
                                ["Servicio"] = serviceName
                            });
                    }
                }

                // The last authorization fault is rethrown so that its text reaches the caller.
                throw lastAuthorizationFault
                    ?? new ConstanciaInscripcionException("WSAA rechazó la autenticación para todos los servicios disponibles.");
            }
            finally
            {
                _ticketLock.Release();
            }
        }

        /// <summary>
        /// Yields the active service first, then the remaining candidates without repeating it
        /// (compared ignoring case). The sequence is lazy, so _activeServiceName is read when
        /// enumeration starts.
        /// </summary>
        private IEnumerable<string> EnumerateServiceNames()
        {
            yield return _activeServiceName;
            foreach (var candidate in ServiceCandidates)
            {
                if (string.Equals(candidate, _activeServiceName, StringComparison.OrdinalIgnoreCase))
                    continue;

                yield return candidate;
            }
        }

        private async Task<LoginTicket?> TryGetCachedTicketAsync(string serviceName, DateTime threshold, CancellationToken ct)
        {
            // A memory ticket expiring after the threshold is returned without checking
            // _rejectedToken. An entry that no longer outlives the threshold is removed, so it is
            // not checked again.
            if (_ticketCache.TryGetValue(serviceName, out var cached))
            {
                if (cached.Expiration > threshold)
                    return cached;

                _ticketCache.TryRemove(serviceName, out _);
            }

            LoginTicket? dbTicket = null;
            try
            {
                // The database store is consulted on every memory miss. If the store reports that
                // it is offline, the ticket stays null here and a fresh WSAA ticket is requested.
                // Other exceptions from LoadAsync propagate to the caller.
                dbTicket = await _ticketStore.LoadAsync(_environmentKey, serviceName, ct).ConfigureAwait(false);
            }
            catch (CloudOfflineOperationUnavailableException ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ConstanciaTicketBD",
                    "No se pudo leer el ticket de constancia de la base de datos; se continuará con el cache local.",
                    "OMITIDO_OFFLINE",
                    extra: new Dictionary<string, string>
                    {
                        ["Servicio"] = serviceName,
                        ["Motivo"] = ex.Message
                    });
            }

            // A database ticket is taken only if it outlives the threshold and its token differs
            // from the one last rejected. An accepted ticket is copied into memory, so later calls
            // skip the database.
            if (dbTicket != null && dbTicket.Expiration > threshold && !string.Equals(dbTicket.Token, _rejectedToken, StringComparison.Ordinal))
            {
                _ticketCache[serviceName] = dbTicket;
                return dbTicket;
            }

            return null;
        }

        private async Task<LoginTicket> RequestTicketFromWsaaAsync(string serviceName, CancellationToken ct)
        {
            string loginCmsBase64;
            try
            {
                // CmsHelper builds the loginCms request for the service name as base64.
                // Configuration errors are rewrapped with the same message, so callers only handle
                // ConstanciaInscripcionException.
                loginCmsBase64 = CmsHelper.BuildLoginCms(serviceName);
            }
            catch (AfipConfigurationException ex)
            {
                throw new ConstanciaInscripcionException(ex.Message, inner: ex);
            }

            Wsaa.loginCmsResponse loginCmsResponse;
            try
            {
                // FaultException<LoginFault> is caught before the general FaultException, and both
                // messages are rewritten by BuildWsaaFaultMessage. ObtenerTicketAsync then
                // inspects that text through IsAuthorizationFault. Other exceptions propagate
                // unwrapped.
                loginCmsResponse = await _loginClient.loginCmsAsync(loginCmsBase64).ConfigureAwait(false);
            }
            catch (FaultException<LoginFault> loginFault)
            {
                throw new ConstanciaInscripcionException(BuildWsaaFaultMessage(loginFault, serviceName), inner: loginFault);
            }
            catch (FaultException fault)
            {
                throw new ConstanciaInscripcionException(BuildWsaaFaultMessage(fault, serviceName), inner: fault);
            }

            // The raw ticket XML is persisted rather than the parsed object, so the disk and
            // database copies can be read back with LoginTicket.Parse. Persistence completes
            // before the ticket is returned, and failures to save are logged rather than thrown.
            var rawTicketXml = loginCmsResponse.loginCmsReturn;
            var ticket = LoginTicket.Parse(rawTicketXml);

            await PersistTicketAsync(serviceName, rawTicketXml, ticket.Expiration, ct).ConfigureAwait(false);

            return ticket;
        }

        private async Task PersistTicketAsync(string serviceName, string ticketXml, DateTime expiration, CancellationToken ct)
        {
            try
            {
                // Saves to the database first, then to the per-service file, then to the shared
                // file. Each step runs even if an earlier one failed.
                await _ticketStore.SaveAsync(_environmentKey, serviceName, ticketXml, expiration, ct).ConfigureAwait(false);
            }
            catch (CloudOfflineOperationUnavailableException ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ConstanciaTicketBD",
                    "No se pudo guardar el ticket de constancia en la base de datos; queda en el cache local.",
                    "OMITIDO_OFFLINE",
                    extra: new Dictionary<string, string>
                    {
                        ["Servicio"] = serviceName,
                        ["Motivo"] = ex.Message
                    });
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "AFIP",
                    "ConstanciaTicketBD",
                    "No se pudo guardar el ticket de constancia en la base de datos.",
                    ex,
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Servicio"] = serviceName });
            }

            var targetPath = GetTicketFilePath(serviceName);
            try
            {
                // Overwrites any earlier ticket file for the same service.
                File.WriteAllText(targetPath, ticketXml);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "AFIP",
                    "ConstanciaTicketDisco",
                    "No se pudo guardar el ticket de constancia en disco.",
                    ex,
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Servicio"] = serviceName });
            }

            // For the primary service the ticket is also written to the shared ta_constancia.xml,
            // which TryLoadTicketFromDisk reads as a fallback. The path comparison avoids writing
            // the same file twice.
            if (serviceName == PRIMARY_SERVICE_NAME)
            {
                var legacyPath = Path.Combine(_ticketDirectory, "ta_constancia.xml");
                if (!string.Equals(targetPath, legacyPath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.WriteAllText(legacyPath, ticketXml);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error(
                            "AFIP",
                            "ConstanciaTicketLegacy",
                            "No se pudo actualizar el ticket legacy de constancia.",
                            ex,
                            "FALLA");
                    }
                }
            }
        }

        /// <summary>
        /// Tries the paths in order and returns the first that exists and parses. A read or parse
        /// error is logged and the next path is tried, so a corrupt per-service file can still fall
        /// back to the shared file. The returned ticket may already be expired.
        /// </summary>
        private LoginTicket? TryLoadTicketFromDisk(string serviceName)
        {
            foreach (var path in GetCandidateTicketPaths(serviceName))
            {
                try
                {
                    if (!File.Exists(path))
                        continue;

                    var xml = File.ReadAllText(path);
                    return LoginTicket.Parse(xml);
                }
                catch (Exception ex)
                {
                    AppLog.Error(
                        "AFIP",
                        "ConstanciaTicketLectura",
                        "No se pudo leer un ticket de constancia cacheado.",
                        ex,
                        "FALLA",
                        extra: new Dictionary<string, string> { ["Servicio"] = serviceName });
                }
            }

            return null;
        }

        /// <summary>
        /// Yields the per-service file first, then, for the primary service only, the shared
        /// ta_constancia.xml. InvalidateActiveTicket deletes files through this same list.
        /// </summary>
        private IEnumerable<string> GetCandidateTicketPaths(string serviceName)
        {
            yield return GetTicketFilePath(serviceName);
            if (serviceName == PRIMARY_SERVICE_NAME)
                yield return Path.Combine(_ticketDirectory, "ta_constancia.xml");
        }

        /// <summary>
        /// For the primary service this gives "ta_constancia_ws_sr_constancia_inscripcion.xml".
        /// </summary>
        private string GetTicketFilePath(string serviceName)
            => Path.Combine(_ticketDirectory, $"ta_constancia_{serviceName}.xml");

        /// <summary>
        /// Recognises WSAA refusals by message text, and returns false for null. The pairing of
        /// "certificado" and "habilitado" also matches the text that BuildWsaaFaultMessage produces
        /// for "computador no autorizado".
        /// </summary>
        private static bool IsAuthorizationFault(ConstanciaInscripcionException? ex)
        {
            if (ex == null)
                return false;

            var message = ex.Message ?? string.Empty;
            return message.Contains("no autorizado", StringComparison.OrdinalIgnoreCase)
                || message.Contains("servicio inexistente", StringComparison.OrdinalIgnoreCase)
                || (message.Contains("certificado", StringComparison.OrdinalIgnoreCase)
                    && message.Contains("habilitado", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lowercases once and looks for both accented and unaccented forms. For example, "Token
        /// inválido" and "Firma vencida" count as expired, while "Token correcto" does not.
        /// </summary>
        private static bool IsTokenExpiredFault(ConstanciaInscripcionException ex)
        {
            var message = (ex.Message ?? string.Empty).ToLowerInvariant();
            var tokenInvalido = message.Contains("token inval") || message.Contains("token invál") || message.Contains("token no val");
            var firmaVencida = message.Contains("firma") && (message.Contains("venc") || message.Contains("invál") || message.Contains("inval"));
            return tokenInvalido || firmaVencida;
        }

        /// <summary>
        /// Matches these phrases ignoring case and returns false for null. BuscarPersonaAsync uses
        /// it to move on to the next candidate instead of failing.
        /// </summary>
        private static bool EsRespuestaSinDatos(ConstanciaInscripcionException ex)
        {
            if (ex == null)
                return false;

            var message = ex.Message ?? string.Empty;

            return message.Contains("no se encontraron", StringComparison.OrdinalIgnoreCase)
                || message.Contains("sin resultados", StringComparison.OrdinalIgnoreCase)
                || message.Contains("no existen datos", StringComparison.OrdinalIgnoreCase)
                || message.Contains("no existe información", StringComparison.OrdinalIgnoreCase)
                || message.Contains("no existe persona", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An 11-digit input yields that number alone. Seven or eight digits are zero-padded into a
        /// DNI and expanded into CUITs, followed by the raw digits. Any other length yields the raw
        /// digits only. E.g. "1234567" gives CUITs built from "01234567", then "1234567"; vistos
        /// prevents duplicates.
        /// </summary>
        private static IEnumerable<string> ConstruirCandidatosIdentificador(string digits)
        {
            var candidatos = new List<string>();
            var vistos = new HashSet<string>(StringComparer.Ordinal);

            if (string.IsNullOrEmpty(digits))
                return candidatos;

            if (digits.Length == 11)
            {
                if (vistos.Add(digits))
                    candidatos.Add(digits);

                return candidatos;
            }

            if (digits.Length is >= 7 and <= 8)
            {
                foreach (var cuit in GenerarCuitsDesdeDni(digits.PadLeft(8, '0')))
                {
                    if (vistos.Add(cuit))
                        candidatos.Add(cuit);
                }
            }

            if (vistos.Add(digits))
                candidatos.Add(digits);

            return candidatos;
        }

        /// <summary>
        /// Tries prefixes 20, 23, 24 and 27 in that order. When TryConstruirCuit redirects 20 or 27
        /// to 23, the result equals the CUIT from prefix 23, and the set drops the repeat, so two
        /// to four CUITs come out.
        /// </summary>
        private static IEnumerable<string> GenerarCuitsDesdeDni(string dni)
        {
            if (string.IsNullOrWhiteSpace(dni))
                yield break;

            var sanitized = new string(dni.Where(char.IsDigit).ToArray()).PadLeft(8, '0');
            if (sanitized.Length != 8)
                yield break;

            var prefijos = new[] { 20, 23, 24, 27 };
            var vistos = new HashSet<string>(StringComparer.Ordinal);

            foreach (var prefijo in prefijos)
            {
                if (TryConstruirCuit(prefijo, sanitized, out var cuit) && vistos.Add(cuit))
                    yield return cuit;
            }
        }

        /// <summary>
        /// The check digit uses weights 5,4,3,2,7,6,5,4,3,2 over the 10-digit stem and takes 11
        /// minus the sum mod 11. Example: prefix 20 and DNI 11111111 give stem 2011111111, sum 42,
        /// 42 mod 11 = 9, check digit 2, CUIT 20111111112. A result of 11 becomes 0. A result of 10
        /// moves prefixes 20 and 27 to 23 (which never recurses) and makes 9 for 23 or 24.
        /// </summary>
        private static bool TryConstruirCuit(int prefijo, string dni, out string cuit)
        {
            cuit = string.Empty;
            if (dni.Length != 8 || dni.Any(ch => !char.IsDigit(ch)))
                return false;

            int[] pesos = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            var stem = prefijo.ToString("00", CultureInfo.InvariantCulture) + dni;
            if (stem.Length != 10)
                return false;

            var suma = 0;
            for (var i = 0; i < pesos.Length; i++)
            {
                var digito = stem[i] - '0';
                suma += digito * pesos[i];
            }

            var resto = suma % 11;
            var dv = 11 - resto;
            if (dv == 11)
            {
                dv = 0;
            }
            else if (dv == 10)
            {
                if (prefijo == 20 || prefijo == 27)
                    return TryConstruirCuit(23, dni, out cuit);

                dv = 9;
            }

            cuit = stem + dv.ToString(CultureInfo.InvariantCulture);
            return cuit.Length == 11;
        }

        /// <summary>
        /// Rewrites two known WSAA fault texts into guidance for the user and prefixes any other
        /// text. An empty fault message gets a fixed text.
        /// </summary>
        private static string BuildWsaaFaultMessage(FaultException fault, string serviceName)
        {
            var message = fault.Message ?? string.Empty;
            if (message.Contains("computador no autorizado", StringComparison.OrdinalIgnoreCase))
            {
                return $"ARCA indicó que el certificado digital / CUIT no está habilitado para el servicio '{serviceName}'. "
                    + "Verificá en ARCA que el certificado tenga delegada la relación correspondiente.";
            }

            if (message.Contains("servicio inexistente", StringComparison.OrdinalIgnoreCase))
            {
                return "ARCA respondió que el servicio solicitado es inexistente para el certificado configurado. "
                    + "Revisá el ID del servicio y las relaciones en el portal de ARCA.";
            }

            return string.IsNullOrWhiteSpace(message)
                ? "WSAA devolvió un fault desconocido al solicitar el Ticket de Acceso."
                : $"WSAA devolvió un fault: {message}";
        }

        /// <summary>
        /// Files are deleted only when a memory entry was removed, so a ticket that came only from
        /// the database leaves disk untouched. The database copy is not cleared here; it is
        /// skipped if near expiry or if its token matches the one just rejected.
        /// </summary>
        private void InvalidateActiveTicket()
        {
            if (_ticketCache.TryRemove(_activeServiceName, out var removed))
            {
                _rejectedToken = removed.Token;
                foreach (var path in GetCandidateTicketPaths(_activeServiceName))
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error(
                            "AFIP",
                            "ConstanciaTicketInvalido",
                            "No se pudo eliminar un ticket de constancia inválido.",
                            ex,
                            "FALLA",
                            extra: new Dictionary<string, string> { ["Servicio"] = _activeServiceName });
                    }
                }
            }
        }

        /// <summary>
        /// Prefers a Fault element in the SOAP 1.1 envelope namespace, then any element locally
        /// named Fault. faultstring is matched by local name ignoring case, then by exact
        /// unqualified name. Any parse error or blank text yields null, so the caller reports the
        /// HTTP status instead.
        /// </summary>
        private static string? TryExtractFaultMessage(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            try
            {
                var doc = XDocument.Parse(xml);
                XNamespace soapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
                var fault = doc.Descendants(soapEnv + "Fault").FirstOrDefault()
                            ?? doc.Descendants().FirstOrDefault(e => IsNamed(e, "Fault"));

                if (fault == null)
                    return null;

                var faultString = FindChild(fault, "faultstring")?.Value
                                  ?? fault.Element("faultstring")?.Value;

                var trimmed = faultString?.Trim();
                return string.IsNullOrEmpty(trimmed) ? null : trimmed;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no personaReturn element, which BuscarPersonaAsync treats as
        /// "try the next candidate". A fault inside a successful reply is thrown with its
        /// faultstring. Elements are matched by local name regardless of namespace and case, among
        /// direct children only.
        /// </summary>
        private AfipConstanciaPersona? ParsePersona(string xml, string documentoSolicitado)
        {
            var doc = XDocument.Parse(xml);
            XNamespace soapEnv = "http://schemas.xmlsoap.org/soap/envelope/";

            var fault = doc.Descendants(soapEnv + "Fault").FirstOrDefault()
                        ?? doc.Descendants().FirstOrDefault(e => IsNamed(e, "Fault"));
            if (fault != null)
            {
                throw new ConstanciaInscripcionException(fault.Element("faultstring")?.Value ?? "Error desconocido.", xml);
            }

            var personaReturn = doc.Descendants().FirstOrDefault(e => IsNamed(e, "personaReturn"));
            if (personaReturn == null)
                return null;

            var datosGenerales = FindChild(personaReturn, "datosGenerales");
            // idPersona falls back to the identifier that was sent, and the same value fills the
            // first two constructor arguments.
            var idPersona = FindChild(datosGenerales, "idPersona")?.Value.TrimToNull() ?? documentoSolicitado.TrimToNull();
            if (idPersona == null)
                throw new ConstanciaInscripcionException("La respuesta no contiene el identificador de la persona.", xml);

            var tipoClave = FindChild(datosGenerales, "tipoClave")?.Value.TrimToNull() ?? string.Empty;
            var tipoPersonaDetectada = FindChild(datosGenerales, "tipoPersona")?.Value.TrimToNull();
            var estadoClave = FindChild(datosGenerales, "estadoClave")?.Value.TrimToNull();
            var nombres = FindChild(datosGenerales, "nombre")?.Value.TrimToNull();
            var apellidos = FindChild(datosGenerales, "apellido")?.Value.TrimToNull();
            var razonSocial = FindChild(datosGenerales, "razonSocial")?.Value.TrimToNull();

            var domicilio = FindChild(datosGenerales, "domicilioFiscal");
            AfipConstanciaDomicilio? domicilioFiscal = null;
            if (domicilio != null)
            {
                var direccion = FindChild(domicilio, "direccion")?.Value.TrimToNull();
                var localidad = FindChild(domicilio, "localidad")?.Value.TrimToNull();
                var provincia = FindChild(domicilio, "descripcionProvincia")?.Value.TrimToNull();
                var codigoPostal = FindChild(domicilio, "codPostal")?.Value.TrimToNull();
                var datoAdicional = FindChild(domicilio, "datoAdicional")?.Value.TrimToNull();

                domicilioFiscal = new AfipConstanciaDomicilio(direccion, localidad, provincia, codigoPostal, datoAdicional);
            }

            var regimen = ParseImpuestos(FindChild(personaReturn, "datosRegimenGeneral"));
            var monotributo = ParseImpuestos(FindChild(personaReturn, "datosMonotributo"));

            var observaciones = new List<string>();
            string? nombreErrorConstancia = null;
            string? apellidoErrorConstancia = null;
            string? razonSocialErrorConstancia = null;

            // errorConstancia blocks add their messages to observaciones. The first non-null name,
            // surname and company name across them fill gaps left in datosGenerales. Errors from
            // the general and monotributo regimes only add messages.
            foreach (var errorConstancia in FindChildren(personaReturn, "errorConstancia"))
            {
                var (mensajes, nombreRaw, apellidoRaw, razonRaw) = ParseErrorConstancia(errorConstancia);
                if (mensajes.Count > 0)
                    observaciones.AddRange(mensajes);

                nombreErrorConstancia ??= nombreRaw;
                apellidoErrorConstancia ??= apellidoRaw;
                razonSocialErrorConstancia ??= razonRaw;
            }

            foreach (var error in FindChildren(personaReturn, "errorRegimenGeneral"))
            {
                observaciones.AddRange(ParseErrores(error));
            }

            foreach (var error in FindChildren(personaReturn, "errorMonotributo"))
            {
                observaciones.AddRange(ParseErrores(error));
            }

            // With no nombre, the errorConstancia name is used, or else its surname, so a record
            // that has only a surname still shows a name.
            if (string.IsNullOrWhiteSpace(nombres))
            {
                if (!string.IsNullOrWhiteSpace(nombreErrorConstancia))
                    nombres = nombreErrorConstancia;
                else if (!string.IsNullOrWhiteSpace(apellidoErrorConstancia))
                    nombres = apellidoErrorConstancia;
            }

            if (string.IsNullOrWhiteSpace(apellidos) && !string.IsNullOrWhiteSpace(apellidoErrorConstancia))
                apellidos = apellidoErrorConstancia;

            if (string.IsNullOrWhiteSpace(razonSocial))
                razonSocial = razonSocialErrorConstancia;

            // When no VAT condition can be inferred, a likely individual defaults to "Consumidor
            // Final" with a warning. Others get a warning asking for a manual choice, and the
            // condition stays null. The Contains checks keep each warning from being added twice.
            var esProbablePersonaFisica = EsProbablePersonaFisica(tipoPersonaDetectada, idPersona);
            var inferido = InferirCondicionIva(regimen, monotributo);
            if (string.IsNullOrWhiteSpace(inferido))
            {
                var mensajeBase = "ARCA no informó la condición frente al IVA para el documento consultado.";
                if (esProbablePersonaFisica)
                {
                    inferido = "Consumidor Final";
                    var mensaje = mensajeBase + " Se asumió \"Consumidor Final\".\n"
                                 + "Verificá si coincide con la situación real antes de continuar.";
                    if (!observaciones.Contains(mensaje))
                        observaciones.Add(mensaje);
                }
                else
                {
                    var mensaje = mensajeBase + " Seleccioná la condición correspondiente de manera manual antes de continuar.";
                    if (!observaciones.Contains(mensaje))
                        observaciones.Add(mensaje);
                }
            }

            return new AfipConstanciaPersona(
                idPersona,
                idPersona,
                tipoClave,
                tipoPersonaDetectada,
                estadoClave,
                nombres,
                apellidos,
                razonSocial ?? (nombres, apellidos) switch
                {
                    (null or "", null or "") => null,
                    (string n, null or "") => n.TrimToNull(),
                    (null or "", string a) => a.TrimToNull(),
                    (string n, string a) => $"{n} {a}".Trim()
                },
                domicilioFiscal,
                inferido,
                regimen,
                monotributo,
                observaciones);
        }

        /// <summary>
        /// razonSocial falls back to denominacion, and then to nombre and apellido joined when both
        /// exist.
        /// </summary>
        private static (List<string> mensajes, string? nombre, string? apellido, string? razonSocial) ParseErrorConstancia(XElement parent)
        {
            var mensajes = ParseErrores(parent).ToList();
            var nombreRaw = FindChild(parent, "nombre")?.Value.TrimToNull();
            var apellidoRaw = FindChild(parent, "apellido")?.Value.TrimToNull();
            var razonRaw = FindChild(parent, "razonSocial")?.Value.TrimToNull()
                           ?? FindChild(parent, "denominacion")?.Value.TrimToNull();

            if (string.IsNullOrWhiteSpace(razonRaw)
                && !string.IsNullOrWhiteSpace(nombreRaw)
                && !string.IsNullOrWhiteSpace(apellidoRaw))
            {
                razonRaw = $"{nombreRaw} {apellidoRaw}".Trim();
            }

            return (mensajes, nombreRaw, apellidoRaw, razonRaw);
        }

        /// <summary>
        /// A missing section gives an empty list, not null. An idImpuesto that is absent or not an
        /// integer is kept as null, so that tax can only match by description in
        /// InferirCondicionIva.
        /// </summary>
        private static List<AfipConstanciaImpuesto> ParseImpuestos(XElement? parent)
        {
            var lista = new List<AfipConstanciaImpuesto>();
            if (parent == null)
                return lista;

            foreach (var nodo in FindChildren(parent, "impuesto"))
            {
                int? idImpuesto = null;
                var idText = FindChild(nodo, "idImpuesto")?.Value.TrimToNull();
                if (int.TryParse(idText, out var id))
                    idImpuesto = id;

                lista.Add(new AfipConstanciaImpuesto(
                    idImpuesto,
                    FindChild(nodo, "descripcionImpuesto")?.Value.TrimToNull(),
                    FindChild(nodo, "estadoImpuesto")?.Value.TrimToNull(),
                    FindChild(nodo, "motivo")?.Value.TrimToNull()));
            }

            return lista;
        }

        /// <summary>
        /// Searches direct children only. A null parent gives null, so chained lookups over missing
        /// sections do not throw.
        /// </summary>
        private static XElement? FindChild(XElement? parent, string localName)
            => parent?.Elements().FirstOrDefault(e => IsNamed(e, localName));

        /// <summary>
        /// A null parent gives an empty sequence.
        /// </summary>
        private static IEnumerable<XElement> FindChildren(XElement? parent, string localName)
            => parent?.Elements().Where(e => IsNamed(e, localName)) ?? Enumerable.Empty<XElement>();

        private static bool IsNamed(XElement element, string localName)
            => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Yields the trimmed, non-empty text of each direct "error" child.
        /// </summary>
        private static IEnumerable<string> ParseErrores(XElement parent)
        {
            if (parent == null)
                yield break;

            foreach (var nodo in FindChildren(parent, "error"))
            {
                var value = nodo.Value.TrimToNull();
                if (!string.IsNullOrEmpty(value))
                    yield return value;
            }
        }

        /// <summary>
        /// An entry matches only if EsActivo is true and its id is one of ids. Entries without an
        /// id never match.
        /// </summary>
        internal static bool TieneImpuesto(IEnumerable<AfipConstanciaImpuesto> lista, params int[] ids)
            => lista.Any(i => i.EsActivo && i.IdImpuesto is { } id && ids.Contains(id));

        /// <summary>
        /// Checks run in a fixed order: an active monotributo entry wins over regime entries, and
        /// exempt wins over responsable inscripto. Ids 20, 32 and 30, or the matching description
        /// text, decide each case. Returns null when nothing matches.
        /// </summary>
        private static string? InferirCondicionIva(IEnumerable<AfipConstanciaImpuesto> regimen, IEnumerable<AfipConstanciaImpuesto> monotributo)
        {
            bool TieneDescripcion(IEnumerable<AfipConstanciaImpuesto> lista, string texto)
                => lista.Any(i => i.EsActivo && i.Descripcion?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);

            if (TieneImpuesto(monotributo, 20) || TieneDescripcion(monotributo, "MONOTRIBUTO"))
                return "Monotributo";

            if (TieneImpuesto(regimen, 32) || TieneDescripcion(regimen, "IVA EXENTO") || TieneDescripcion(regimen, "IVA-EXENTO"))
                return "Exento";

            if (TieneImpuesto(regimen, 30) || TieneDescripcion(regimen, "IVA RESPONSABLE") || TieneDescripcion(regimen, "IVA RESP."))
                return "IVA Responsable Inscripto";

            return null;
        }

        /// <summary>
        /// tipoPersona decides when it reads FISICA or JURIDICA. Otherwise the identifier's shape
        /// decides: up to 8 digits gives true, and 11 digits with prefix 20, 23, 24 or 27 gives
        /// true. Anything else, or an empty value, gives false. E.g. "20111111112" gives true.
        /// </summary>
        private static bool EsProbablePersonaFisica(string? tipoPersona, string? documento)
        {
            if (!string.IsNullOrWhiteSpace(tipoPersona))
            {
                if (string.Equals(tipoPersona, "FISICA", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (string.Equals(tipoPersona, "JURIDICA", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            var doc = documento?.Trim() ?? string.Empty;
            if (doc.Length == 0)
                return false;

            if (doc.Length <= 8 && doc.All(char.IsDigit))
                return true;

            if (doc.Length == 11 && doc.All(char.IsDigit))
            {
                var prefijo = doc.Substring(0, 2);
                return prefijo is "20" or "23" or "24" or "27";
            }

            return false;
        }

        /// <summary>
        /// Token, sign and idPersona are XML-escaped before they are inserted. cuitRepresentada
        /// goes in as is, because the constructor builds it from digits or leaves it empty. The
        /// envelope calls getPersona_v2 in the a5 namespace with an empty header.
        /// </summary>
        private string BuildSoapEnvelope(LoginTicket ticket, string idPersona)
        {
            var token = SecurityElement.Escape(ticket.Token) ?? string.Empty;
            var sign = SecurityElement.Escape(ticket.Sign) ?? string.Empty;

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:a5=\"http://a5.soap.ws.server.puc.sr/\">");
            sb.AppendLine("   <soapenv:Header/>");
            sb.AppendLine("   <soapenv:Body>");
            sb.AppendLine("      <a5:getPersona_v2>");
            sb.AppendLine($"         <token>{token}</token>");
            sb.AppendLine($"         <sign>{sign}</sign>");
            sb.AppendLine($"         <cuitRepresentada>{_cuitRepresentada}</cuitRepresentada>");
            sb.AppendLine($"         <idPersona>{SecurityElement.Escape(idPersona)}</idPersona>");
            sb.AppendLine("      </a5:getPersona_v2>");
            sb.AppendLine("   </soapenv:Body>");
            sb.Append("</soapenv:Envelope>");
            return sb.ToString();
        }

    }
}
