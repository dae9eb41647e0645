/*
 * Runs a background queue that sends pending fiscal receipts (invoices and credit or debit notes)
 * to ARCA through IAfipService, then records each result on the sale, the note and the customer's
 * current account. ExecuteAsync calls ProcessQueueAsync once per interval. Each pass reconciles
 * the emission journal, recovers rows stuck in Procesando, moves overly old rows to review, runs
 * every pending and uncertain row through ProcesarPendienteAsync, and refreshes the review alert.
 * Manual actions from the Historial (reprocess, new number, today's date, corrected receiver,
 * dismiss) take the same one-permit gate as a queue pass. Rows are tracked with the snapshot that
 * was read, and GuardarFilaAsync writes either under a reservation or only while the database row
 * still matches that snapshot. An uncertain outcome is never re-sent on its own: it is first
 * checked with a read-only ARCA query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class AfipQueueService : BackgroundService
    {
        /// <summary>
        /// Reads the sale's current fiscal header, aliased to FacturaAfip property names so Dapper
        /// can map it. It is used before emission and again inside the persistence transaction, so
        /// a sale that already carries a number is found both times.
        /// </summary>
        private const string VentaFiscalActualSql = @"
            SELECT Id AS VentaId, TipoComprobanteAfip AS TipoCbte,
                   PuntoVentaAfip AS PtoVta, NumeroComprobanteAfip AS NroCbte, Cae
            FROM Ventas WHERE Id=@VentaId LIMIT 1;";

        /// <summary>
        /// Thrown when the reservation, requested against the snapshot the screen saw, is refused
        /// before anything is sent to ARCA.
        /// </summary>
        private const string MensajeOtraPcTrabajando =
            "Otra PC o un proceso en curso ya está trabajando con este comprobante. No se emitió nada: esperá un momento y revisá el Historial.";

        /// <summary>
        /// Variant of the message above for the dismiss path, where nothing is deleted instead of
        /// nothing emitted.
        /// </summary>
        private const string MensajeOtraPcTrabajandoSinDescartar =
            "Otra PC o un proceso en curso ya está trabajando con este comprobante. No se descartó nada: esperá un momento y revisá el Historial.";

        /// <summary>
        /// Per-row bookkeeping stored in _filas. Leida is the snapshot used for conditional writes.
        /// Sostenida becomes true after TryLockAfipPendienteAsync succeeds and false once a write
        /// leaves Procesando. Perdida becomes true when a conditional write finds the row changed,
        /// and after that GuardarFilaAsync skips every later write for that object.
        /// </summary>
        private sealed class FilaDeLaCola
        {
            /// <summary>
            /// Registrar passes a fresh copy here, so later changes to the live row object do not
            /// alter the stored snapshot.
            /// </summary>
            public FilaDeLaCola(AfipPendiente leida) { Leida = leida; }

            /// <summary>Lo que esta PC cree que es la fila en la base.</summary>
            public AfipPendiente Leida { get; set; }

            /// <summary>Esta PC tiene la reserva de la fila en la base.</summary>
            public bool Sostenida { get; set; }

            /// <summary>Otra PC o un proceso la cambió; este resultado no se escribe.</summary>
            public bool Perdida { get; set; }
        }

        /// <summary>
        /// Created only by EmitirTrasReescribirAsync, which has already taken the reservation. It
        /// tells ProcesarPendienteAsync not to lock again and records whether the send to ARCA
        /// began, which decides whether a failure may return the row to Pendiente.
        /// </summary>
        private sealed class ReclamoManual
        {
            public bool EnvioIniciado { get; set; }
        }

        /// <summary>
        /// Outcome of ResolverConComprobanteConsultadoAsync. SinDatos means ARCA did not return an
        /// existing receipt with a CAE and the caller decides what to do. Completado means the
        /// receipt was persisted and the row closed. RequiereRevision means the row was already
        /// written as Error with a reason.
        /// </summary>
        private enum ResultadoVerificacionIncierta
        {
            SinDatos = 0,
            Completado = 1,
            RequiereRevision = 2
        }

        private readonly IDatabaseHelper _db;
        private readonly IAfipService _afip;
        private readonly HttpClient _httpClient;
        private readonly AfipQueueSettings _settings;
        /// <summary>
        /// Optional. When it is null, reachability rests only on the HTTP probe, and
        /// DismissPendienteAsync passes its absence to the dismiss policy.
        /// </summary>
        private readonly ConnectionMonitor? _monitor;
        /// <summary>
        /// Used only to delete a dismissed row from the mirror database.
        /// </summary>
        private readonly CloudOfflineRuntimeService? _offlineRuntime;
        /// <summary>
        /// When null, PuedeFacturarEnEstaPc treats this PC as able to bill.
        /// </summary>
        private readonly Func<bool>? _puedeFacturarEnEstaPc;
        /// <summary>
        /// Null until the first credential check, so the first call always logs the state.
        /// </summary>
        private bool? _ultimoEstadoCredenciales;
        private TimeSpan _interval;
        /// <summary>
        /// Set on every IsAfipReachableAsync call, including those that return early because the
        /// monitor reports no connection, so it reflects attempts rather than successes.
        /// </summary>
        public DateTime? LastConnectivityCheckUtc => _lastConnectivityCheckUtc;
        private DateTime? _lastConnectivityCheckUtc;
        /// <summary>
        /// 1 while the ExecuteAsync loop runs; both changes go through Interlocked.
        /// </summary>
        private int _isRunning;
        /// <summary>
        /// Volatile so reads from thread-pool work started by OnConnectionRestored see the write
        /// made by StopAsync. Once it is true, ProcessQueueAsync returns at once.
        /// </summary>
        private volatile bool _stopRequested;

        /// <summary>Reloj que se puede reemplazar en pruebas; por defecto, la hora UTC de esta PC.</summary>
        internal Func<DateTime> UtcNow
        {
            // Returns the override or a lambda over the machine clock.
            // RecuperarProcesandoInterrumpidosAsync and HoyLocal use this clock, while wait and
            // backoff checks go through AhoraAsync.
            get => _relojDePrueba ?? (() => DateTime.UtcNow);
            set => _relojDePrueba = value;
        }

        private Func<DateTime>? _relojDePrueba;

        /// <summary>Hora actual en UTC según la base compartida. Si la base no contesta se usa
        /// la de esta PC y se avisa una sola vez por proceso.</summary>
        private async Task<DateTime> AhoraAsync(CancellationToken ct)
        {
            // A test clock bypasses the database entirely, so tests get a fixed time.
            if (_relojDePrueba != null) return _relojDePrueba();
            try
            {
                // The shared database clock is preferred so that UltimoIntento values written by
                // different PCs are compared on one time base; the backoff and wait checks depend
                // on that.
                var ahora = await _db.GetDatabaseUtcNowAsync(ct);
                // A default value counts as no answer and falls through to the local clock without
                // any warning.
                if (ahora != default)
                    return AfipPendienteReintentoPolicy.NormalizarAUtc(ahora);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The flag is never reset, so later read failures fall back to the local clock
                // silently.
                if (!_relojDeLaBaseAvisado)
                {
                    _relojDeLaBaseAvisado = true;
                    AppLog.Advertencia("AFIP", "RelojDeLaBase",
                        "No se pudo leer la hora de la base de datos; se usa la de esta PC.",
                        "OMITIDO", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                }
            }
            return DateTime.UtcNow;
        }

        private bool _relojDeLaBaseAvisado;

        /// <summary>
        /// Raised after a pass changes something and by the manual paths. It runs synchronously on
        /// whichever thread did the work: the background loop, a Task.Run from
        /// OnConnectionRestored, or the caller of a manual action.
        /// </summary>
        public event Action? QueueUpdated;

        /// <summary>
        /// One permit. Queue passes and every manual action that changes rows take it, so within
        /// this process they never interleave. SemaphoreSlim is not reentrant, so code holding it
        /// calls ProcessItemAsync directly instead of another gated public method.
        /// </summary>
        private readonly SemaphoreSlim _processingGate = new(1, 1);
        /// <summary>
        /// For each row id seen in Procesando: the UltimoIntento observed and when that attempt was
        /// first seen. Entries are read and written only under _procesandoVistosLock.
        /// </summary>
        private readonly Dictionary<long, (DateTime? Intento, DateTime PrimeraVez)> _procesandoVistos = new();
        private readonly object _procesandoVistosLock = new();

        public AfipQueueService(
            IDatabaseHelper db,
            IAfipService afip,
            IHttpClientFactory httpFactory,
            Microsoft.Extensions.Options.IOptions<AfipQueueSettings> options,
            ConnectionMonitor? monitor = null,
            CloudOfflineRuntimeService? offlineRuntime = null,
            Func<bool>? puedeFacturarEnEstaPc = null)
        {
            _puedeFacturarEnEstaPc = puedeFacturarEnEstaPc;
            _db = db;
            _afip = afip;
            // The 5-second timeout applies to this client, which only runs the connectivity probe.
            _httpClient = httpFactory.CreateClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(5);
            _settings = options.Value;
            // Task.Delay treats TimeSpan.Zero as already complete, so an interval of zero seconds
            // starts the next pass straight away.
            _interval = TimeSpan.FromSeconds(_settings.IntervalSeconds);
            _monitor = monitor;
            _offlineRuntime = offlineRuntime;
            // Removed in Dispose. A restored connection triggers an extra pass outside the regular
            // delay.
            if (_monitor != null)
                _monitor.ConnectionRestored += OnConnectionRestored;
        }

        // Cualquier respuesta exitosa, o un 404, cuenta como servicio alcanzable.
        private async Task<bool> IsAfipReachableAsync(CancellationToken ct)
        {
            // Recorded before any check, so a probe that fails still updates the timestamp.
            _lastConnectivityCheckUtc = DateTime.UtcNow;
            // A disconnected monitor answers without any network call.
            if (_monitor != null && !_monitor.IsConnected)
                return false;

            try
            {
                // The probe URL depends on whether production mode is set.
                var resp = await _httpClient.GetAsync(_settings.ResolverConnectivityUrl(Settings.Default.AfipModoProduccion), ct);
                // Only the host's answer matters: 404 counts as reachable, while a 5xx counts as
                // unreachable. A cancelled token also lands in the catch below, so this method
                // returns false instead of throwing.
                return resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ConnectivityCheck", "No se pudo comprobar la conectividad con AFIP.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return false;
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Sin facturación electrónica no hay nada que emitir.
            if (!BusinessRegion.FiscalEnabled)
            {
                AppLog.Info("AFIP", "QueueLoop", "La cola de comprobantes fiscales no se inicia: el negocio no factura electrónicamente en Argentina.", "OMITIDO");
                return;
            }
            // Marks the loop as running; the finally block below clears it on every exit path.
            Interlocked.Exchange(ref _isRunning, 1);
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // A failing pass is logged and the loop continues after the delay, so one
                        // bad pass does not stop the service.
                        await ProcessQueueAsync(stoppingToken);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        // Cancellation during shutdown ends the loop; other
                        // OperationCanceledExceptions are logged like any failure.
                        return;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("AFIP", "QueueLoop",
                            "Falló el procesamiento de la cola de comprobantes pendientes.", ex, resultado: "FALLA");
                    }

                    if (stoppingToken.IsCancellationRequested)
                        break;

                    try
                    {
                        // The interval runs from the end of one pass to the start of the next, so
                        // the time a pass takes is not counted.
                        await Task.Delay(_interval, stoppingToken);
                    }
                    catch (TaskCanceledException)
                    {
                        // Apagado limpio.
                        return;
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }

        public override void Dispose()
        {
            // Detaches the handler so the monitor no longer starts passes on a disposed service.
            if (_monitor != null) _monitor.ConnectionRestored -= OnConnectionRestored;
            base.Dispose();
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            // Set first so that a pass started by the timer or by a reconnect returns straight
            // away.
            _stopRequested = true;
            // Only the concrete AfipService is asked to abort calls in flight; other IAfipService
            // implementations are not notified.
            if (_afip is AfipService afipService)
                afipService.AbortPendingOperations();
            // The base class cancels stoppingToken and waits for ExecuteAsync. The two-second cap
            // comes from the WhenAny below, not from a token.
            var stopTask = base.StopAsync(CancellationToken.None);
            var gracefulTimeout = Task.Delay(TimeSpan.FromSeconds(2));
            var completed = await Task.WhenAny(stopTask, gracefulTimeout).ConfigureAwait(false);
            // When the loop has not ended within two seconds, StopAsync returns anyway and
            // stopTask keeps running without being awaited.
            if (ReferenceEquals(completed, stopTask))
            {
                try
                {
                    // Awaiting the completed task rethrows any failure so it can be logged.
                    await stopTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Error("AFIP", "QueueStop", "No se pudo detener correctamente la cola de comprobantes AFIP.", ex, resultado: "FALLA");
                }
            }
            sw.Stop();
            Interlocked.CompareExchange(ref _isRunning, 0, 0);
        }

        public async Task ProcessQueueAsync(CancellationToken ct = default)
        {
            // These checks run before the gate, so a stopped service or a PC without credentials
            // never waits on it.
            if (!BusinessRegion.FiscalEnabled) return; // ver ExecuteAsync
            if (_stopRequested) return;
            if (!PuedeFacturarEnEstaPc()) return;

            // WaitAsync can throw on cancellation before the try block, so Release runs only after
            // the permit was actually taken.
            await _processingGate.WaitAsync(ct);
            try
            {
                // The pass runs with the cart session and document origin scopes suppressed, as
                // the other entry points do with the cart scope.
                using (CartDatabaseSession.Suppress())
                using (DocumentOriginScope.Suppress())
                {
                    // Runs first, so alerts about CAEs that were authorized but never recorded are
                    // refreshed even when nothing else is pending.
                    await ReconciliarEmisionesAutorizadasAsync(ct);

                    // Los comprobantes que quedaron en «Procesando» tras una interrupción pasan a
                    // verificación antes de leer la cola.
                    var procesandoRecuperados = await RecuperarProcesandoInterrumpidosAsync(ct);

                    // Every row read is registered with its snapshot; GuardarFilaAsync refuses
                    // rows that were not.
                    var pendientes = Registrar(await _db.GetAfipPendientesAsync(ct));
                    var enviadosARevision = 0;
                    if (pendientes.Count > 0)
                    {
                        // The age check uses the machine clock directly, not AhoraAsync.
                        var ahoraUtc = DateTime.UtcNow;
                        // Iterates a copy, because rows are removed from pendientes inside the
                        // loop and changing a List while enumerating it throws
                        // InvalidOperationException.
                        foreach (var p in pendientes.ToList())
                        {
                            if (ct.IsCancellationRequested)
                                break;

                            // An unreadable request gives null; the policy then gets concept 1 and
                            // no receipt date.
                            var solicitud = TryDeserializarRequest(p.RequestJson);
                            if (!AfipPendienteReintentoPolicy.RequiereRevisionManual(
                                    p.FechaCreacion, ahoraUtc, AfipPendienteReintentoPolicy.DiasMaximosPara(solicitud?.Concepto ?? 1),
                                    solicitud?.FechaComprobante))
                                continue;
                            // Rows already flagged for verification keep their state here and are
                            // routed to ProcesarPendienteInciertoAsync later instead of being sent
                            // to review by age.
                            if (solicitud?.RequiereRevisionAntesDeReemitir == true)
                                continue;

                            p.Estado = AfipPendienteEstado.Error;
                            p.UltimoError = AfipPendienteReintentoPolicy.ConstruirMensajeRevision(
                                AfipPendienteReintentoPolicy.DiasDesde(p.FechaCreacion, ahoraUtc));
                            // The row is dropped from this pass even if the write is refused
                            // because another PC changed it; only successful writes are counted.
                            pendientes.Remove(p);
                            if (await GuardarFilaAsync(p, ct)) enviadosARevision++;
                        }
                    }

                    // Probed once per pass. ProcessItemAsync runs even when this is false, because
                    // it can close rows from local data; it then stops before any ARCA call.
                    var afipOk = await IsAfipReachableAsync(ct);

                    var anyChange = enviadosARevision > 0 || procesandoRecuperados > 0;

                    foreach (var p in pendientes)
                    {
                        if (ct.IsCancellationRequested)
                            break;

                        if (await ProcessItemAsync(p, afipOk, ct))
                        {
                            anyChange = true;
                        }
                    }

                    // Uncertain Error rows are handled only when ARCA answers, since resolving
                    // them needs a query.
                    if (afipOk)
                    {
                        foreach (var p in await ObtenerPendientesInciertosAsync(ct))
                        {
                            if (ct.IsCancellationRequested)
                                break;

                            if (await ProcessItemAsync(p, afipOk, ct))
                            {
                                anyChange = true;
                            }
                        }
                    }

                    // pendientes.Count here excludes the rows sent to review this pass, so they
                    // are not reported as retriable.
                    await ObservarPendientesQueRequierenRevisionAsync(pendientes.Count, afipOk, enviadosARevision, ct);

                    if (anyChange)
                    {
                        // Copies the delegate before testing it, so a handler removed in between
                        // cannot leave a null to invoke.
                        var updated = QueueUpdated;
                        if (updated != null) updated.Invoke();
                    }
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        /// <summary>
        /// Un «Procesando» se da por interrumpido solo si se lo vio con el mismo intento
        /// durante toda la ventana de espera.
        /// </summary>
        private bool ProcesandoVistoDuranteToLaVentana(AfipPendiente p, DateTime ahoraUtc)
        {
            // Rows are keyed by id, and a sighting only counts while UltimoIntento stays the same.
            // For example, a row seen at 10:00 with attempt T and again at 10:05 with T asks the
            // policy about the interval since 10:00. If the attempt has become T2, the window
            // restarts at 10:05 and false is returned, so a row needs at least two passes before
            // it is recovered.
            lock (_procesandoVistosLock)
            {
                if (_procesandoVistos.TryGetValue(p.Id, out var visto) && visto.Intento == p.UltimoIntento)
                    return AfipPendienteReintentoPolicy.ProcesandoInterrumpido(visto.PrimeraVez, default, ahoraUtc);

                _procesandoVistos[p.Id] = (p.UltimoIntento, ahoraUtc);
                return false;
            }
        }

        private void OlvidarProcesandoQueYaNoEstan(IEnumerable<long> vigentes)
        {
            // Drops the ids that are no longer in Procesando, so the map does not grow and a row
            // that returns to Procesando later starts a new window.
            var ids = new HashSet<long>(vigentes);
            lock (_procesandoVistosLock)
            {
                // ToList takes a copy of the keys first; removing from a Dictionary while
                // enumerating its Keys would throw.
                foreach (var id in _procesandoVistos.Keys.Where(id => !ids.Contains(id)).ToList())
                    _procesandoVistos.Remove(id);
            }
        }

        private async Task<int> RecuperarProcesandoInterrumpidosAsync(CancellationToken ct)
        {
            var recuperados = 0;
            try
            {
                // Reads straight from the table and registers the rows, so the later writes are
                // conditional on what was read here.
                var procesando = Registrar(await _db.QueryReadAsync<AfipPendiente>(
                    "SELECT * FROM AfipPendientes WHERE Estado=@Proc",
                    new { Proc = (int)AfipPendienteEstado.Procesando }, ct));
                // Uses the same service clock as the stored first sightings, so both sides of the
                // window use one time base.
                var ahoraUtc = UtcNow();
                // Cleared before checking, so rows that have already left Procesando cannot be
                // judged on stale sightings.
                OlvidarProcesandoQueYaNoEstan(procesando.Select(p => p.Id));

                foreach (var p in procesando)
                {
                    if (ct.IsCancellationRequested)
                        break;

                    if (!ProcesandoVistoDuranteToLaVentana(p, ahoraUtc))
                        continue;

                    // Pasa a verificación contra ARCA; nunca se reemite a ciegas.
                    var req = TryDeserializarRequest(p.RequestJson);
                    // The number comes from the row or else the request; 0 means there is nothing
                    // ARCA can be asked about, and the message says so.
                    var hayNumero = (p.NumeroCbte ?? req?.CbteNro ?? 0) > 0;
                    var mensaje = AfipPendienteReintentoPolicy.ConstruirMensajeProcesandoInterrumpido(hayNumero);
                    // The with-expression sets RequiereRevisionAntesDeReemitir, which routes the
                    // row to verification instead of a new send. Unreadable JSON is kept as it
                    // was.
                    var requestJson = req != null
                        ? JsonSerializer.Serialize(req with { RequiereRevisionAntesDeReemitir = true })
                        : p.RequestJson;
                    p.Estado = AfipPendienteEstado.Error;
                    p.UltimoError = mensaje;
                    p.RequestJson = requestJson;
                    // Counted and logged only when written; false means another PC changed the
                    // row, and its change stands.
                    if (await GuardarFilaAsync(p, ct))
                    {
                        recuperados++;
                        AppLog.Advertencia("AFIP", "ProcesandoInterrumpido",
                            "Un comprobante quedó en «Procesando» tras una interrupción; pasa a verificación contra ARCA, sin reemitir.",
                            "RECUPERADO", null, "AfipPendiente",
                            p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), null,
                            new Dictionary<string, string> { ["NumeroVerificable"] = hayNumero ? "SI" : "NO" });
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation propagates; any other failure is logged and the pass goes on with
                // the count reached so far.
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ProcesandoInterrumpido",
                    "No se pudieron revisar los comprobantes en «Procesando».", "OMITIDO",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }
            return recuperados;
        }

        private async Task ReconciliarEmisionesAutorizadasAsync(CancellationToken ct)
        {
            try
            {
                var cuit = Settings.Default.CuitEmisor;
                var produccion = Settings.Default.AfipModoProduccion;
                // Reconciles the journal for the configured CUIT and mode, using the machine
                // clock.
                var reconciliacion = await AfipEmisionJournal.Default.ReconciliarAsync(_db, cuit, produccion, DateTime.UtcNow, ct);
                foreach (var entrada in reconciliacion.Cerradas)
                {
                    // Each alert key names type, point of sale and number, so each receipt raises
                    // and clears its own alert.
                    OperationalAlerts.Observe($"AFIP-CaeSinRegistrar:{entrada.TipoCbte}-{entrada.PuntoVenta}-{entrada.Numero}", false, "AFIP",
                        "Comprobante autorizado ya registrado.");
                }
                foreach (var entrada in reconciliacion.SinRegistrar)
                {
                    OperationalAlerts.Observe($"AFIP-CaeSinRegistrar:{entrada.TipoCbte}-{entrada.PuntoVenta}-{entrada.Numero}", true, "AFIP",
                        AfipEmisionJournal.ConstruirAvisoSinRegistrar(new[] { entrada }));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A journal failure is logged and does not block the rest of the pass.
                AppLog.Advertencia("AFIP", "JournalReconciliar",
                    "No se pudo reconciliar el registro de CAE autorizados.", "OMITIDO",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }
        }

        /// <summary>
        /// Cuenta los comprobantes que requieren revisión, actualiza el aviso y registra el estado del reintento.
        /// </summary>
        private async Task ObservarPendientesQueRequierenRevisionAsync(
            int porReintentar, bool afipOk, int enviadosARevision, CancellationToken ct)
        {
            // Refreshes the review alert and logs counters; it never changes rows.
            AfipPendientesRevision revision;
            try
            {
                // The raw state codes in this query must stay in step with AfipPendienteEstado:
                // ConError counts code 1, Interrumpidos counts code 3, and MasAntiguo is the
                // oldest creation date among codes 0, 1 and 3.
                var sql = @"
                    SELECT COUNT(CASE WHEN Estado = 1 THEN 1 END) AS ConError,
                           COUNT(CASE WHEN Estado = 3 THEN 1 END) AS Interrumpidos,
                           MIN(CASE WHEN Estado IN (0, 1, 3) THEN FechaCreacion END) AS MasAntiguo
                    FROM AfipPendientes";
                var filas = await _db.QueryReadAsync<AfipPendientesRevision>(sql, null, ct);
                // An empty result gives zero counts and no oldest date.
                revision = filas.FirstOrDefault() ?? new AfipPendientesRevision();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ColaPendientesContadores",
                    "No se pudieron contar los comprobantes fiscales que requieren revisión.", "OMITIDO",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // Returns before touching the alert, so on a read failure the alert keeps its
                // previous state.
                return;
            }

            var ahoraUtc = DateTime.UtcNow;
            var requierenRevision = revision.ConError + revision.Interrumpidos;
            var resumen = AfipPendienteReintentoPolicy.ConstruirResumenRevision(
                revision.ConError, revision.Interrumpidos, revision.MasAntiguo, ahoraUtc);
            // The alert is active exactly when the policy returns a summary; otherwise it is
            // cleared with the fallback text.
            OperationalAlerts.Observe("AFIP-PendientesRequierenRevision", resumen != null, "AFIP",
                resumen ?? "No quedan comprobantes fiscales pendientes de revisión.");
            if (resumen != null) await AfipRevisionAviso.MostrarSiCorrespondeAsync(resumen);

            // Nothing is logged on idle passes: no rows to retry, none needing review and none
            // sent to review.
            if (porReintentar == 0 && requierenRevision == 0 && enviadosARevision == 0)
                return;

            AppLog.Info("AFIP", "ColaPendientes", "Estado del reintento de comprobantes fiscales.", "OK",
                extra: new Dictionary<string, string>
                {
                    ["PorReintentar"] = porReintentar.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["ConError"] = revision.ConError.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Interrumpidos"] = revision.Interrumpidos.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["EnviadosARevisionPorAntiguedad"] = enviadosARevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["AfipAlcanzable"] = afipOk ? "SI" : "NO",
                    ["AntiguedadMaximaDias"] = revision.MasAntiguo == null
                        ? "0"
                        : AfipPendienteReintentoPolicy.DiasDesde(revision.MasAntiguo.Value, ahoraUtc)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
        }

        public async Task ReprocessAsync(long id, CancellationToken ct = default)
        {
            // Fails when the business does not bill electronically, before the gate is taken.
            BusinessRegion.RequireArgentinaFiscal("reproceso de comprobantes fiscales");
            await _processingGate.WaitAsync(ct);
            try
            {
                using (CartDatabaseSession.Suppress())
                {
                    var item = await LeerPendienteAsync(id, ct);
                    // A row that no longer exists ends the call silently.
                    if (item == null)
                        return;

                    // A row in Procesando may still be on its way to ARCA, so a second emission is
                    // refused.
                    if (item.Estado == AfipPendienteEstado.Procesando)
                        throw new AfipPendienteRevisionRequeridaException(
                            "El comprobante aún figura en procesamiento. No se puede iniciar otra emisión; primero hay que verificar su resultado en ARCA.");

                    // Decided before processing, because ProcessItemAsync can rewrite RequestJson.
                    var esVerificacion = TryDeserializarRequest(item.RequestJson)?.RequiereRevisionAntesDeReemitir == true;

                    var afipOk = await IsAfipReachableAsync(ct);
                    // A verification needs ARCA. An ordinary reprocess continues when ARCA is
                    // unreachable, but then does only the local checks.
                    if (esVerificacion && !afipOk)
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo consultar ARCA para verificar el comprobante. "
                            + "Probá de nuevo cuando la conexión esté estable; no se emitió nada.");

                    // Reintentar desde Historial no espera al próximo ciclo automático.
                    var huboCambio = await ProcessItemAsync(item, afipOk, ct, force: true);
                    // force: true skips the retry limit and the backoff wait, so a retry from the
                    // Historial is handled at once.
                    if (huboCambio)
                        QueueUpdated?.Invoke();

                    // Otra PC cambió la fila mientras se verificaba: su resultado es el que vale.
                    if (esVerificacion && FilaPerdida(item))
                        throw new AfipPendienteRevisionRequeridaException(MensajeOtraPcTrabajando);

                    // Una verificación que no terminó aprobada se informa con su motivo.
                    if (esVerificacion && item.Estado != AfipPendienteEstado.Aprobado)
                    {
                        // The dedicated exception is used only when this call changed the row and
                        // its error says ARCA confirmed the number does not exist. That lets the
                        // caller tell this case apart from other review outcomes.
                        if (huboCambio && AfipErrorGuia.IndicaNumeroInexistenteConfirmado(item.UltimoError))
                            throw new AfipPendienteNumeroInexistenteException(item.UltimoError);

                        throw new AfipPendienteRevisionRequeridaException(
                            item.UltimoError
                            ?? "No se pudo confirmar el comprobante en ARCA. Revisalo antes de emitir otro.");
                    }
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        /// <summary>
        /// Venta que ocupa el número reservado de un pendiente en verificación, si es otra.
        /// Solo consulta la base; no toca ARCA.
        /// </summary>
        public async Task<long?> ObtenerVentaOcupanteDelNumeroAsync(long id, CancellationToken ct = default)
        {
            // Read-only and outside the gate; ReemitirConNumeroNuevoCoreAsync checks everything
            // again under the gate.
            if (!BusinessRegion.FiscalEnabled) return null;
            using var cartSource = CartDatabaseSession.Suppress();
            var item = await _db.GetAfipPendienteByIdAsync(id, ct);
            // A row that already has a CAE has nothing to resolve.
            if (item == null || item.Cae.GetValueOrDefault() > 0) return null;

            var request = TryDeserializarRequest(item.RequestJson);
            // Applies only to invoices under verification; notes and unflagged rows return null.
            if (request == null || !request.RequiereRevisionAntesDeReemitir || EsNota(request)) return null;

            var numero = item.NumeroCbte ?? request.CbteNro;
            if (numero <= 0) return null;

            var ventaOcupante = await TryObtenerVentaDelNumeroAsync(request, numero, ct);
            // A null lookup, which includes a database read failure in
            // TryObtenerVentaDelNumeroAsync, or the row's own sale, both give null.
            return ventaOcupante.HasValue && ventaOcupante.Value != item.VentaId ? ventaOcupante : null;
        }

        /// <summary>
        /// Reemite con un número nuevo cuando ARCA confirma que el número reservado es de otra venta.
        /// </summary>
        public Task ReemitirConNumeroNuevoAsync(long id, CancellationToken ct = default)
        {
            // Task<T> is returned as a plain Task, so callers of this variant learn only success
            // or an exception.
            return ReemitirConNumeroNuevoCoreAsync(id, porNumeroInexistente: false, ct);
        }

        /// <summary>
        /// Reemite con un número nuevo cuando ARCA confirma que el número reservado no existe.
        /// </summary>
        public Task<AfipEmisionNumeroNuevoResultado> EmitirConNumeroNuevoTrasVerificacionAsync(long id, CancellationToken ct = default)
        {
            return ReemitirConNumeroNuevoCoreAsync(id, porNumeroInexistente: true, ct);
        }

        public async Task<bool> NumeroInexistenteConfirmadoAsync(long id, CancellationToken ct = default)
        {
            // True only when the row has no CAE, its last error says ARCA confirmed the number
            // does not exist, and its request is an invoice flagged for verification. These are
            // the same conditions the new-number emission checks again under the gate.
            if (!BusinessRegion.FiscalEnabled) return false;
            using var cartSource = CartDatabaseSession.Suppress();
            var pendiente = await _db.GetAfipPendienteByIdAsync(id, ct);
            if (pendiente == null
                || pendiente.Cae.GetValueOrDefault() > 0
                || !AfipErrorGuia.IndicaNumeroInexistenteConfirmado(pendiente.UltimoError))
                return false;

            var request = TryDeserializarRequest(pendiente.RequestJson);
            return request != null && request.RequiereRevisionAntesDeReemitir && !EsNota(request);
        }

        private async Task<AfipEmisionNumeroNuevoResultado> ReemitirConNumeroNuevoCoreAsync(long id, bool porNumeroInexistente, CancellationToken ct)
        {
            // Fails before the gate when the business does not bill electronically.
            BusinessRegion.RequireArgentinaFiscal("reemisión de comprobantes fiscales");
            await _processingGate.WaitAsync(ct);
            try
            {
                using (CartDatabaseSession.Suppress())
                {
                    var item = await LeerPendienteAsync(id, ct);
                    // A missing row or one already approved needs nothing.
                    if (item == null || item.Estado == AfipPendienteEstado.Aprobado)
                        return AfipEmisionNumeroNuevoResultado.SinCambios;

                    // Taken before any change, so the reservation is later requested against the
                    // row as read.
                    var leido = InstantaneaDeLaFila(item);

                    if (item.Estado == AfipPendienteEstado.Procesando)
                        throw new AfipPendienteRevisionRequeridaException(
                            "El comprobante aún figura en procesamiento. No se puede iniciar otra emisión; primero hay que verificar su resultado en ARCA.");

                    // The text depends on which confirmation failed: "number does not exist" or
                    // "number belongs to another sale".
                    var sinCambios = porNumeroInexistente
                        ? "No se emitió nada: no se pudo comprobar en ARCA que el comprobante reservado no exista. Revisá el pendiente en el Historial."
                        : "No se emitió nada: no se pudo comprobar en ARCA que el número reservado pertenezca a otra venta. Revisá el pendiente en el Historial.";

                    var request = TryDeserializarRequest(item.RequestJson);
                    var numero = item.NumeroCbte ?? request?.CbteNro ?? 0;
                    // Any one of these conditions means nothing is sent. The other-sale path does
                    // not need the verification flag; the nonexistent-number path does.
                    if (request == null
                        || item.Cae.GetValueOrDefault() > 0
                        || EsNota(request)
                        || numero <= 0
                        || _afip == null
                        || (porNumeroInexistente && !request.RequiereRevisionAntesDeReemitir))
                        throw new AfipPendienteRevisionRequeridaException(sinCambios);

                    var afipOk = await IsAfipReachableAsync(ct);
                    if (!afipOk)
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo consultar ARCA para comprobar el número reservado. "
                            + "Probá de nuevo cuando la conexión esté estable; no se emitió nada.");

                    AfipComprobanteDetalle detalle;
                    try
                    {
                        // A read-only query by point of sale, type and number.
                        detalle = await _afip.ConsultarComprobanteAsync(
                            request.PuntoVenta, request.TipoComprobanteAfip, numero, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo consultar ARCA para comprobar el número reservado. "
                            + "Probá de nuevo cuando la conexión esté estable; no se emitió nada.");
                    }

                    if (porNumeroInexistente)
                    {
                        // Si ARCA sí tiene el comprobante, no se emite otro: se completa o queda para revisión.
                        if (detalle.Success && detalle.Existe)
                        {
                            // If ARCA has the receipt with a matching CAE, the record is completed
                            // and ComprobanteYaAutorizado is returned. Otherwise RequiereRevision
                            // carries the reason the resolver wrote, and SinDatos means ARCA had
                            // the number without a usable CAE.
                            var verificacion = await ResolverConComprobanteConsultadoAsync(item, request, numero, detalle, ct);
                            if (verificacion == ResultadoVerificacionIncierta.Completado)
                            {
                                QueueUpdated?.Invoke();
                                return AfipEmisionNumeroNuevoResultado.ComprobanteYaAutorizado;
                            }
                            throw new AfipPendienteRevisionRequeridaException(verificacion == ResultadoVerificacionIncierta.RequiereRevision
                                ? $"ARCA tiene el comprobante {numero} y no se emitió nada. {AfipErrorGuia.QueOcurrio(item.UltimoError)}".TrimEnd()
                                : $"ARCA tiene el comprobante {numero}, pero no devolvió un CAE verificable. No se emitió nada: revisalo antes de autorizar otra emisión.");
                        }

                        // Any answer short of ARCA confirming the receipt does not exist stops the
                        // emission.
                        if (!AfipService.ArcaConfirmoQueNoExiste(detalle))
                            throw new AfipPendienteRevisionRequeridaException(sinCambios);

                        // Si el último envío fue hace poco, ARCA podría estar todavía procesándolo.
                        DateTime? enviadoCuando = item.UltimoIntento is { } intento && intento != default ? intento : null;
                        // Without a last attempt time, nothing shows that ARCA finished with the
                        // earlier send.
                        if (enviadoCuando == null)
                            throw new AfipPendienteRevisionRequeridaException(
                                "No se sabe cuándo se envió este comprobante a ARCA por última vez, así que no se puede "
                                + "asegurar que haya terminado. No se emitió nada: revisalo en el Historial.");

                        // Uses the database clock so a send stamped by another PC is measured
                        // consistently.
                        var restante = AfipPendienteReintentoPolicy.EsperaRestante(
                            enviadoCuando.Value, await AhoraAsync(ct), EsperaMinimaTrasUltimoEnvio);
                        if (restante > TimeSpan.Zero)
                        {
                            // Rounded up to whole minutes: for example, 90 seconds left gives 1.5,
                            // which is shown as 2 minutes.
                            var minutos = (int)Math.Ceiling(restante.TotalMinutes);
                            throw new AfipPendienteRevisionRequeridaException(
                                "ARCA confirmó que este comprobante no existe, pero se envió hace pocos minutos y ARCA podría "
                                + $"estar todavía procesándolo. Para no emitir dos veces, esperá {minutos} "
                                + $"{(minutos == 1 ? "minuto" : "minutos")} más y volvé a tocar «Reintentar». No se emitió nada.");
                        }
                    }
                    else
                    {
                        // Proceeds only when ARCA's CAE for the number equals the CAE stored on
                        // the other sale.
                        if (!await ArcaAsignoElNumeroAOtraVentaAsync(item, request, numero, detalle, ct))
                            throw new AfipPendienteRevisionRequeridaException(sinCambios);
                    }

                    // CbteNro 0 and a cleared flag let the emission take a fresh number;
                    // EmitirTrasReescribirAsync also clears NumeroCbte, CAE and expiry.
                    var reescrita = request with { CbteNro = 0, RequiereRevisionAntesDeReemitir = false };
                    await EmitirTrasReescribirAsync(item, leido, reescrita,
                        "ReemisionNumeroNuevo",
                        porNumeroInexistente
                            ? "Se confirmó en ARCA que el número reservado nunca se emitió; el pendiente se emite con un número nuevo."
                            : "Se confirmó en ARCA que el número reservado era de otra venta; el pendiente se emite con un número nuevo.",
                        new Dictionary<string, string> { ["NumeroAnterior"] = numero.ToString(System.Globalization.CultureInfo.InvariantCulture), ["Motivo"] = porNumeroInexistente ? "NumeroInexistente" : "OtraVenta" },
                        ct);
                    // Emitido means the emission was run; the row's own state holds what ARCA
                    // answered.
                    return AfipEmisionNumeroNuevoResultado.Emitido;
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        /// <summary>
        /// Indica si el pendiente debe verificarse en ARCA antes de poder reemitirse.
        /// </summary>
        public async Task<bool> RequiereVerificacionAsync(long id, CancellationToken ct = default)
        {
            // A missing row or unreadable request gives false.
            if (!BusinessRegion.FiscalEnabled) return false;
            using var cartSource = CartDatabaseSession.Suppress();
            var pendiente = await _db.GetAfipPendienteByIdAsync(id, ct);
            return TryDeserializarRequest(pendiente?.RequestJson)?.RequiereRevisionAntesDeReemitir == true;
        }

        /// <summary>
        /// Pasa a Error, con el motivo indicado, todos los pendientes que hoy se reintentarían solos.
        /// </summary>
        public async Task RequireManualReprocessForCurrentPendingsAsync(
            string reason, CancellationToken ct = default)
        {
            // Skipped entirely when the business does not bill electronically.
            if (!BusinessRegion.FiscalEnabled) return;
            await _processingGate.WaitAsync(ct);
            try
            {
                using (CartDatabaseSession.Suppress())
                {
                    // A single UPDATE in the database. It changes only rows in Pendiente, leaves
                    // Procesando rows alone, and bypasses the snapshots that GuardarFilaAsync
                    // compares against.
                    await _db.ExecuteAsync(@"
UPDATE AfipPendientes
SET Estado = @Error,
    UltimoError = @Reason
WHERE Estado = @Pendiente;", new
                    {
                        Error = (int)AfipPendienteEstado.Error,
                        Pendiente = (int)AfipPendienteEstado.Pendiente,
                        Reason = reason
                    }, ct);
                    // Raised even when no row matched.
                    QueueUpdated?.Invoke();
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        private void OnConnectionRestored()
        {
            // Runs on the thread pool so the monitor's event is not blocked. If a pass is running,
            // this one waits on the gate instead of overlapping it.
            _ = Task.Run(async () =>
            {
                if (_stopRequested) return;
                try
                {
                    // No token is passed, so this pass stops early only through the _stopRequested
                    // check at its start.
                    await ProcessQueueAsync();
                }
                catch (Exception ex)
                {
                    // El ciclo regular reintenta, pero un fallo al recuperar conexión no debe perderse sin registro.
                    AppLog.Error("AFIP", "QueueReconnect",
                        "Falló el reprocesamiento de comprobantes después de recuperar la conexión.",
                        ex, resultado: "FALLA");
                }
            });
        }

        /// <summary>
        /// Used by the queue and by ReprocessAsync. No claim object is passed, so
        /// ProcesarPendienteAsync takes its own reservation before sending.
        /// </summary>
        private Task<bool> ProcessItemAsync(AfipPendiente p, bool afipOk, CancellationToken ct, bool force = false)
            => ProcesarPendienteAsync(p, afipOk, ct, force, null);

        /// <summary>
        /// Returns true when it wrote the row or changed its outcome, and false when it skipped the
        /// row because of backoff, no connection or a refused reservation. A claim object means the
        /// caller already holds the reservation.
        /// </summary>
        private async Task<bool> ProcesarPendienteAsync(
            AfipPendiente p, bool afipOk, CancellationToken ct, bool force, ReclamoManual? reclamo)
        {
            // Registering a row that is already registered keeps the first snapshot.
            Registrar(p);
            var leido = InstantaneaDeLaFila(p);
            bool modified = false;
            // Kept so outcomes that must not count against the limit can restore the attempt
            // count.
            var intentosPrevios = p.Intentos;
            // Becomes true once ARCA returned a number, so a later failure keeps the row Pendiente
            // instead of Error.
            var comprobanteAprobadoSinPersistir = false;

            AfipFacturaRequest? req;
            try
            {
                // Deserialized directly, not through TryDeserializarRequest, so any failure
                // becomes an Error row that carries the exception message.
                req = JsonSerializer.Deserialize<AfipFacturaRequest>(p.RequestJson);
            }
            catch (Exception ex)
            {
                p.Estado = AfipPendienteEstado.Error;
                AppLog.Error("AFIP", "SolicitudPendienteInvalida", "No se pudo interpretar una solicitud fiscal pendiente.", ex, entidadId: p.Id.ToString());
                p.UltimoError = NormalizarMensaje(ex.Message, "Solicitud pendiente inválida");
                await GuardarFilaAsync(p, ct);
                return true;
            }

            // JSON that says "null" deserializes to null.
            if (req == null)
            {
                p.Estado = AfipPendienteEstado.Error;
                p.UltimoError = "Solicitud pendiente inválida";
                await GuardarFilaAsync(p, ct);
                return true;
            }

            // Un resultado incierto nunca se reemite automáticamente: primero se verifica en ARCA.
            if (req.RequiereRevisionAntesDeReemitir)
            {
                // Routed to read-only verification; a new send never happens on this path.
                return await ProcesarPendienteInciertoAsync(p, req, afipOk, force, ct);
            }

            // With MaxReintentos set to 3, a row that has reached 3 attempts is marked Error here;
            // force skips the check. The alert key names the row id.
            if (!force && p.Intentos >= _settings.MaxReintentos)
            {
                OperationalAlerts.Observe($"AFIP-Limite:{p.Id}", true, "AFIP",
                    "Un comprobante pendiente agotó los reintentos y necesita revisión.");
                p.Estado = AfipPendienteEstado.Error;
                p.UltimoError = "Límite de reintentos alcanzado";
                await GuardarFilaAsync(p, ct);
                return true;
            }

            // Linear backoff: the next attempt is UltimoIntento plus factor times attempts, in
            // minutes. With a factor of 5, 2 attempts and the last at 10:00, the next is 10:10, so
            // at 10:07 the method returns false without writing anything.
            if (!force && _settings.BackoffFactorMinutes > 0 && p.UltimoIntento.HasValue && p.Intentos > 0)
            {
                var next = p.UltimoIntento.Value.AddMinutes(_settings.BackoffFactorMinutes * p.Intentos);
                // Both sides are normalized to UTC so a stored value of local kind compares
                // correctly.
                if (AfipPendienteReintentoPolicy.NormalizarAUtc(await AhoraAsync(ct))
                        < AfipPendienteReintentoPolicy.NormalizarAUtc(next))
                {
                    return false;
                }
            }

            // Checks only TipoNota, unlike EsNota, which also infers the kind from the receipt
            // type.
            var esNota = req.TipoNota != AfipNotaTipo.Ninguna;

            // The recovered internal number lives only in this in-memory request; RequestJson is
            // not rewritten.
            if (esNota && string.IsNullOrWhiteSpace(req.NotaNumeroInterno))
            {
                var inferido = TryExtractNotaNumeroInternoFromDedupeKey(p);
                if (!string.IsNullOrWhiteSpace(inferido))
                    req = req with { NotaNumeroInterno = inferido.Trim() };
            }

            if (!esNota)
            {
                // Si la venta ya tiene su factura registrada, se compara con la de este pendiente.
                var facturaLocal = await _db.GetFacturaAfipByVentaIdAsync(p.VentaId, ct);
                // Each field counts as a mismatch only when both sides have a value. For example,
                // a local record with no TipoCbte never differs on type.
                if (facturaLocal != null)
                {
                    var facturaDistinta =
                        (facturaLocal.TipoCbte.HasValue && facturaLocal.TipoCbte.Value != req.TipoComprobanteAfip) ||
                        (facturaLocal.PtoVta.HasValue && facturaLocal.PtoVta.Value != req.PuntoVenta) ||
                        (p.NumeroCbte.HasValue && p.NumeroCbte.Value > 0 &&
                            !Nullable.Equals(facturaLocal.NroCbte, p.NumeroCbte)) ||
                        (p.Cae.HasValue && p.Cae.Value > 0 &&
                            !Nullable.Equals(facturaLocal.Cae, p.Cae));

                    if (facturaDistinta)
                    {
                        // Built only to describe what this PC did, for the conflict message.
                        var hechoConEstaPc = new FacturaAfip
                        {
                            VentaId = p.VentaId,
                            TipoCbte = req.TipoComprobanteAfip,
                            PtoVta = req.PuntoVenta,
                            NroCbte = p.NumeroCbte,
                            Cae = p.Cae
                        };
                        await MarcarFacturaDistintaAsync(p,
                            new AfipVentaFacturaDistintaException(facturaLocal, hechoConEstaPc), ct);
                        return true;
                    }

                    // A match adopts the stored record and closes the row without contacting ARCA.
                    p.Estado = AfipPendienteEstado.Aprobado;
                    p.NumeroCbte = facturaLocal.NroCbte;
                    p.Cae = facturaLocal.Cae;
                    p.VtoCae = TryParseAfipDate(facturaLocal.VtoCae);
                    p.UltimoError = null;
                    await CerrarFilaAprobadaAsync(p, ct);
                    return true;
                }

                // La venta ya tiene un número fiscal en su cabecera.
                var venta = (await _db.QueryAsync<FacturaAfip>(VentaFiscalActualSql, new { VentaId = p.VentaId }, ct, "ProcesarPendienteAsync")).FirstOrDefault();
                var numeroEnVenta = venta?.NroCbte;
                if (numeroEnVenta > 0)
                {
                    var hechoConEstaPc = new FacturaAfip
                    {
                        VentaId = p.VentaId,
                        TipoCbte = req.TipoComprobanteAfip,
                        PtoVta = req.PuntoVenta,
                        NroCbte = p.NumeroCbte,
                        Cae = p.Cae
                    };

                    await MarcarFacturaDistintaAsync(p,
                        new AfipVentaFacturaDistintaException(venta!, hechoConEstaPc), ct);
                    return true;
                }

                // The reserved number is already registered on another sale. Without a CAE, ARCA
                // is asked whose it is. With a CAE, the same-CAE reconciliation is tried first,
                // and only otherwise is it recorded as a conflict.
                if (p.NumeroCbte > 0)
                {
                    var ventaPorNumero = await _db.GetVentaIdPorAfipAsync(
                        req.TipoComprobanteAfip,
                        req.PuntoVenta,
                        p.NumeroCbte.Value,
                        ct);
                    if (ventaPorNumero.HasValue && ventaPorNumero.Value != p.VentaId)
                    {
                        if (p.Cae.GetValueOrDefault() <= 0)
                        {
                            await ResolverNumeroSinCaeOcupadoAsync(p, req, ventaPorNumero.Value, afipOk, ct);
                            return true;
                        }

                        if (await TryConciliarDuplicadoMismoCaeAsync(p, req, ventaPorNumero.Value, ct))
                            return true;

                        await MarcarConflictoFiscalAsync(p, req, ventaPorNumero.Value, ct);
                        return true;
                    }
                }
            }
            else
            {
                // Si la nota ya fue emitida y guardada localmente, cerramos el pendiente.
                if (await TryCompletarPendienteDesdeNotaAsync(p, req, ct))
                    return true;
            }

            // The alert is raised while the row is not approved and is more than 24 hours old on
            // the local clock, and it is cleared whenever that stops being true.
            OperationalAlerts.Observe($"AFIP:{p.Id}", p.Estado != AfipPendienteEstado.Aprobado
                && p.FechaCreacion != default
                && (DateTime.Now - p.FechaCreacion) > TimeSpan.FromHours(24), "AFIP",
                "Hay un comprobante pendiente desde hace más de 24 horas. Revisar su estado sin emitirlo nuevamente.");

            // Without ARCA the row stays as it is, after the local checks above.
            if (!afipOk)
                return false;

            // Si ya tenemos número preasignado (intentado antes), verificamos por consulta
            // antes de reintentar emisión para evitar duplicados.
            if (p.NumeroCbte.HasValue && p.NumeroCbte.Value > 0)
            {
                // A row that already has a number is queried first, so a retry cannot authorize
                // the same sale twice.
                var detalle = await _afip.ConsultarComprobanteAsync(
                    req.PuntoVenta,
                    req.TipoComprobanteAfip,
                    p.NumeroCbte.Value,
                    ct);

                if (detalle.Success && detalle.Existe)
                {
                    // Solo se considera aprobado si ARCA devolvió un CAE.
                    if (detalle.Cae.HasValue && detalle.Cae.Value > 0)
                    {
                        // Only a positive CAE counts as approval. The rebuilt response marks the
                        // result "A" and persists through the same methods as a fresh emission,
                        // which close the row on success.
                        var respuestaRecuperada = new AfipFacturaResponse(
                            true,
                            null,
                            detalle.NumeroComprobante ?? p.NumeroCbte.Value,
                            detalle.Cae,
                            detalle.VencimientoCae,
                            "A",
                            false,
                            AfipNotaTipo.Ninguna,
                            null,
                            detalle.ImporteTotal,
                            null,
                            req.PuntoVenta,
                            detalle.FechaComprobante,
                            false);

                        if (esNota)
                            await ProcesarNotaEmitidaAsync(p, req, respuestaRecuperada, ct);
                        else
                            await ProcesarFacturaEmitidaAsync(p, req, respuestaRecuperada, ct);

                        // Written only when persistence did not close the row, with a default
                        // reason if none was set.
                        p.UltimoIntento = await AhoraAsync(ct);
                        if (p.Estado != AfipPendienteEstado.Aprobado)
                        {
                            if (string.IsNullOrWhiteSpace(p.UltimoError))
                            {
                                p.UltimoError = "No se pudo completar la persistencia del comprobante recuperado de ARCA. Se reintentará.";
                            }
                            await GuardarFilaAsync(p, ct);
                        }
                        return true;
                    }

                    // A number without a CAE counts as an attempt and is retried after the
                    // backoff.
                    p.UltimoError = "ARCA informó que el número intentado existe, pero no devolvió un CAE verificable.";
                    p.UltimoIntento = await AhoraAsync(ct);
                    p.Intentos++;
                    await GuardarFilaAsync(p, ct);
                    QueueUpdated?.Invoke();
                    return true;
                }
                else if (detalle.Success)
                {
                    // ARCA respondió que el número no figura: queda para verificación antes de reemitir.
                    p.Estado = AfipPendienteEstado.Error;
                    // The number is not in ARCA: the row is flagged for verification, with a
                    // specific message when ARCA confirmed it does not exist.
                    p.UltimoError = AfipService.ArcaConfirmoQueNoExiste(detalle)
                        ? AfipErrorGuia.MensajeNumeroInexistente(p.NumeroCbte!.Value)
                        : "ARCA no encontró el número intentado al consultar. Verificá nuevamente el resultado antes de emitir otra factura.";
                    p.UltimoIntento = await AhoraAsync(ct);
                    p.RequestJson = JsonSerializer.Serialize(req with { RequiereRevisionAntesDeReemitir = true });
                    await GuardarFilaAsync(p, ct);
                    QueueUpdated?.Invoke();
                    return true;
                }
                else
                {
                    // ARCA no respondió: se guarda el motivo y el próximo ciclo retoma la verificación.
                    p.UltimoError = NormalizarMensaje(detalle.Mensaje, "No se pudo confirmar en ARCA el número intentado antes de reemitir.");
                    // No answer from ARCA: the attempt is counted and the same check runs again on
                    // a later pass.
                    p.UltimoIntento = await AhoraAsync(ct);
                    p.Intentos++;
                    await GuardarFilaAsync(p, ct);
                    QueueUpdated?.Invoke();
                    return true;
                }
            }

            // Se reserva la fila en la base para que dos PCs no emitan el mismo comprobante.
            if (reclamo == null)
            {
                // Requested against the snapshot read at the start. A refusal means another PC or
                // process holds or changed the row, and nothing is sent.
                if (!await _db.TryLockAfipPendienteAsync(leido, null, ct))
                    return false;
                Sostener(p);
            }

            // The attempt count and Procesando are set in memory; the write after the send
            // replaces them.
            p.Intentos++;
            p.UltimoIntento = await AhoraAsync(ct);
            p.Estado = AfipPendienteEstado.Procesando;
            // Set before the send, so a failure from here on is not undone by
            // EmitirTrasReescribirAsync's release.
            if (reclamo != null) reclamo.EnvioIniciado = true;

            try
            {
                AfipFacturaResponse resp;
                if (esNota)
                {
                    resp = req.TipoNota == AfipNotaTipo.Credito
                        ? await _afip.EmitirNotaCreditoAsync(req, ct)
                        : await _afip.EmitirNotaDebitoAsync(req, ct);
                }
                else
                {
                    resp = await _afip.EmitirFacturaAsync(req, ct);
                }

                if (resp.Ok)
                {
                    // True only with a real number, so a later exception keeps the approval
                    // instead of marking the row Error.
                    comprobanteAprobadoSinPersistir = resp.NumeroCbteGenerado > 0;
                    p.NumeroCbte = resp.NumeroCbteGenerado;
                    p.Cae = resp.Cae;
                    p.VtoCae = resp.VtoCae;
                    p.UltimoError = null;
                    // Primero se conserva el resultado fiscal. El estado Aprobado se marca
                    // solo después de que la venta/nota quedó persistida localmente.
                    p.Estado = AfipPendienteEstado.Pendiente;
                    // Stored as Pendiente with the number and CAE before local persistence. If
                    // persistence then fails, the next pass takes the query branch above instead
                    // of sending again.
                    await GuardarFilaAsync(p, ct);

                    if (esNota)
                        await ProcesarNotaEmitidaAsync(p, req, resp, ct);
                    else
                        await ProcesarFacturaEmitidaAsync(p, req, resp, ct);
                    // Returns from inside the try, skipping the write below; the persistence
                    // methods close the row themselves.
                    modified = true;
                    return modified;
                }
                else if (resp.NoEnviado)
                {
                    // No se alcanzó a enviar: sigue Pendiente y no consume intentos.
                    p.Estado = AfipPendienteEstado.Pendiente;
                    // Nothing reached ARCA, so the attempt does not count against the limit.
                    p.Intentos = intentosPrevios;
                    p.UltimoError = NormalizarMensaje(resp.ErrorMsg, "Sin conexión con ARCA");
                    if (esNota)
                        await ActualizarNotaPendienteAsync(p, req, AfipPendienteEstado.Pendiente, p.UltimoError, ct);
                }
                else if (EsErrorDeConexion(resp))
                {
                    // Con número asignado, el siguiente reintento verifica por consulta antes de
                    // emitir, evitando duplicados.
                    if (resp.NumeroCbteGenerado > 0)
                    {
                        // With a number, the next pass queries it before any new send.
                        p.Estado = AfipPendienteEstado.Pendiente;
                        p.Intentos = intentosPrevios;
                        p.NumeroCbte = resp.NumeroCbteGenerado;
                        p.UltimoError = NormalizarMensaje(resp.ErrorMsg, "Sin conexión con ARCA");
                    }
                    else
                    {
                        // Sin número verificable y con la conexión perdida en pleno envío, ARCA
                        // pudo haberlo recibido: exige revisión antes de otra emisión.
                        p.Estado = AfipPendienteEstado.Error;
                        // Without a number, ARCA may have received the send, so the row is flagged
                        // and a person must verify it first.
                        p.UltimoError = "Resultado de ARCA incierto y sin número verificable. Revisar antes de intentar otra emisión.";
                        p.RequestJson = JsonSerializer.Serialize(req with { RequiereRevisionAntesDeReemitir = true });
                    }
                    if (esNota)
                        await ActualizarNotaPendienteAsync(p, req, p.Estado, p.UltimoError, ct);
                }
                else
                {
                    // Rechazo real de ARCA: queda en Error para que lo atienda un operador.
                    p.Estado = AfipPendienteEstado.Error;
                    // An ARCA rejection goes to Error with ARCA's message, cut to 240 characters.
                    p.UltimoError = NormalizarMensaje(resp.ErrorMsg, "ARCA rechazó el comprobante");
                    if (esNota)
                        await ActualizarNotaPendienteAsync(p, req, AfipPendienteEstado.Error, p.UltimoError, ct);
                }

                // The single write for every non-approved outcome of the send.
                await GuardarFilaAsync(p, ct);
                modified = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested && !comprobanteAprobadoSinPersistir)
            {
                // Cancellation propagates only when nothing was approved. After an approval it
                // falls to the handler below, so the number and CAE are written before the method
                // ends.
                throw;
            }
            catch (Exception ex)
            {
                modified = true;

                // These two exceptions come from ProcesarFacturaEmitidaAsync's checks.
                if (ex is AfipVentaFacturaDistintaException facturaDistinta)
                {
                    await MarcarFacturaDistintaAsync(p, facturaDistinta, ct);
                    return true;
                }

                if (ex is AfipConflictoFiscalException conflicto)
                {
                    p.Estado = AfipPendienteEstado.Error;
                    p.UltimoError = conflicto.MensajeUsuario;
                    await GuardarFilaAsync(p, ct);
                    NotificarConflictoFiscal(conflicto, p);
                }
                else if (EsExcepcionDeConexion(ex))
                {
                    // Excepción de transporte/red: el comprobante sigue libre y se reintentará
                    // sin consumir intentos del límite.
                    p.Estado = AfipPendienteEstado.Pendiente;
                    p.Intentos = intentosPrevios;
                    p.UltimoError = NormalizarMensaje(ex.Message, "Sin conexión con ARCA");
                    if (esNota)
                        await ActualizarNotaPendienteAsync(p, req, AfipPendienteEstado.Pendiente, p.UltimoError, ct);
                }
                else
                {
                    // After an approval the row stays Pendiente so the query branch finishes
                    // persistence; without one it goes to Error.
                    p.Estado = comprobanteAprobadoSinPersistir
                        ? AfipPendienteEstado.Pendiente
                        : AfipPendienteEstado.Error;
                    p.UltimoError = comprobanteAprobadoSinPersistir
                        ? NormalizarMensaje(
                            $"ARCA aprobó el comprobante {p.NumeroCbte}, pero no se pudo completar su persistencia. Se reintentará sin emitirlo nuevamente.",
                            "No se pudo persistir el comprobante aprobado")
                        : NormalizarMensaje(ex.Message, "Error inesperado al enviar a ARCA");
                    if (esNota)
                        await ActualizarNotaPendienteAsync(p, req, p.Estado, p.UltimoError, ct);
                }
                AppLog.Error("AFIP", "ProcesarPendiente",
                    p.UltimoError ?? "Falló el procesamiento del comprobante pendiente.",
                    ex,
                    resultado: comprobanteAprobadoSinPersistir ? "APROBADO_PERSISTENCIA_PENDIENTE" : "FALLA",
                    entidadId: p.Id.ToString());
                // Writes the state that the branch above decided.
                await GuardarFilaAsync(p, ct);
            }

            return modified;
        }

        private async Task<bool> TryCompletarPendienteDesdeNotaAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, CancellationToken ct)
        {
            try
            {
                // An invoice row finds no note here and falls through to normal processing.
                var notas = await _db.GetNotasAfipPorVentaAsync(pendiente.VentaId, ct);
                if (notas == null || notas.Count == 0) return false;

                var notaEmitida = BuscarNotaEmitida(notas, req);
                if (notaEmitida == null) return false;

                // If the current-account credit fails, the row stays Pendiente and the change is
                // reported, so a later pass tries again.
                if (!await AplicarCuentaCorrienteSiCorrespondeAsync(notaEmitida, req.ClienteIdCuentaCorriente, ct))
                {
                    pendiente.Estado = AfipPendienteEstado.Pendiente;
                    pendiente.UltimoError = "No se pudo aplicar el crédito de la nota a la cuenta corriente.";
                    pendiente.UltimoIntento = await AhoraAsync(ct);
                    await GuardarFilaAsync(pendiente, ct);
                    return true;
                }

                // The stored note already has its number and CAE, so the row is closed without
                // contacting ARCA.
                pendiente.Estado = AfipPendienteEstado.Aprobado;
                pendiente.NumeroCbte = notaEmitida.NumeroComprobante;
                pendiente.Cae = notaEmitida.Cae;
                pendiente.VtoCae = TryParseAfipDate(notaEmitida.VencimientoCae);
                pendiente.UltimoError = null;
                await CerrarFilaAprobadaAsync(pendiente, ct);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "NotaEmitidaSync", "No se pudo sincronizar una nota AFIP emitida con los datos locales.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // Any failure returns false and the row continues through normal processing.
                return false;
            }
        }

        private static DateTime? TryParseAfipDate(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;
            // Accepts exactly eight digits in year-month-day order after trimming; any other shape
            // gives null.
            return DateTime.TryParseExact(valor.Trim(), "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                ? parsed
                : (DateTime?)null;
        }

        private async Task<bool> ProcesarPendienteInciertoAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, bool afipOk, bool force, CancellationToken ct)
        {
            // The row's number wins over the request's; neither present gives 0.
            var numeroIntentado = pendiente.NumeroCbte ?? req.CbteNro;
            // With no number there is nothing to ask ARCA, so it goes straight to review.
            if (numeroIntentado <= 0)
                return await MarcarRevisionInciertaAsync(pendiente,
                    "El resultado de la emisión anterior es incierto y no hay un número verificable. Revisá el comprobante en ARCA antes de autorizar otra emisión.", ct);

            var motivo = $"El resultado de la emisión del comprobante {numeroIntentado} es incierto. Verificalo en ARCA antes de autorizar otra emisión; este pendiente no se puede reemitir automáticamente.";

            // Agotados los reintentos automáticos, queda para revisión con el motivo escrito.
            if (!force && pendiente.Intentos >= _settings.MaxReintentos)
                return await MarcarRevisionInciertaAsync(pendiente, motivo, ct);

            // Same linear backoff as ordinary rows, applied to verification queries.
            if (!force && _settings.BackoffFactorMinutes > 0 && pendiente.UltimoIntento.HasValue && pendiente.Intentos > 0)
            {
                var proximaVerificacion = pendiente.UltimoIntento.Value
                    .AddMinutes(_settings.BackoffFactorMinutes * pendiente.Intentos);
                if (AfipPendienteReintentoPolicy.NormalizarAUtc(await AhoraAsync(ct))
                        < AfipPendienteReintentoPolicy.NormalizarAUtc(proximaVerificacion))
                    return false;
            }

            if (!afipOk)
                return false;
            if (_afip == null)
                return false;

            AfipComprobanteDetalle detalle;
            try
            {
                // Read-only: asks whether ARCA holds this number, never sends a new receipt.
                detalle = await _afip.ConsultarComprobanteAsync(
                    req.PuntoVenta,
                    req.TipoComprobanteAfip,
                    numeroIntentado,
                    ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (EsExcepcionDeConexion(ex))
            {
                // Sin certeza no se decide nada: el próximo ciclo con ARCA disponible lo retoma.
                AppLog.Advertencia("AFIP", "VerificarPendienteIncierto",
                    "No se pudo verificar en ARCA un comprobante con resultado incierto; se reintenta en el próximo ciclo.",
                    "REINTENTO", entidadId: pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // A network failure decides nothing and writes nothing; a later pass asks again.
                return false;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "VerificarPendienteIncierto",
                    "Error inesperado al verificar en ARCA un comprobante con resultado incierto.",
                    "FALLA", entidadId: pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // Any other failure goes to review with the message cut to 240 characters.
                return await MarcarRevisionInciertaAsync(pendiente,
                    $"No se pudo verificar el comprobante {numeroIntentado} en ARCA: {NormalizarMensaje(ex.Message, "error inesperado")}", ct);
            }

            var verificacion = await ResolverConComprobanteConsultadoAsync(pendiente, req, numeroIntentado, detalle, ct);
            if (verificacion == ResultadoVerificacionIncierta.Completado)
            {
                QueueUpdated?.Invoke();
                return true;
            }

            // The resolver has already written the row, so only the change is reported.
            if (verificacion == ResultadoVerificacionIncierta.RequiereRevision)
            {
                // ResolverConComprobanteConsultadoAsync ya marcó el caso para revisión.
                return true;
            }

            pendiente.Intentos++;
            // A forced check does not update UltimoIntento, so a manual verification leaves the
            // automatic backoff where it was.
            if (!force)
                pendiente.UltimoIntento = await AhoraAsync(ct);
            pendiente.Estado = AfipPendienteEstado.Error;
            // The message says whether ARCA holds the number without a CAE, confirmed it does not
            // exist, or did not find it.
            pendiente.UltimoError = detalle is { Success: true } && detalle.Existe
                ? $"ARCA tiene el comprobante {numeroIntentado} pero no devolvió un CAE verificable. Revisalo antes de autorizar otra emisión."
                : detalle is { Success: true } && AfipService.ArcaConfirmoQueNoExiste(detalle)
                    ? AfipErrorGuia.MensajeNumeroInexistente(numeroIntentado)
                    : $"ARCA no encontró el comprobante {numeroIntentado} al verificar. Revisalo antes de autorizar otra emisión.";
            // A failed query replaces that message with ARCA's own reason.
            if (detalle is not { Success: true })
                pendiente.UltimoError = $"No se pudo confirmar en ARCA el comprobante {numeroIntentado}: {NormalizarMensaje(detalle.Mensaje, "sin respuesta de ARCA")}";
            await GuardarFilaAsync(pendiente, ct);
            QueueUpdated?.Invoke();
            return true;
        }

        private async Task<bool> MarcarRevisionInciertaAsync(AfipPendiente pendiente, string motivo, CancellationToken ct)
        {
            // Returns false without writing when the row is already Error with the same text, so
            // repeated passes are not reported as changes.
            var mensaje = NormalizarMensaje(motivo, "El resultado de la emisión anterior es incierto.");
            var cambiaEstado = pendiente.Estado != AfipPendienteEstado.Error;
            var cambiaMensaje = !string.Equals(pendiente.UltimoError, mensaje, StringComparison.Ordinal);
            if (!cambiaEstado && !cambiaMensaje)
                return false;

            pendiente.Estado = AfipPendienteEstado.Error;
            pendiente.UltimoError = mensaje;
            await GuardarFilaAsync(pendiente, ct);
            return true;
        }

        /// <summary>
        /// Descarta un pendiente todavía sin CAE. Si su resultado era incierto, verifica
        /// primero en ARCA —una consulta de sólo lectura— para no descartar un comprobante
        /// que en realidad quedó autorizado. Devuelve <see langword="false"/> si no se puede
        /// descartar en este momento.
        /// </summary>
        public async Task<bool> DismissPendienteAsync(long pendienteId, string motivo, CancellationToken ct = default)
        {
            // Refused when the business does not bill electronically.
            if (!BusinessRegion.FiscalEnabled) return false;

            // The policy decides from whether a monitor exists and whether it reports a
            // connection.
            if (!AfipPendienteReintentoPolicy.PuedeDescartarsePendiente(
                    _monitor != null, _monitor?.IsConnected == true))
                return false;

            await _processingGate.WaitAsync(ct);
            try
            {
                using (CartDatabaseSession.Suppress())
                {
                    var item = await LeerPendienteAsync(pendienteId, ct);
                    // A missing or approved row counts as done, so true is returned without
                    // deleting anything.
                    if (item == null)
                        return true;
                    if (item.Estado == AfipPendienteEstado.Aprobado)
                        return true;

                    // Lo que este cajero vio y va a descartar: la reserva se pide contra esto.
                    var leido = InstantaneaDeLaFila(item);
                    if (item.Estado == AfipPendienteEstado.Procesando)
                        // Otra PC o un envío sin terminar puede seguir emitiendo.
                        throw new AfipPendienteRevisionRequeridaException(
                            "La emisión de este comprobante figura en curso o interrumpida y ARCA pudo haberlo autorizado. "
                            + "Esperá a que se verifique (unos minutos) antes de descartarlo.");
                    // A row with both a number and a CAE was authorized by ARCA and must stay.
                    if (item.NumeroCbte.GetValueOrDefault() > 0 && item.Cae.GetValueOrDefault() > 0)
                        // ARCA ya autorizó este comprobante: no se puede descartar.
                        throw new AfipPendienteAprobadoNoDescartableException(item.NumeroCbte.Value);

                    var requestDescartada = TryDeserializarRequest(item.RequestJson);
                    // Flagged rows with a number are checked in ARCA first; flagged rows without
                    // one are deleted without a query.
                    if (requestDescartada?.RequiereRevisionAntesDeReemitir == true)
                    {
                        var numeroDescartado = item.NumeroCbte ?? requestDescartada.CbteNro;
                        if (numeroDescartado > 0)
                            await VerificarAntesDeDescartarAsync(item, requestDescartada, numeroDescartado, ct);
                    }

                    // Si otra PC tomó la fila mientras tanto, el descarte se rechaza.
                    if (!await _db.TryLockAfipPendienteAsync(leido, null, ct))
                        throw new AfipPendienteRevisionRequeridaException(MensajeOtraPcTrabajandoSinDescartar);

                    // Deletion requires the reservation, which BorrarFilaSostenidaAsync checks.
                    Sostener(item);
                    try
                    {
                        await BorrarFilaSostenidaAsync(item, ct);
                    }
                    catch
                    {
                        // The row is put back to its read values before the error propagates.
                        await LiberarFilaDelDescarteAsync(item, leido);
                        throw;
                    }

                    // Best-effort en la réplica: su copia se alinea en el próximo
                    // refresco aunque este delete falle.
                    var mirror = _offlineRuntime?.MirrorDb;
                    // The mirror delete is separate from the main database; a failure there only
                    // logs.
                    if (mirror != null)
                    {
                        try
                        {
                            await mirror.ExecuteAsync("DELETE FROM AfipPendientes WHERE Id = @Id",
                                new { Id = pendienteId }, ct);
                        }
                        catch (Exception mirrorEx)
                        {
                            AppLog.Advertencia("AFIP", "PendienteDescartadoMirror", "No se pudo limpiar el comprobante descartado en la copia local; se corregirá en el próximo refresco.", "OMITIDO",
                                extra: new Dictionary<string, string> { ["ExceptionType"] = mirrorEx.GetType().Name });
                        }
                    }

                    AppLog.Info("AFIP", "PendienteDescartado",
                        "Se descartó un comprobante fiscal pendiente sin emitirlo; la venta queda como no fiscal.",
                        "OK", null, "AfipPendiente", pendienteId.ToString(System.Globalization.CultureInfo.InvariantCulture), null, new Dictionary<string, string>
                        {
                            ["VentaId"] = item.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["EstadoAnterior"] = item.Estado.ToString(),
                            ["Intentos"] = item.Intentos.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Motivo"] = SafeLogRedactor.RedactText(
                                string.IsNullOrWhiteSpace(motivo) ? "(sin motivo)" : motivo.Trim())
                        });
                    QueueUpdated?.Invoke();
                    return true;
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        /// <summary>
        /// Returns normally to allow the dismissal and throws to block it. The checks run in order:
        /// number held by another sale allows; a completed or reviewed record blocks; a failed
        /// query blocks; no confirmation of absence blocks; a recent send blocks; otherwise it
        /// allows.
        /// </summary>
        private async Task VerificarAntesDeDescartarAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, long numeroIntentado, CancellationToken ct)
        {
            if (_afip == null)
                throw new AfipPendienteRevisionRequeridaException(
                    $"No se puede verificar en ARCA el comprobante {numeroIntentado} antes de descartarlo. Si ARCA lo autorizó, borrar este pendiente dejaría la venta sin su factura.");

            AfipComprobanteDetalle detalle;
            try
            {
                // Only connection failures are turned into a message below; cancellation and other
                // exceptions propagate.
                detalle = await _afip.ConsultarComprobanteAsync(req.PuntoVenta, req.TipoComprobanteAfip, numeroIntentado, ct);
            }
            catch (Exception ex) when (EsExcepcionDeConexion(ex))
            {
                throw new AfipPendienteRevisionRequeridaException(
                    $"No se pudo verificar en ARCA el comprobante {numeroIntentado} antes de descartarlo. Probá de nuevo cuando la conexión esté estable; si ARCA lo autorizó, borrar este pendiente dejaría la venta sin su factura.");
            }

            // A number ARCA authorized with the other sale's own CAE was never this sale's, so
            // deleting the row loses nothing.
            if (await ArcaAsignoElNumeroAOtraVentaAsync(pendiente, req, numeroIntentado, detalle, ct))
            {
                AppLog.Info("AFIP", "PendienteDescartadoNumeroAjeno",
                    "Se permite descartar un pendiente cuyo número fiscal ARCA asignó a otra venta.",
                    "OK", null, "AfipPendiente", pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), null,
                    new Dictionary<string, string>
                    {
                        ["VentaId"] = pendiente.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Numero"] = numeroIntentado.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                return;
            }

            var verificacion = await ResolverConComprobanteConsultadoAsync(pendiente, req, numeroIntentado, detalle, ct);
            if (verificacion == ResultadoVerificacionIncierta.Completado)
            {
                QueueUpdated?.Invoke();
                // A dedicated exception tells the caller the row was completed instead of deleted.
                throw new AfipPendienteCompletadoNoDescartadoException(
                    $"ARCA ya tenía autorizado el comprobante {numeroIntentado} y coincidía con esta venta, así que se completó su registro en lugar de descartarlo. Revisá el Historial antes de eliminarlo.");
            }
            if (verificacion == ResultadoVerificacionIncierta.RequiereRevision)
            {
                QueueUpdated?.Invoke();
                throw new AfipPendienteRevisionRequeridaException(
                    $"No se descartó el pendiente: la verificación del comprobante {numeroIntentado} en ARCA dejó el caso para revisión. Revisá el Historial antes de eliminarlo.");
            }

            if (!detalle.Success)
                throw new AfipPendienteRevisionRequeridaException(
                    $"No se pudo confirmar en ARCA si el comprobante {numeroIntentado} está emitido{DetalleBreveConsulta(detalle)}. Probá de nuevo más tarde; no se descartó el pendiente.");

            if (!AfipService.ArcaConfirmoQueNoExiste(detalle))
                throw new AfipPendienteRevisionRequeridaException(
                    $"No se pudo confirmar en ARCA si el comprobante {numeroIntentado} está emitido. Probá de nuevo más tarde; no se descartó el pendiente.");

            // Un envío reciente podría estar todavía en proceso en ARCA.
            var enviadoCuando = pendiente.UltimoIntento is { } intento && intento != default
                ? intento
                : pendiente.FechaCreacion;
            // With 3 minutes 20 seconds left, the message asks to wait 4 minutes.
            var restante = AfipPendienteReintentoPolicy.EsperaRestante(enviadoCuando, await AhoraAsync(ct), EsperaMinimaTrasUltimoEnvio);
            if (restante > TimeSpan.Zero)
            {
                var minutos = (int)Math.Ceiling(restante.TotalMinutes);
                throw new AfipPendienteRevisionRequeridaException(
                    $"ARCA confirmó que el comprobante {numeroIntentado} no existe, pero se envió hace pocos minutos y ARCA podría estar todavía procesándolo. "
                    + $"Esperá {minutos} {(minutos == 1 ? "minuto" : "minutos")} más antes de descartarlo. No se descartó el pendiente.");
            }

            AppLog.Info("AFIP", "PendienteDescartadoVerificado",
                "Se verificó en ARCA antes de descartar un pendiente con resultado incierto y el número no figura emitido.",
                "OK", null, "AfipPendiente", pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), null,
                new Dictionary<string, string>
                {
                    ["VentaId"] = pendiente.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Numero"] = numeroIntentado.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
        }

        private async Task<long?> TryObtenerVentaDelNumeroAsync(AfipFacturaRequest req, long numero, CancellationToken ct)
        {
            try
            {
                // Looks up the sale holding type, point of sale and number in the local database.
                return await _db.GetVentaIdPorAfipAsync(req.TipoComprobanteAfip, req.PuntoVenta, numero, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ConflictoFiscalOcupante",
                    "No se pudo leer qué venta tiene un número fiscal.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // Callers treat a failed read as "no occupant".
                return null;
            }
        }

        /// <summary>
        /// ARCA tiene el comprobante con CAE y ese mismo CAE está registrado en otra venta.
        /// </summary>
        private async Task<bool> ArcaAsignoElNumeroAOtraVentaAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, long numeroIntentado, AfipComprobanteDetalle detalle, CancellationToken ct)
        {
            // Notes always return false, as does any answer without an existing receipt and a
            // positive CAE.
            if (!detalle.Success || !detalle.Existe
                || detalle.Cae.GetValueOrDefault() <= 0
                || req.TipoNota != AfipNotaTipo.Ninguna)
                return false;

            var ventaOcupante = await TryObtenerVentaDelNumeroAsync(req, numeroIntentado, ct);
            if (!ventaOcupante.HasValue || ventaOcupante.Value == pendiente.VentaId)
                return false;

            var caeOcupante = await _db.ExecuteScalarAsync<long?>(
                "SELECT Cae FROM Ventas WHERE Id=@Id LIMIT 1", new { Id = ventaOcupante.Value }, ct);
            // The CAE match is what shows ARCA issued this number to the other sale.
            return caeOcupante.HasValue && caeOcupante.Value == detalle.Cae!.Value;
        }

        private static string DetalleBreveConsulta(AfipComprobanteDetalle detalle)
        {
            // For a message " timeout " the result is ": timeout"; an empty or missing message
            // gives ".".
            var mensaje = (detalle.Mensaje ?? string.Empty).Trim();
            return mensaje.Length != 0 ? ": " + NormalizarMensaje(mensaje, mensaje) : ".";
        }

        /// <summary>
        /// Con el comprobante ya consultado en ARCA: si coincide con la venta, completa su
        /// registro sin reemitir; si no, lo deja para revisión.
        /// </summary>
        private async Task<ResultadoVerificacionIncierta> ResolverConComprobanteConsultadoAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, long numeroIntentado, AfipComprobanteDetalle detalle, CancellationToken ct)
        {
            // Without an existing receipt and a positive CAE there is nothing to adopt; the caller
            // decides.
            if (!detalle.Success || !detalle.Existe || detalle.Cae.GetValueOrDefault() <= 0)
                return ResultadoVerificacionIncierta.SinDatos;

            // A receipt whose receiver or amount differs is never adopted. The message names the
            // other sale when the local database shows one.
            if (!AfipService.CoincideComprobanteRecuperado(detalle, req))
            {
                var motivoNoCoincide = $"ARCA tiene el comprobante {numeroIntentado}, pero su receptor o importe no coincide con esta venta. No se reemitirá; requiere revisión.";
                var ventaDelNumero = await TryObtenerVentaDelNumeroAsync(req, numeroIntentado, ct);
                if (ventaDelNumero.HasValue && ventaDelNumero.Value != pendiente.VentaId)
                    motivoNoCoincide = MensajeNumeroDeOtraVenta(req, numeroIntentado, ventaDelNumero.Value, pendiente.VentaId);
                await MarcarRevisionInciertaAsync(pendiente, motivoNoCoincide, ct);
                return ResultadoVerificacionIncierta.RequiereRevision;
            }

            // The same number and CAE on another local sale may mean both rows belong to one sale,
            // so it goes to review instead of being recorded twice.
            if (pendiente.Cae.GetValueOrDefault() <= 0 && req.TipoNota == AfipNotaTipo.Ninguna)
            {
                var ocupante = await TryObtenerVentaDelNumeroAsync(req, numeroIntentado, ct);
                if (ocupante.HasValue && ocupante.Value != pendiente.VentaId)
                {
                    var caeOcupante = await _db.ExecuteScalarAsync<long?>(
                        "SELECT Cae FROM Ventas WHERE Id=@Id LIMIT 1", new { Id = ocupante.Value }, ct);
                    if (caeOcupante.HasValue && caeOcupante.Value == detalle.Cae!.Value)
                    {
                        await MarcarRevisionInciertaAsync(pendiente,
                            MensajeNumeroPosiblementeDeLaMismaVenta(req, numeroIntentado, ocupante.Value, pendiente.VentaId), ct);
                        return ResultadoVerificacionIncierta.RequiereRevision;
                    }
                }
            }

            // Rebuilt from ARCA's data, using the attempted number when ARCA omits it, and
            // persisted through the same methods as a fresh emission.
            var respuesta = new AfipFacturaResponse(
                true,
                null,
                detalle.NumeroComprobante.GetValueOrDefault(numeroIntentado),
                detalle.Cae,
                detalle.VencimientoCae,
                "A",
                false,
                req.TipoNota,
                detalle.Observaciones,
                detalle.ImporteTotal,
                null,
                req.PuntoVenta,
                detalle.FechaComprobante,
                false);

            try
            {
                if (req.TipoNota != AfipNotaTipo.Ninguna)
                    await ProcesarNotaEmitidaAsync(pendiente, req, respuesta, ct);
                else
                    await ProcesarFacturaEmitidaAsync(pendiente, req, respuesta, ct);

                AppLog.Info("AFIP", "PendienteInciertoVerificado",
                    "El comprobante ya autorizado se recuperó con una consulta de sólo lectura y el pendiente se cerró sin reemitir.",
                    "OK", null, "AfipPendiente", pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), null,
                    new Dictionary<string, string>
                    {
                        ["VentaId"] = pendiente.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Numero"] = detalle.NumeroComprobante.GetValueOrDefault(numeroIntentado).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Cae"] = detalle.Cae?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                return ResultadoVerificacionIncierta.Completado;
            }
            catch (AfipVentaFacturaDistintaException distinta)
            {
                await MarcarRevisionInciertaAsync(pendiente, distinta.MensajeUsuario, ct);
                return ResultadoVerificacionIncierta.RequiereRevision;
            }
            catch (AfipConflictoFiscalException conflicto)
            {
                pendiente.Estado = AfipPendienteEstado.Error;
                pendiente.UltimoError = conflicto.MensajeUsuario;
                await GuardarFilaAsync(pendiente, ct);
                NotificarConflictoFiscal(conflicto, pendiente);
                return ResultadoVerificacionIncierta.RequiereRevision;
            }
        }

        // Los errores con número reservado y resultado incierto no se reemiten solos: se
        // consulta a ARCA y, si hace falta, se pide intervención humana.
        private async Task<List<AfipPendiente>> ObtenerPendientesInciertosAsync(CancellationToken ct)
        {
            // Returns only rows flagged for verification that have a number to query.
            List<AfipPendiente> errores;
            try
            {
                errores = Registrar(await _db.GetAfipErroresAsync(ct));
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "VerificarPendienteIncierto",
                    "No se pudieron leer los comprobantes retenidos para revisión.", "OMITIDO",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // A read failure gives an empty list, so the pass goes on.
                return new List<AfipPendiente>();
            }

            var inciertos = new List<AfipPendiente>();
            foreach (var item in errores)
            {
                var req = TryDeserializarRequest(item.RequestJson);
                if (req?.RequiereRevisionAntesDeReemitir != true) continue;
                // Flagged rows without a number are left for a person; no query could settle them.
                if ((item.NumeroCbte ?? req.CbteNro) > 0)
                    inciertos.Add(item);
            }
            return inciertos;
        }

        /// <summary>
        /// Copies every column, including Id, VentaId, DedupeKey and FechaCreacion, so the snapshot
        /// stays independent of the live object.
        /// </summary>
        private static AfipPendiente InstantaneaDeLaFila(AfipPendiente p) => new()
        {
            Id = p.Id,
            VentaId = p.VentaId,
            RequestJson = p.RequestJson,
            DedupeKey = p.DedupeKey,
            Estado = p.Estado,
            Intentos = p.Intentos,
            UltimoError = p.UltimoError,
            NumeroCbte = p.NumeroCbte,
            Cae = p.Cae,
            VtoCae = p.VtoCae,
            FechaCreacion = p.FechaCreacion,
            UltimoIntento = p.UltimoIntento
        };

        /// <summary>
        /// Registra la fila con una copia de lo que se leyó, para comparar contra ella al escribir.
        /// </summary>
        private AfipPendiente Registrar(AfipPendiente fila)
        {
            // GetValue creates an entry only the first time, so registering the same object again
            // keeps its first snapshot. Keys are compared by reference.
            _filas.GetValue(fila, f => new FilaDeLaCola(InstantaneaDeLaFila(f)));
            return fila;
        }

        /// <summary>
        /// Registers each row and returns the same list so calls can be chained.
        /// </summary>
        private List<AfipPendiente> Registrar(List<AfipPendiente> filas)
        {
            foreach (var fila in filas)
                Registrar(fila);
            return filas;
        }

        /// <summary>Lee una fila de la base y la registra.</summary>
        private async Task<AfipPendiente?> LeerPendienteAsync(long id, CancellationToken ct)
        {
            // Every read yields a new object, and so a new entry whose snapshot is this read.
            var fila = await _db.GetAfipPendienteByIdAsync(id, ct);
            return fila == null ? null : Registrar(fila);
        }

        /// <summary>
        /// Estado de cada fila leída. <see cref="ConditionalWeakTable{TKey,TValue}"/> se limpia
        /// con la vida de la fila, sin estado que vigilar a mano.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<AfipPendiente, FilaDeLaCola> _filas = new();

        private FilaDeLaCola EstadoDeLaFila(AfipPendiente fila)
        {
            // Every write path must get its rows through Registrar or LeerPendienteAsync;
            // otherwise this throws.
            if (!_filas.TryGetValue(fila, out var estado))
                throw new InvalidOperationException("A pending row was written without being read through the queue.");
            return estado;
        }

        private void Sostener(AfipPendiente fila)
        {
            // Called only after TryLockAfipPendienteAsync succeeded, so GuardarFilaAsync may then
            // write without comparing.
            EstadoDeLaFila(fila).Sostenida = true;
        }

        private bool FilaPerdida(AfipPendiente fila)
        {
            // An unregistered row counts as not lost.
            return _filas.TryGetValue(fila, out var estado) && estado.Perdida;
        }

        /// <summary>
        /// Escribe la fila decidida por este proceso. Con la reserva tomada, por su clave; sin
        /// ella, solo si la fila sigue como se la leyó: si otra PC la cambió, no se pisa su trabajo.
        /// </summary>
        private async Task<bool> GuardarFilaAsync(
            AfipPendiente fila, CancellationToken ct)
        {
            var estado = EstadoDeLaFila(fila);
            // Once lost, nothing about this object is written again.
            if (estado.Perdida)
                return false;

            if (estado.Sostenida)
            {
                await _db.UpdateAfipPendienteAsync(fila, ct);
                // The reservation ends as soon as the written state is no longer Procesando, and
                // the snapshot becomes what was written. Later writes are then conditional again.
                if (fila.Estado != AfipPendienteEstado.Procesando)
                {
                    estado.Sostenida = false;
                    estado.Leida = InstantaneaDeLaFila(fila);
                }
                return true;
            }

            // Writes only if the database row still matches the snapshot, then adopts the written
            // values as the new snapshot.
            if (await _db.UpdateAfipPendienteAsync(estado.Leida, fila, ct))
            {
                estado.Leida = InstantaneaDeLaFila(fila);
                return true;
            }

            estado.Perdida = true;
            // The live object returns to the last values this process read or wrote, not to the
            // other PC's values.
            CopiarFila(estado.Leida, fila);
            AppLog.Advertencia("AFIP", "PendienteCambiadoPorOtraPc",
                "Otra PC o un proceso cambió un comprobante pendiente mientras se lo revisaba; este resultado se descarta y no se escribe nada.",
                "OMITIDO", entidad: "AfipPendiente", entidadId: fila.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// Copies only the mutable columns; identity and creation fields stay as they are.
        /// </summary>
        private static void CopiarFila(AfipPendiente origen, AfipPendiente destino)
        {
            destino.RequestJson = origen.RequestJson;
            destino.Estado = origen.Estado;
            destino.Intentos = origen.Intentos;
            destino.UltimoError = origen.UltimoError;
            destino.NumeroCbte = origen.NumeroCbte;
            destino.Cae = origen.Cae;
            destino.VtoCae = origen.VtoCae;
            destino.UltimoIntento = origen.UltimoIntento;
        }

        /// <summary>
        /// Marca la fila como Aprobada y, si se pudo escribir, la borra.
        /// </summary>
        private async Task<bool> CerrarFilaAprobadaAsync(AfipPendiente fila, CancellationToken ct)
        {
            // Delete only after the approved state was written; if the write was refused, the row
            // stays for whoever changed it.
            fila.Estado = AfipPendienteEstado.Aprobado;
            // Si otro proceso cambió la fila al mismo tiempo, el borrado se omite.
            if (!await GuardarFilaAsync(fila, ct))
                return false;

            await _db.DeleteAfipPendienteAsync(fila.Id, ct);
            return true;
        }

        /// <summary>
        /// Borra una fila solo si esta PC tiene su reserva.
        /// </summary>
        private async Task BorrarFilaSostenidaAsync(AfipPendiente fila, CancellationToken ct)
        {
            // Deleting is allowed only under this PC's reservation.
            if (!EstadoDeLaFila(fila).Sostenida)
                throw new InvalidOperationException("Only a pending row this PC holds can be deleted.");
            await _db.DeleteAfipPendienteAsync(fila.Id, ct);
        }

        // Fecha local de hoy según el reloj del servicio.
        private DateTime HoyLocal()
        {
            // The service clock converted to this machine's time zone; the time of day is dropped.
            var hoyUtc = AfipPendienteReintentoPolicy.NormalizarAUtc(UtcNow());
            var hoyLocal = hoyUtc.ToLocalTime();
            return hoyLocal.Date;
        }

        /// <summary>
        /// Relee el pendiente para una acción manual. <see langword="null"/> si el comprobante
        /// ya se resolvió.
        /// </summary>
        private async Task<AfipPendiente?> ReleerPendienteParaAccionManualAsync(long id, CancellationToken ct)
        {
            var item = await LeerPendienteAsync(id, ct);
            // A missing or approved row returns null, meaning there is nothing left to do.
            if (item == null || item.Estado == AfipPendienteEstado.Aprobado)
                return null;
            if (item.Estado == AfipPendienteEstado.Procesando)
                throw new AfipPendienteRevisionRequeridaException(
                    "El comprobante aún figura en procesamiento. No se puede iniciar otra emisión; primero hay que verificar su resultado en ARCA.");
            return item;
        }

        private static string? MotivoComunParaNoReemitirAMano(AfipPendiente item, AfipFacturaRequest? req, string mensajeNota)
        {
            // Checks run in order: unreadable request, verification flag, reserved number or CAE,
            // then notes. Null means an invoice that may be re-sent by hand.
            if (req == null)
                return "No se pudo interpretar el comprobante pendiente. No se emitió nada: revisalo en el Historial.";

            if (req.RequiereRevisionAntesDeReemitir)
                return "Este comprobante quedó con resultado incierto en ARCA y pudo haberse autorizado. "
                    + "Primero hay que verificarlo con «Reintentar». No se emitió nada.";

            if (item.Cae.GetValueOrDefault() > 0
                || item.NumeroCbte.GetValueOrDefault() > 0
                || req.CbteNro > 0)
                return "Este comprobante tiene un número reservado, así que pudo haberse "
                    + "autorizado en ARCA. Primero hay que verificarlo con «Reintentar». No se emitió nada.";

            if (!EsNota(req))
            {
                return null;
            }

            return mensajeNota;
        }

        /// <summary>
        /// Also inferred from the receipt type, so a request with TipoNota Ninguna but a note
        /// receipt type still counts as a note.
        /// </summary>
        private static bool EsNota(AfipFacturaRequest req)
            => req.TipoNota != AfipNotaTipo.Ninguna
               || AfipNotaHelper.InferirTipoNota(req.TipoComprobanteAfip) != AfipNotaTipo.Ninguna;

        private static string? MotivoParaNoEmitirConFechaDeHoy(AfipPendiente item, AfipFacturaRequest? req, DateTime hoy)
        {
            // Offered only for an invoice in Error with concept 1, whose error belongs to the date
            // family and whose date is before today.
            var motivoComun = MotivoComunParaNoReemitirAMano(item, req,
                "Las notas de crédito y de débito no se pueden emitir con fecha de hoy desde acá: "
                + "su fecha depende del comprobante que corrigen. No se emitió nada. "
                + "Consultalo con tu contador.");
            if (motivoComun != null) return motivoComun;
            if (item.Estado != AfipPendienteEstado.Error
                || req!.Concepto != 1
                || AfipErrorGuia.Clasificar(item.UltimoError) != AfipErrorFamilia.Fecha)
                return "El motivo por el que no se emitió este comprobante no es la fecha: cambiarla no lo arregla. "
                    + "No se emitió nada. Revisá el motivo en el Historial.";

            if (req.FechaComprobante.Date >= hoy)
                return "Este comprobante ya tiene la fecha de hoy o una posterior, así que cambiarla no lo arregla. "
                    + "No se emitió nada. Consultalo con tu contador.";

            return null;
        }

        /// <summary>
        /// Oferta de emitir con la fecha de hoy un comprobante que ARCA rechazó por su fecha.
        /// <see langword="null"/> cuando no corresponde ofrecerla.
        /// </summary>
        public async Task<AfipEmisionConFechaDeHoyOferta?> ObtenerOfertaEmisionConFechaDeHoyAsync(
            long id, CancellationToken ct = default)
        {
            // Read-only and outside the gate; EmitirConFechaDeHoyAsync checks again under it.
            if (!BusinessRegion.FiscalEnabled) return null;
            using var cartSource = CartDatabaseSession.Suppress();
            var item = await _db.GetAfipPendienteByIdAsync(id, ct);
            if (item == null)
                return null;

            var req = TryDeserializarRequest(item.RequestJson);
            var hoy = HoyLocal();
            if (MotivoParaNoEmitirConFechaDeHoy(item, req, hoy) != null)
                return null;

            return new AfipEmisionConFechaDeHoyOferta(req!.FechaComprobante.Date, hoy);
        }

        public async Task<AfipEmisionConFechaDeHoyResultado> EmitirConFechaDeHoyAsync(
            long id, CancellationToken ct = default)
        {
            BusinessRegion.RequireArgentinaFiscal("emisión de comprobantes fiscales");
            await _processingGate.WaitAsync(ct);
            try
            {
                using (CartDatabaseSession.Suppress())
                {
                    // Read again under the gate, so the decision rests on the current row.
                    var item = await ReleerPendienteParaAccionManualAsync(id, ct);
                    if (item == null)
                        return AfipEmisionConFechaDeHoyResultado.SinCambios;

                    // Lo que la pantalla vio y decidió emitir: la reserva se pide contra esto.
                    var leido = InstantaneaDeLaFila(item);

                    var req = TryDeserializarRequest(item.RequestJson);
                    var hoy = HoyLocal();
                    var motivoNo = MotivoParaNoEmitirConFechaDeHoy(item, req, hoy);
                    if (motivoNo != null)
                        throw new AfipPendienteRevisionRequeridaException(motivoNo);

                    // The motive check already rules out a null request.
                    var primera = req!;

                    // ARCA no acepta una fecha anterior a la del último comprobante autorizado:
                    // se lo consulta antes de emitir.
                    if (_afip == null || !await IsAfipReachableAsync(ct))
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo consultar ARCA para comprobar la fecha del último comprobante. "
                            + "Probá de nuevo cuando la conexión esté estable; no se emitió nada.");

                    AfipUltimoComprobante? ultimo;
                    try
                    {
                        ultimo = await _afip.ConsultarUltimoComprobanteAsync(
                            primera.PuntoVenta, primera.TipoComprobanteAfip, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo consultar ARCA para comprobar la fecha del último comprobante. "
                            + "Probá de nuevo cuando la conexión esté estable; no se emitió nada.");
                    }
                    // A last receipt with a number but no date cannot be compared. Number 0
                    // without a date passes, since there is no earlier receipt.
                    if (ultimo == null || !ultimo.Success || (ultimo.Numero > 0 && ultimo.Fecha == null))
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo consultar ARCA para comprobar la fecha del último comprobante. "
                            + "Probá de nuevo cuando la conexión esté estable; no se emitió nada.");
                    // For example, today after the last receipt's date passes; today before it is
                    // refused.
                    if (ultimo.Fecha is { } fechaUltimo && hoy < fechaUltimo.Date)
                        throw new AfipPendienteRevisionRequeridaException(
                            $"La fecha de esta PC ({hoy:dd/MM/yyyy}) es anterior a la del último comprobante "
                            + $"que ARCA autorizó ({fechaUltimo:dd/MM/yyyy}), "
                            + "y ARCA no acepta una fecha anterior a esa. No se emitió nada: "
                            + "revisá la fecha de la PC o consultalo con tu contador.");

                    // Only the receipt date changes; the sale keeps its own date.
                    var reescrita = primera with { FechaComprobante = hoy };

                    await EmitirTrasReescribirAsync(item, leido, reescrita,
                        "EmisionFechaDeHoy",
                        "Se emite con la fecha de hoy un comprobante que ARCA no aceptaba por su fecha; la venta conserva la suya.",
                        new Dictionary<string, string>
                        {
                            ["FechaOriginal"] = primera.FechaComprobante.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                            ["FechaNueva"] = hoy.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                            ["UltimoComprobanteAutorizado"] = ultimo.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        },
                        ct);

                    // Aprobado only if the row ended approved; anything else, including a
                    // rejection, is Observado.
                    return item.Estado == AfipPendienteEstado.Aprobado
                        ? AfipEmisionConFechaDeHoyResultado.Aprobado
                        : AfipEmisionConFechaDeHoyResultado.Observado;
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        private static string? MotivoParaNoCorregirReceptor(AfipPendiente item, AfipFacturaRequest? req)
        {
            // Las notas quedan fuera: el cliente tiene que coincidir con el comprobante que corrigen.
            var motivoComun = MotivoComunParaNoReemitirAMano(item, req,
                "Las notas de crédito y de débito no se pueden corregir desde acá: "
                + "el cliente tiene que coincidir con el comprobante que corrigen. "
                + "No se emitió nada. Consultalo con tu contador.");
            if (motivoComun != null) return motivoComun;
            // Offered only for an invoice in Error with concept 1 whose error is about the IVA
            // condition or the receiver.
            if (item.Estado != AfipPendienteEstado.Error
                || req!.Concepto != 1
                || AfipErrorGuia.Clasificar(item.UltimoError) is not (AfipErrorFamilia.CondicionIva or AfipErrorFamilia.Receptor))
                return "El motivo por el que no se emitió este comprobante no son los datos del cliente: corregirlos no lo arregla. "
                    + "No se emitió nada. Revisá el motivo en el Historial.";

            if (AfipReceptorValidacion.LetraDeComprobante(req.TipoComprobanteAfip) == null)
                return "Este tipo de comprobante no se puede corregir desde acá. No se emitió nada.";

            return null;
        }

        /// <summary>
        /// Datos que la ventana muestra antes de corregir el cliente de un comprobante rechazado.
        /// <see langword="null"/> cuando no corresponde ofrecerlo.
        /// </summary>
        public async Task<AfipCorreccionReceptorOferta?> ObtenerOfertaCorreccionReceptorAsync(
            long id, CancellationToken ct = default)
        {
            if (!BusinessRegion.FiscalEnabled) return null;
            using var cartSource = CartDatabaseSession.Suppress();
            var item = await _db.GetAfipPendienteByIdAsync(id, ct);
            if (item == null)
                return null;

            var req = TryDeserializarRequest(item.RequestJson);
            if (MotivoParaNoCorregirReceptor(item, req) != null)
                return null;

            // The amount in local currency is total times rate: 100 in a foreign currency at 900
            // gives 90000.
            return new AfipCorreccionReceptorOferta(
                AfipReceptorValidacion.LetraDeComprobante(req!.TipoComprobanteAfip)!,
                req.ImporteTotal,
                req.MonedaId,
                req.ImporteTotal * req.CotizacionMoneda,
                req.TipoDocReceptorAfip,
                req.NumeroDocumentoReceptor,
                req.RazonSocialReceptor,
                req.CondicionIvaReceptorAfip,
                req.DomicilioReceptor,
                AfipErrorGuia.QueOcurrio(item.UltimoError) ?? string.Empty,
                AfipErrorGuia.MensajeDeArca(item.UltimoError));
        }

        /// <summary>
        /// Emite el mismo comprobante con los datos del cliente corregidos; el resto del
        /// comprobante queda igual.
        /// </summary>
        public async Task<AfipCorreccionReceptorResultado> CorregirReceptorYEmitirAsync(
            long id, AfipReceptorDatos datos, CancellationToken ct = default)
        {
            // A null receiver fails before the region check and the gate.
            ArgumentNullException.ThrowIfNull(datos);
            BusinessRegion.RequireArgentinaFiscal("emisión de comprobantes fiscales");
            await _processingGate.WaitAsync(ct);
            try
            {
                using (CartDatabaseSession.Suppress())
                {
                    var item = await ReleerPendienteParaAccionManualAsync(id, ct);
                    if (item == null)
                        return AfipCorreccionReceptorResultado.SinCambios;

                    // Lo que la ventana pidió confirmar: la reserva se pide contra esto.
                    var leido = InstantaneaDeLaFila(item);

                    var req = TryDeserializarRequest(item.RequestJson);
                    var motivoNo = MotivoParaNoCorregirReceptor(item, req);
                    if (motivoNo != null)
                        throw new AfipPendienteRevisionRequeridaException(motivoNo);

                    var primera = req!;

                    // Los datos nuevos se validan contra el tipo de comprobante y su importe.
                    var problema = AfipReceptorValidacion.Validar(
                        primera.TipoComprobanteAfip, datos, primera.ImporteTotal * primera.CotizacionMoneda);
                    // Validated against the receipt type and the amount in local currency.
                    if (problema != null)
                        throw new AfipPendienteRevisionRequeridaException(problema.Mensaje + " No se emitió nada.");

                    if (_afip == null || !await IsAfipReachableAsync(ct))
                        throw new AfipPendienteRevisionRequeridaException(
                            "No se pudo conectar con ARCA. Probá de nuevo cuando la conexión esté estable; "
                            + "no se emitió nada.");

                    // Document type 99 forces number 0, and blank name or address become null.
                    // ReceptorCorregido makes persistence also update the sale's receiver columns.
                    var reescrita = primera with
                    {
                        TipoDocReceptorAfip = datos.TipoDocumento,
                        NumeroDocumentoReceptor = datos.TipoDocumento == 99
                            ? 0L : datos.NumeroDocumento,
                        RazonSocialReceptor = string.IsNullOrWhiteSpace(datos.RazonSocial)
                            ? null : datos.RazonSocial.Trim(),
                        CondicionIvaReceptorAfip = AfipService.ResolverCondicionIvaReceptor(
                            datos.CondicionIva, datos.TipoDocumento),
                        DomicilioReceptor = string.IsNullOrWhiteSpace(datos.Domicilio)
                            ? null : datos.Domicilio.Trim(),
                        ReceptorCorregido = true
                    };

                    await EmitirTrasReescribirAsync(item, leido, reescrita,
                        "CorreccionReceptor",
                        "Se emite con los datos del cliente corregidos un comprobante que ARCA no aceptaba por ellos; nada más del comprobante cambia.",
                        new Dictionary<string, string>
                        {
                            ["TipoDocumentoAnterior"] = primera.TipoDocReceptorAfip.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["TipoDocumentoNuevo"] = reescrita.TipoDocReceptorAfip.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["CondicionIvaAnterior"] = primera.CondicionIvaReceptorAfip?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["CondicionIvaNueva"] = reescrita.CondicionIvaReceptorAfip?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        },
                        ct);

                    return item.Estado == AfipPendienteEstado.Aprobado
                        ? AfipCorreccionReceptorResultado.Aprobado
                        : AfipCorreccionReceptorResultado.Observado;
                }
            }
            finally
            {
                _processingGate.Release();
            }
        }

        /// <summary>
        /// Reserva la fila, la reescribe con la solicitud nueva y la emite sin número previo.
        /// </summary>
        private async Task EmitirTrasReescribirAsync(
            AfipPendiente item,
            AfipPendiente leido,
            AfipFacturaRequest solicitudNueva,
            string accionLog,
            string mensajeLog,
            Dictionary<string, string> extra,
            CancellationToken ct)
        {
            // The reservation is requested with the new request JSON.
            var solicitudJson = JsonSerializer.Serialize(solicitudNueva);

            // La reserva impide que dos PCs repitan la misma emisión.
            if (!await _db.TryLockAfipPendienteAsync(leido, solicitudJson, ct))
                throw new AfipPendienteRevisionRequeridaException(MensajeOtraPcTrabajando);

            Sostener(item);
            var reclamo = new ReclamoManual();
            try
            {
                // El número anterior pertenecía al comprobante que ARCA no aceptaba.
                item.NumeroCbte = null;
                // Clearing the old number means ProcesarPendienteAsync skips the query branch and
                // sends with a fresh number. The attempt count starts again at 0.
                item.Cae = null;
                item.VtoCae = null;
                item.Estado = AfipPendienteEstado.Procesando;
                item.UltimoError = null;
                item.Intentos = 0;
                item.RequestJson = solicitudJson;
                item.UltimoIntento = await AhoraAsync(ct);

                extra["VentaId"] = item.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                AppLog.Info("AFIP", accionLog, mensajeLog, "OK",
                    entidad: "AfipPendiente", entidadId: item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    extra: extra);

                // afipOk and force are true, and the claim object stops ProcesarPendienteAsync
                // from locking again.
                if (await ProcesarPendienteAsync(item, true, ct, true, reclamo))
                    QueueUpdated?.Invoke();
            }
            catch (Exception) when (!reclamo.EnvioIniciado)
            {
                // Only failures before the send release the row; after the send, the outcome has
                // already been written.
                await LiberarFilaReclamadaAsync(item);
                throw;
            }
        }

        /// <summary>
        /// Devuelve a la cola una fila que esta PC reclamó (Procesando) pero no alcanzó a
        /// enviar a ARCA.
        /// </summary>
        private async Task LiberarFilaReclamadaAsync(AfipPendiente item)
        {
            // Only a row still in Procesando is released.
            if (item.Estado != AfipPendienteEstado.Procesando)
                return;
            try
            {
                item.Estado = AfipPendienteEstado.Pendiente;
                // CancellationToken.None keeps a cancelled caller from skipping the release.
                await GuardarFilaAsync(item, CancellationToken.None);
            }
            catch (Exception lib)
            {
                // La próxima corrida de la cola lo retoma como interrumpido.
                AppLog.Advertencia("AFIP", "LiberarPendienteReclamado",
                    "No se pudo liberar un comprobante que una acción manual había tomado antes de enviarlo; la cola lo recupera como interrumpido.",
                    "FALLA", entidad: "AfipPendiente", entidadId: item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string> { ["ExceptionType"] = lib.GetType().Name });
            }
        }

        /// <summary>
        /// Devuelve la fila a como se la leyó cuando el borrado de un descarte falló.
        /// </summary>
        private async Task LiberarFilaDelDescarteAsync(AfipPendiente fila, AfipPendiente leido)
        {
            try
            {
                // The row is held, so the read values are written back without a comparison, and
                // the hold ends because that state is not Procesando.
                CopiarFila(leido, fila);
                await GuardarFilaAsync(fila, CancellationToken.None);
            }
            catch (Exception lib)
            {
                AppLog.Advertencia("AFIP", "LiberarPendienteDescarte",
                    "No se pudo devolver el comprobante a su estado después de un descarte que falló; la cola lo recupera como interrumpido.",
                    "FALLA", entidad: "AfipPendiente", entidadId: leido.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string> { ["ExceptionType"] = lib.GetType().Name });
            }
        }

        private bool PuedeFacturarEnEstaPc()
        {
            // Sin certificado en esta PC no se toca la cola fiscal.
            var puede = _puedeFacturarEnEstaPc?.Invoke() ?? true;
            // Un cambio de credenciales durante la sesión se registra una vez.
            if (_ultimoEstadoCredenciales != puede)
            {
                // Logged only when the answer changes from the previous call.
                _ultimoEstadoCredenciales = puede;
                AppLog.Info("AFIP", "QueueCredenciales",
                    puede
                        ? "Esta PC tiene credenciales ARCA: la cola de comprobantes fiscales está activa."
                        : "Esta PC no tiene certificado ARCA configurado: la cola de comprobantes fiscales no se procesa acá.",
                    puede ? "OK" : "OMITIDO");
            }
            return puede;
        }

        private static string? TryExtractNotaNumeroInternoFromDedupeKey(AfipPendiente pendiente)
        {
            if (string.IsNullOrWhiteSpace(pendiente.DedupeKey))
                return null;

            // The key has the form "nota:<VentaId>:<rest>". For sale 42, "nota:42:NC-0007" gives
            // "NC-0007", while "nota:42:hash:..." and an empty rest give null. The prefix is
            // matched case-insensitively.
            var prefijo = "nota:" + pendiente.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";
            if (!pendiente.DedupeKey.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                return null;

            var resto = pendiente.DedupeKey.Substring(prefijo.Length).Trim();
            if (!resto.StartsWith("hash:", StringComparison.OrdinalIgnoreCase) && resto.Length != 0)
                return resto;
            return null;
        }

        private static AfipFacturaRequest? TryDeserializarRequest(string? requestJson)
        {
            // Null or blank JSON gives null; only JsonException is caught, so other exceptions
            // propagate.
            if (string.IsNullOrWhiteSpace(requestJson))
                return null;
            try
            {
                return JsonSerializer.Deserialize<AfipFacturaRequest>(requestJson);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        internal static bool EsExcepcionDeConexion(Exception ex)
        {
            // TaskCanceledException is included because HttpClient timeouts surface as it. Inner
            // exceptions are checked recursively.
            if (ex is HttpRequestException or TaskCanceledException or TimeoutException or SocketException)
                return true;
            return ex.InnerException != null && EsExcepcionDeConexion(ex.InnerException);
        }

        private static bool EsErrorDeConexion(AfipFacturaResponse respuesta)
        {
            // True if ErrorMsg or any single observation reads as a connection problem.
            if (EsMensajeDeConexion(respuesta.ErrorMsg))
                return true;
            if (respuesta.Observaciones != null)
            {
                foreach (var observacion in respuesta.Observaciones)
                {
                    if (EsMensajeDeConexion(observacion))
                        return true;
                }
            }
            return false;
        }

        private static bool EsMensajeDeConexion(string? mensaje)
        {
            if (string.IsNullOrWhiteSpace(mensaje))
                return false;

            // Matched as case-insensitive substrings that ignore accents, so "Sin conexion"
            // matches "sin conexión". Numeric entries are matched as plain text.
            var texto = mensaje.Trim();
            foreach (var patron in new[]
            {
                "sin conexión", "error de comunicación", "no se pudo comunicar", "timeout", "timed out",
                "tiempo de espera agotado", "socket", "10060", "conexión fue cerrada", "connection was closed",
                "connect failure", "host not found", "could not create ssl/tls",
                "no había ningún punto de conexión escuchando", "no endpoint was listening"
            })
            {
                if (ContainsInvariant(texto, patron))
                    return true;
            }
            return false;
        }

        private static string RemoveDiacritics(string texto)
        {
            // FormD splits each accented letter into base plus mark; the marks are dropped and the
            // rest is recombined with FormC.
            var normalizado = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalizado.Length);
            foreach (var c in normalizado)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        private static bool ContainsInvariant(string source, string value)
        {
            // The direct match is tried first; accents are stripped only when it fails.
            if (source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            var sourceSinTildes = RemoveDiacritics(source);
            var valueSinTildes = RemoveDiacritics(value);
            return sourceSinTildes.IndexOf(valueSinTildes, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizarMensaje(string? mensaje, string fallback)
        {
            // Blank input uses the fallback; longer text is cut to its first 240 characters.
            var texto = string.IsNullOrWhiteSpace(mensaje) ? fallback : mensaje.Trim();
            if (texto.Length > 240)
                texto = texto.Substring(0, 240);
            return texto;
        }

        private static void NotificarConflictoFiscal(AfipConflictoFiscalException conflicto, AfipPendiente pendiente)
        {
            try
            {
                // Logs, asks incident delivery to run, and shows a passive notice. Every failure
                // is logged, and this method never throws.
                AppLog.Error("AFIP", "ConflictoFiscal", conflicto.Message, conflicto, "REQUIERE_REVISION",
                    null, null, pendiente.Id.ToString());
                IncidentReporting.AttemptDeliveryAsync();
                try
                {
                    CustomMessageBox.ShowPassiveNotice(conflicto.MensajeUsuario, "Comprobante fiscal");
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("AFIP", "ConflictoFiscalAviso",
                        "No se pudo mostrar el aviso del conflicto fiscal al usuario.", "FALLA",
                        extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ConflictoFiscalReporte",
                    "No se pudo reportar el conflicto fiscal a soporte.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }
        }

        private async Task<bool> TryConciliarDuplicadoMismoCaeAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, long ventaOcupante, CancellationToken ct, long? caeAprobadoOverride = null)
        {
            try
            {
                // The override lets persistence pass ARCA's fresh CAE before the row stores it.
                var caeAprobado = caeAprobadoOverride ?? pendiente.Cae;
                ct.ThrowIfCancellationRequested();
                if (!caeAprobado.HasValue || caeAprobado.Value <= 0)
                    return false;

                var caeOcupante = await _db.ExecuteScalarAsync<long?>(
                    "SELECT Cae FROM Ventas WHERE Id=@Id LIMIT 1", new { Id = ventaOcupante }, ct);
                // Closes the row only when the occupying sale has the same CAE and its amounts and
                // document agree.
                if (caeOcupante.HasValue && caeOcupante.Value == caeAprobado.Value)
                {
                    if (!await VerificarCorrespondenciaVentaAsync(req, ventaOcupante, ct))
                        return false;

                    pendiente.Estado = AfipPendienteEstado.Aprobado;
                    pendiente.UltimoError = null;
                    await CerrarFilaAprobadaAsync(pendiente, ct);
                    AppLog.Info("AFIP", "DuplicadoAutoconciliado",
                        "El comprobante ya estaba aplicado con el mismo CAE; pendiente cerrado sin reescribir.",
                        "OK", null, null, pendiente.Id.ToString());
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "DuplicadoAutoconciliacion",
                    "No se pudo conciliar automáticamente el duplicado fiscal.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // Logged and rethrown, so the caller's error handling decides the row's state.
                throw;
            }
        }

        private async Task<bool> VerificarCorrespondenciaVentaAsync(AfipFacturaRequest req, long ventaOcupante, CancellationToken ct)
        {
            try
            {
                var factura = await _db.GetFacturaAfipByVentaIdAsync(ventaOcupante, ct);
                // No invoice record on the other sale gives nothing to contradict, so true.
                if (factura == null)
                    return true;

                // Totals must agree within 0.01: 100.00 against 100.005 passes, 100.00 against
                // 100.02 fails. Zero or missing values skip the check.
                if (req.ImporteTotal > 0m && factura.TotalCbte.GetValueOrDefault() > 0m
                    && Math.Abs(factura.TotalCbte!.Value - req.ImporteTotal) > 0.01m)
                    return false;

                // A document number is compared only when both sides have a positive value.
                if (req.NumeroDocumentoReceptor > 0 && factura.DocNroReceptor.GetValueOrDefault() > 0
                    && factura.DocNroReceptor!.Value != req.NumeroDocumentoReceptor)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "DuplicadoCorrespondencia",
                    "No se pudo comparar la factura ocupante con la solicitud pendiente.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaOcupante"] = ventaOcupante.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
                // A read failure counts as no match, so no automatic reconciliation happens.
                return false;
            }
        }

        private static string MensajeNumeroDeOtraVenta(AfipFacturaRequest req, long numero, long ventaOcupante, long ventaPendiente)
        {
            return $"ARCA asignó el comprobante {req.TipoComprobanteAfip}/{req.PuntoVenta}/{numero} a la venta {ventaOcupante}: "
                + $"ese número nunca fue de la venta {ventaPendiente} y no se registró nada en ella. "
                + $"La venta {ventaPendiente} sigue sin factura y no se emitió nada: revisala en el Historial.";
        }

        private static string MensajeNumeroPosiblementeDeLaMismaVenta(AfipFacturaRequest req, long numero, long ventaOcupante, long ventaPendiente)
        {
            return $"El comprobante {req.TipoComprobanteAfip}/{req.PuntoVenta}/{numero} está en la venta {ventaOcupante} y ARCA lo tiene autorizado con ese mismo CAE. "
                + $"Si la venta {ventaPendiente} es la misma venta, descartá este pendiente; si es otra venta, quedó sin factura. "
                + "No se emitió ni se modificó nada: revisalo en el Historial.";
        }

        /// <summary>
        /// El número reservado sin CAE ya está registrado en otra venta: se consulta a ARCA de
        /// quién es antes de decidir.
        /// </summary>
        private async Task ResolverNumeroSinCaeOcupadoAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, long ventaOcupante, bool afipOk, CancellationToken ct)
        {
            // Order: without ARCA, review; no existing receipt with CAE, review; receiver or
            // amount differ, the number belongs to the other sale; same CAE on the other sale,
            // possibly the same sale; otherwise a fiscal conflict.
            var numero = pendiente.NumeroCbte.GetValueOrDefault();
            var noVerificado =
                $"El comprobante {req.TipoComprobanteAfip}/{req.PuntoVenta}/{numero} ya está registrado en la venta {ventaOcupante} y todavía no se pudo confirmar en ARCA a qué venta corresponde. "
                + $"La venta {pendiente.VentaId} puede haber quedado sin factura: no se emitió nada. Revisala en el Historial.";

            if (!afipOk || _afip == null)
            {
                await MarcarNumeroOcupadoParaRevisionAsync(pendiente, req, ventaOcupante, noVerificado, ct);
                return;
            }

            AfipComprobanteDetalle detalle;
            try
            {
                detalle = await _afip.ConsultarComprobanteAsync(req.PuntoVenta, req.TipoComprobanteAfip, numero, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ConflictoFiscalConsulta",
                    "No se pudo consultar a ARCA de quién es un número fiscal ocupado por otra venta.",
                    "REINTENTO", entidadId: pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                await MarcarNumeroOcupadoParaRevisionAsync(pendiente, req, ventaOcupante, noVerificado, ct);
                return;
            }

            if (!detalle.Success || !detalle.Existe || detalle.Cae.GetValueOrDefault() <= 0)
            {
                await MarcarNumeroOcupadoParaRevisionAsync(pendiente, req, ventaOcupante, noVerificado, ct);
                return;
            }

            if (!AfipService.CoincideComprobanteRecuperado(detalle, req))
            {
                await MarcarNumeroOcupadoParaRevisionAsync(pendiente, req, ventaOcupante,
                    MensajeNumeroDeOtraVenta(req, numero, ventaOcupante, pendiente.VentaId), ct);
                return;
            }

            var caeOcupante = await _db.ExecuteScalarAsync<long?>(
                "SELECT Cae FROM Ventas WHERE Id=@Id LIMIT 1", new { Id = ventaOcupante }, ct);
            if (caeOcupante.HasValue && caeOcupante.Value == detalle.Cae!.Value)
            {
                await MarcarNumeroOcupadoParaRevisionAsync(pendiente, req, ventaOcupante,
                    MensajeNumeroPosiblementeDeLaMismaVenta(req, numero, ventaOcupante, pendiente.VentaId), ct);
                return;
            }

            await MarcarConflictoFiscalAsync(pendiente, req, ventaOcupante, ct);
        }

        private async Task MarcarNumeroOcupadoParaRevisionAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, long ventaOcupante, string motivo, CancellationToken ct)
        {
            pendiente.Estado = AfipPendienteEstado.Error;
            pendiente.UltimoError = NormalizarMensaje(motivo, "Número fiscal ocupado por otra venta.");
            pendiente.UltimoIntento = await AhoraAsync(ct);
            // Flagged for verification, so later passes handle it only by queries.
            pendiente.RequestJson = JsonSerializer.Serialize(req with { RequiereRevisionAntesDeReemitir = true });
            await GuardarFilaAsync(pendiente, ct);
            AppLog.Advertencia("AFIP", "ConflictoFiscalRevision",
                "Un número fiscal planificado sin CAE ya está en otra venta; el pendiente queda para revisión sin emitir.",
                "REQUIERE_REVISION", entidadId: pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                extra: new Dictionary<string, string>
                {
                    ["VentaPendiente"] = pendiente.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["VentaOcupante"] = ventaOcupante.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Numero"] = pendiente.NumeroCbte.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            QueueUpdated?.Invoke();
        }

        /// <summary>
        /// Writes Error with the conflict's message, logs it for review, and reports the change.
        /// </summary>
        private async Task MarcarFacturaDistintaAsync(AfipPendiente pendiente, AfipVentaFacturaDistintaException conflicto, CancellationToken ct)
        {
            pendiente.Estado = AfipPendienteEstado.Error;
            pendiente.UltimoError = conflicto.MensajeUsuario;
            await GuardarFilaAsync(pendiente, ct);
            AppLog.Error("AFIP", "FacturaDistintaParaVenta", conflicto.MensajeUsuario, conflicto, "REQUIERE_REVISION",
                null, null, pendiente.Id.ToString());
            QueueUpdated?.Invoke();
        }

        private async Task MarcarConflictoFiscalAsync(AfipPendiente pendiente, AfipFacturaRequest req, long ventaOcupante, CancellationToken ct)
        {
            pendiente.Estado = AfipPendienteEstado.Error;
            // The same parameters feed the stored message and the notice below.
            pendiente.UltimoError = new AfipConflictoFiscalException(
                req.TipoComprobanteAfip, req.PuntoVenta, pendiente.NumeroCbte.GetValueOrDefault(), ventaOcupante, pendiente.VentaId).MensajeUsuario;
            await GuardarFilaAsync(pendiente, ct);
            NotificarConflictoFiscal(new AfipConflictoFiscalException(
                req.TipoComprobanteAfip, req.PuntoVenta, pendiente.NumeroCbte.GetValueOrDefault(), ventaOcupante, pendiente.VentaId), pendiente);
            QueueUpdated?.Invoke();
        }

        private async Task ProcesarFacturaEmitidaAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, AfipFacturaResponse resp, CancellationToken ct)
        {
            // Built before the transaction; it is also the "what this PC did" part of a mismatch
            // error.
            var factura = new FacturaAfip
            {
                VentaId = pendiente.VentaId,
                PtoVta = req.PuntoVenta,
                TipoCbte = req.TipoComprobanteAfip,
                NroCbte = resp.NumeroCbteGenerado,
                Cae = resp.Cae,
                VtoCae = resp.VtoCae?.ToString("yyyyMMdd"),
                FechaEmisionCbte = resp.FechaCbteAutorizada?.ToString("yyyyMMdd"),
                TotalIVA = req.ImporteIva,
                TotalNeto = req.ImporteNetoGravado,
                TotalCbte = req.ImporteTotal,
                Resultado = resp.Resultado,
                Observaciones = resp.ErrorMsg,
                Concepto = req.Concepto,
                DocTipoReceptor = req.TipoDocReceptorAfip,
                DocNroReceptor = req.NumeroDocumentoReceptor,
                NombreReceptor = req.RazonSocialReceptor,
                CondicionIVAReceptor = req.CondicionIvaReceptorAfip,
                MonedaId = req.MonedaId,
                MonedaCotizacion = req.CotizacionMoneda,
                DomicilioReceptor = req.DomicilioReceptor
            };

            try
            {
                // The checks and writes share one transaction, so the header, receiver columns and
                // FacturaAfip record change together.
                await _db.RunInTransactionAsync<object?>(async (conn, tx) =>
                {
                    // La venta ya tiene un número fiscal: solo se acepta si es este mismo comprobante.
                    var actual = await conn.QueryFirstOrDefaultAsync<FacturaAfip>(new CommandDefinition(
                        VentaFiscalActualSql, new { VentaId = pendiente.VentaId }, tx, cancellationToken: ct));
                    if (actual?.NroCbte > 0)
                    {
                        // A field missing on either side does not count as a difference; only the
                        // number must always be equal.
                        var mismoComprobante = actual.NroCbte == resp.NumeroCbteGenerado
                            && (actual.TipoCbte.GetValueOrDefault() <= 0 || actual.TipoCbte == req.TipoComprobanteAfip)
                            && (actual.PtoVta.GetValueOrDefault() <= 0 || actual.PtoVta == req.PuntoVenta)
                            && (actual.Cae.GetValueOrDefault() <= 0 || resp.Cae.GetValueOrDefault() <= 0 || actual.Cae == resp.Cae);
                        if (!mismoComprobante)
                            throw new AfipVentaFacturaDistintaException(actual, factura);
                    }

                    var ocupante = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                        "SELECT Id FROM Ventas WHERE TipoComprobanteAfip=@Tipo AND PuntoVentaAfip=@Pto AND NumeroComprobanteAfip=@Nro LIMIT 1;",
                        new { Tipo = req.TipoComprobanteAfip, Pto = req.PuntoVenta, Nro = resp.NumeroCbteGenerado },
                        tx, cancellationToken: ct));
                    // Another sale holds the number. The same CAE means it was already applied:
                    // the lambda returns without writing and the row is closed below.
                    if (ocupante.HasValue && ocupante.Value != pendiente.VentaId)
                    {
                        var caeOcupante = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                            "SELECT Cae FROM Ventas WHERE Id=@Id LIMIT 1;", new { Id = ocupante.Value }, tx, cancellationToken: ct));
                        if (caeOcupante.HasValue && resp.Cae > 0 && caeOcupante.Value == resp.Cae!.Value)
                        {
                            AppLog.Info("AFIP", "DuplicadoAutoconciliado",
                                "El comprobante ya estaba aplicado con el mismo CAE; pendiente cerrado sin reescribir.",
                                "OK", null, null, pendiente.Id.ToString());
                            return null;
                        }
                        throw new AfipConflictoFiscalException(
                            req.TipoComprobanteAfip, req.PuntoVenta, resp.NumeroCbteGenerado, ocupante.Value, pendiente.VentaId);
                    }

                    // Writes number, CAE and expiry as an eight-digit year-month-day string onto
                    // the sale header.
                    await conn.ExecuteAsync(new CommandDefinition(@"UPDATE Ventas SET
                        TipoComprobanteAfip=@Tipo,
                        PuntoVentaAfip=@Pto,
                        NumeroComprobanteAfip=@Nro,
                        Cae=@Cae,
                        CaeVencimiento=@CaeVto
                     WHERE Id=@Id",
                        new
                        {
                            Id = pendiente.VentaId,
                            Tipo = req.TipoComprobanteAfip,
                            Pto = req.PuntoVenta,
                            Nro = resp.NumeroCbteGenerado,
                            Cae = resp.Cae,
                            CaeVto = resp.VtoCae?.ToString("yyyyMMdd")
                        },
                        tx, cancellationToken: ct));

                    if (req.ReceptorCorregido)
                    {
                        await conn.ExecuteAsync(new CommandDefinition(@"UPDATE Ventas SET
                        TipoDocReceptor=@TipoDoc,
                        NroDocReceptor=@NroDoc,
                        RazonSocialReceptor=@Razon,
                        CondicionIvaReceptor=@Condicion,
                        DomicilioReceptor=@Domicilio
                     WHERE Id=@Id",
                            new
                            {
                                Id = pendiente.VentaId,
                                TipoDoc = req.TipoDocReceptorAfip,
                                NroDoc = req.NumeroDocumentoReceptor != 0 ? req.NumeroDocumentoReceptor : (long?)null,
                                Razon = req.RazonSocialReceptor,
                                Condicion = AfipReceptorValidacion.NombreCondicionIva(req.CondicionIvaReceptorAfip),
                                Domicilio = req.DomicilioReceptor
                            },
                            tx, cancellationToken: ct));
                    }

                    await AfipFacturaPersistenceHelper.PersistAsync(conn, tx, factura, ct);
                    return null;
                }, ct);
            }
            catch (Exception ex) when (EsDuplicadoNumeroAfip(ex))
            {
                var ocupante = await _db.GetVentaIdPorAfipAsync(req.TipoComprobanteAfip, req.PuntoVenta, resp.NumeroCbteGenerado, ct);
                if (ocupante.HasValue && ocupante.Value != pendiente.VentaId)
                {
                    // Set before reconciling so the closed row carries the number and CAE.
                    pendiente.NumeroCbte = resp.NumeroCbteGenerado;
                    pendiente.Cae = resp.Cae;
                    pendiente.VtoCae = resp.VtoCae;
                    if (await TryConciliarDuplicadoMismoCaeAsync(pendiente, req, ocupante.Value, ct, resp.Cae))
                        return;
                    throw new AfipConflictoFiscalException(
                        req.TipoComprobanteAfip, req.PuntoVenta, resp.NumeroCbteGenerado, ocupante.Value, pendiente.VentaId);
                }
                // A violation not tied to another sale propagates unchanged.
                throw;
            }

            pendiente.Estado = AfipPendienteEstado.Aprobado;
            pendiente.NumeroCbte = resp.NumeroCbteGenerado;
            pendiente.Cae = resp.Cae;
            pendiente.VtoCae = resp.VtoCae;
            pendiente.UltimoError = null;
            await CerrarFilaAprobadaAsync(pendiente, ct);
        }

        private static bool EsDuplicadoNumeroAfip(Exception ex)
        {
            for (var actual = ex; actual != null; actual = actual.InnerException)
            {
                // 1062 is MySQL's duplicate-key error; the index name narrows it to the fiscal
                // number index. For SQLite the message text is inspected.
                if (actual is MySqlException mySql && mySql.Number == 1062
                    && mySql.Message.Contains("uq_Ventas_AfipNumero", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (actual is SqliteException && EsColumnasAfipDeVentas(actual.Message))
                    return true;
            }
            return false;
        }

        private static bool EsColumnasAfipDeVentas(string? mensaje)
        {
            // All three fiscal columns must be named, along with UNIQUE and Ventas.
            if (string.IsNullOrWhiteSpace(mensaje)
                || !mensaje.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                || !mensaje.Contains("Ventas", StringComparison.OrdinalIgnoreCase))
                return false;

            return mensaje.Contains("TipoComprobanteAfip", StringComparison.OrdinalIgnoreCase)
                && mensaje.Contains("PuntoVentaAfip", StringComparison.OrdinalIgnoreCase)
                && mensaje.Contains("NumeroComprobanteAfip", StringComparison.OrdinalIgnoreCase);
        }

        private async Task ProcesarNotaEmitidaAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, AfipFacturaResponse resp, CancellationToken ct)
        {
            var observaciones = new List<string>();
            var tracker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            NotaAfip? notaPendiente = null;
            try
            {
                // A lookup failure is logged and the note is saved as a new one.
                notaPendiente = BuscarNotaPendiente(await _db.GetNotasAfipPorVentaAsync(pendiente.VentaId, ct), req);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ReplayNotaPendiente",
                    "No se pudieron consultar las notas locales para completar una emisión AFIP.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }

            if (notaPendiente == null)
            {
                AppLog.Advertencia("AFIP", "ReplayNotaPendiente",
                    "No se encontró una nota pendiente unívoca para actualizar después de emitir AFIP.", "DATO_INCOMPLETO",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = pendiente.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["PendienteId"] = pendiente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["NotaNumeroInterno"] = req.NotaNumeroInterno,
                        ["TipoNota"] = req.TipoNota.ToString(),
                        ["TipoCbte"] = req.TipoComprobanteAfip.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["PuntoVenta"] = req.PuntoVenta.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
            }

            // Observations are gathered in order: the local note, ARCA's error, its observations,
            // then earlier messages. Duplicates are dropped case-insensitively and technical ones
            // removed.
            AgregarObservacion(notaPendiente?.Observaciones);
            AgregarObservacion(resp.ErrorMsg);
            if (resp.Observaciones != null)
            {
                foreach (var observacion in resp.Observaciones)
                    AgregarObservacion(observacion);
            }
            if (req.MensajesPrevios != null)
            {
                foreach (var mensaje in req.MensajesPrevios)
                    AgregarObservacion(mensaje);
            }

            observaciones.RemoveAll(NotaObservacionHelper.EsObservacionTecnica);
            var observacionesTexto = NotaObservacionHelper.UnirObservaciones(observaciones);
            var letra = AfipNotaHelper.ObtenerLetraDesdeCodigo(req.TipoComprobanteAfip);

            FacturaAfip? facturaOrigen = null;
            try
            {
                // The origin invoice is optional; a read failure leaves it null.
                facturaOrigen = await _db.GetFacturaAfipByVentaIdAsync(req.VentaId, ct);
            }
            catch
            {
            }

            // Four-digit point of sale and eight-digit number: 3 and 125 give "0003-00000125".
            var facturaOrigenNumero = facturaOrigen == null
                ? null
                : $"{facturaOrigen.PtoVta.GetValueOrDefault():D4}-{facturaOrigen.NroCbte.GetValueOrDefault():D8}";

            var nota = new NotaAfip
            {
                VentaId = pendiente.VentaId,
                FacturaOrigenId = facturaOrigen?.VentaId,
                FacturaOrigenNumero = facturaOrigenNumero,
                TipoNota = req.TipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito",
                Letra = string.IsNullOrWhiteSpace(letra) ? null : letra,
                TipoCbte = req.TipoComprobanteAfip,
                PuntoVenta = req.PuntoVenta,
                NumeroComprobante = resp.NumeroCbteGenerado,
                Cae = resp.Cae,
                VencimientoCae = resp.VtoCae?.ToString("yyyyMMdd"),
                FechaEmision = ArgentinaTimeHelper.NowIsoLocalString(),
                Motivo = string.IsNullOrWhiteSpace(req.MotivoNota) ? null : req.MotivoNota.Trim(),
                Observaciones = observacionesTexto,
                EsFiscal = true,
                Total = req.ImporteTotal,
                MonedaId = req.MonedaId,
                MonedaCotizacion = req.CotizacionMoneda,
                Estado = string.IsNullOrWhiteSpace(resp.Resultado) ? "Emitida" : resp.Resultado,
                PdfPath = null,
                DocTipoReceptor = req.TipoDocReceptorAfip,
                DocNroReceptor = req.NumeroDocumentoReceptor,
                NombreReceptor = req.RazonSocialReceptor,
                CondicionIvaReceptor = req.CondicionIvaReceptorAfip,
                DomicilioReceptor = req.DomicilioReceptor,
                MetodoPago = req.MetodoPago,
                ModalidadCredito = req.ModalidadCredito,
                CreadaPorUsuario = string.IsNullOrWhiteSpace(req.UsuarioEmisor) ? null : req.UsuarioEmisor.Trim(),
                NumeroInterno = string.IsNullOrWhiteSpace(req.NotaNumeroInterno) ? null : req.NotaNumeroInterno.Trim(),
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow
            };

            if (notaPendiente != null)
            {
                // The existing pending note keeps its id, internal number, creation data and
                // original payment fields.
                nota.Id = notaPendiente.Id;
                nota.NumeroInterno = notaPendiente.NumeroInterno;
                if (!string.IsNullOrWhiteSpace(notaPendiente.FechaEmision))
                    nota.FechaEmision = notaPendiente.FechaEmision;
                if (notaPendiente.CreatedUtc.HasValue)
                    nota.CreatedUtc = notaPendiente.CreatedUtc;
                if (string.IsNullOrWhiteSpace(nota.MetodoPago) && !string.IsNullOrWhiteSpace(notaPendiente.MetodoPago))
                    nota.MetodoPago = notaPendiente.MetodoPago;
                if (string.IsNullOrWhiteSpace(nota.ModalidadCredito) && !string.IsNullOrWhiteSpace(notaPendiente.ModalidadCredito))
                    nota.ModalidadCredito = notaPendiente.ModalidadCredito;
            }

            // Amounts are keyed by type, point of sale and number; duplicate keys make
            // ToDictionary throw.
            var importesAsociados = (req.ComprobantesAsociadosMontos ?? Array.Empty<NotaImporteAsociado>())
                .ToDictionary(m => (m.Tipo, m.PuntoVenta, m.Numero));
            var asociados = new List<NotaComprobanteAsociado>();
            if (req.ComprobantesAsociados != null)
            {
                foreach (var asociado in req.ComprobantesAsociados)
                {
                    importesAsociados.TryGetValue((asociado.Tipo, asociado.PtoVta, asociado.Nro), out var importe);
                    asociados.Add(new NotaComprobanteAsociado
                    {
                        TipoCbte = asociado.Tipo,
                        PuntoVenta = asociado.PtoVta,
                        NumeroComprobante = asociado.Nro,
                        CuitContraparte = asociado.Cuit,
                        FechaComprobante = asociado.Fecha?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        MonedaId = req.MonedaId,
                        Importe = importe?.Importe
                    });
                }
            }

            var notaId = await _db.SaveNotaAfipAsync(nota, asociados, null, ct);
            nota.Id = notaId;

            // A failed credit throws, so the caller keeps the approval and retries without sending
            // again.
            if (!await AplicarCuentaCorrienteSiCorrespondeAsync(nota, req.ClienteIdCuentaCorriente, ct))
                throw new InvalidOperationException("No se pudo aplicar el crédito de la nota a la cuenta corriente.");

            pendiente.Estado = AfipPendienteEstado.Aprobado;
            pendiente.NumeroCbte = resp.NumeroCbteGenerado;
            pendiente.Cae = resp.Cae;
            pendiente.VtoCae = resp.VtoCae;
            pendiente.UltimoError = null;
            await CerrarFilaAprobadaAsync(pendiente, ct);
            NotasEventHub.RaiseNotaEmitida(notaId);

            void AgregarObservacion(string? texto)
            {
                if (string.IsNullOrWhiteSpace(texto))
                    return;
                // Splits on "|" and keeps each trimmed part the first time it appears.
                foreach (var parte in texto.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var limpia = parte.Trim();
                    if (limpia.Length != 0 && tracker.Add(limpia))
                        observaciones.Add(limpia);
                }
            }
        }

        private async Task<bool> AplicarCuentaCorrienteSiCorrespondeAsync(NotaAfip nota, int? clienteIdSolicitado, CancellationToken ct)
        {
            // Anything other than a saved current-account credit note tied to a sale needs nothing
            // and returns true.
            if (!nota.EsCreditoCuentaCorriente || nota.Id <= 0 || !nota.VentaId.HasValue)
                return true;

            var idempotencyKey = $"NOTA-{nota.Id}";
            try
            {
                // The key "NOTA-<id>" ensures a retry never applies the same credit twice.
                if (await _db.ExisteMovimientoConIdempotencyKeyAsync(idempotencyKey, ct))
                    return true;

                var venta = await _db.GetVentaCabeceraAsync(nota.VentaId.Value, ct);
                // A requested customer above zero wins; otherwise the sale's customer is used.
                var clienteId = clienteIdSolicitado is > 0
                    ? clienteIdSolicitado.Value
                    : venta?.ClienteId ?? 0;
                if (clienteId <= 0)
                {
                    AppLog.Advertencia("AFIP", "AplicarCuentaCorriente",
                        "La nota pendiente no tiene un cliente válido para aplicar el crédito.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["NotaId"] = nota.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["VentaId"] = nota.VentaId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                    return false;
                }

                // Rounded to 2 places, halves away from zero, never negative. A foreign 10.005
                // becomes 10.01, and at rate 1000 gives 10010.00.
                var importeOriginal = Math.Round(Math.Max(0m, nota.Total), 2, MidpointRounding.AwayFromZero);
                var cotizacion = nota.MonedaCotizacion > 0m ? nota.MonedaCotizacion : 1m;
                var importeLocal = CurrencyFormatter.IsLocalCurrency(nota.MonedaId)
                    ? importeOriginal
                    : Math.Round(importeOriginal * cotizacion, 2, MidpointRounding.AwayFromZero);
                // A zero amount needs no movement and counts as applied.
                if (importeLocal <= 0m)
                    return true;

                var sucursalId = venta != null && venta.SucursalId > 0 ? venta.SucursalId : nota.SucursalId;
                var movimiento = new MovimientoCuentaCorriente
                {
                    SucursalId = sucursalId,
                    ClienteId = clienteId,
                    Fecha = DateTime.Now,
                    TipoMovimiento = TipoMovimientoCuenta.NotaCredito,
                    Importe = -importeLocal,
                    ReferenciaId = nota.Id,
                    Descripcion = "Nota de Crédito " + (nota.NumeroInterno ?? nota.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " aplicada a cuenta corriente",
                    IdempotencyKey = idempotencyKey,
                    MonedaId = string.IsNullOrWhiteSpace(nota.MonedaId) ? "PES" : nota.MonedaId,
                    Cotizacion = cotizacion,
                    ImporteOriginal = importeOriginal
                };
                await _db.RegistrarMovimientoCuentaCorrienteAsync(movimiento, ct);

                AppLog.Info("AFIP", "AplicarCuentaCorriente", "Crédito de nota pendiente aplicado a cuenta corriente.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["ClienteId"] = clienteId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["NotaId"] = nota.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Importe"] = movimiento.Importe.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                    });
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("AFIP", "AplicarCuentaCorriente",
                    "No se pudo aplicar el crédito de una nota pendiente a la cuenta corriente.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = nota.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["VentaId"] = nota.VentaId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                return false;
            }
        }

        private async Task ActualizarNotaPendienteAsync(
            AfipPendiente pendiente, AfipFacturaRequest req, AfipPendienteEstado nuevoEstado, string? mensaje, CancellationToken ct)
        {
            if (req.TipoNota == AfipNotaTipo.Ninguna)
                return;

            try
            {
                var notaPendiente = BuscarNotaPendiente(await _db.GetNotasAfipPorVentaAsync(pendiente.VentaId, ct), req);
                if (notaPendiente == null)
                    return;

                // The note keeps "Error", "Procesando" or "Pendiente" text matching the row's
                // state.
                notaPendiente.Estado = nuevoEstado switch
                {
                    AfipPendienteEstado.Error => "Error",
                    AfipPendienteEstado.Procesando => "Procesando",
                    _ => "Pendiente"
                };
                notaPendiente.Observaciones = CombinarObservaciones(notaPendiente.Observaciones, mensaje);
                notaPendiente.UpdatedUtc = DateTime.UtcNow;
                await _db.SaveNotaAfipAsync(notaPendiente, null, null, ct);
                NotasEventHub.RaiseNotaEmitida(notaPendiente.Id);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "ActualizarNotaPendiente",
                    "No se pudo actualizar el estado local de una nota AFIP pendiente.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }
        }

        private static NotaAfip? BuscarNotaPendiente(IReadOnlyCollection<NotaAfip> notas, AfipFacturaRequest req)
            => BuscarNotaFiscalPorRequest(notas, req, emitida: false);

        private static NotaAfip? BuscarNotaEmitida(IReadOnlyCollection<NotaAfip> notas, AfipFacturaRequest req)
            => BuscarNotaFiscalPorRequest(notas, req, emitida: true);

        private static NotaAfip? BuscarNotaFiscalPorRequest(IReadOnlyCollection<NotaAfip> notas, AfipFacturaRequest req, bool emitida)
        {
            if (notas == null || notas.Count == 0 || req.TipoNota == AfipNotaTipo.Ninguna)
                return null;

            var tipoNotaTexto = req.TipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito";
            // Candidates must be fiscal, of the same kind, type and point of sale. Emitted ones
            // need a number; pending ones need no number and the "Pendiente" state.
            var candidatas = notas
                .Where(n => n.EsFiscal
                    && string.Equals(n.TipoNota, tipoNotaTexto, StringComparison.OrdinalIgnoreCase)
                    && n.TipoCbte == req.TipoComprobanteAfip
                    && n.PuntoVenta == req.PuntoVenta)
                .Where(n => emitida
                    ? n.NumeroComprobante.HasValue && n.NumeroComprobante.Value > 0
                    : string.Equals(n.Estado, "Pendiente", StringComparison.OrdinalIgnoreCase)
                        && (!n.NumeroComprobante.HasValue || n.NumeroComprobante.Value == 0))
                .ToList();

            if (candidatas.Count == 0)
                return null;

            // With an internal number, the match must equal it, even among several candidates.
            if (!string.IsNullOrWhiteSpace(req.NotaNumeroInterno))
            {
                var numeroInterno = req.NotaNumeroInterno.Trim();
                return candidatas.FirstOrDefault(n =>
                    string.Equals(n.NumeroInterno?.Trim(), numeroInterno, StringComparison.OrdinalIgnoreCase));
            }

            // Without one, only a single candidate is trusted.
            return candidatas.Count == 1 ? candidatas[0] : null;
        }

        private static string? CombinarObservaciones(string? existentes, string? adicional)
        {
            var tracker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lista = new List<string>();
            Agregar(existentes);
            Agregar(adicional);

            if (lista.Count == 0)
                return null;

            var combinado = string.Join(" | ", lista);
            // Joined with " | " and cut to 480 characters.
            return combinado.Length <= 480 ? combinado : combinado.Substring(0, 480);

            void Agregar(string? texto)
            {
                if (string.IsNullOrWhiteSpace(texto))
                    return;
                foreach (var parte in texto.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var limpia = parte.Trim();
                    if (limpia.Length != 0 && tracker.Add(limpia))
                        lista.Add(limpia);
                }
            }
        }

        /// <summary>
        /// Equals the policy's Procesando threshold, so new-number emission and dismissal wait as
        /// long as recovery of interrupted rows.
        /// </summary>
        internal static readonly TimeSpan EsperaMinimaTrasUltimoEnvio = AfipPendienteReintentoPolicy.ProcesandoInterrumpidoDesde;

        /// <summary>
        /// Mapped by Dapper from the aliases of the review count query.
        /// </summary>
        private sealed class AfipPendientesRevision
        {
            public int ConError { get; set; }
            public int Interrumpidos { get; set; }
            public DateTime? MasAntiguo { get; set; }
        }

        /// <summary>
        /// Message is the log text; MensajeUsuario is what gets stored in UltimoError and shown to
        /// the operator.
        /// </summary>
        private sealed class AfipConflictoFiscalException : InvalidOperationException
        {
            public AfipConflictoFiscalException(int tipo, int puntoVenta, long numero, long ventaOcupante, long ventaPendiente)
                : base($"Conflicto fiscal {tipo}/{puntoVenta}/{numero}: la venta {ventaOcupante} ya lo tiene aplicado y el pendiente reclama la venta {ventaPendiente}.")
            {
                Tipo = tipo;
                PuntoVenta = puntoVenta;
                Numero = numero;
                VentaOcupante = ventaOcupante;
                VentaPendiente = ventaPendiente;
            }

            public int Tipo { get; }
            public int PuntoVenta { get; }
            public long Numero { get; }
            public long VentaOcupante { get; }
            public long VentaPendiente { get; }

            public string MensajeUsuario =>
                $"El comprobante {Tipo}/{PuntoVenta}/{Numero} ya está registrado en la venta {VentaOcupante}. "
                + $"La venta {VentaPendiente} puede haber quedado sin factura: revisala en el Historial antes de facturarla de nuevo. "
                + "El aviso al equipo de JalraFen Sistemas se gestiona automáticamente.";
        }
    }
}
