/*
 * Shows the demo welcome dialog. The constructor fills its texts from the validity date and day
 * count and from a fixed list of three steps. "Empezar" closes it with a true dialog result. The
 * help button tries to open a contact link through a replaceable opener and shows the error text
 * only if that attempt fails.
 */
using System;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Cartel chico de bienvenida a la demo. Es informativo y se cierra
    /// con "Empezar".
    /// </summary>
    public partial class DemoBienvenidaWindow : Window
    {
        /// <summary>
        /// Settable opener that gets the URL and reports success. Dudas_Click treats both a false
        /// result and a thrown exception as failure.
        /// </summary>
        internal Func<string, bool> AbrirEnlace { get; set; } = AbrirEnNavegador;

        internal DemoBienvenidaWindow(DateTime hasta, int dias)
        {
            InitializeComponent();

            Titulo.Text = "Bienvenido a la demo de PRIRATO";
            Vigencia.Text = DemoBienvenidaPolicy.TextoVigencia(hasta, dias);
            Guardado.Text = "Todo lo que cargues queda guardado: si después activás tu licencia, seguís con los mismos datos.";
            // PasosBienvenida needs at least three entries, or this indexing throws.
            Paso1.Text = DemoBienvenidaPolicy.PasosBienvenida[0];
            Paso2.Text = DemoBienvenidaPolicy.PasosBienvenida[1];
            Paso3.Text = DemoBienvenidaPolicy.PasosBienvenida[2];
            BtnEmpezar.Content = "Empezar";
            BtnDudas.Content = "¿Dudas? Escribinos por WhatsApp";
            ErrorText.Text = "No se pudo abrir WhatsApp. Escribinos al 11-5555-0100.";
        }

        private void Empezar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Dudas_Click(object sender, RoutedEventArgs e)
        {
            bool abrio;
            try
            {
                abrio = AbrirEnlace(DemoAvisosPolicy.UrlWhatsAppConsulta);
            }
            catch (Exception)
            {
                abrio = false;
            }
            // A later successful attempt hides the error again, so the message reflects only the
            // last click.
            ErrorText.Visibility = abrio ? Visibility.Collapsed : Visibility.Visible;
        }

        private static bool AbrirEnNavegador(string url)
        {
            try
            {
                // UseShellExecute = true lets the shell open the URL with its default handler
                // instead of trying to run it as an executable.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
