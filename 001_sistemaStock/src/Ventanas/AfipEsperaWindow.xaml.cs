using System.Threading;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Aviso no modal que se muestra cuando la consulta a ARCA supera el umbral de espera
    /// (<see cref="AfipEsperaAviso"/>). Informa que PRIRATO sigue esperando una respuesta y permite
    /// ocultarlo: solo cierra esta ventana, no cancela la consulta.
    /// </summary>
    public partial class AfipEsperaWindow : Window
    {
        public AfipEsperaWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Actualiza el mensaje con los segundos que lleva esperando la consulta a ARCA (los informa
        /// <see cref="AfipEsperaAviso"/>). Debe invocarse sobre el dispatcher de la ventana.
        /// </summary>
        internal void ActualizarSegundos(int segundos)
        {
            TxtMensaje.Text = ConstruirMensaje(segundos);
        }

        /// <summary>Texto del aviso con los segundos que lleva esperando la consulta a ARCA.</summary>
        internal static string ConstruirMensaje(int segundos)
        {
            string tiempo = segundos == 1 ? "1 segundo" : segundos + " segundos";
            return "PRIRATO sigue esperando la autorización de ARCA (lleva " + tiempo + "). " +
                "No cierres el sistema: si ARCA no responde, la factura queda pendiente y se envía " +
                "automáticamente cuando vuelva la conexión.";
        }

        private void BtnOcultar_Click(object sender, RoutedEventArgs e)
        {
            // No cancela nada: solo cierra el aviso.
            Close();
        }
    }

    /// <summary>
    /// Muestra <see cref="AfipEsperaWindow"/> como aviso no modal tras el umbral de espera sobre un owner
    /// opcional (sin owner, sobre el dispatcher de la aplicación), y la <b>cierra sola</b> al
    /// terminar la operación.
    /// </summary>
    internal sealed class AfipEsperaAviso : System.IDisposable
    {
        /// <summary>Umbral antes de mostrar el aviso.</summary>
        internal static readonly System.TimeSpan UmbralEspera = System.TimeSpan.FromSeconds(20);

        /// <summary>
        /// With a 20 s threshold and 5 s refresh, the notice first shows about 20 and then roughly
        /// 25, 30, 35... seconds.
        /// </summary>
        private static readonly System.TimeSpan IntervaloActualizacion = System.TimeSpan.FromSeconds(5);

        private readonly Window _owner;
        private readonly System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
        private readonly System.Diagnostics.Stopwatch _reloj = new System.Diagnostics.Stopwatch();
        private AfipEsperaWindow _ventana;
        private System.Threading.Tasks.Task _tarea;
        private int _disposed;

        internal AfipEsperaAviso(Window owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Arranca la observación en bucle abierto: espera el umbral, muestra el aviso y refresca los
        /// segundos cada <see cref="IntervaloActualizacion"/> hasta que <see cref="Dispose"/> lo cancela.
        /// El aviso es no modal: se puede seguir operando el sistema mientras tanto.
        /// </summary>
        internal void Iniciar()
        {
            // A second call is ignored so only one observation loop and one notice exist per
            // instance.
            if (_tarea != null) return;
            _reloj.Start();
            _tarea = ObservarAsync();
        }

        private async System.Threading.Tasks.Task ObservarAsync()
        {
            try
            {
                // ConfigureAwait(false) keeps the loop off the UI thread; every touch of the
                // window goes through the dispatcher in MostrarOActualizarAsync.
                await System.Threading.Tasks.Task.Delay(UmbralEspera, _cts.Token).ConfigureAwait(false);
                while (!_cts.IsCancellationRequested)
                {
                    // Seconds come from the stopwatch started in Iniciar, so the figure counts the
                    // whole wait, including the threshold, and is truncated to whole seconds.
                    await MostrarOActualizarAsync((int)_reloj.Elapsed.TotalSeconds).ConfigureAwait(false);
                    await System.Threading.Tasks.Task.Delay(IntervaloActualizacion, _cts.Token).ConfigureAwait(false);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Normal: terminó la operación y se canceló el aviso.
            }
            catch (System.Exception ex)
            {
                // Best-effort: si no puede mostrarse el aviso, la operación sigue sin él.
                AppLog.Advertencia("Ventas", "AvisoEsperaAfip", "No se pudo mostrar el aviso de espera de ARCA.",
                    "FALLA", extra: new System.Collections.Generic.Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }
        }

        private System.Threading.Tasks.Task MostrarOActualizarAsync(int segundos)
        {
            // Without an owner the application dispatcher is used; with neither, or during
            // shutdown, this pass shows nothing and the loop keeps trying on the next interval.
            var dispatcher = _owner?.Dispatcher ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return System.Threading.Tasks.Task.CompletedTask;

            return dispatcher.InvokeAsync(() =>
            {
                // Re-checked on the UI thread because Dispose may have run between queuing this
                // callback and executing it; without it a window could open after disposal.
                if (_cts.IsCancellationRequested) return;
                try
                {
                    if (_ventana == null)
                    {
                        _ventana = new AfipEsperaWindow { Owner = _owner };
                        _ventana.Show();
                    }
                    _ventana.ActualizarSegundos(segundos);
                }
                catch (System.InvalidOperationException)
                {
                    _ventana = null; // Owner cerrándose durante el arranque: la operación sigue sin aviso.
                }
            }).Task;
        }

        /// <summary>
        /// Cancela la observación y cierra el aviso. Idempotente; llamarlo dentro del <c>finally</c> que
        /// resuelve la operación para que el aviso no sobreviva al resultado.
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange lets only the first caller proceed, making repeated or
            // concurrent Dispose calls harmless.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;

            // Cancelling first stops the loop and makes any queued UI callback return before it
            // creates a window.
            try { _cts.Cancel(); } catch (System.ObjectDisposedException) { }

            // The field is read once and cleared so the same window is not closed twice and the
            // closure captures a fixed reference.
            var ventana = _ventana;
            _ventana = null;
            if (ventana != null)
            {
                try
                {
                    var dispatcher = ventana.Dispatcher;
                    if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
                    // Close must run on the window's own thread; from another thread it is queued
                    // instead, and Dispose does not wait for it.
                    if (dispatcher.CheckAccess()) ventana.Close();
                    else dispatcher.InvokeAsync(() =>
                    {
                        try { ventana.Close(); } catch (System.InvalidOperationException) { }
                    });
                }
                catch (System.InvalidOperationException) { }
            }

            // Runs after cancellation; the early return on dispatcher shutdown skips it.
            _cts.Dispose();
        }
    }
}
