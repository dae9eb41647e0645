using System;
using System.Diagnostics;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class InicioAyudaWindow : Window
    {
        /// <summary>
        /// Holds the last link that failed to open, so the copy button can place it on the
        /// clipboard. A later successful open does not clear it.
        /// </summary>
        private string? _failedUrl;

        public InicioAyudaWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by the tour button just before the window closes, so the caller can read it
        /// afterwards to decide whether to start the tour.
        /// </summary>
        public bool VerRecorridoSolicitado { get; private set; }

        private void Recorrido_Click(object sender, RoutedEventArgs e)
        {
            VerRecorridoSolicitado = true;
            Close();
        }

        private void Manual_Click(object sender, RoutedEventArgs e)
        {
            var manual = new ManualDeUsoWindow { Owner = this };
            manual.ShowDialog();
        }

        private void Youtube_Click(object sender, RoutedEventArgs e) => Open("https://www.youtube.com/@CanalEjemplo");

        private void WhatsApp_Click(object sender, RoutedEventArgs e) => Open("https://wa.me/5490000000000");

        private void Correo_Click(object sender, RoutedEventArgs e)
        {
            Helpers.AppLog.Info("Ayuda", "Contactanos", "Se abre la ventana de contacto desde Ayuda y soporte.");
            var wnd = new ContactanosWindow { Owner = this };
            wnd.ShowDialog();
        }

        private void Open(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the link with its default
                // handler, such as the browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // A successful open clears any earlier error message and hides the copy button.
                ErrorText.Text = "";
                CopyLink.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                // On failure the link is remembered and the copy button is shown, so the user can
                // open it by hand.
                _failedUrl = url;
                ErrorText.Text = "No se pudo abrir el enlace. Podés copiarlo y abrirlo en tu navegador.";
                CopyLink.Visibility = Visibility.Visible;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is copied if no link has failed yet.
                if (_failedUrl != null)
                {
                    Clipboard.SetText(_failedUrl);
                    ErrorText.Text = "Enlace copiado.";
                }
            }
            catch (Exception)
            {
                // Setting the clipboard can throw while another process holds it, so the user is
                // asked to try again.
                ErrorText.Text = "El portapapeles está ocupado. Volvé a intentar.";
            }
        }
    }
}
