using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Vigila la conectividad con ARCA mientras PRIRATO está abierto.
    ///
    /// Informa cuándo los servicios AFIP/ARCA dejan de responder o recuperan la
    /// conexión. Un fallo puntual no interrumpe al cajero: la caída se anuncia
    /// recién tras dos consultas fallidas seguidas, y la recuperación tras dos
    /// consultas exitosas seguidas. El cambio de estado se publica por evento;
    /// este servicio queda sin referencias de UI.
    /// </summary>
    public sealed class AfipHealthMonitorService : BackgroundService
    {
        /// <summary>
        /// Consultations are spaced from the end of one to the start of the next, so slow calls
        /// stretch the cycle.
        /// </summary>
        private static readonly TimeSpan IntervaloEntreConsultas = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Espera inicial al arrancar, antes de la primera consulta.
        /// </summary>
        private static readonly TimeSpan EsperaInicial = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Both an outage and a recovery need this many consecutive results.
        /// </summary>
        internal const int ConfirmacionesNecesarias = 2;

        /// <summary>
        /// Tiempo máximo que <see cref="StopAsync"/> concede para que termine el ciclo
        /// de monitoreo; pasado ese plazo, el cierre continúa igual.
        /// </summary>
        private static readonly TimeSpan LimiteDeCierre = TimeSpan.FromSeconds(3);
        private readonly IAfipService _afip;
        private readonly TimeSpan _esperaInicial;
        private readonly TimeSpan _intervaloEntreConsultas;
        private int _fallosConsecutivos;
        private int _exitosConsecutivos;
        private bool _corteInformado;

        public AfipHealthMonitorService(IAfipService afip)
            : this(afip, EsperaInicial, IntervaloEntreConsultas)
        {
        }

        /// <summary>
        /// Constructor de prueba: deja controlables tanto la espera inicial como
        /// el ritmo entre consultas, para no atrasar los tests.
        /// </summary>
        internal AfipHealthMonitorService(
            IAfipService afip, TimeSpan esperaInicial, TimeSpan intervaloEntreConsultas)
        {
            // The service is required; both constructors fail fast when it is null.
            _afip = afip ?? throw new ArgumentNullException(nameof(afip));
            _esperaInicial = esperaInicial;
            _intervaloEntreConsultas = intervaloEntreConsultas;
        }

        /// <summary>
        /// Avisa el cambio de estado (true = caído, false = recuperado).
        /// </summary>
        public event Action<bool> EstadoCambiado;

        /// <summary>
        /// Indica si hay una caída de los servicios de ARCA ya declarada según la
        /// regla de dos fallos consecutivos.
        /// </summary>
        public bool ServicioCaido => _corteInformado;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Returning here completes the background task at once, and EstadoCambiado is never
            // raised.
            if (!BusinessRegion.FiscalEnabled)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "MonitorServicios",
                    "No se monitorean los servicios de ARCA: el negocio no factura electrónicamente en Argentina.",
                    resultado: "OMITIDO");
                return;
            }

            try
            {
                // Cancelling during the initial wait ends the task without running any check.
                await Task.Delay(_esperaInicial, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await VerificarUnaVezAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Un fallo en una verificación se registra y no detiene el monitor.
                    AppLog.Advertencia(
                        "AFIP",
                        "MonitorServicios",
                        "No se pudo completar una verificación del estado de los servicios de ARCA.",
                        resultado: "OMITIDO",
                        extra: new Dictionary<string, string>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }

                try
                {
                    // A cancel during the interval ends the loop instead of waiting out the full
                    // two minutes.
                    await Task.Delay(_intervaloEntreConsultas, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Cierre acotado: si el ciclo de monitoreo no termina dentro de
        /// <see cref="LimiteDeCierre"/>, se registra el timeout y el cierre de
        /// PRIRATO continúa igual.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Linked so that either the host's token or the 3-second deadline ends the wait.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(LimiteDeCierre);
            // The base stop signals stoppingToken and then waits for ExecuteTask or for this
            // token, whichever comes first.
            await base.StopAsync(deadline.Token).ConfigureAwait(false);
            // ExecuteTask is null when the service never started, and then nothing is logged.
            if (ExecuteTask?.IsCompleted == false)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "MonitorServiciosStop",
                    "El monitor de ARCA no terminó dentro del plazo de cierre; se continúa el cierre de PRIRATO.",
                    resultado: "TIMEOUT");
            }
        }

        /// <summary>
        /// Ejecuta una verificación y aplica la regla de confirmación. Se separa
        /// del ciclo para permitir pruebas controladas sin esperar la espera inicial.
        /// </summary>
        internal async Task VerificarUnaVezAsync(CancellationToken ct = default)
        {
            // Checked again because tests call this directly, not through ExecuteAsync.
            if (!BusinessRegion.FiscalEnabled)
            {
                return;
            }

            ct.ThrowIfCancellationRequested();

            // WaitAsync stops waiting on cancellation even if the call ignores the token; the call
            // itself may keep running.
            var estado = await _afip.ConsultarEstadoServiciosAsync(ct)
                .WaitAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            // A null status changes no counter; it counts as neither a success nor a failure.
            if (estado is null)
            {
                return;
            }

            if (estado.Operativo)
            {
                // Resetting the other counter means only an unbroken run confirms: fail, ok, fail
                // never declares an outage.
                _fallosConsecutivos = 0;
                _exitosConsecutivos++;

                // La recuperación se anuncia tras dos consultas exitosas seguidas.
                if (_corteInformado && _exitosConsecutivos >= ConfirmacionesNecesarias)
                {
                    // The flag changes before notifying, so ServicioCaido already reflects the new
                    // state when handlers run or if one throws.
                    _corteInformado = false;
                    Notificar(caido: false, estado);
                }

                return;
            }

            _exitosConsecutivos = 0;
            _fallosConsecutivos++;

            // The notice fires once per outage; more failures after confirmation don't raise the
            // event again.
            if (!_corteInformado && _fallosConsecutivos >= ConfirmacionesNecesarias)
            {
                _corteInformado = true;
                Notificar(caido: true, estado);
            }
        }

        private void Notificar(bool caido, AfipHealthStatus estado)
        {
            try
            {
                // Handlers run synchronously on the monitor loop, so a slow handler delays the
                // next check.
                EstadoCambiado?.Invoke(caido);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "MonitorServicios",
                    "No se pudo informar el cambio de estado de los servicios de ARCA.",
                    resultado: "OMITIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }

            // The change is logged even when a handler threw.
            AppLog.Advertencia(
                "AFIP",
                "MonitorServicios",
                caido
                    ? "Los servicios de ARCA dejaron de responder correctamente."
                    : "Los servicios de ARCA volvieron a responder con normalidad.",
                resultado: caido ? "CAIDO" : "RECUPERADO",
                extra: new Dictionary<string, string>
                {
                    ["Aplicacion"] = estado.AplicacionOk ? "OK" : "FALLA",
                    ["BaseDatos"] = estado.BaseDatosOk ? "OK" : "FALLA",
                    ["Autenticacion"] = estado.AutenticacionOk ? "OK" : "FALLA"
                });
        }
    }
}
