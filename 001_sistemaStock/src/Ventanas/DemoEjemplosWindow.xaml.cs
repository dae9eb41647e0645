/*
 * Drives a small state machine for offering and loading sample products, moving from Oferta to
 * Cargando and then to Listo or Fallo. Accepting in Oferta starts the injected loader, which
 * reports progress through IProgress<int> to the bar. When the loader finishes or throws, its
 * result is stored in Carga. The dialog then shows either a success view, whose accept button sets
 * VerProductos, or a failure view. While loading, both buttons are hidden and closing is
 * cancelled, so the load cannot be abandoned midway.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Cartel de oferta de productos de ejemplo.
    /// "Sí, cargar ejemplos" carga, muestra el progreso y avisa cuando terminó.
    /// "No, empiezo de cero" cierra el cartel sin cargar nada.
    /// </summary>
    public partial class DemoEjemplosWindow : Window
    {
        /// <summary>
        /// The default value, Oferta, is the starting state, since the constructor never assigns
        /// _estado.
        /// </summary>
        private enum Estado { Oferta, Cargando, Listo, Fallo }

        private readonly Func<IProgress<int>, Task<DemoEjemplosCarga>> _cargar;
        private readonly int _total;
        private Estado _estado;

        internal DemoEjemplosWindow(DemoEjemplosRubro rubro, Func<IProgress<int>, Task<DemoEjemplosCarga>> cargar, int total)
        {
            InitializeComponent();
            _cargar = cargar ?? throw new ArgumentNullException(nameof(cargar));
            // Kept at 1 or more so the bar maximum and the clamp range in MostrarAvance stay
            // valid; a total of 0 or less becomes 1.
            _total = Math.Max(1, total);

            Titulo.Text = "¿Querés ver el sistema con productos de ejemplo?";
            Texto.Text = DemoEjemplosPolicy.TextoOferta(rubro);
            BtnAceptar.Content = "Sí, cargar ejemplos";
            BtnRechazar.Content = "No, empiezo de cero";
        }

        /// <summary>Resultado de la carga. Válido cuando la ventana se cerró tras cargar.</summary>
        internal DemoEjemplosCarga Carga { get; private set; }

        /// <summary>True cuando el usuario eligió ver los productos al terminar.</summary>
        internal bool VerProductos { get; private set; }

        private async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Clicks in Cargando or Fallo match no case and do nothing.
            switch (_estado)
            {
                case Estado.Oferta:
                    await CargarAsync();
                    break;
                case Estado.Listo:
                    VerProductos = true;
                    DialogResult = true;
                    break;
            }
        }

        private void Rechazar_Click(object sender, RoutedEventArgs e)
        {
            if (_estado == Estado.Cargando) return; // no aborta a medias

            // Closing after a successful load returns true, so the caller can read Carga while
            // VerProductos stays false. In Oferta or Fallo it returns false.
            DialogResult = _estado == Estado.Listo;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // No se cierra a medias mientras carga.
            if (_estado == Estado.Cargando) e.Cancel = true;
        }

        private async Task CargarAsync()
        {
            _estado = Estado.Cargando;
            Titulo.Text = "Cargando productos de ejemplo";
            Texto.Text = "Tarda unos segundos. Te avisamos acá cuando termine.";

            BarraProgreso.Maximum = _total;
            MostrarAvance(0);
            PanelProgreso.Visibility = Visibility.Visible;
            BtnAceptar.Visibility = Visibility.Collapsed;
            BtnRechazar.Visibility = Visibility.Collapsed;

            DemoEjemplosCarga carga;
            try
            {
                // Progress<int> captures the UI synchronization context when it is created here,
                // so reports from the loader run MostrarAvance on the UI thread.
                var progreso = new Progress<int>(MostrarAvance);
                carga = await _cargar(progreso);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoEjemplos", "CargaFallo", "No se pudieron cargar los productos de ejemplo.",
                    "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                // Builds a fallback result so the code below still runs; the Listo or Fallo choice
                // then depends on its Creados.
                carga = new DemoEjemplosCarga(_total, 0);
            }

            Carga = carga;
            // Fills the bar to the end whatever the loader last reported.
            MostrarAvance(_total);
            PanelProgreso.Visibility = Visibility.Collapsed;
            BtnRechazar.Content = "Cerrar";
            BtnRechazar.Visibility = Visibility.Visible;
            // Any created item counts as success, even a partial load; only zero leads to the
            // failure view.
            if (carga.Creados > 0)
            {
                _estado = Estado.Listo;
                Titulo.Text = "Listo, ya tenés productos de ejemplo";
                Texto.Text = DemoEjemplosPolicy.TextoListo(carga.Creados);
                BtnAceptar.Content = "Ver los productos";
                BtnAceptar.Visibility = Visibility.Visible;
                BtnAceptar.Focus();
            }
            else
            {
                _estado = Estado.Fallo;
                Titulo.Text = "No pudimos cargar los ejemplos";
                Texto.Text = "No pudimos cargar los productos de ejemplo. Podés cargar tus propios productos desde Stock.";
                BtnRechazar.Focus();
            }
        }

        private void MostrarAvance(int hechos)
        {
            // Keeps stray reports in range; with _total 50, a report of 60 shows 50 and a report
            // of -3 shows 0.
            var acotado = Math.Clamp(hechos, 0, _total);
            BarraProgreso.Value = acotado;
            TxtProgreso.Text = DemoEjemplosPolicy.TextoProgreso(acotado, _total);
        }
    }
}
