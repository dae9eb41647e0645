/*
 * Lets the user prepare the PDF generator from settings. A click runs the driver preparation on a
 * worker thread, records the results under "AjustesPerifericos" and shows a status message colored
 * by outcome. While a run is pending, the _preparando flag and the disabled button stop a second
 * click from starting another run, and the finally block restores both whatever happens.
 * MostrarEstado is the only place that sets the status text, its visibility and its color.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class PrepararGeneradorPdfControl
    {
        /// <summary>
        /// Stays true for the whole of one preparation run. Preparar_Click checks it first because
        /// an async void handler can be entered again while it is awaiting.
        /// </summary>
        private bool _preparando;

        public PrepararGeneradorPdfControl()
        {
            InitializeComponent();
        }

        private async void Preparar_Click(object sender, RoutedEventArgs e)
        {
            if (_preparando) return;
            _preparando = true;
            btnPreparar.IsEnabled = false;
            MostrarEstado(
                "Buscando el navegador instalado y su controlador. Puede demorar unos segundos…",
                EstadoSalida.Trabajando);
            try
            {
                // Runs on the thread pool so the window keeps repainting during the search. The
                // await then resumes on the UI thread, which the later control updates require.
                var resultados = await Task.Run(() => ChromiumDriverManager.PrepararDriversInstalados());
                ChromiumDriverManager.RegistrarPreparacion(resultados, "AjustesPerifericos");
                // Succeeds if at least one result is Ok. An empty result list counts as failure
                // and shows the error text with the retry advice.
                bool algunoPreparado = resultados.Any(resultado => resultado.Ok);
                string detalle = ChromiumDriverManager.DescribirPreparacion(resultados);
                MostrarEstado(algunoPreparado
                        ? "Generador de PDF listo. " + detalle
                        : "No se pudo preparar el generador. " + detalle +
                          Environment.NewLine +
                          "Revisá la conexión a Internet o copiá el controlador junto a PRIRATO, " +
                          "dentro de la carpeta «Drivers», y volvé a intentar. " +
                          "Los comprobantes ya guardados se reimprimen desde Informes > Historial cuando el generador esté disponible.",
                    algunoPreparado ? EstadoSalida.Ok : EstadoSalida.Error);
            }
            catch (Exception ex)
            {
                // Exceptions from the preparation, recording or description calls end up here. The
                // message goes to the status line instead of escaping the async void handler.
                AppLog.Error("Ajustes", "PrepararGeneradorPdf",
                    "Falló la preparación del generador de PDF desde Ajustes.", ex);
                MostrarEstado("No se pudo preparar el generador de PDF: " + ex.Message, EstadoSalida.Error);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the button is never left
                // disabled.
                btnPreparar.IsEnabled = true;
                _preparando = false;
            }
        }

        private void MostrarEstado(string texto, EstadoSalida estado)
        {
            txtEstado.Text = texto;
            txtEstado.Visibility = Visibility.Visible;
            // Trabajando falls to the default arm and gets the muted brush.
            string color = estado switch
            {
                EstadoSalida.Ok => "AppSuccessForegroundBrush",
                EstadoSalida.Error => "AppDangerForegroundBrush",
                _ => "AppMutedTextBrush"
            };
            // A resource reference, unlike a fixed brush, updates the color if the named resource
            // is later replaced.
            txtEstado.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, color);
        }

        private enum EstadoSalida
        {
            Trabajando,
            Ok,
            Error
        }
    }
}
