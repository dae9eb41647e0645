/*
 * Sets up a verified recovery email in two steps. If a verified address already exists, it is
 * shown masked with an option to change it; otherwise step one sends a one-time code to the typed
 * address, and step two confirms it through the database helper. The code is hashed with BCrypt
 * and stored as pending with a 15-minute expiry before the email goes out. Each button handler
 * runs under ButtonActionGuard and disables its button until the call finishes. The window closes
 * with a true result only after a successful confirmation.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarEmailRecuperacionWindow : Window
    {
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Holds the address the code was last sent to. It is set only after a successful send, so
        /// resend and confirm use that address even if the text box changes later.
        /// </summary>
        private string _email = string.Empty;

        public ConfigurarEmailRecuperacionWindow()
        {
            InitializeComponent();
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            // Initialization runs once the window has loaded, so the panels it toggles already
            // exist.
            Loaded += async (_, _) => await InicializarAsync();
        }

        private async Task InicializarAsync()
        {
            try
            {
                var info = await _dbHelper.ObtenerRecuperacionEmailAsync();
                // Only a verified, non-blank email shows the current panel. Anything else,
                // including a failed query, falls through to step one.
                if (info != null && info.Verificado && !string.IsNullOrWhiteSpace(info.Email))
                {
                    lblEmailActual.Text = Enmascarar(info.Email.Trim());
                    pnlActual.Visibility = Visibility.Visible;
                    pnlStep1.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch
            {
                // Si no se puede consultar, seguimos con el asistente normal.
            }

            pnlActual.Visibility = Visibility.Collapsed;
            pnlStep1.Visibility = Visibility.Visible;
            txtEmail.Focus();
        }

        private void BtnCambiar_Click(object sender, RoutedEventArgs e)
        {
            // Reconfigura el email conservando el preguardado: ocultamos el panel y dejamos al
            // usuario escribir uno nuevo (reemplaza al anterior al enviar y verificar el código).
            pnlActual.Visibility = Visibility.Collapsed;
            pnlStep1.Visibility = Visibility.Visible;
            MostrarEstado(string.Empty);
            txtEmail.Focus();
        }

        // Muestra parcialmente el email (j***@gmail.com) para no exponerlo completo.
        private static string Enmascarar(string email)
        {
            var at = email.IndexOf('@');
            if (at < 0)
                return "***";
            if (at <= 1)
                return email[0] + "***" + email.Substring(at);
            var visible = Math.Max(1, (int)Math.Ceiling((double)at * 0.3));
            if (visible >= at)
                visible = at - 1;
            return email.Substring(0, visible) + "***" + email[at - 1] + email.Substring(at);
        }

        private void MostrarEstado(string mensaje)
        {
            txtEstado.Text = mensaje;
            txtEstado.Visibility = string.IsNullOrWhiteSpace(mensaje) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static bool EmailValido(string email)
        {
            try
            {
                _ = new MailAddress(email);
                // MailAddress also accepts addresses without a dot, so the extra check requires
                // both an at sign and a dot.
                return email.Contains('@') && email.Contains('.');
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> GenerarYEnviarAsync(string email)
        {
            // Only the hash is stored, and the plain code goes only into the email. The pending
            // record is written before sending, so a failed send still leaves it stored.
            var codigo = SecurityHelper.GenerarOtpNumerico();
            var hash = BCrypt.Net.BCrypt.HashPassword(codigo);
            await _dbHelper.GuardarOtpEmailPendienteAsync(email, hash, DateTime.UtcNow.AddMinutes(15));
            return await BrevoEmailHelper.EnviarOtpAsync(email, codigo);
        }

        /// <summary>
        /// El backend rechaza el reenvío antes de cumplirse el enfriamiento: se muestra su
        /// aviso tal cual en vez de un mensaje genérico de "error de envío".
        /// </summary>
        private void MostrarErrorDeEnvio(Exception ex, string accion)
        {
            // Any other exception is logged and turned into a generic message built from accion.
            if (ex is RecuperacionEmailReenvioLimiteException espera)
            {
                MostrarEstado(espera.Message);
                return;
            }

            AppLog.Error(
                "Recuperacion", "EmailRecuperacionEnvio",
                $"No se pudo {accion} el codigo del email de recuperacion.", ex);
            MostrarEstado($"No se pudo {accion} el código. Revisá la conexión e intentá de nuevo.");
        }

        private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Enviar codigo de recuperacion");
            // When the guard reports Skipped, the click is ignored.
            if (accionUnica.Skipped)
                return;

            var email = txtEmail.Text.Trim();
            if (!EmailValido(email))
            {
                MostrarEstado("Ingresá un correo electrónico válido.");
                txtEmail.Focus();
                return;
            }

            btnEnviar.IsEnabled = false;
            MostrarEstado(string.Empty);
            try
            {
                var enviado = await GenerarYEnviarAsync(email);
                // A false result means the email was not sent, and the window stays on step one.
                if (!enviado)
                {
                    MostrarEstado("No se pudo enviar el correo. Verificá tu conexión e intentá de nuevo.");
                    return;
                }

                // The state moves to step two only after a successful send.
                _email = email;
                lblDestino.Text = "Ingresá el código de 6 dígitos que enviamos a " + email + ".";
                pnlStep1.Visibility = Visibility.Collapsed;
                pnlStep2.Visibility = Visibility.Visible;
                MostrarEstado(string.Empty);
                txtOtp.Focus();
            }
            catch (Exception ex)
            {
                MostrarErrorDeEnvio(ex, "enviar");
            }
            finally
            {
                btnEnviar.IsEnabled = true;
            }
        }

        private async void BtnReenviar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Reenviar codigo de recuperacion");
            if (accionUnica.Skipped)
                return;

            // No send has succeeded yet, so there is no address to resend to.
            if (string.IsNullOrWhiteSpace(_email))
                return;

            btnReenviar.IsEnabled = false;
            try
            {
                var enviado = await GenerarYEnviarAsync(_email);
                MostrarEstado(enviado ? "Te reenviamos un nuevo código." : "No se pudo reenviar el correo.");
            }
            catch (Exception ex)
            {
                MostrarErrorDeEnvio(ex, "reenviar");
            }
            finally
            {
                btnReenviar.IsEnabled = true;
            }
        }

        private async void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Confirmar codigo de email");
            if (accionUnica.Skipped)
                return;

            var codigo = txtOtp.Text.Trim();
            if (string.IsNullOrWhiteSpace(codigo))
            {
                MostrarEstado("Ingresá el código que recibiste por email.");
                return;
            }

            btnConfirmar.IsEnabled = false;
            try
            {
                // Verification uses the address that received the code, not the current text box.
                var ok = await _dbHelper.ConfirmarEmailRecuperacionAsync(codigo, _email);
                if (!ok)
                {
                    MostrarEstado("Código incorrecto o vencido. Revisá el correo o reenviá el código.");
                    return;
                }

                AppLog.Info(
                    "Recuperacion",
                    "EmailVerificado",
                    "Email de recuperación verificado.",
                    resultado: "OK");
                CustomMessageBox.Show(
                    "El email de recuperación quedó configurado correctamente.",
                    "Listo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // The window closes only on success. Wrong or expired codes and errors keep it
                // open for another try.
                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Recuperacion", "EmailRecuperacionConfirmar",
                    "No se pudo confirmar el email de recuperacion.", ex);
                MostrarEstado("No se pudo confirmar el código. Revisá la conexión e intentá de nuevo.");
            }
            finally
            {
                btnConfirmar.IsEnabled = true;
            }
        }
    }
}
