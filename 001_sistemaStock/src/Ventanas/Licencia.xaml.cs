/*
 * Lets the user activate a full license. The key is rejected locally if it is empty or is a demo
 * key, and otherwise it is validated with activation through the running App. A re-entry flag and
 * the disabled button keep a second validation from starting while one is running. Only a
 * successful activation sets the dialog result to true.
 */
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ingreso de la licencia completa. La clave se activa contra el servidor de licencias; solo
    /// una clave aceptada cierra la ventana con resultado true. Una clave de demo no sirve acá.
    /// </summary>
    public partial class Licencia : Window
    {
        /// <summary>
        /// Trimmed, with null stored as empty, so the demo comparison works on normalized text.
        /// </summary>
        private readonly string _demoKey;
        /// <summary>
        /// When true, the success message box is skipped and the dialog just closes.
        /// </summary>
        private readonly bool _silenciarConfirmacion;
        private bool _validando;

        public Licencia(string demoKey, bool silenciarConfirmacion = false)
        {
            InitializeComponent();
            _demoKey = demoKey?.Trim() ?? string.Empty;
            _silenciarConfirmacion = silenciarConfirmacion;
            Loaded += (_, _) => TxtClave.Focus();
        }

        private async void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            if (_validando)
            {
                return;
            }

            var clave = (TxtClave.Text ?? string.Empty).Trim();
            if (clave.Length == 0)
            {
                MostrarError("Ingresá tu licencia completa.");
                return;
            }

            // Rejects the exact demo key given to the window, ignoring case, and any key the demo
            // policy recognizes.
            if (string.Equals(clave, _demoKey, StringComparison.OrdinalIgnoreCase) || DemoAvisosPolicy.EsClaveDemo(clave))
            {
                MostrarError("Esa es una clave de demo. Para activar PRIRATO necesitás la licencia completa.");
                return;
            }

            // Without the running App there is nothing to validate against, so the click does
            // nothing.
            if (Application.Current is not App app)
            {
                return;
            }

            _validando = true;
            BtnActivar.IsEnabled = false;
            TxtError.Visibility = Visibility.Collapsed;
            try
            {
                // activate: true asks App to activate the key, not just check it; a false result
                // leaves the window open for another try.
                if (!await app.ValidateFullKeyAsync(clave, activate: true))
                {
                    MostrarError("No se pudo activar la licencia. Revisá la clave e intentá de nuevo.");
                    return;
                }

                AppLog.Info("Licencia", "ActivarLicenciaCompleta", "Licencia completa activada desde la ventana de licencia.", "OK");
                if (!_silenciarConfirmacion)
                {
                    CustomMessageBox.Show("La licencia quedó activada.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Setting DialogResult closes the dialog with a successful result.
                DialogResult = true;
            }
            finally
            {
                // Runs after success, rejection or an exception, so the button and flag are always
                // restored.
                _validando = false;
                BtnActivar.IsEnabled = true;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void MostrarError(string mensaje)
        {
            TxtError.Text = mensaje;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}
