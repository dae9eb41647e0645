/*
 * Login window code-behind that loads the user list into a horizontally scrolling list, lets the
 * operator pick a user and type a password, and checks it with SecurityHelper.VerifyPassword
 * before closing with a true result and exposing AuthenticatedUser. Selecting a user starts a
 * cancellable background warm-up: database setup, plus a permission preload for
 * non-administrators. Its token source lives in one field and is replaced on each new selection.
 * The carousel arrows depend on a ScrollViewer found lazily inside the list.
 * ActualizarUsuariosCarouselState recomputes the arrows after loads, resizes, scrolls and
 * animations. After a successful login the last-login write runs fire-and-forget unless the cloud
 * runtime is offline, and the username is saved for preselection next time.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using sistemaStock.Helpers; // <<<--- USING AGREGADO
using sistemaStock.Models;
using sistemaStock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor; every user load, warm-up, login and recovery call in
        /// this window goes through it.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        //  MONITOR AGREGADO
        private readonly sistemaStock.Helpers.ConnectionMonitor _connectionMonitor;
        /// <summary>
        /// Inner ScrollViewer of lstUsuarios, cached after AsegurarUsuariosScrollViewer first finds
        /// it; null until the list's template has produced one.
        /// </summary>
        private ScrollViewer? _usuariosScrollViewer;
        /// <summary>
        /// Prevents subscribing ScrollChanged twice, and lets the Closed handler unsubscribe
        /// exactly once.
        /// </summary>
        private bool _usuariosScrollViewerHooked;
        /// <summary>
        /// Token source of the warm-up currently running, if any; replaced on each selection, and
        /// cancelled and disposed by CancelSelectedUserWarmup.
        /// </summary>
        private CancellationTokenSource? _selectedUserWarmupCts;
        /// <summary>
        /// Set only after a password check passes, so the Closed handler leaves that user's warm-up
        /// running instead of cancelling it.
        /// </summary>
        private bool _loginSucceeded;
        /// <summary>
        /// Assigned only on a successful login; read by the caller after the window closes with a
        /// true result.
        /// </summary>
        public User? AuthenticatedUser { get; private set; }

        // Constructor sin parámetros
        public LoginWindow()
        {
            InitializeComponent();
            sistemaStock.Helpers.WindowChromeHelper.ApplySafeGlassFrame(this, new Thickness(1));

            // Obtener IDatabaseHelper desde App.ServiceProvider
            try
            {
                // GetRequiredService throws when the service is missing; the catch reports the
                // error, requests shutdown and then rethrows, so no window without a database
                // helper is ever returned.
                _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            }
            catch (Exception ex)
            {
                 ErrorReportHelper.ShowError(ex, "Error crítico inicializando login. La aplicación se cerrará.", "Error Fatal", true); // <<<--- USA ErrorReportHelper
                 Application.Current.Shutdown(-1);
                 throw new InvalidOperationException("No se pudo inicializar IDatabaseHelper en LoginWindow.", ex);
            }
            // BindToWindow runs only when a monitor is registered in the container.
            _connectionMonitor = App.ServiceProvider.GetService<sistemaStock.Helpers.ConnectionMonitor>()!;
            _connectionMonitor?.BindToWindow(this);

            // Version.ToString yields all four version parts after the "v" prefix.
            VersionTextBlock.Text = $"v{Assembly.GetExecutingAssembly().GetName().Version}";

            // PreviewKeyDown tunnels from the window down, so Escape closes with a false result no
            // matter which control has focus.
            this.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) CloseWindow(false); };

            // Se reemplaza Loaded con async void por un manejador que llama a un método async Task
            this.Loaded += async (_, _) => await CargarUsuariosAsync();

            // Detaches the scroll handler so the ScrollViewer stops calling into a closed window.
            // The warm-up is cancelled only when login did not succeed.
            this.Closed += (_, _) =>
            {
                if (_usuariosScrollViewer != null && _usuariosScrollViewerHooked)
                {
                    _usuariosScrollViewer.ScrollChanged -= UsuariosScrollViewer_ScrollChanged;
                    _usuariosScrollViewerHooked = false;
                }
                if (!_loginSucceeded)
                    CancelSelectedUserWarmup();
            };
            // Evaluated once at construction; the indicator is not refreshed while the window is
            // open.
            UpdateDbModeIndicator();
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a User.
        /// </summary>
        private string? SelectedUsername => (lstUsuarios.SelectedItem as User)?.Username;

        /// <summary>
        /// Binds the users sorted case-insensitively by Username. An empty list triggers App's
        /// initial admin setup; if setup is accepted the method calls itself to reload. Otherwise
        /// it shows a message and disables the login button. Recovery also calls it again after a
        /// new administrator is created.
        /// </summary>
        private async Task CargarUsuariosAsync()
        {
            try
            {
                // Ordinal case-insensitive ordering, e.g. "ana", "Bruno", "carla" stay in that
                // order instead of capitals sorting first.
                var users = (await _dbHelper.GetAllUsersAsync()).OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToList(); // <<<--- await agregado
                lstUsuarios.ItemsSource = users;

                if (users.Count == 0)
                {
                    // Sin usuarios válidos: el alta inicial de admin aplica tanto al caso
                    // "primera vez" (tablas vacías) como a sesiones antiguas que dejaron
                    // residuos sin ningún Administrador activo.
                    bool aceptado = false;
                    if (Application.Current is App appActual)
                    {
                        aceptado = await appActual.EnsureInitialAdminSetupAsync(_dbHelper, useGlobalUserCount: false);
                    }

                    if (aceptado)
                    {
                        await CargarUsuariosAsync();
                        return;
                    }

                    txtSinUsuarios.Text = "No se encontraron usuarios.";
                    txtSinUsuarios.Visibility = Visibility.Visible;
                    btnIngresar.IsEnabled = false;
                }
                else
                {
                    User? aPreseleccionar = null;

                    // A single user is always preselected. With several, the saved last user is
                    // trimmed and matched case-insensitively; no match or an empty setting leaves
                    // nothing selected.
                    if (users.Count == 1)
                    {
                        aPreseleccionar = users[0];
                    }
                    else
                    {
                        var ultimo = (Settings.Default.LastLoggedUser ?? string.Empty).Trim();
                        if (!string.IsNullOrEmpty(ultimo))
                            aPreseleccionar = users.FirstOrDefault(u => string.Equals(u.Username, ultimo, StringComparison.OrdinalIgnoreCase));
                    }

                    if (aPreseleccionar != null)
                    {
                        lstUsuarios.SelectedItem = aPreseleccionar;
                        // Deferred to Loaded priority so the list has generated its item
                        // containers before ScrollIntoView and the arrow update run.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            lstUsuarios.ScrollIntoView(aPreseleccionar);
                            ActualizarUsuariosCarouselState();
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                        // A user is already chosen, so the caret goes straight to the password.
                        pwdPassword.Focus();
                    }

                    // Refreshes the arrows after layout even when nothing was preselected.
                    Dispatcher.BeginInvoke(new Action(ActualizarUsuariosCarouselState), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including one thrown by the admin setup, leaves the window
                // usable only for closing, since login is disabled.
                AppLog.Error("Seguridad", "LoginCargarUsuarios",
                    "No se pudieron cargar los usuarios para el login.", ex, "FALLA");
                txtSinUsuarios.Text = "No se pudieron cargar los usuarios. Verifique la conexión e intente nuevamente.";
                txtSinUsuarios.Visibility = Visibility.Visible;
                btnIngresar.IsEnabled = false;
            }
        }

        /// <summary>
        /// Each new selection restarts the warm-up for that user; clearing the selection just
        /// cancels it.
        /// </summary>
        private void LstUsuarios_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (lstUsuarios.SelectedItem is User selectedUser)
            {
                // Cuando el usuario actúa, el mensaje de "ningún usuario seleccionado" deja de tener sentido
                txtSeleccioneUsuario.Visibility = Visibility.Collapsed;
                pwdPassword.Focus();
                StartSelectedUserWarmup(selectedUser);
                // Background priority lets the selection render before the list scrolls it into
                // view.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    lstUsuarios.ScrollIntoView(lstUsuarios.SelectedItem);
                    ActualizarUsuariosCarouselState();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                CancelSelectedUserWarmup();
            }
        }

        /// <summary>
        /// Cancelling first keeps at most one warm-up token live. The task is discarded because
        /// WarmUpSelectedUserAsync logs its own failures and never throws.
        /// </summary>
        private void StartSelectedUserWarmup(User user)
        {
            CancelSelectedUserWarmup();
            var cts = new CancellationTokenSource();
            _selectedUserWarmupCts = cts;
            _ = WarmUpSelectedUserAsync(user, cts.Token);
        }

        /// <summary>
        /// Cancel then Dispose, then clear the field; the null-conditional calls make repeated
        /// calls harmless.
        /// </summary>
        private void CancelSelectedUserWarmup()
        {
            _selectedUserWarmupCts?.Cancel();
            _selectedUserWarmupCts?.Dispose();
            _selectedUserWarmupCts = null;
        }

        /// <summary>
        /// Task.Delay(1) with ConfigureAwait(false) moves the rest off the UI thread and lets a
        /// quick reselection cancel before any database work starts.
        /// </summary>
        private async Task WarmUpSelectedUserAsync(User user, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                var sw = Stopwatch.StartNew();
                await _dbHelper.EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                // Administrators skip the permission preload; only non-administrators go through
                // PermissionService.WarmUpUserAsync.
                var esAdministrador = user.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase);
                if (!esAdministrador)
                {
                    var permissionService = App.ServiceProvider?.GetService<PermissionService>();
                    if (permissionService != null)
                        await permissionService.WarmUpUserAsync(user, cancellationToken).ConfigureAwait(false);
                }

                // Rechecked after the awaits so a warm-up cancelled mid-way logs nothing as
                // finished.
                cancellationToken.ThrowIfCancellationRequested();
                sw.Stop();
                AppLog.Info("Seguridad", "LoginWarmup",
                    "Precalentamiento del usuario seleccionado terminado.", "OK",
                    entidad: "Usuario", entidadId: user.Id.ToString(), duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Role"] = esAdministrador ? "Administrador" : "Empleado"
                    });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // El usuario siguió navegando; este precalentamiento ya no aplica.
            }
            catch (Exception ex)
            {
                // Any other error is only a warning; the login path re-reads the user itself and
                // does not depend on this work.
                AppLog.Advertencia("Seguridad", "LoginWarmup",
                    "No se pudo precalentar el usuario seleccionado; el login continuará normalmente.", "OMITIDO",
                    entidad: "Usuario", entidadId: user.Id.ToString(), extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }
        }

        /// <summary>
        /// Loaded priority waits until the list's template exists, so the ScrollViewer can be
        /// found.
        /// </summary>
        private void LstUsuarios_Loaded(object sender, RoutedEventArgs e)
            => Dispatcher.BeginInvoke(new Action(ActualizarUsuariosCarouselState), System.Windows.Threading.DispatcherPriority.Loaded);

        private void LstUsuarios_SizeChanged(object sender, SizeChangedEventArgs e)
            => ActualizarUsuariosCarouselState();

        private void UsuariosScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
            => ActualizarUsuariosCarouselState();

        private void UsuariosIzquierda_Click(object sender, RoutedEventArgs e)
            => MoverUsuariosCarousel(-1);

        private void UsuariosDerecha_Click(object sender, RoutedEventArgs e)
            => MoverUsuariosCarousel(1);

        /// <summary>
        /// Scrolls by 80% of the viewport but at least 160 units, clamped to [0, ScrollableWidth].
        /// Example: viewport 500, offset 100, scrollable 300: right gives step 400 and target
        /// min(500, 300) = 300; left gives max(0, -300) = 0. A move under 0.5 only refreshes the
        /// arrows.
        /// </summary>
        private void MoverUsuariosCarousel(int direccion)
        {
            if (!AsegurarUsuariosScrollViewer() || _usuariosScrollViewer == null)
                return;

            var viewportWidth = _usuariosScrollViewer.ViewportWidth;
            var paso = Math.Max(160, viewportWidth * 0.8);
            var desde = _usuariosScrollViewer.HorizontalOffset;
            var hasta = Math.Max(0, Math.Min(desde + (direccion < 0 ? -paso : paso), _usuariosScrollViewer.ScrollableWidth));
            if (Math.Abs(desde - hasta) < 0.5)
            {
                ActualizarUsuariosCarouselState();
                return;
            }

            // Seeds the helper's offset property with the current position so the 280 ms ease-out
            // animation starts from where the view is.
            ScrollViewerHelper.SetHorizontalOffset(_usuariosScrollViewer, desde);
            var animacion = new DoubleAnimation
            {
                From = desde,
                To = hasta,
                Duration = TimeSpan.FromMilliseconds(280),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            _usuariosScrollViewer.BeginAnimation(ScrollViewerHelper.HorizontalOffsetProperty, animacion);
            // Updates the arrows right away; ScrollChanged refreshes them again whenever the
            // viewer's offset changes.
            ActualizarUsuariosCarouselState();
        }

        /// <summary>
        /// Finds and hooks the ScrollViewer lazily, once. Returns false while the list has no
        /// ScrollViewer yet, e.g. before it loads, so callers just hide or skip the arrows.
        /// </summary>
        private bool AsegurarUsuariosScrollViewer()
        {
            _usuariosScrollViewer ??= FindVisualChild<ScrollViewer>(lstUsuarios);
            if (_usuariosScrollViewer != null && !_usuariosScrollViewerHooked)
            {
                _usuariosScrollViewer.ScrollChanged += UsuariosScrollViewer_ScrollChanged;
                _usuariosScrollViewerHooked = true;
            }
            return _usuariosScrollViewer != null;
        }

        /// <summary>
        /// Arrows show only when content overflows, and each is enabled only if there is room to
        /// move that way. The 0.5 tolerance absorbs fractional layout. Example: scrollable 300 at
        /// offset 0 enables only the right arrow; at 299.6 the right arrow is disabled.
        /// </summary>
        private void ActualizarUsuariosCarouselState()
        {
            if (!AsegurarUsuariosScrollViewer() || _usuariosScrollViewer == null)
            {
                btnUsuariosIzquierda.Visibility = Visibility.Collapsed;
                btnUsuariosDerecha.Visibility = Visibility.Collapsed;
                return;
            }

            var hayOverflow = _usuariosScrollViewer.ScrollableWidth > 0.5;
            btnUsuariosIzquierda.Visibility = hayOverflow ? Visibility.Visible : Visibility.Collapsed;
            btnUsuariosDerecha.Visibility = hayOverflow ? Visibility.Visible : Visibility.Collapsed;
            btnUsuariosIzquierda.IsEnabled = hayOverflow && _usuariosScrollViewer.HorizontalOffset > 0.5;
            btnUsuariosDerecha.IsEnabled = hayOverflow && _usuariosScrollViewer.HorizontalOffset < _usuariosScrollViewer.ScrollableWidth - 0.5;
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order, or null when the subtree
        /// has none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                    return typed;
                var nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        // Bloquea el campo de contraseña mientras no haya un usuario seleccionado,
        // para que la intención del operador sea clara: primero elegir, después ingresar.
        private bool BloquearSiSinUsuario()
        {
            // No block when a user is selected or the list is empty, so an empty list never shows
            // the "select a user" hint.
            if (lstUsuarios.SelectedItem != null || lstUsuarios.Items.Count == 0)
                return false;

            txtSeleccioneUsuario.Visibility = Visibility.Visible;
            return true;
        }

        /// <summary>
        /// Marking the event handled swallows the click, so the box cannot be focused by mouse
        /// without a selection.
        /// </summary>
        private void PwdPassword_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (BloquearSiSinUsuario())
                e.Handled = true;
        }

        /// <summary>
        /// Handling PreviewGotKeyboardFocus cancels the focus change, which also covers Tab
        /// navigation into the box.
        /// </summary>
        private void PwdPassword_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (BloquearSiSinUsuario())
                e.Handled = true;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A maximize, e.g. from a title-bar double-click or a system shortcut, is turned back into
        /// Normal, keeping the window at its fixed size.
        /// </summary>
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
        }

        /// <summary>
        /// True only when AppMode equals "Nube" ignoring case.
        /// </summary>
        private static bool IsCloudMode => string.Equals(
            Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tipo de servidor a mostrar: MySql (Red / Nube) o SQLite (Local).
        /// </summary>
        private static string? GetDbModeLabel()
        {
            // "SQLite" maps to Local; "MySql" maps to Nube or Red depending on AppMode. Any other
            // value, including empty, yields null and the indicator stays hidden.
            var engine = (Settings.Default.DbEngine ?? string.Empty).Trim();
            if (engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
                return "Local";

            if (!engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
                return null;

            return IsCloudMode ? "Nube" : "Red";
        }

        private void UpdateDbModeIndicator()
        {
            // Guard for the named element being unavailable.
            if (DbModeTextBlock == null)
                return;

            var label = GetDbModeLabel();
            if (string.IsNullOrWhiteSpace(label))
            {
                DbModeTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            DbModeTextBlock.Text = label;
            DbModeTextBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Validates the selection and password before any database call. Both an unknown user and
        /// a wrong password get the same "incorrect password" message. Exceptions after validation
        /// are caught here, which this async void handler needs to keep them from reaching the
        /// dispatcher.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string? username = SelectedUsername;
            string password = pwdPassword.Password;

            if (string.IsNullOrWhiteSpace(username))
            {
                CustomMessageBox.Show("Seleccione un usuario.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                CustomMessageBox.Show("Ingrese la contraseña.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                pwdPassword.Focus();
                return;
            }

            AppLog.Info("Seguridad", "LoginIntento", $"Intento de login para '{username}'.");
            try
            {
                User? userFromDb = await _dbHelper.GetUserByUsernameAsync(username); // <<<--- await agregado

                // <<<--- Usa SecurityHelper
                if (userFromDb != null && SecurityHelper.VerifyPassword(password, userFromDb.PasswordHash))
                {
                    AuthenticatedUser = userFromDb;
                    _loginSucceeded = true;

                    // The last-login write is skipped while the cloud runtime is enabled and
                    // either disconnected or not in Online mode. Otherwise it runs without being
                    // awaited, so a slow server cannot delay closing the window.
                    var cloudRuntime = App.ServiceProvider?.GetService<CloudOfflineRuntimeService>();
                    if (cloudRuntime?.Enabled == true &&
                        (!cloudRuntime.IsConnected || cloudRuntime.Snapshot.Mode != CloudOfflineMode.Online))
                    {
                        AppLog.Info("Seguridad", "UpdateLastLoginDiferido",
                            "Se omite LastLoginDesktop mientras la nube está offline.",
                            "OMITIDO", entidad: "Usuario", entidadId: userFromDb.Id.ToString());
                    }
                    else
                    {
                        _ = UpdateLastLoginInBackgroundAsync(userFromDb.Id);
                    }

                    // Saved and persisted so the next CargarUsuariosAsync can preselect this user.
                    Settings.Default.LastLoggedUser = userFromDb.Username;

                    UserSettingsSaveHelper.TrySaveFromCaller();

                    AppLog.Info("Seguridad", "LoginExitoso", $"Login exitoso para '{username}'.", "OK");
                    // A true result signals the caller to read AuthenticatedUser.
                    CloseWindow(true);
                }
                else
                {
                    // Clearing and refocusing lets the operator retype without touching the mouse.
                    CustomMessageBox.Show("Contraseña incorrecta.", "Error de Acceso", MessageBoxButton.OK, MessageBoxImage.Error);
                    AppLog.Advertencia("Seguridad", "LoginFallido", $"Login fallido para '{username}'.", "FALLA");
                    pwdPassword.Clear();
                    pwdPassword.Focus();
                }
            }
            catch (Exception ex)
            {
                 AppLog.Error("Seguridad", "LoginError", $"Error inesperado en login para '{username}'.", ex, "FALLA");
                 ErrorReportHelper.ShowError(ex, "Error durante el inicio de sesión:", "Error", true); // <<<--- USA ErrorReportHelper
            }
        }

        /// <summary>
        /// Bounded by an 8-second timeout. Cancellation and connectivity errors are logged as
        /// deferred warnings and anything else as an error, and nothing propagates, since the
        /// caller discards this task.
        /// </summary>
        private async Task UpdateLastLoginInBackgroundAsync(int userId)
        {
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                AppLog.Info("Seguridad", "UpdateLastLogin",
                    "Actualizando LastLoginDesktop.", entidad: "Usuario", entidadId: userId.ToString());
                await _dbHelper.UpdateUserLastLoginAsync(userId, "desktop", timeoutCts.Token);
                AppLog.Info("Seguridad", "UpdateLastLogin",
                    "LastLoginDesktop actualizado.", "OK", entidad: "Usuario", entidadId: userId.ToString());
            }
            catch (Exception ex) when (ex is OperationCanceledException || ErrorReportHelper.IsClientConnectivityError(ex))
            {
                AppLog.Advertencia("Seguridad", "UpdateLastLoginDiferido",
                    "No se pudo actualizar LastLoginDesktop rapidamente; el login continúa normalmente.",
                    "OMITIDO", entidad: "Usuario", entidadId: userId.ToString());
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "UpdateLastLogin",
                    "Fallo al actualizar LastLoginDesktop.", ex, "FALLA", entidad: "Usuario", entidadId: userId.ToString());
            }
        }

        /// <summary>
        /// Recuperación de contraseña: solo un administrador puede recuperar sus credenciales
        /// desde el login; los empleados deben pedir el cambio a su administrador.
        /// </summary>
        private async void RecuperarButton_Click(object sender, RoutedEventArgs e)
        {
            // The whole flow is wrapped so any database or dialog failure ends in a generic
            // message rather than an unhandled exception from this async void handler.
            try
            {
                var username = SelectedUsername;
                if (string.IsNullOrEmpty(username))
                {
                    CustomMessageBox.Show("Seleccione el usuario a recuperar antes de continuar.",
                        "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                AppLog.Info("Seguridad", "RecuperarClave", $"Solicitud de recuperacion para '{username}'.");

                var userFromDb = await _dbHelper.GetUserByUsernameAsync(username);
                if (userFromDb == null)
                {
                    CustomMessageBox.Show($"Usuario '{username}' no encontrado.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    AppLog.Advertencia("Seguridad", "RecuperarClave", $"Usuario '{username}' no encontrado.", "FALLA");
                    return;
                }

                // The role is trimmed before comparison; a null role counts as not administrator
                // and is refused like an employee.
                if (!string.Equals(userFromDb.Role?.Trim(), "Administrador", StringComparison.OrdinalIgnoreCase))
                {
                    CustomMessageBox.Show("Contactate con tu administrador para modificar tus credenciales",
                        "Recuperar contraseña", MessageBoxButton.OK, MessageBoxImage.Information);
                    AppLog.Advertencia("Seguridad", "RecuperarClave",
                        $"Se bloqueó la recuperación de credenciales para el usuario empleado '{username}'.", "DENEGADO");
                    return;
                }

                // The recovery dialog works from the user's id. On a true result, a newly created
                // administrator triggers a list reload so it appears; otherwise the user is told
                // to log in with the new password.
                var recuperarWindow = new RecuperarContrasenaWindow(userFromDb.Id) { Owner = this };
                if (recuperarWindow.ShowDialog() == true)
                {
                    if (recuperarWindow.SeCreoNuevoAdmin)
                    {
                        AppLog.Info("Seguridad", "RecuperarClave", "Recuperacion por email: se creo un administrador nuevo.", "OK");
                        await CargarUsuariosAsync();
                    }
                    else
                    {
                        CustomMessageBox.Show("Puede iniciar sesión con su nueva contraseña.", "Recuperación exitosa",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        AppLog.Info("Seguridad", "RecuperarClave", $"Recuperacion finalizada para '{username}'.", "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "RecuperarClave", "Fallo la recuperacion de contraseña.", ex, "FALLA");
                CustomMessageBox.Show("No se pudo completar la recuperación. Revisá la conexión e intentá de nuevo.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pressing Enter in the password box runs the same path as the login button.
        /// </summary>
        private void PwdPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // El flujo de login pasa del usuario a la clave; Enter inicia el ingreso.
            if (e.Key == Key.Enter)
            {
                // The async void call runs synchronously only until its first await, so Handled is
                // set right after validation or the start of the database lookup.
                LoginButton_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A false result tells the caller no login happened.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Requisito de Cierre 4: Cierra la ventana de login correctamente
            CloseWindow(false);
        }

        /// <summary>
        /// Opened modally with this window as owner, so it stays on top and blocks the login until
        /// closed.
        /// </summary>
        private void EnviarDiagnosticoButton_Click(object sender, RoutedEventArgs e)
        {
            new EnviarDiagnosticoWindow { Owner = this }.ShowDialog();
        }

        private void BarraSuperior_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, since it fails otherwise.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Cierra la ventana, adaptándose a si fue abierta con ShowDialog() o Show().
        /// </summary>
        private void CloseWindow(bool? result)
        {
            // On a modal window, setting DialogResult also closes it, which is why the try block
            // needs no Close call.
            try
            {
                // Intenta cerrar usando DialogResult (si se abrió con ShowDialog)
                this.DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Si se abrió con Show() (por ejemplo, desde otra ventana modal),
                // DialogResult lanzará esta excepción.
                // Simplemente la cerramos.
                this.Close();
            }
        }
    }
}
