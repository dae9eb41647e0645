using Arca.Wsfe;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services.Wsfe;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Wsaa;
using CbteAsoc = sistemaStock.Models.CbteAsoc;

namespace sistemaStock.Services
{
    public sealed partial class AfipService : IAfipService, IDisposable
    {
        // URLs de Prueba (Homologación) vs Producción
        private const string WSAA_URL_HOMO = "https://wsaahomo.afip.gov.ar/ws/services/LoginCms";
        private const string WSAA_URL_PROD = "https://wsaa.afip.gov.ar/ws/services/LoginCms";

        private const string WSFE_URL_HOMO = "https://wswhomo.afip.gov.ar/wsfev1/service.asmx";
        private const string WSFE_URL_PROD = "https://servicios1.afip.gov.ar/wsfev1/service.asmx";

        private const int DEFAULT_TIMEOUT_SECONDS = 60;

        // Códigos AFIP de nota de crédito / nota de débito (según tipo de comprobante emitido)
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _numeracionLocks = new();
        private static readonly ConcurrentDictionary<string, ProximoComprobanteCacheEntry> _proximoComprobanteCache = new();
        private static readonly TimeSpan PrefetchCacheTtl = TimeSpan.FromSeconds(90);
        private static readonly HashSet<int> _codigosNotaCredito = new() { 3, 8, 13, 53, 203, 208, 213, 363 };
        private static readonly HashSet<int> _codigosNotaDebito = new() { 2, 7, 12, 52, 202, 207, 212, 362 };

        private enum Rechazo10016
        {
            Numeracion,
            Fecha,
            SinExplicacion,
            SinHechos
        }
        private readonly LoginCMSClient _loginClient;
        private readonly IWsfeClient _wsfeClient;
        private readonly IWsfeClientFactory _wsfeClientFactory;
        private readonly bool _isProdEnvironment;
        private readonly string _environmentKey;
        private readonly long _cuitEmisorLong;
        private readonly DbAfipTicketStore _ticketStore;

        internal const string FiscalNoDisponible = "La facturación electrónica argentina no está disponible para este negocio.";

        private static SemaphoreSlim GetNumeracionLock(int puntoVenta, int tipoComprobante)
        {
            string key = $"{puntoVenta}:{tipoComprobante}";
            return _numeracionLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        private bool _disposed;
        private static LoginTicket _cachedTicketAccesoWsfe;
        internal const int CodigoArcaSinDatos = 602;
        private static readonly SemaphoreSlim _ticketLock = new(1, 1);
        private static readonly string _taPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen",
            "PRIRATO",
            "ta_wsfe.xml");

        private static AfipNotaTipo InferirTipoNota(int tipoComprobante)
        {
            if (_codigosNotaCredito.Contains(tipoComprobante)) return AfipNotaTipo.Credito;
            if (_codigosNotaDebito.Contains(tipoComprobante)) return AfipNotaTipo.Debito;
            return AfipNotaTipo.Ninguna;
        }

        /// <summary>
        /// Devuelve el CUIT en formato entero legible (XX... ) o null si no se publica.
        /// </summary>
        private static string FormatearCuit(long? cuit)
        {
            if (!cuit.HasValue) return null;
            // cuit viene con dígito verificador al final.
            // Pero AFIP puede mostrarlo con guiones. Damos el número plano.
            string s = Math.Abs(cuit.Value).ToString(CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// Convierte fechas WSFE en yyyyMMdd a DateTime, tolerando null/vacío.
        /// </summary>
        private static DateTime? ParseFechaWsfe(string fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha)) return null;
            return DateTime.TryParseExact(
                fecha,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed)
                ? parsed
                : null;
        }

        // Invalida proactivamente el Ticket de Acceso cacheado.
        public static void ClearCachedTicket()
        {
            _cachedTicketAccesoWsfe = null;
            try
            {
                if (File.Exists(_taPath))
                    File.Delete(_taPath);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ClearCachedTicket",
                    "No se pudo eliminar el Ticket de Acceso cacheado.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }
        }

        public AfipService(DbAfipTicketStore ticketStore, IWsfeClientFactory wsfeClientFactory = null)
        {
            BusinessRegion.RequireArgentinaFiscal("inicialización del servicio fiscal");
            _ticketStore = ticketStore;
            _wsfeClientFactory = wsfeClientFactory ?? new WsfeClientFactory();
            _isProdEnvironment = Settings.Default.AfipModoProduccion;
            _environmentKey = _isProdEnvironment ? "prod" : "homo";

            if (!long.TryParse(Settings.Default.CuitEmisor.ToString(), out _cuitEmisorLong))
            {
                throw new AfipConfigurationException("CUIT_INVALID",
                    "El CUIT emisor de ARCA no es válido. Revisalo en Ajustes > Datos ARCA.");
            }

            // Cargar Ticket desde disco al arrancar para evitar error de token duplicado
            try
            {
                if (File.Exists(_taPath))
                    _cachedTicketAccesoWsfe = LoginTicket.Parse(File.ReadAllText(_taPath));
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "LoadTicketFromDisk",
                    "No se pudo leer el Ticket de Acceso cacheado desde disco.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }

            string pfxPath = Settings.Default.RutaCertificadoPfx;
            string pfxPass = Settings.Default.PasswordCertificado;

            if (string.IsNullOrWhiteSpace(pfxPath) || !File.Exists(pfxPath))
            {
                throw new AfipConfigurationException("PFX_PATH_INVALID",
                    "No se encontró el certificado PFX configurado. Volvé a seleccionarlo en Ajustes > Datos ARCA.");
            }

            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(
                    pfxPath,
                    pfxPass,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex) when (
                ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new AfipConfigurationException(
                    CertificadoPfxDiagnostico.Codigo(ex),
                    CertificadoPfxDiagnostico.Mensaje(ex),
                    ex);
            }

            // 1. Configurar binding para WSAA
            var loginBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            loginBinding.MaxReceivedMessageSize = 256 * 1024;

            var loginAddress = new EndpointAddress(_isProdEnvironment ? WSAA_URL_PROD : WSAA_URL_HOMO);
            _loginClient = new LoginCMSClient(loginBinding, loginAddress);

            // 2. Configurar binding para WSFE
            var wsfeBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            wsfeBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            wsfeBinding.MaxReceivedMessageSize = 2 * 1024 * 1024;
            wsfeBinding.SendTimeout = TimeSpan.FromSeconds(DEFAULT_TIMEOUT_SECONDS);

            var wsfeAddress = new EndpointAddress(_isProdEnvironment ? WSFE_URL_PROD : WSFE_URL_HOMO);

            _wsfeClient = _wsfeClientFactory.Create(wsfeBinding, wsfeAddress);

            try
            {
                _wsfeClient.ClientCredentials.ClientCertificate.Certificate = cert;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "No se pudo asignar el certificado de cliente al servicio WSFE.", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try { _wsfeClient.Dispose(); } catch (Exception) { }

            try
            {
                if (_loginClient.State != CommunicationState.Closed)
                    _loginClient.Close();
            }
            catch (Exception)
            {
                _loginClient.Abort();
            }
        }

        public void AbortPendingOperations()
        {
            try
            {
                if (_loginClient.State != CommunicationState.Closed)
                    _loginClient.Abort();
            }
            catch (Exception) { }

            try { _wsfeClient.Abort(); } catch (Exception) { }
        }

        private async Task<LoginTicket> ObtenerTicketAccesoAsync(string serviceName, CancellationToken ct)
        {
            if (_cachedTicketAccesoWsfe != null
                && _cachedTicketAccesoWsfe.Expiration > DateTime.UtcNow.AddMinutes(10))
            {
                return _cachedTicketAccesoWsfe;
            }
            try
            {
                LoginTicket persistedTa = await _ticketStore.LoadAsync(_environmentKey, serviceName, ct);
                if (persistedTa != null && persistedTa.Expiration > DateTime.UtcNow.AddMinutes(10))
                {
                    _cachedTicketAccesoWsfe = persistedTa;
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "LoadTicketFromStore",
                    "No se pudo cargar el Ticket de Acceso desde la base de datos.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ServiceName"] = serviceName,
                        ["Environment"] = _isProdEnvironment ? "PROD" : "HOMO",
                        ["ExceptionType"] = ex.GetType().Name,
                        ["Message"] = ex.Message
                    });
            }

            if (_cachedTicketAccesoWsfe != null
                && _cachedTicketAccesoWsfe.Expiration > DateTime.UtcNow.AddMinutes(10))
            {
                return _cachedTicketAccesoWsfe;
            }

            await _ticketLock.WaitAsync(ct);
            try
            {
                if (_cachedTicketAccesoWsfe != null
                    && _cachedTicketAccesoWsfe.Expiration > DateTime.UtcNow.AddMinutes(10))
                {
                    return _cachedTicketAccesoWsfe;
                }

                string traXml = CmsHelper.BuildLoginCms(serviceName);

                loginCmsResponse wsaaResponse;
                try
                {
                    wsaaResponse = await _loginClient.loginCmsAsync(traXml);
                }
                catch (FaultException<LoginFault> ex)
                {
                    AppLog.Error(
                        "AFIP",
                        "ObtenerTicketAcceso",
                        "WSAA rechazó la solicitud de Ticket de Acceso.",
                        ex,
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["Environment"] = _isProdEnvironment ? "PROD" : "HOMO"
                        });
                    _cachedTicketAccesoWsfe = null;
                    throw new Exception("Error de Autenticación WSAA (Fault): " + ex.Message, ex);
                }
                catch (FaultException ex)
                {
                    AppLog.Advertencia(
                        "AFIP",
                        "ObtenerTicketAcceso",
                        "WSAA devolvió una falla SOAP al solicitar el Ticket de Acceso.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["Environment"] = _isProdEnvironment ? "PROD" : "HOMO",
                            ["ExceptionType"] = ex.GetType().Name,
                            ["Message"] = ex.Message
                        });
                    _cachedTicketAccesoWsfe = null;

                    // Error de Token Duplicado de AFIP: Si el certificado ya tiene un token válido en proceso en AFIP
                    if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("ya posee un TA valido", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            LoginTicket persistedTa = await _ticketStore.LoadAsync(_environmentKey, serviceName, ct);
                            if (persistedTa != null && persistedTa.Expiration > DateTime.UtcNow.AddMinutes(10))
                            {
                                _cachedTicketAccesoWsfe = persistedTa;
                                return persistedTa;
                            }
                        }
                        catch (Exception storeEx)
                        {
                            AppLog.Advertencia(
                                "AFIP",
                                "ReuseTicketFromStore",
                                "No se pudo reutilizar el Ticket de Acceso existente desde la base de datos.",
                                "FALLA",
                                extra: new Dictionary<string, string>
                                {
                                    ["ServiceName"] = serviceName,
                                    ["ExceptionType"] = storeEx.GetType().Name
                                });
                        }

                        try
                        {
                            if (File.Exists(_taPath))
                            {
                                var localTa = LoginTicket.Parse(File.ReadAllText(_taPath));
                                if (localTa.Expiration > DateTime.UtcNow.AddMinutes(10))
                                {
                                    _cachedTicketAccesoWsfe = localTa;
                                    return localTa;
                                }
                            }
                        }
                        catch (Exception fileEx)
                        {
                            AppLog.Advertencia(
                                "AFIP",
                                "ReuseTicketFromDisk",
                                "No se pudo reutilizar el Ticket de Acceso existente desde disco.",
                                "FALLA",
                                extra: new Dictionary<string, string>
                                {
                                    ["ServiceName"] = serviceName,
                                    ["ExceptionType"] = fileEx.GetType().Name
                                });
                        }
                        throw new InvalidOperationException("WSAA indicó que ya existe un TA válido para este certificado pero no se pudo reutilizar. Espere a que el Ticket de acceso actual expire o comparta el archivo de entre equipos.", ex);
                    }

                    throw new Exception("Error de Autenticación WSAA: " + ex.Message, ex);
                }
                catch (Exception ex) when (EsFallaDeRedPreEnvio(ex))
                {
                    _cachedTicketAccesoWsfe = null;
                    AppLog.Advertencia(
                        "AFIP",
                        "ObtenerTicketAcceso",
                        "No se pudo comunicar con WSAA para solicitar el Ticket de Acceso.",
                        "SIN_RED",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["Environment"] = _isProdEnvironment ? "PROD" : "HOMO",
                            ["ExceptionType"] = ex.GetType().Name
                        });
                    throw new AfipRedNoDisponibleException(
                        "No se pudo comunicar con ARCA/WSAA para autenticarse. Revisá la conexión a Internet.", ex);
                }
                catch (Exception ex)
                {
                    _cachedTicketAccesoWsfe = null;
                    AppLog.Error(
                        "AFIP",
                        "ObtenerTicketAcceso",
                        "WSAA devolvió un error no reintentable al solicitar el Ticket de Acceso.",
                        ex,
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["Environment"] = _isProdEnvironment ? "PROD" : "HOMO"
                        });
                    throw new InvalidOperationException(
                        "WSAA devolvió un error no reintentable.", ex);
                }

                string loginTicketXml = wsaaResponse.loginCmsReturn;

                if (string.IsNullOrWhiteSpace(loginTicketXml) || loginTicketXml.ToLowerInvariant().Contains("<faultcode>"))
                {
                    _cachedTicketAccesoWsfe = null;
                    string faultMessage = "Respuesta vacía o error desconocido de WSAA.";
                    try
                    {
                        XDocument doc = XDocument.Parse(loginTicketXml);
                        faultMessage = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value ?? faultMessage;
                    }
                    catch { }

                    AppLog.Advertencia(
                        "AFIP",
                        "ObtenerTicketAcceso",
                        "WSAA devolvió una respuesta vacía o inválida.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["Environment"] = _isProdEnvironment ? "PROD" : "HOMO",
                            ["Fault"] = faultMessage
                        });
                    throw new Exception("Error de Autenticación WSAA: " + faultMessage);
                }

                _cachedTicketAccesoWsfe = LoginTicket.Parse(loginTicketXml);
                try
                {
                    await _ticketStore.SaveAsync(
                        _environmentKey,
                        serviceName,
                        loginTicketXml,
                        _cachedTicketAccesoWsfe.Expiration,
                        ct);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "AFIP",
                        "SaveTicketToStore",
                        "No se pudo guardar el Ticket de Acceso en la base de datos; se conserva el cache en memoria.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_taPath));
                    string tempPath = _taPath + ".tmp";
                    File.WriteAllText(tempPath, loginTicketXml);
                    File.Move(tempPath, _taPath, overwrite: true);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "AFIP",
                        "SaveTicketToDisk",
                        "No se pudo guardar el Ticket de Acceso en disco; se conserva el cache en memoria.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["ServiceName"] = serviceName,
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }

                return _cachedTicketAccesoWsfe;
            }
            finally
            {
                _ticketLock.Release();
            }
        }

        public async Task PrefetchProximoComprobanteAsync(int tipoCbte, CancellationToken ct = default)
        {
            if (!BusinessRegion.FiscalEnabled) return;

            try
            {
                int punto = Settings.Default.PuntoVentaAfip;
                if (punto <= 0) return;

                string cacheKey = $"{_environmentKey}:{punto}:{tipoCbte}";
                var ta = await ObtenerTicketAccesoAsync("wsfe", ct);
                var auth = new FEAuthRequest { Cuit = _cuitEmisorLong, Token = ta.Token, Sign = ta.Sign };
                var proximoResult = await TryObtenerProximoComprobanteAsync(auth, punto, tipoCbte, ct);

                if (proximoResult.Success)
                {
                    _proximoComprobanteCache[cacheKey] = new ProximoComprobanteCacheEntry(
                        proximoResult.NextNumber,
                        proximoResult.LastAuthorizedNumber,
                        proximoResult.LastAuthorizedDate,
                        DateTime.UtcNow.Add(PrefetchCacheTtl));
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "PrefetchComprobante",
                    "No se pudo precargar el próximo comprobante AFIP.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["TipoComprobanteAfip"] = tipoCbte.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
                /* Prefetch no debe bloquear ni afectar el flujo principal de ventas. */
            }
        }

        public async Task<AfipUltimoComprobante> ConsultarUltimoComprobanteAsync(
            int puntoVenta,
            int tipoComprobanteAfip,
            CancellationToken ct = default)
        {
            if (!BusinessRegion.FiscalEnabled)
                return AfipUltimoComprobante.NoDisponible(FiscalNoDisponible);

            try
            {
                var ta = await ObtenerTicketAccesoAsync("wsfe", ct);
                var auth = new FEAuthRequest { Cuit = _cuitEmisorLong, Token = ta.Token, Sign = ta.Sign };

                var proximoResult = await TryObtenerProximoComprobanteAsync(
                    auth,
                    puntoVenta,
                    tipoComprobanteAfip,
                    ct);

                if (!proximoResult.Success)
                {
                    return AfipUltimoComprobante.NoDisponible(
                        proximoResult.ErrorMessage ?? "ARCA no informó el último comprobante autorizado.");
                }

                if (proximoResult.LastAuthorizedNumber > 0
                    && !proximoResult.LastAuthorizedDate.HasValue)
                {
                    return AfipUltimoComprobante.NoDisponible(
                        $"No se pudo leer la fecha del último comprobante autorizado ({proximoResult.LastAuthorizedNumber}).");
                }

                return new AfipUltimoComprobante(
                    true,
                    proximoResult.LastAuthorizedNumber,
                    proximoResult.LastAuthorizedDate,
                    null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return AfipUltimoComprobante.NoDisponible(
                    "No se pudo consultar el último comprobante autorizado: " + ex.Message);
            }
        }

        public async Task<AfipHealthStatus> ConsultarEstadoServiciosAsync(CancellationToken ct = default)
        {
            if (!BusinessRegion.FiscalEnabled) return null;
            try
            {
                ct.ThrowIfCancellationRequested();
                var response = await _wsfeClient.FEDummyAsync().WaitAsync(ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();

                var dummy = response?.Body?.FEDummyResult;
                if (dummy == null)
                    return new AfipHealthStatus(false, false, false, DateTime.UtcNow);

                return new AfipHealthStatus(
                    EsCambioOk(dummy.AppServer),
                    EsCambioOk(dummy.DbServer),
                    EsCambioOk(dummy.AuthServer),
                    DateTime.UtcNow);
            }
            // Cancelación: el usuario cerró la ventana. No es un fallo de ARCA.
            catch (OperationCanceledException)
            {
                throw;
            }

            // Sin conexión a Internet: no se puede concluir que ARCA esté caída,
            // así que no mostramos el panel de salud en rojo. El botón "Reintentar"
            // lo vuelve a consultar cuando vuelve la red.
            catch (Exception ex) when (EsErrorDeRedLocal(ex))
            {
                return null;
            }

            // Problema real de ARCA (error SOAP, respuesta inválida): panel en rojo.
            catch (Exception)
            {
                return new AfipHealthStatus(false, false, false, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Indica si la excepción proviene de un problema de la PC (sin Internet, sin DNS, timeout),
        /// no de un fallo de ARCA.
        /// </summary>
        private static bool EsErrorDeRedLocal(Exception ex)
        {
            return ex switch
            {
                SocketException => true,
                HttpRequestException => true,
                TimeoutException => true,
                _ => ex.InnerException != null && EsErrorDeRedLocal(ex.InnerException)
            };
        }

        private static bool EsCambioOk(string valor)
        {
            return string.Equals(valor?.Trim(), "OK", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<ProximoComprobanteResult> TryObtenerProximoComprobanteAsync(
            FEAuthRequest auth,
            AfipFacturaRequest r,
            long? numeroPrevio,
            CancellationToken ct)
        {
            return await TryObtenerProximoComprobanteAsync(
                auth,
                r.PuntoVenta,
                r.TipoComprobanteAfip,
                ct);
        }

        private async Task<ProximoComprobanteResult> TryObtenerProximoComprobanteAsync(
            FEAuthRequest auth,
            int puntoVenta,
            int tipoComprobanteAfip,
            CancellationToken ct)
        {
            FECompUltimoAutorizadoResponse resultLastAuth;
            FERecuperaLastCbteResponse result;
            try
            {
                resultLastAuth = await _wsfeClient.FECompUltimoAutorizadoAsync(
                    auth,
                    puntoVenta,
                    tipoComprobanteAfip);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "AFIP",
                    "ConsultarUltimoComprobante",
                    "Falló la consulta del último comprobante autorizado en AFIP.",
                    ex,
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["PuntoVenta"] = puntoVenta.ToString(CultureInfo.InvariantCulture),
                        ["TipoComprobanteAfip"] = tipoComprobanteAfip.ToString(CultureInfo.InvariantCulture)
                    });
                throw new CommunicationException(
                    "Error de comunicación solicitando último comprobante: " + ex.Message, ex);
            }

            result = resultLastAuth?.Body?.FECompUltimoAutorizadoResult;
            if (result?.Errors != null && result.Errors.Any())
            {
                string errorDetalle = string.Join("; ", result.Errors.Select(err => $"Err ({err.Code}): {err.Msg}"));
                AppLog.Advertencia(
                    "AFIP",
                    "ConsultarUltimoComprobante",
                    "AFIP devolvió errores al consultar el último comprobante autorizado.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["PuntoVenta"] = puntoVenta.ToString(CultureInfo.InvariantCulture),
                        ["TipoComprobanteAfip"] = tipoComprobanteAfip.ToString(CultureInfo.InvariantCulture),
                        ["Error"] = errorDetalle
                    });

                // Fallo duro de ARCA (error interno, fuera de vigencia, Punto de Venta
                // inhabilitado, etc.): NO inferimos un número.
                return new ProximoComprobanteResult(
                    false,
                    0,
                    0,
                    null,
                    "Error obteniendo último comprobante: " + errorDetalle);
            }

            if (result == null)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ConsultarUltimoComprobante",
                    "AFIP devolvió una respuesta nula al consultar el último comprobante autorizado.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["PuntoVenta"] = puntoVenta.ToString(CultureInfo.InvariantCulture),
                        ["TipoComprobanteAfip"] = tipoComprobanteAfip.ToString(CultureInfo.InvariantCulture)
                    });
                return new ProximoComprobanteResult(
                    false,
                    0,
                    0,
                    null,
                    "Error obteniendo último comprobante: respuesta nula de ARCA.");
            }

            long ultimoNumeroAutorizado = result.CbteNro;
            long numeroSiguiente = ultimoNumeroAutorizado + 1;
            DateTime? fechaUltimoAutorizado = null;

            if (ultimoNumeroAutorizado > 0)
            {
                var consulta = await TryConsultarComprobanteAsync(
                    auth,
                    puntoVenta,
                    tipoComprobanteAfip,
                    ultimoNumeroAutorizado,
                    ct);

                if (consulta.Success && consulta.Existe)
                {
                    fechaUltimoAutorizado = consulta.Fecha;
                }
            }

            return new ProximoComprobanteResult(
                true,
                numeroSiguiente,
                ultimoNumeroAutorizado,
                fechaUltimoAutorizado,
                null);
        }

        private async Task<ConsultaComprobanteResult> TryConsultarComprobanteAsync(
            FEAuthRequest auth,
            int puntoVenta,
            int tipoComprobante,
            long numero,
            CancellationToken ct)
        {
            if (numero <= 0)
            {
                return new ConsultaComprobanteResult(false, false, null, "Número de comprobante inválido para la consulta.");
            }

            if (ct.IsCancellationRequested)
            {
                return new ConsultaComprobanteResult(false, false, null, "La consulta fue cancelada antes de ejecutarse.");
            }

            try
            {
                var request = new FECompConsultaReq
                {
                    CbteTipo = tipoComprobante,
                    PtoVta = puntoVenta,
                    CbteNro = numero
                };

                var response = await _wsfeClient.FECompConsultarAsync(auth, request);
                var result = response?.Body?.FECompConsultarResult;
                if (result?.Errors != null && result.Errors.Any())
                {
                    string errorDetalle = string.Join("; ", result.Errors.Select(err => $"Err ({err.Code}): {err.Msg}"));
                    return new ConsultaComprobanteResult(EsRespuestaComprobanteInexistente(result.Errors), false, null, errorDetalle);
                }

                var comp = result?.ResultGet;
                if (comp == null)
                {
                    return new ConsultaComprobanteResult(true, false, null, "El comprobante no figura en ARCA.");
                }

                DateTime? fecha = null;
                if (!string.IsNullOrWhiteSpace(comp.CbteFch)
                    && DateTime.TryParseExact(comp.CbteFch, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var rawFecha))
                {
                    fecha = rawFecha;
                }

                return new ConsultaComprobanteResult(true, true, fecha, null);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ConsultarComprobante",
                    "No se pudo consultar un comprobante en AFIP.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["PuntoVenta"] = puntoVenta.ToString(CultureInfo.InvariantCulture),
                        ["TipoComprobanteAfip"] = tipoComprobante.ToString(CultureInfo.InvariantCulture),
                        ["Numero"] = numero.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
                return new ConsultaComprobanteResult(false, false, null, ex.Message);
            }
        }

        private async Task RegistrarFechasComprobantesEnRangoAsync(
            FEAuthRequest auth,
            AfipFacturaRequest r,
            long numeroInicial,
            int cantidad,
            CancellationToken ct)
        {
            if (cantidad <= 0 || numeroInicial <= 0) return;

            long numeroFinal = numeroInicial + cantidad - 1;
            for (long numero = numeroInicial; numero <= numeroFinal; numero++)
            {
                if (ct.IsCancellationRequested) break;

                await TryConsultarComprobanteAsync(
                    auth,
                    r.PuntoVenta,
                    r.TipoComprobanteAfip,
                    numero,
                    ct);
            }
        }

        private static long? TryInferProximoDesdeMensaje(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return null;

            string lower = msg.ToLowerInvariant();
            Match matchProximo = Regex.Match(lower, @"proximo\s+(?:a\s+)?autorizar(?:\s+es)?\s*:?\s*(\d+)");
            if (matchProximo.Success && long.TryParse(matchProximo.Groups[1].Value, out long nextNumber))
                return nextNumber;

            Match matchMayor = Regex.Match(lower, @"debe\s+ser\s+mayor(?:\s+a|\s+que)?\s*(\d+)");
            if (matchMayor.Success && long.TryParse(matchMayor.Groups[1].Value, out long lastNumber))
                return lastNumber + 1;

            Match matchDebeSer = Regex.Match(lower, @"debe\s+ser\s+(\d+)");
            if (matchDebeSer.Success && long.TryParse(matchDebeSer.Groups[1].Value, out long mandatoryNumber))
                return mandatoryNumber;

            return null;
        }

        private static async Task<bool> EsperarRespetandoCancelacionAsync(TimeSpan demora, CancellationToken ct)
        {
            try
            {
                await Task.Delay(demora, ct);
                return true;
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                return false;
            }
        }

        internal static bool EsRespuestaComprobanteInexistente(IEnumerable<Arca.Wsfe.Err> errores)
        {
            var lista = errores?.ToList();
            return lista is { Count: > 0 }
                && lista.All(e =>
                    e.Code == CodigoArcaSinDatos
                    && NormalizarTextoComparacion(e.Msg).Contains("no existen datos", StringComparison.Ordinal));
        }

        internal static bool ArcaConfirmoQueNoExiste(AfipComprobanteDetalle detalle)
        {
            return detalle is { Success: true, Existe: false }
                && detalle.Observaciones != null
                && detalle.Observaciones.Any(o => o.StartsWith(
                    $"({CodigoArcaSinDatos})",
                    StringComparison.Ordinal));
        }

        internal static string NormalizarTextoComparacion(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            string normalized = input.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.NonSpacingMark ||
                    category == UnicodeCategory.SpacingCombiningMark ||
                    category == UnicodeCategory.EnclosingMark)
                    continue;

                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        internal static bool MensajeIndicaDatosReceptorInvalido(string mensaje)
        {
            string texto = NormalizarTextoComparacion(mensaje);
            if (string.IsNullOrEmpty(texto)) return false;

            bool contieneClaveReceptor = new[]
            {
                "no se encuentra registrado",
                "no corresponde a una cuit",
                "no corresponde a un cuit",
                "no corresponde a una cuit pais",
                "padron",
                "padrones",
                "no se encuentra inscripto",
                "no pertenece a los padrones",
                "no pertenece al padron",
                "doc tipo",
                "doc nro",
                "doctipo",
                "docnro",
                "datos del receptor"
            }.Any(k => texto.Contains(k, StringComparison.Ordinal));
            if (!contieneClaveReceptor) return false;

            return texto.Contains("cuit", StringComparison.Ordinal)
                || texto.Contains("cuil", StringComparison.Ordinal)
                || texto.Contains("documento", StringComparison.Ordinal)
                || texto.Contains("dni", StringComparison.Ordinal)
                || texto.Contains("doc", StringComparison.Ordinal)
                || texto.Contains("padron", StringComparison.Ordinal)
                || texto.Contains("padrones", StringComparison.Ordinal);
        }

        private static bool EsObservacionDatosReceptor(Obs observacion)
        {
            // Códigos habituales de AFIP/WSFEv1 cuando el receptor tiene datos cargados pero inválidos.
            if (observacion == null)
            {
                return false;
            }

            if (!MensajeIndicaDatosReceptorInvalido(observacion.Msg)) return false;

            return observacion.Code is >= 10008 and <= 10011 or 10015
                || MensajeIndicaDatosReceptorInvalido(observacion.Msg);
        }

        internal static int ResolverCondicionIvaReceptor(int? condicionGuardada, int tipoDocReceptor)
        {
            if (condicionGuardada.HasValue && condicionGuardada.Value > 0)
                return condicionGuardada.Value;

            // Compatibilidad con comprobantes ya emitidos antes de persistir la clase.
            return tipoDocReceptor == 99 ? 5 : 0;
        }

        internal static bool EsRechazoPorFecha(int codigo, string mensaje)
        {
            // Una fecha de comprobante (CbteFch) anterior a la del comprobante previo o fuera
            // del rango permitido (10016) no se arregla tocando la numeración: hay que cambiar
            // la fecha. Reintentar recargando el próximo número no aporta nada, así que se
            // trata por separado.
            bool esCampoFecha = codigo == 10016;
            if (!esCampoFecha || string.IsNullOrWhiteSpace(mensaje)) return false;
            string norm = NormalizarTextoComparacion(mensaje);
            return norm.Contains("cbtefch", StringComparison.Ordinal)
                || norm.Contains("rango", StringComparison.Ordinal);
        }

        private static bool EsRechazo10016Ambiguo(int codigo, string mensaje)
        {
            // 10016 "Número o fecha de comprobante inválido" es ambiguo: la causa puede ser
            // numeración O fecha. Solo puede resolverse consultando el próximo número y la
            // fecha del último autorizado.
            return codigo == 10016 && !EsRechazoPorFecha(codigo, mensaje);
        }

        private async Task<(Rechazo10016 Causa, ProximoComprobanteResult Prox)> DecidirRechazo10016Async(
            FEAuthRequest auth,
            AfipFacturaRequest r,
            long numeroEnviado,
            DateTime fechaEnviada,
            CancellationToken ct)
        {
            ProximoComprobanteResult prox;
            try
            {
                prox = await TryObtenerProximoComprobanteAsync(auth, r, null, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                prox = new ProximoComprobanteResult(
                    false,
                    0,
                    0,
                    null,
                    "Error obteniendo último comprobante: " + ex.Message);
            }

            if (!prox.Success)
                return (Rechazo10016.SinHechos, prox);
            if (numeroEnviado != prox.NextNumber)
                return (Rechazo10016.Numeracion, prox);
            if (prox.LastAuthorizedDate.HasValue
                && fechaEnviada.Date < prox.LastAuthorizedDate.Value.Date)
                return (Rechazo10016.Fecha, prox);
            return (Rechazo10016.SinExplicacion, prox);
        }

        internal static string ConstruirMensajeFechaFueraDeRango(string detalleArca)
        {
            string msg =
                "ARCA rechazó la fecha del comprobante (10016): está fuera del plazo permitido (5 días) " +
                "o es anterior al último comprobante emitido. No se reintenta porque cambiar el número no lo soluciona; revisá el comprobante.";
            if (!string.IsNullOrWhiteSpace(detalleArca))
            {
                msg += "\nDetalle: " + detalleArca;
            }
            return msg;
        }

        private static bool EsObservacionNumeroEnUso(Obs observacion)
        {
            if (observacion == null) return false;

            // Datos del receptor inválidos (CUIT inexistente, Monotributo en Factura A, etc.)
            // No confundir con colisión de numeración.
            if (EsObservacionDatosReceptor(observacion)) return false;

            // Fecha anterior a la del comprobante previo: no es colisión de numeración.
            // Reintentar recargando el próximo número lo reencolaría sin valor.
            if (EsRechazoPorFecha(observacion.Code, observacion.Msg)) return false;

            string mensaje = observacion.Msg ?? string.Empty;

            // 10016 ambiguo (numeración O fecha): se trata como posible colisión de numeración.
            if (observacion.Code == 10016) return true;

            if (observacion.Code == 10015)
            {
                return new[]
                {
                    "proximo",
                    "próximo",
                    "debe ser mayor",
                    "ya se encuentra",
                    "ya existe",
                    "utilizado",
                    "autorizado"
                }.Any(k => mensaje.Contains(k, StringComparison.OrdinalIgnoreCase));
            }

            return !string.IsNullOrWhiteSpace(mensaje)
                && (mensaje.Contains("debe ser mayor", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("próximo", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("proximo", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("ya se encuentra", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("ya existe", StringComparison.OrdinalIgnoreCase));
        }

        private static string ConstruirMensajeRectificacionReceptor(
            int tipoDocAfip,
            long numeroDocumento,
            IEnumerable<string> observaciones)
        {
            string etiquetaDoc = ObtenerEtiquetaDocumento(tipoDocAfip);
            string numeroFormateado = FormatearDocumentoAfip(tipoDocAfip, numeroDocumento);
            string documentoCompleto = numeroDocumento > 0
                ? ($"{etiquetaDoc} {numeroFormateado}")
                : etiquetaDoc;

            var detalle = string.Join(" ", observaciones.Where(o => !string.IsNullOrWhiteSpace(o)));
            return ($"ARCA rechazó el comprobante porque los datos del receptor no coinciden con sus padrones ({documentoCompleto})."
                + (string.IsNullOrWhiteSpace(detalle) ? string.Empty : $" {detalle.Trim()}")
                + "\nCorrija el tipo y número de documento del cliente antes de volver a emitir.").Trim();
        }

        private static string ObtenerEtiquetaDocumento(int tipoDocAfip)
        {
            return tipoDocAfip switch
            {
                80 => "CUIT",
                86 => "CUIL",
                87 => "CDI",
                89 => "L.E.",
                90 => "L.C.",
                91 => "CI Extranjera",
                92 => "en trámite",
                93 => "Acta Nac.",
                94 => "Pasaporte",
                95 => "CI Provincia",
                96 => "DNI",
                99 => "Consumidor Final",
                _ => $"Doc. Tipo {tipoDocAfip}"
            };
        }

        private static string FormatearDocumentoAfip(int tipoDocAfip, long numeroDocumento)
        {
            if (numeroDocumento <= 0)
            {
                return "sin informar";
            }

            return tipoDocAfip is 80 or 86 or 87
                ? FormatearCuit(numeroDocumento)
                : Math.Abs(numeroDocumento).ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatearCuit(long numero)
        {
            string raw = Math.Abs(numero).ToString("00000000000", CultureInfo.InvariantCulture);
            return raw.Length == 11
                ? $"{raw[..2]}-{raw.Substring(2, 8)}-{raw[^1]}"
                : Math.Abs(numero).ToString(CultureInfo.InvariantCulture);
        }

        private static IEnumerable<Exception> EnumerarJerarquiaExcepciones(Exception ex)
        {
            for (var actual = ex; actual != null; actual = actual.InnerException)
            {
                yield return actual;
            }
        }

        private static string ObtenerDetalleTecnicoAfip(Exception ex)
        {
            foreach (var actual in EnumerarJerarquiaExcepciones(ex))
            {
                var mensaje = (actual.Message ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(mensaje))
                {
                    continue;
                }

                if (mensaje.Equals("WSAA devolvió un error no reintentable.", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Equals("Error inesperado al generar el mensaje CMS.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return mensaje;
            }

            return ex.Message.Trim();
        }

        private static bool EsErrorAutenticacionOConfiguracionAfip(Exception ex)
        {
            foreach (var actual in EnumerarJerarquiaExcepciones(ex))
            {
                if (actual is CryptographicException || actual is FileNotFoundException)
                {
                    return true;
                }

                var texto = NormalizarTextoComparacion(actual.Message);
                if (string.IsNullOrWhiteSpace(texto))
                {
                    continue;
                }

                if (texto.Contains("wsaa", StringComparison.Ordinal)
                    || texto.Contains("logincms", StringComparison.Ordinal)
                    || texto.Contains("autenticacion wsaa", StringComparison.Ordinal)
                    || texto.Contains("zero length biginteger", StringComparison.Ordinal)
                    || texto.Contains("certificado", StringComparison.Ordinal)
                    || texto.Contains("clave privada", StringComparison.Ordinal)
                    || texto.Contains("pfx", StringComparison.Ordinal)
                    || texto.Contains("password", StringComparison.Ordinal)
                    || texto.Contains("contrasena", StringComparison.Ordinal)
                    || texto.Contains("ticket de requerimiento de acceso", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static string ConstruirMensajeAutenticacionAfip(Exception ex)
        {
            var detalle = ObtenerDetalleTecnicoAfip(ex);
            var normalizado = NormalizarTextoComparacion(detalle);
            var encabezado = "No se pudo autenticar con ARCA/WSAA. Revisá el certificado digital, su contraseña, el ambiente seleccionado y que el CUIT emisor coincida con el certificado antes de reintentar.";

            if (normalizado.Contains("zero length biginteger", StringComparison.Ordinal))
            {
                encabezado = "ARCA/WSAA rechazó la autenticación porque no pudo procesar correctamente el certificado digital o el CMS enviado. Revisá que el archivo PFX sea válido, tenga clave privada y corresponda al ambiente seleccionado.";
            }

            return encabezado + "\nDetalle técnico: " + detalle;
        }

        public Task<AfipFacturaResponse> EmitirFacturaAsync(AfipFacturaRequest req, CancellationToken ct = default)
        {
            BusinessRegion.RequireArgentinaFiscal("emisión de comprobantes fiscales");
            return EmitirFacturaAsync(req, maxAttempts: 3, ct: ct);
        }

        public Task<AfipFacturaResponse> EmitirNotaCreditoAsync(AfipFacturaRequest req, CancellationToken ct = default)
        {
            var solicitud = req.TipoNota == AfipNotaTipo.Credito
                ? req
                : req with { TipoNota = AfipNotaTipo.Credito };
            return EmitirFacturaAsync(solicitud, ct);
        }

        public Task<AfipFacturaResponse> EmitirNotaDebitoAsync(AfipFacturaRequest req, CancellationToken ct = default)
        {
            var solicitud = req.TipoNota == AfipNotaTipo.Debito
                ? req
                : req with { TipoNota = AfipNotaTipo.Debito };
            return EmitirFacturaAsync(solicitud, ct);
        }

        /// <summary>
        /// Pide el CAE de un comprobante a WSFE. Toma el próximo número bajo el lock de
        /// numeración del punto de venta y tipo, y reintenta hasta <paramref name="maxAttempts"/>
        /// veces cuando ARCA indica que el número ya se usó. Si la respuesta se pierde después de
        /// enviar, consulta el número antes de informar el fallo, para no emitir dos veces.
        /// </summary>
        private async Task<AfipFacturaResponse> EmitirFacturaAsync(AfipFacturaRequest req, int maxAttempts, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(req);
            var tipoNota = req.TipoNota != AfipNotaTipo.Ninguna ? req.TipoNota : InferirTipoNota(req.TipoComprobanteAfip);

            var numeracionLock = GetNumeracionLock(req.PuntoVenta, req.TipoComprobanteAfip);
            await numeracionLock.WaitAsync(ct);
            try
            {
                long numeroSugerido = 0;
                string ultimoError = null;
                for (int intento = 1; intento <= Math.Max(1, maxAttempts); intento++)
                {
                    FEAuthRequest auth;
                    ProximoComprobanteResult prox;
                    try
                    {
                        var ta = await ObtenerTicketAccesoAsync("wsfe", ct);
                        auth = new FEAuthRequest { Cuit = _cuitEmisorLong, Token = ta.Token, Sign = ta.Sign };
                        prox = TomarProximoPrecargado(req.PuntoVenta, req.TipoComprobanteAfip)
                            ?? await TryObtenerProximoComprobanteAsync(auth, req, numeroSugerido > 0 ? numeroSugerido : null, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex) when (EsErrorAutenticacionOConfiguracionAfip(ex) && !EsFallaDeRedPreEnvio(ex))
                    {
                        return new AfipFacturaResponse(false, ConstruirMensajeAutenticacionAfip(ex), 0, null, null, "E", TipoNota: tipoNota);
                    }
                    catch (Exception ex) when (EsFallaDeRedPreEnvio(ex) || EsReintentable(ex))
                    {
                        // Nada se envió todavía: el comprobante sigue libre.
                        ultimoError = ex.Message;
                        if (intento < maxAttempts && await EsperarRespetandoCancelacionAsync(TimeSpan.FromSeconds(2 * intento), ct))
                            continue;
                        return new AfipFacturaResponse(false, "Sin conexión con ARCA: " + ex.Message, 0, null, null, "E",
                            TipoNota: tipoNota, NoEnviado: true);
                    }

                    if (!prox.Success)
                    {
                        return new AfipFacturaResponse(false, prox.ErrorMessage ?? "ARCA no informó el próximo número.", 0, null, null, "E",
                            TipoNota: tipoNota, NoEnviado: true);
                    }

                    long numero = numeroSugerido > prox.NextNumber ? numeroSugerido : prox.NextNumber;
                    numeroSugerido = 0;
                    var detalle = ConstruirDetalleSolicitud(req, numero);
                    var solicitud = new FECAERequest
                    {
                        FeCabReq = new FECAECabRequest { CantReg = 1, PtoVta = req.PuntoVenta, CbteTipo = req.TipoComprobanteAfip },
                        FeDetReq = new[] { detalle }
                    };
                    LogFeDetRequest("FECAESolicitar", detalle);

                    FECAEResponse result;
                    try
                    {
                        var response = await _wsfeClient.FECAESolicitarAsync(auth, solicitud);
                        result = response?.Body?.FECAESolicitarResult;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // La solicitud pudo llegar a ARCA: se consulta el número antes de informar el fallo.
                        AppLog.Advertencia(
                            "AFIP",
                            "FECAESolicitar",
                            "Falló la comunicación con WSFE al solicitar el CAE; se consulta el número enviado.",
                            "INCIERTO",
                            extra: new Dictionary<string, string>
                            {
                                ["PuntoVenta"] = req.PuntoVenta.ToString(CultureInfo.InvariantCulture),
                                ["TipoComprobanteAfip"] = req.TipoComprobanteAfip.ToString(CultureInfo.InvariantCulture),
                                ["Numero"] = numero.ToString(CultureInfo.InvariantCulture),
                                ["ExceptionType"] = ex.GetType().Name
                            });
                        var recuperado = await ConfirmarComprobanteTrasFallaAsync(
                            req, req.PuntoVenta, req.TipoComprobanteAfip, numero, tipoNota, CancellationToken.None);
                        if (recuperado != null)
                            return recuperado;
                        return new AfipFacturaResponse(false, "Error de comunicación con ARCA: " + ex.Message, numero, null, null, "E",
                            TipoNota: tipoNota);
                    }
                    finally
                    {
                        _proximoComprobanteCache.TryRemove(ClaveProximo(req.PuntoVenta, req.TipoComprobanteAfip), out _);
                    }

                    if (result == null)
                    {
                        var recuperado = await ConfirmarComprobanteTrasFallaAsync(
                            req, req.PuntoVenta, req.TipoComprobanteAfip, numero, tipoNota, CancellationToken.None);
                        return recuperado ?? new AfipFacturaResponse(false, "Error de comunicación con ARCA: respuesta vacía de WSFE.", numero, null, null, "E",
                            TipoNota: tipoNota);
                    }

                    var det = result.FeDetResp?.FirstOrDefault();
                    var problemas = (det?.Observaciones ?? Array.Empty<Obs>())
                        .Concat((result.Errors ?? Array.Empty<Err>()).Select(e => new Obs { Code = e.Code, Msg = e.Msg }))
                        .ToList();
                    string[] textos = problemas.Select(o => $"({o.Code}) {o.Msg}").ToArray();
                    string resultado = det?.Resultado ?? result.FeCabResp?.Resultado;

                    if (string.Equals(resultado, "A", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(det?.CAE, NumberStyles.None, CultureInfo.InvariantCulture, out long cae) && cae > 0)
                    {
                        return new AfipFacturaResponse(
                            true,
                            null,
                            det.CbteDesde > 0 ? det.CbteDesde : numero,
                            cae,
                            ParseFechaWsfe(det.CAEFchVto),
                            "A",
                            TipoNota: tipoNota,
                            Observaciones: textos.Length != 0 ? textos : null,
                            ImporteTotalAutorizado: req.ImporteTotal,
                            CuitEmisorAutorizado: _cuitEmisorLong,
                            PuntoVentaAutorizado: req.PuntoVenta,
                            FechaCbteAutorizada: ParseFechaWsfe(det.CbteFch) ?? req.FechaComprobante.Date);
                    }

                    string detalleArca = string.Join(" ", textos);
                    ultimoError = detalleArca;

                    // Ticket vencido o rechazado (600): se descarta y se pide otro.
                    if (problemas.Any(p => p.Code == 600) && intento < maxAttempts)
                    {
                        ClearCachedTicket();
                        await _ticketStore.DeleteAsync(_environmentKey, "wsfe", ct);
                        continue;
                    }

                    if (problemas.Any(EsObservacionDatosReceptor))
                    {
                        return new AfipFacturaResponse(false,
                            ConstruirMensajeRectificacionReceptor(req.TipoDocReceptorAfip, req.NumeroDocumentoReceptor, textos),
                            0, null, null, resultado ?? "R", RequiresDataCorrection: true, TipoNota: tipoNota, Observaciones: textos);
                    }

                    if (problemas.Any(p => EsRechazoPorFecha(p.Code, p.Msg)))
                    {
                        return new AfipFacturaResponse(false, ConstruirMensajeFechaFueraDeRango(detalleArca), 0, null, null, resultado ?? "R",
                            TipoNota: tipoNota, Observaciones: textos);
                    }

                    var ambiguo = problemas.FirstOrDefault(p => EsRechazo10016Ambiguo(p.Code, p.Msg));
                    if (ambiguo != null)
                    {
                        var (causa, _) = await DecidirRechazo10016Async(auth, req, numero, req.FechaComprobante, ct);
                        if (causa == Rechazo10016.Fecha)
                        {
                            return new AfipFacturaResponse(false, ConstruirMensajeFechaFueraDeRango(detalleArca), 0, null, null, resultado ?? "R",
                                TipoNota: tipoNota, Observaciones: textos);
                        }
                        if (causa != Rechazo10016.Numeracion)
                        {
                            return new AfipFacturaResponse(false, "ARCA rechazó el comprobante: " + detalleArca, 0, null, null, resultado ?? "R",
                                TipoNota: tipoNota, Observaciones: textos);
                        }
                    }

                    if (ambiguo != null || problemas.Any(EsObservacionNumeroEnUso))
                    {
                        // Otro equipo tomó el número: se vuelve a pedir el próximo y se reintenta.
                        if (intento < maxAttempts)
                        {
                            numeroSugerido = problemas.Select(p => TryInferProximoDesdeMensaje(p.Msg)).FirstOrDefault(n => n.HasValue) ?? 0;
                            if (!await EsperarRespetandoCancelacionAsync(TimeSpan.FromMilliseconds(500 * intento), ct))
                                ct.ThrowIfCancellationRequested();
                            continue;
                        }
                    }

                    return new AfipFacturaResponse(false, "ARCA rechazó el comprobante: " + detalleArca, 0, null, null, resultado ?? "R",
                        TipoNota: tipoNota, Observaciones: textos.Length != 0 ? textos : null);
                }

                return new AfipFacturaResponse(false, "ARCA rechazó el comprobante tras varios intentos: " + ultimoError, 0, null, null, "R",
                    TipoNota: tipoNota);
            }
            finally
            {
                numeracionLock.Release();
            }
        }

        private string ClaveProximo(int puntoVenta, int tipoComprobante) => $"{_environmentKey}:{puntoVenta}:{tipoComprobante}";

        /// <summary>
        /// Usa una sola vez el próximo número precargado por <see cref="PrefetchProximoComprobanteAsync"/>
        /// si todavía no venció.
        /// </summary>
        private ProximoComprobanteResult? TomarProximoPrecargado(int puntoVenta, int tipoComprobante)
        {
            if (!_proximoComprobanteCache.TryRemove(ClaveProximo(puntoVenta, tipoComprobante), out var entry)
                || entry.ExpiresAt <= DateTime.UtcNow)
                return null;
            return new ProximoComprobanteResult(true, entry.NextNumber, entry.LastAuthorizedNumber, entry.LastAuthorizedDate, null);
        }

        /// <summary>
        /// Arma el detalle WSFE de un comprobante a partir de la solicitud (importes a 2 decimales,
        /// fechas yyyyMMdd). Las fechas de servicio solo van cuando el concepto incluye servicios.
        /// </summary>
        internal static FECAEDetRequest ConstruirDetalleSolicitud(AfipFacturaRequest req, long numero)
        {
            static double Importe(decimal valor) => (double)Math.Round(valor, 2, MidpointRounding.AwayFromZero);
            static string Fecha(DateTime? valor) => valor?.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            bool conServicios = req.Concepto != 1;

            return new FECAEDetRequest
            {
                Concepto = req.Concepto,
                DocTipo = req.TipoDocReceptorAfip,
                DocNro = req.NumeroDocumentoReceptor,
                CbteDesde = numero,
                CbteHasta = numero,
                CbteFch = Fecha(req.FechaComprobante),
                ImpTotal = Importe(req.ImporteTotal),
                ImpTotConc = Importe(req.ImpTotConc),
                ImpNeto = Importe(req.ImporteNetoGravado),
                ImpOpEx = Importe(req.ImporteExento),
                ImpTrib = Importe(req.ImporteOtrosTributos),
                ImpIVA = Importe(req.ImporteIva),
                FchServDesde = conServicios ? Fecha(req.FechaServicioDesde) : null,
                FchServHasta = conServicios ? Fecha(req.FechaServicioHasta) : null,
                FchVtoPago = conServicios ? Fecha(req.FechaVencimientoPago) : null,
                MonId = string.IsNullOrWhiteSpace(req.MonedaId) ? "PES" : req.MonedaId.Trim().ToUpperInvariant(),
                MonCotiz = (double)(req.CotizacionMoneda > 0 ? req.CotizacionMoneda : 1m),
                CondicionIVAReceptorId = ResolverCondicionIvaReceptor(req.CondicionIvaReceptorAfip, req.TipoDocReceptorAfip),
                CbtesAsoc = req.ComprobantesAsociados is { Count: > 0 } asociados
                    ? asociados.Select(a => new Arca.Wsfe.CbteAsoc
                    {
                        Tipo = a.Tipo,
                        PtoVta = a.PtoVta,
                        Nro = a.Nro,
                        Cuit = a.Cuit?.ToString(CultureInfo.InvariantCulture),
                        CbteFch = Fecha(a.Fecha)
                    }).ToArray()
                    : null,
                Tributos = req.OtrosTributos is { Count: > 0 } tributos
                    ? tributos.Select(t => new Arca.Wsfe.Tributo
                    {
                        Id = t.Id,
                        Desc = t.Desc,
                        BaseImp = Importe(t.BaseImp),
                        Alic = (double)t.Alic,
                        Importe = Importe(t.Importe)
                    }).ToArray()
                    : null,
                Iva = req.ItemsIva is { Count: > 0 } alicuotas
                    ? alicuotas.Select(i => new Arca.Wsfe.AlicIva
                    {
                        Id = i.Id,
                        BaseImp = Importe(i.BaseImp),
                        Importe = Importe(i.Importe)
                    }).ToArray()
                    : null,
                PeriodoAsoc = req.PeriodoAsociado != null && !(req.ComprobantesAsociados is { Count: > 0 })
                    ? new Periodo { FchDesde = Fecha(req.PeriodoAsociado.FechaDesde), FchHasta = Fecha(req.PeriodoAsociado.FechaHasta) }
                    : null
            };
        }

        /// <summary>
        /// Consulta el estado de un comprobante puntual en ARCA sin modificar ventas, stock ni
        /// asignar un número nuevo.
        /// </summary>
        public async Task<AfipComprobanteDetalle> ConsultarComprobanteAsync(
            int puntoVenta,
            int tipoComprobanteAfip,
            long numeroComprobante,
            CancellationToken ct = default)
        {
            if (!BusinessRegion.FiscalEnabled)
                return new AfipComprobanteDetalle(
                    false,
                    false,
                    FiscalNoDisponible,
                    null,
                    numeroComprobante,
                    tipoComprobanteAfip,
                    puntoVenta,
                    null,
                    null,
                    null,
                    Array.Empty<CbteAsoc>(),
                    null);

            if (numeroComprobante <= 0)
            {
                return new AfipComprobanteDetalle(
                    false, false,
                    "El número de comprobante debe ser mayor a cero.",
                    null,
                    numeroComprobante,
                    tipoComprobanteAfip,
                    puntoVenta,
                    null,
                    null,
                    null,
                    Array.Empty<CbteAsoc>(),
                    null);
            }

            try
            {
                var ta = await ObtenerTicketAccesoAsync("wsfe", ct);
                var auth = new FEAuthRequest { Cuit = _cuitEmisorLong, Token = ta.Token, Sign = ta.Sign };
                var request = new FECompConsultaReq
                {
                    CbteTipo = tipoComprobanteAfip,
                    PtoVta = puntoVenta,
                    CbteNro = numeroComprobante
                };

                var response = await _wsfeClient.FECompConsultarAsync(auth, request);
                var result = response?.Body?.FECompConsultarResult;

                if (result?.Errors != null && result.Errors.Any())
                {
                    string errorDetalle = string.Join("; ",
                        result.Errors.Select(err => $"Err ({err.Code}): {err.Msg}"));

                    string[] rawErrors = result.Errors
                        .Select(err => $"({err.Code}) {err.Msg}")
                        .Where(msg => !string.IsNullOrWhiteSpace(msg))
                        .ToArray();

                    return new AfipComprobanteDetalle(
                        EsRespuestaComprobanteInexistente(result.Errors),
                        false,
                        errorDetalle,
                        null,
                        numeroComprobante,
                        tipoComprobanteAfip,
                        puntoVenta,
                        null,
                        null,
                        null,
                        Array.Empty<CbteAsoc>(),
                        rawErrors.Length != 0 ? rawErrors : null);
                }

                var comp = result?.ResultGet;
                if (comp == null)
                {
                    return new AfipComprobanteDetalle(
                        true,
                        false,
                        "El comprobante no figura como emitido en WSFE.",
                        null,
                        numeroComprobante,
                        tipoComprobanteAfip,
                        puntoVenta,
                        null,
                        null,
                        null,
                        Array.Empty<CbteAsoc>(),
                    null);
                }

                var fecha = ParseFechaWsfe(comp.CbteFch);
                var vto = ParseFechaWsfe(comp.FchVto);

                long? caeNumerico = long.TryParse(comp.CodAutorizacion, out var cae)
                    ? cae
                    : null;

                decimal? total = !double.IsNaN(comp.ImpTotal) && !double.IsInfinity(comp.ImpTotal)
                    ? Convert.ToDecimal(comp.ImpTotal)
                    : null;

                var asociados = (comp.CbtesAsoc ?? Array.Empty<Arca.Wsfe.CbteAsoc>())
                    .Select(a => new CbteAsoc(
                        a.Tipo,
                        a.PtoVta,
                        a.Nro,
                        long.TryParse(a.Cuit, out var c) ? c : null,
                        ParseFechaWsfe(a.CbteFch)))
                    .ToArray();

                string[] observaciones = (comp.Observaciones ?? Array.Empty<Arca.Wsfe.Obs>())
                    .Select(o => $"({o.Code}) {o.Msg}")
                    .Where(msg => !string.IsNullOrWhiteSpace(msg))
                    .ToArray();

                return new AfipComprobanteDetalle(
                    true,
                    true,
                    comp.Resultado,
                    fecha,
                    comp.CbteDesde,
                    comp.CbteTipo,
                    comp.PtoVta,
                    caeNumerico,
                    vto,
                    total,
                    asociados,
                    observaciones.Length != 0 ? observaciones : null,
                    comp.DocTipo,
                    comp.DocNro);
            }
            catch (OperationCanceledException)
            {
                return new AfipComprobanteDetalle(
                    false,
                    false,
                    "Consulta de comprobante cancelada.",
                    null,
                    numeroComprobante,
                    tipoComprobanteAfip,
                    puntoVenta,
                    null,
                    null,
                    null,
                    Array.Empty<CbteAsoc>(),
                    null);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ConsultarComprobanteDetalle",
                    "No se pudo completar la consulta detallada de un comprobante AFIP.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["PuntoVenta"] = puntoVenta.ToString(CultureInfo.InvariantCulture),
                        ["TipoComprobanteAfip"] = tipoComprobanteAfip.ToString(CultureInfo.InvariantCulture),
                        ["Numero"] = numeroComprobante.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
                return new AfipComprobanteDetalle(
                    false,
                    false,
                    "Error al consultar el comprobante: " + ex.Message,
                    null,
                    numeroComprobante,
                    tipoComprobanteAfip,
                    puntoVenta,
                    null,
                    null,
                    null,
                    Array.Empty<CbteAsoc>(),
                    null);
            }
        }

        private static void LogFeDetRequest(string context, FECAEDetRequest feDetReq)
        {
            if (feDetReq == null) return;

            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"[AfipService] {context} - FECAEDetRequest completo:");
                sb.AppendLine(FormattableString.Invariant($"  Concepto: {feDetReq.Concepto}"));
                sb.AppendLine(FormattableString.Invariant($"  DocTipo: {feDetReq.DocTipo}"));
                sb.AppendLine(FormattableString.Invariant($"  DocNro: {feDetReq.DocNro}"));
                sb.AppendLine(FormattableString.Invariant($"  CbteDesde: {feDetReq.CbteDesde}"));
                sb.AppendLine(FormattableString.Invariant($"  CbteHasta: {feDetReq.CbteHasta}"));
                sb.AppendLine($"  CbteFch: {FormatOptional(feDetReq.CbteFch)}");
                sb.AppendLine(FormattableString.Invariant($"  ImpTotal: {feDetReq.ImpTotal}"));
                sb.AppendLine(FormattableString.Invariant($"  ImpTotConc: {feDetReq.ImpTotConc}"));
                sb.AppendLine(FormattableString.Invariant($"  ImpNeto: {feDetReq.ImpNeto}"));
                sb.AppendLine(FormattableString.Invariant($"  ImpOpEx: {feDetReq.ImpOpEx}"));
                sb.AppendLine(FormattableString.Invariant($"  ImpTrib: {feDetReq.ImpTrib}"));
                sb.AppendLine(FormattableString.Invariant($"  ImpIVA: {feDetReq.ImpIVA}"));
                sb.AppendLine($"  FchServDesde: {FormatOptional(feDetReq.FchServDesde)}");
                sb.AppendLine($"  FchServHasta: {FormatOptional(feDetReq.FchServHasta)}");
                sb.AppendLine($"  FchVtoPago: {FormatOptional(feDetReq.FchVtoPago)}");
                sb.AppendLine($"  MonId: {FormatOptional(feDetReq.MonId)}");
                sb.AppendLine(FormattableString.Invariant($"  MonCotiz: {feDetReq.MonCotiz}"));
                sb.AppendLine($"  CanMisMonExt: {FormatOptional(feDetReq.CanMisMonExt)}");
                sb.AppendLine(FormattableString.Invariant($"  CondicionIVAReceptorId: {feDetReq.CondicionIVAReceptorId}"));
                sb.AppendLine($"  CbtesAsoc: {FormatCollection(feDetReq.CbtesAsoc, c => "{Tipo:" + c.Tipo + ", PtoVta:" + c.PtoVta + ", Nro:" + c.Nro + ", Cuit:" + FormatOptional(c.Cuit) + ", CbteFch:" + FormatOptional(c.CbteFch) + "}")}");
                sb.AppendLine($"  Tributos: {FormatCollection(feDetReq.Tributos, t => "{Id:" + t.Id + ", Desc:" + FormatOptional(t.Desc) + ", BaseImp:" + t.BaseImp.ToString(CultureInfo.InvariantCulture) + ", Alic:" + t.Alic.ToString(CultureInfo.InvariantCulture) + ", Importe:" + t.Importe.ToString(CultureInfo.InvariantCulture) + "}")}");
                sb.AppendLine($"  Iva: {FormatCollection(feDetReq.Iva, iva => "{Id:" + iva.Id + ", BaseImp:" + iva.BaseImp.ToString(CultureInfo.InvariantCulture) + ", Importe:" + iva.Importe.ToString(CultureInfo.InvariantCulture) + "}")}");
                sb.AppendLine($"  Opcionales: {FormatCollection(feDetReq.Opcionales, o => "{Id:" + FormatOptional(o.Id) + ", Valor:" + FormatOptional(o.Valor) + "}")}");
                sb.AppendLine($"  Compradores: {FormatCollection(feDetReq.Compradores, c => "{DocTipo:" + c.DocTipo + ", DocNro:" + c.DocNro + ", Porcentaje:" + c.Porcentaje.ToString(CultureInfo.InvariantCulture) + "}")}");
                sb.AppendLine($"  PeriodoAsoc: {FormatPeriodo(feDetReq.PeriodoAsoc)}");
                sb.AppendLine($"  Actividades: {FormatCollection(feDetReq.Actividades, a => "{Id:" + a.Id + "}")}");
            }
            catch (Exception)
            {
            }
        }

        private static string FormatOptional(string value)
        {
            return value switch
            {
                null => "null",
                "" => "\"\"",
                _ => value
            };
        }

        private static string FormatPeriodo(Periodo periodo)
        {
            if (periodo == null) return "null";
            return $"{{FchDesde:{FormatOptional(periodo.FchDesde)}, FchHasta:{FormatOptional(periodo.FchHasta)}}}";
        }

        private static string FormatCollection<T>(IEnumerable<T> items, Func<T, string> formatter)
        {
            if (items == null) return "null";

            IList<T> lista = items as IList<T> ?? items.ToList();
            if (lista.Count == 0) return "[]";

            return "[ " + string.Join(", ", lista.Select(formatter)) + " ]";
        }

        /// <summary>
        /// Después de una falla de red o de un comprobante cuyo resultado se perdió, permite
        /// confirmar si ARCA autorizó el número reservado para evitar solicitarlo dos veces.
        /// </summary>
        private async Task<AfipFacturaResponse> ConfirmarComprobanteTrasFallaAsync(
            AfipFacturaRequest solicitud,
            int puntoVenta,
            int tipoComprobanteAfip,
            long numeroComprobante,
            AfipNotaTipo tipoNota,
            CancellationToken ct)
        {
            if (numeroComprobante <= 0) return null;

            var detalle = await ConsultarComprobanteAsync(
                puntoVenta,
                tipoComprobanteAfip,
                numeroComprobante,
                ct);

            if (!detalle.Success || !detalle.Existe || !detalle.Cae.HasValue || detalle.Cae.Value <= 0)
                return null;

            if (!CoincideComprobanteRecuperado(detalle, solicitud))
            {
                AppLog.Advertencia(
                    "AFIP",
                    "ComprobanteRecuperadoNoCoincide",
                    "El número consultado existe en ARCA, pero su receptor o importe no coincide con la solicitud pendiente.",
                    "REVISION");
                return null;
            }

            AppLog.Info(
                "AFIP",
                "ComprobanteRecuperadoTrasFallaConexion",
                "El comprobante fue autorizado por AFIP aunque la respuesta original se perdió.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["PuntoVenta"] = puntoVenta.ToString(CultureInfo.InvariantCulture),
                    ["TipoComprobanteAfip"] = tipoComprobanteAfip.ToString(CultureInfo.InvariantCulture),
                    ["Numero"] = numeroComprobante.ToString(CultureInfo.InvariantCulture)
                });

            return new AfipFacturaResponse(
                Ok: true,
                ErrorMsg: null,
                NumeroCbteGenerado: detalle.NumeroComprobante ?? numeroComprobante,
                Cae: detalle.Cae,
                VtoCae: detalle.VencimientoCae,
                Resultado: "A",
                RequiresDataCorrection: false,
                TipoNota: tipoNota,
                Observaciones: detalle.Observaciones,
                ImporteTotalAutorizado: detalle.ImporteTotal,
                CuitEmisorAutorizado: null,
                PuntoVentaAutorizado: puntoVenta,
                FechaCbteAutorizada: detalle.FechaComprobante);
        }

        /// <summary>
        /// Confirma que el receptor y el importe del comprobante encontrado en ARCA coinciden con
        /// los de la solicitud pendiente antes de marcarlo como autorizado.
        /// </summary>
        internal static bool CoincideComprobanteRecuperado(
            AfipComprobanteDetalle detalle,
            AfipFacturaRequest solicitud)
        {
            return detalle.TipoDocReceptor == solicitud.TipoDocReceptorAfip
                && detalle.NumeroDocReceptor == solicitud.NumeroDocumentoReceptor
                && detalle.ImporteTotal.HasValue
                && Math.Abs(detalle.ImporteTotal.Value - solicitud.ImporteTotal) <= 0.01m;
        }

        internal static bool EsFallaDeRedPreEnvio(Exception ex)
        {
            for (var actual = ex; actual != null; actual = actual.InnerException)
            {
                if (actual is FaultException
                    || actual is System.Security.Cryptography.CryptographicException
                    || actual is AfipConfigurationException)
                {
                    return false;
                }
            }

            for (var actual = ex; actual != null; actual = actual.InnerException)
            {
                if (actual is AfipRedNoDisponibleException
                    || actual is SocketException
                    || actual is HttpRequestException
                    || actual is WebException
                    || actual is TimeoutException
                    || actual is EndpointNotFoundException)
                {
                    return true;
                }

                if (actual is CommunicationException communication
                    && communication is not FaultException)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool EsReintentable(Exception ex)
        {
            for (var actual = ex; actual != null; actual = actual.InnerException)
            {
                if (actual is SocketException)
                    return true;

                var mensaje = actual.Message.ToLowerInvariant();
                if (mensaje.Contains("ssl") || mensaje.Contains("tls") ||
                    mensaje.Contains("comprobante") || mensaje.Contains("handshake") ||
                    mensaje.Contains("socket") || mensaje.Contains("temporarily") ||
                    mensaje.Contains("unavailable") || mensaje.Contains("timeout") ||
                    mensaje.Contains("timed out") || mensaje.Contains("10060") ||
                    mensaje.Contains("503") || mensaje.Contains("forzado"))
                    return true;
            }

            return false;
        }

        private readonly record struct ProximoComprobanteCacheEntry(
            long NextNumber,
            long LastAuthorizedNumber,
            DateTime? LastAuthorizedDate,
            DateTime ExpiresAt);

        private readonly struct ProximoComprobanteResult
        {
            public ProximoComprobanteResult(
                bool success,
                long nextNumber,
                long lastAuthorizedNumber,
                DateTime? lastAuthorizedDate,
                string errorMessage)
            {
                Success = success;
                NextNumber = nextNumber;
                LastAuthorizedNumber = lastAuthorizedNumber;
                LastAuthorizedDate = lastAuthorizedDate;
                ErrorMessage = errorMessage;
            }

            public bool Success { get; }
            public long NextNumber { get; }
            public long LastAuthorizedNumber { get; }
            public DateTime? LastAuthorizedDate { get; }
            public string ErrorMessage { get; }
        }

        private readonly struct ConsultaComprobanteResult
        {
            public ConsultaComprobanteResult(bool success, bool existe, DateTime? fecha, string mensaje)
            {
                Success = success;
                Existe = existe;
                Fecha = fecha;
                Mensaje = mensaje;
            }

            public bool Success { get; }
            public bool Existe { get; }
            public DateTime? Fecha { get; }
            public string Mensaje { get; }
        }
    }
}
