/*
 * Recovers access in two steps: it emails a six-digit code to the configured recovery address,
 * then verifies that code and creates a new administrator. On load it reads the recovery setting
 * and closes with false if the setting is missing, unverified or unreadable. Sending stores only a
 * BCrypt hash of the code, with a 15-minute expiry, then mails the plain code and switches from
 * pnlStep1 to pnlStep2. A 60-second resend limit is enforced twice: _ultimoEnvioUtc is checked on
 * every send, and a background countdown on btnReenviar is driven by _cooldownCts, which closing
 * the window cancels. After verification, AgregarUsuario is shown repeatedly until a new admin is
 * saved or the user cancels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class RecuperarPorEmailWindow : Window
    {
        /// <summary>
        /// Serves as both the minimum gap checked by EstaEnCooldown and the starting value of the
        /// button countdown.
        /// </summary>
        private const int ReenvioCooldownSegundos = 60;
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Holds the trimmed address set by OnLoadedAsync. It stays empty when loading failed, and
        /// BtnEnviar_Click then does nothing.
        /// </summary>
        private string _email = string.Empty;
        /// <summary>
        /// Stays null until the first email goes out. It is set only after a successful send, so a
        /// failed send starts no cooldown.
        /// </summary>
        private DateTime? _ultimoEnvioUtc;
        /// <summary>
        /// Replaced on each successful send after the previous one is cancelled, so only one
        /// countdown updates the button at a time.
        /// </summary>
        private CancellationTokenSource? _cooldownCts;

        public RecuperarPorEmailWindow()
        {
            InitializeComponent();
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            Loaded += async (_, _) => await OnLoadedAsync();
            // Toda salida de esta ventana debe abortar el cooldown.
            Closed += (_, _) => _cooldownCts?.Cancel();
        }

        private async Task OnLoadedAsync()
        {
            try
            {
                var info = await _dbHelper.ObtenerRecuperacionEmailAsync();
                // Any one of the three conditions (no info, not verified, blank address) ends the
                // flow with a message and a false result.
                if (info == null || !info.Verificado || string.IsNullOrWhiteSpace(info.Email))
                {
                    CustomMessageBox.Show(
                        "No hay un email de recuperación configurado en esta instalación.\n\n" +
                        "Podés usar tus códigos de recuperación, o configurarlo desde Usuarios cuando inicies sesión.",
                        "Sin email de recuperación", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogWindowHelper.CerrarConResultado(this, false);
                    return;
                }

                _email = info.Email.Trim();
                lblInfo.Text = $"Te enviaremos un código a {Enmascarar(_email)}.";
            }
            catch (Exception ex)
            {
                AppLog.Error("Recuperacion", "RecuperarPorEmailLoad",
                    "No se pudo leer la configuración de email de recuperación.", ex, "FALLA");
                CustomMessageBox.Show("No se pudo verificar el email de recuperación. Intentá más tarde.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogWindowHelper.CerrarConResultado(this, false);
            }
        }

        private static string Enmascarar(string email)
        {
            var at = email.IndexOf('@');
            if (at < 0) return "***";
            if (at <= 1) return email[0] + "***" + email[at..];
            // Deja visible aprox. el 30% inicial del usuario (mínimo 1, máximo at-1)
            // más su último carácter y el dominio.
            int maskedLength = Math.Max(1, (int)Math.Ceiling(at * 0.3));
            if (maskedLength >= at) maskedLength = at - 1;
            return email.Substring(0, maskedLength) + "***" + email[(at - 1)..];
        }


        /// <summary>
        /// An empty message hides the status line. The send handler uses that to clear old errors
        /// before it starts.
        /// </summary>
        private void MostrarEstado(string mensaje)
        {
            txtEstado.Text = mensaje;
            txtEstado.Visibility = string.IsNullOrWhiteSpace(mensaje) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Enviar codigo por email");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_email))
                return;

            // EstaEnCooldown writes the remaining wait itself, so this only returns.
            if (EstaEnCooldown())
                return;

            // btnEnviar comes back in the finally block, but btnReenviar is re-enabled only when a
            // countdown finishes.
            btnEnviar.IsEnabled = false;
            btnReenviar.IsEnabled = false;
            MostrarEstado(string.Empty);

            try
            {
                var otp = SecurityHelper.GenerarOtpNumerico(6);
                var hash = BCrypt.Net.BCrypt.HashPassword(otp);
                // The hash is saved before sending, with an expiry of 15 minutes from now in UTC.
                // A later failed email leaves this stored hash in place.
                await _dbHelper.GuardarOtpRecuperacionEmailAsync(_email, hash, DateTime.UtcNow.AddMinutes(15), false);

                // A failed send returns here without starting the cooldown, so the user can retry
                // immediately.
                if (!await BrevoEmailHelper.EnviarOtpAsync(_email, otp))
                {
                    MostrarEstado("No se pudo enviar el correo. Verificá tu conexión e intentá de nuevo.");
                    return;
                }

                _ultimoEnvioUtc = DateTime.UtcNow;
                IniciarCooldownReenviar();

                pnlStep1.Visibility = Visibility.Collapsed;
                pnlStep2.Visibility = Visibility.Visible;
                txtOtp.Focus();
            }
            catch (RecuperacionEmailReenvioLimiteException ex)
            {
                // The limit exception's own message is shown to the user unchanged.
                MostrarEstado(ex.Message);
            }
            catch (Exception ex)
            {
                AppLog.Error("Recuperacion", "RecuperarPorEmailEnvio",
                    "No se pudo enviar el codigo de recuperacion por email.", ex, "FALLA");
                MostrarEstado("No se pudo enviar el código. Revisá la conexión e intentá de nuevo.");
            }
            finally
            {
                btnEnviar.IsEnabled = true;
            }
        }

        private bool EstaEnCooldown()
        {
            // Returns false when nothing has been sent yet.
            if (_ultimoEnvioUtc is not { } t)
                return false;

            var segundos = (DateTime.UtcNow - t).TotalSeconds;
            if (segundos >= ReenvioCooldownSegundos)
                return false;

            // For example, 12.3 s elapsed rounds up to 13, so the message reads 47s.
            var restantes = ReenvioCooldownSegundos - (int)Math.Ceiling(segundos);
            MostrarEstado($"Esperá {restantes}s antes de reenviar otro código.");
            return true;
        }

        private void IniciarCooldownReenviar()
        {
            // Cancelling the previous source stops any countdown still running before a new one
            // starts.
            _cooldownCts?.Cancel();
            _cooldownCts = new CancellationTokenSource();
            var token = _cooldownCts.Token;

            btnReenviar.IsEnabled = false;
            var textoOriginal = btnReenviar.Content?.ToString() ?? "Reenviar código";

            // The loop runs off the UI thread, so every control access goes through
            // Dispatcher.Invoke. If the token is already cancelled, Task.Run never starts the
            // body.
            _ = Task.Run(async () =>
            {
                try
                {
                    for (var restante = ReenvioCooldownSegundos; restante > 0; restante--)
                    {
                        // The token is checked before each tick. A cancel during the one-second
                        // delay throws instead and is caught below.
                        if (token.IsCancellationRequested)
                            return;

                        // The lambda captures this per-tick copy of the loop value.
                        var segundos = restante;
                        Dispatcher.Invoke(() => btnReenviar.Content = $"{textoOriginal} ({segundos}s)");
                        await Task.Delay(1000, token);
                    }
                }
                catch (TaskCanceledException)
                {
                    // A cancelled countdown returns quietly and leaves the button disabled with
                    // its last suffixed text. A newer countdown or the closed window takes over
                    // from there.
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Reached only after all 60 ticks, about a minute later. It restores the captured
                // text and re-enables resending.
                Dispatcher.Invoke(() =>
                {
                    btnReenviar.Content = textoOriginal;
                    btnReenviar.IsEnabled = true;
                });
            }, token);
        }

        private async void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Verificar codigo de email");
            if (accionUnica.Skipped)
            {
                return;
            }

            var otp = txtOtp.Text.Trim();
            if (string.IsNullOrWhiteSpace(otp))
            {
                MostrarEstado("Ingresá el código que recibiste por email.");
                return;
            }

            btnVerificar.IsEnabled = false;
            try
            {
                // Only the entered code is passed. The helper decides whether it matches the
                // stored hash and is still within its expiry.
                var ok = await _dbHelper.VerificarOtpRecuperacionEmailAsync(otp);
                if (!ok)
                {
                    MostrarEstado("Código incorrecto o vencido. Revisá el correo o reenviá el código.");
                    return;
                }

                AppLog.Info("Recuperacion", "RecuperarPorEmailOk",
                    "OTP de recuperación verificado; se crea administrador nuevo.", "OK");

                // If the user cancels the new-admin form, the window stays open on step 2 and
                // Verificar becomes usable again.
                if (await CrearNuevoAdministradorAsync())
                    DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Recuperacion", "RecuperarPorEmailVerificar",
                    "No se pudo verificar el codigo o crear el administrador.", ex, "FALLA");
                MostrarEstado("No se pudo completar la recuperación. Revisá la conexión e intentá de nuevo.");
            }
            finally
            {
                btnVerificar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Abre la misma ventana que «Agregar» en Usuarios (bloqueada a Administrador) y guarda el usuario nuevo.
        /// </summary>
        private async Task<bool> CrearNuevoAdministradorAsync()
        {
            // A duplicate username reopens a fresh form. Any other exception leaves the loop and
            // reaches BtnVerificar_Click's catch. A cancelled dialog or a null NuevoUsuario
            // returns false.
            while (true)
            {
                var win = new AgregarUsuario("Administrador") { Owner = this };
                if (win.ShowDialog() != true || win.NuevoUsuario == null)
                    return false;

                try
                {
                    // The password hash is filled in before the user is saved.
                    win.NuevoUsuario.PasswordHash = SecurityHelper.HashPassword(win.PasswordIngresada);
                    await _dbHelper.AddUserAsync(win.NuevoUsuario);

                    CustomMessageBox.Show(
                        "Se creó un nuevo administrador. Ya podés iniciar sesión con esos datos.",
                        "Cuenta creada", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                catch (Exception ex) when (EsUsuarioDuplicado(ex))
                {
                    CustomMessageBox.Show(
                        "Ese nombre de usuario ya existe. Ingresá uno distinto.",
                        "Usuario existente", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private static bool EsUsuarioDuplicado(Exception ex)
        {
            // Walks the exception and each InnerException in turn, matching any type name that
            // contains "DuplicateUsername" in any letter case. The loop ends when the inner
            // exception is null.
            for (var current = ex; current != null; current = current.InnerException!)
            {
                if (current.GetType().Name.IndexOf("DuplicateUsername", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }
}
