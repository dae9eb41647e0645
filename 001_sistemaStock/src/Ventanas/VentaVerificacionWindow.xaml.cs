using System;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Avisa mientras PRIRATO espera la respuesta de una venta que no llegó a confirmarse. La ventana se crea la
    /// primera vez que falta el servidor y se cierra cuando ya no hace falta esperar; durante el resto del tiempo
    /// sólo se actualiza el texto.
    /// </summary>
    public partial class VentaVerificacionWindow : Window
    {
        internal event Action VerificarAhora;

        public VentaVerificacionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Redacta el mismo mensaje con el que arranca la ventana y con el que se reemplaza cada vez que llega una
        /// consulta. Se separan de la vista para leerlos y verificarlos sin tener una pantalla abierta y sin hablar
        /// con ninguna base.
        /// </summary>
        internal static string ConstruirMensaje(VentaVerificacionEstado estado)
        {
            // Negative elapsed time, such as after a clock change, shows as 0; fractions are
            // truncated, so 1.9 s reads "1 segundo".
            var segundos = Math.Max(0, (int)estado.DesdeElCorte.TotalSeconds);
            var tiempo = segundos == 1 ? "1 segundo" : $"{segundos} segundos";

            // SinRespuesta means the database could not be reached; otherwise it answered but the
            // sale is not there yet.
            var motivo = estado.SinRespuesta
                ? $"No hay conexión con la base de datos para confirmar si la venta quedó registrada. " +
                    $"PRIRATO vuelve a intentarlo cada {(int)VentaVerificacionPolicy.EsperaEntreIntentos.TotalSeconds} segundos " +
                    $"(lleva {tiempo})."
                : $"La venta todavía no aparece registrada. PRIRATO espera " +
                    $"{(int)VentaVerificacionPolicy.EsperaMinimaParaDarlaPorNoRegistrada.TotalSeconds} segundos desde el " +
                    $"corte antes de devolverte el carrito, por si el servidor todavía la estaba guardando " +
                    $"(lleva {tiempo}).";

            return motivo + " No vuelvas a cobrarla.";
        }

        /// <summary>
        /// El texto se reconstruye entero con cada consulta.
        /// </summary>
        internal void Actualizar(VentaVerificacionEstado estado)
        {
            TxtMensaje.Text = ConstruirMensaje(estado);
        }

        private void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            VerificarAhora?.Invoke();
        }
    }

    /// <summary>
    /// Lleva la ventana y deja acordados los únicos dos eventos que terminan una espera: se acabó el
    /// plazo o el cajero pidió verificar sin esperar más. El primero que ocurra gana.
    /// </summary>
    internal sealed class VentaVerificacionAviso : IDisposable
    {
        private readonly Window _owner;

        private VentaVerificacionWindow _ventana;
        private TaskCompletionSource<bool> _ahora = NuevaSenal();

        internal VentaVerificacionAviso(Window owner)
        {
            _owner = owner;
        }

        private static TaskCompletionSource<bool> NuevaSenal()
        {
            // Continuations run asynchronously so the cashier's click handler does not resume the
            // waiting loop inline on the UI thread.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Cada tramo arranca con una señal nueva; la señal anterior queda descartada para
        /// que un “verificar ahora” viejo no adelante un tramo nuevo.
        /// </summary>
        internal async Task EsperarAsync(TimeSpan espera, System.Threading.CancellationToken cancellationToken)
        {
            // A fresh signal per wait means a click from an earlier wait cannot end this one
            // early.
            var ahora = NuevaSenal();
            _ahora = ahora;

            // Whichever finishes first ends the wait; a cancelled delay also completes WhenAny
            // without throwing, hence the explicit check below.
            await Task.WhenAny(Task.Delay(espera, cancellationToken), ahora.Task);

            cancellationToken.ThrowIfCancellationRequested();
        }

        internal void Mostrar(VentaVerificacionEstado estado)
        {
            try
            {
                if (_ventana == null)
                {
                    var ventana = new VentaVerificacionWindow();

                    // El Owner sólo se usa si la ventana padre está cargada.
                    if (_owner is { IsLoaded: true })
                        ventana.Owner = _owner;

                    // The handler reads the field on each click, so it always completes the signal
                    // of the wait currently running.
                    ventana.VerificarAhora += () => _ahora.TrySetResult(true);
                    ventana.Closed += (_, _) =>
                    {
                        // Only clear the field if it still points to this window, so closing an
                        // old window does not drop a newer one.
                        if (ReferenceEquals(_ventana, ventana))
                            _ventana = null;
                    };

                    // The field is set before Show so a Closed event raised during Show clears it
                    // correctly.
                    _ventana = ventana;

                    ventana.Actualizar(estado);
                    ventana.Show();
                    return;
                }

                _ventana.Actualizar(estado);
            }
            catch (InvalidOperationException)
            {
                // La ventana se cerró por su cuenta entre la comprobación y el uso.
                _ventana = null;
            }
        }

        public void Dispose()
        {
            // The field is cleared before Close so the Closed handler and later calls see no
            // window.
            var ventana = _ventana;
            _ventana = null;
            try
            {
                ventana?.Close();
            }
            catch (InvalidOperationException)
            {
                // Se cerró sola en medio; ese era el objetivo de todas formas.
            }
        }
    }
}
