/*
 * Runs password recovery for the user id it is given, by either a one-time recovery code or an
 * email route. On load it reads the email recovery setting and shows the email panel only if the
 * setting is verified and has an address. The code route first consumes the code and then opens
 * CambiarContraseña. If the user accepts, the hash of the new password is stored. If anything
 * throws before that save succeeds, the consumed code is handed back through DevolverCodigoAsync
 * so it can be used again. The email route hands off to RecuperarPorEmailWindow and sets
 * SeCreoNuevoAdmin when that dialog returns true.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class RecuperarContrasenaWindow : Window
    {
        private readonly IDatabaseHelper _dbHelper;
        private readonly int _userId;
        private readonly ConnectionMonitor? _connectionMonitor;

        /// <summary>True cuando la recuperación vía email logró crear un admin nuevo.</summary>
        public bool SeCreoNuevoAdmin { get; private set; }

        public RecuperarContrasenaWindow(int userId)
        {
            InitializeComponent();
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            _userId = userId;
            txtCode.Focus();
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);
            // The email check runs once the window is loaded, not in the constructor, and it
            // catches its own exceptions, so this async handler does not throw.
            Loaded += async (_, _) => await MostrarOpcionEmailSiCorrespondeAsync();
        }

        /// <summary>
        /// Muestra el acceso por email solo si hay configuración válida.
        /// </summary>
        private async Task MostrarOpcionEmailSiCorrespondeAsync()
        {
            try
            {
                var info = await _dbHelper.ObtenerRecuperacionEmailAsync();
                // A null info makes the comparison false. This method only ever makes the panel
                // visible and otherwise leaves it as it is.
                if (info?.Verificado == true && !string.IsNullOrWhiteSpace(info.Email))
                    pnlEmailOption.Visibility = Visibility.Visible;
            }
            catch
            {
                // Sin opción por email si hay error de conexión o esquema; los códigos siguen funcionando.
            }
        }

        private async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // When the guard reports Skipped the click is ignored. The using scope lasts until the
            // method ends, including across the awaits below.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Validar codigo de recuperacion");
            if (accionUnica.Skipped)
            {
                return;
            }

            string code = txtCode.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                CustomMessageBox.Show("Ingrese un código.", "Código requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both are declared outside the try so the catch can decide whether the consumed code
            // should be returned.
            CodigoRecuperacionConsumido? codigoConsumido = null;
            var contrasenaGuardada = false;
            try
            {
                // A null result means the code was not accepted. A non-null result is the token
                // needed later to give the code back.
                codigoConsumido = await _dbHelper.ConsumirCodigoRecuperacionAsync(_userId, code);
                if (codigoConsumido == null)
                {
                    CustomMessageBox.Show("Código inválido.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var cambiarWindow = new CambiarContraseña { Owner = this };
                if (cambiarWindow.ShowDialog() == true)
                {
                    var hash = SecurityHelper.HashPassword(cambiarWindow.NuevaPassword);
                    await _dbHelper.UpdateUserPasswordAsync(_userId, hash);
                    // This is set as soon as the update succeeds. If the message box or close
                    // below throws, the catch then leaves the code consumed, because the password
                    // has already changed.
                    contrasenaGuardada = true;
                    CustomMessageBox.Show("Contraseña actualizada.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogWindowHelper.CerrarConResultado(this, true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "RecuperarClaveCodigo", "Fallo la recuperacion por codigo.", ex,
                    "FALLA", null, "Usuario", _userId.ToString());
                // The && short-circuits, so once the password is saved no return is attempted. The
                // message says the code is still valid only when the return actually succeeded.
                var devolucionExitosa = !contrasenaGuardada && await DevolverCodigoAsync(codigoConsumido);
                CustomMessageBox.Show(
                    devolucionExitosa
                        ? "No se pudo completar la recuperación. Revisá la conexión e intentá de nuevo: el código sigue siendo válido."
                        : "No se pudo completar la recuperación. Revisá la conexión e intentá de nuevo.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns false when no code was consumed, when the helper declines, or when the helper
        /// throws. It never throws itself, so the caller's catch always reaches its message.
        /// </summary>
        private async Task<bool> DevolverCodigoAsync(CodigoRecuperacionConsumido? codigoConsumido)
        {
            if (codigoConsumido == null)
            {
                return false;
            }

            try
            {
                var devuelto = await _dbHelper.DevolverCodigoRecuperacionAsync(codigoConsumido);
                // Logs OK or OMITIDO according to the helper's answer.
                AppLog.Info("Seguridad", "RecuperarClaveCodigo",
                    "Se devolvio el codigo de recuperacion porque no se pudo guardar la contrasena.",
                    devuelto ? "OK" : "OMITIDO", null, "Usuario", _userId.ToString());
                return devuelto;
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "RecuperarClaveCodigo",
                    "No se pudo devolver el codigo de recuperacion.", ex,
                    "FALLA", null, "Usuario", _userId.ToString());
                return false;
            }
        }

        private void RecuperarEmail_Click(object sender, RoutedEventArgs e)
        {
            var win = new RecuperarPorEmailWindow { Owner = this };
            if (win.ShowDialog() != true)
                return;

            // This is set before DialogResult so the caller can read it as soon as ShowDialog
            // returns true.
            SeCreoNuevoAdmin = true;
            DialogResult = true;
        }
    }
}
