/*
 * A WPF panel that loads users through IDatabaseHelper and lists them with the highest
 * NumeroVisible first. It lets the operator add, modify and delete users, and opens dialogs for
 * employee permissions, recovery codes and the recovery email. Each button handler first awaits
 * PermissionGuard.RequireAsync for "GestionUsuarios" and returns if that check fails. Each
 * successful change reloads the whole list through CargarUsuariosAsync, which replaces
 * ListaUsuarios. The property setter moves PropertyChanged subscriptions onto the new items, so
 * ticking a user's checkbox re-runs EvaluateDelete and refreshes the delete button and its help
 * text. Handlers read the users' IsSelected flags, not the grid's row selection, which is cleared
 * whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace sistemaStock.Ventanas
{
    public partial class GestionUsuarios : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set in the constructor; if resolving it from the service provider throws, a
        /// NullDatabaseHelper is used instead, so it is never null after construction.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Null when no ConnectionMonitor is registered, which is why every use is
        /// null-conditional.
        /// </summary>
        private readonly ConnectionMonitor? _connectionMonitor;
        private System.Collections.ObjectModel.ObservableCollection<User> _listaUsuarios = new System.Collections.ObjectModel.ObservableCollection<User>();

        public System.Collections.ObjectModel.ObservableCollection<User> ListaUsuarios
        {
            get => _listaUsuarios;
            // Handlers are removed from the outgoing items before the swap so that discarded users
            // no longer call Usuario_PropertyChanged; the new items are then subscribed, and the
            // delete state is recomputed because the set of checked users has changed.
            set
            {
                foreach (var u in _listaUsuarios)
                    u.PropertyChanged -= Usuario_PropertyChanged;
                _listaUsuarios = value;
                foreach (var u in _listaUsuarios)
                    u.PropertyChanged += Usuario_PropertyChanged;
                OnPropertyChanged();
                ActualizarAccionesProtegidas();
            }
        }
        
        /// <summary>
        /// DataContext is set to this control so that XAML bindings to ListaUsuarios resolve here.
        /// </summary>
        public GestionUsuarios()
        {
            InitializeComponent();
            DataContext = this;
            try
            {
                _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            }
            catch (Exception)
            {
                CustomMessageBox.Show("Ocurrió un problema al cargar esta sección. Intente cerrar y volver a abrir la aplicación.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // The whole control is disabled, and the null helper keeps later handlers from
                // dereferencing a missing service.
                IsEnabled = false;
                _dbHelper = new NullDatabaseHelper();
            }
            // GetService, unlike GetRequiredService, returns null rather than throwing when the
            // type is not registered.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToControl(this);
        }
        
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await CargarUsuariosAsync();
        }

        /// <summary>
        /// ConfigureAwait(true) keeps the continuation on the UI thread, which is required because
        /// the method replaces a bound collection. Failures are shown and logged but not rethrown,
        /// so callers carry on with the previous list still displayed.
        /// </summary>
        private async Task CargarUsuariosAsync()
        {
            try
            {
                var usuarios = await _dbHelper.GetAllUsersAsync().ConfigureAwait(true);
                foreach (var usuario in usuarios)
                {
                    // Roles are trimmed once here, so a stored value such as "Administrador "
                    // matches the later comparisons against "Administrador".
                    usuario.Role = (usuario.Role?.Trim() ?? string.Empty);
                }
                // Example: users with NumeroVisible 3, 1 and 2 are listed as 3, 2, 1.
                ListaUsuarios = new System.Collections.ObjectModel.ObservableCollection<User>(
                    usuarios.OrderByDescending(u => u.NumeroVisible));
                AppLog.Info("Usuarios", "CargarUsuarios", "Lista de usuarios cargada.", "OK", null, null, null, null,
                    new Dictionary<string, string> { ["Cantidad"] = ListaUsuarios.Count.ToString() });
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "Error al cargar la lista de usuarios:");
                AppLog.Error("Usuarios", "CargarUsuarios", "Error al cargar usuarios.", ex);
            }
        }

        /// <summary>
        /// Any row highlight is removed as soon as it appears; the checkbox-driven IsSelected flag
        /// is the only selection the handlers use.
        /// </summary>
        private void DgUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgUsuarios.SelectedItem != null) dgUsuarios.SelectedItem = null;

            if (dgUsuarios.SelectedItems.Count > 0)
                dgUsuarios.SelectedItems.Clear();
        }

        /// <summary>
        /// The loop reopens the dialog after a duplicate name so the operator can try another;
        /// cancelling, or a dialog with no NuevoUsuario, ends it. Duplicates are caught twice.
        /// First, a lookup by username runs before inserting. Second, AddUserAsync can throw
        /// DuplicateUsernameException, whose message can mention another sucursal or installation.
        /// Any other exception is reported and the loop ends.
        /// </summary>
        private async void BtnAnadir_Click(object sender, RoutedEventArgs e)
        {
            if (!await PermissionGuard.RequireAsync("GestionUsuarios", "gestionar usuarios")) return;
            while (true)
            {
                var addUserDialog = new AgregarUsuario("Empleado")
                {
                    Owner = Window.GetWindow(this)
                };

                if (addUserDialog.ShowDialog() != true || addUserDialog.NuevoUsuario == null)
                    return;

                var nuevoUsuario = addUserDialog.NuevoUsuario;

                try
                {
                    var existente = await _dbHelper.GetUserByUsernameAsync(nuevoUsuario.Username).ConfigureAwait(true);
                    if (existente != null)
                    {
                        CustomMessageBox.Show($"El nombre de usuario '{nuevoUsuario.Username}' ya existe.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        AppLog.Advertencia("Usuarios", "AgregarUsuario", "Nombre de usuario duplicado.",
                            "FALLA", null, null, null, null,
                            new Dictionary<string, string> { ["Usuario"] = nuevoUsuario.Username });
                        continue;
                    }

                    // The password from the dialog is stored only as a hash, and the role is
                    // forced to "Empleado" whatever the dialog produced.
                    nuevoUsuario.PasswordHash = SecurityHelper.HashPassword(addUserDialog.PasswordIngresada);
                    nuevoUsuario.Role = "Empleado";

                    await _dbHelper.AddUserAsync(nuevoUsuario).ConfigureAwait(true);

                    AppLog.Info("Usuarios", "AgregarUsuario", "Usuario agregado.", "OK", null, null, null, null,
                        new Dictionary<string, string> { ["Usuario"] = nuevoUsuario.Username });
                    // This reload also re-subscribes to the new items and refreshes the
                    // delete-button state.
                    await CargarUsuariosAsync();
                    break;
                }
                catch (DuplicateUsernameException)
                {
                    CustomMessageBox.Show(
                        SucursalContextHelper.ShouldOmitSucursalFromUserInterface
                            ? "Ese nombre de usuario ya existe. Ingresá un nombre distinto."
                            : "Ese nombre de usuario ya existe en otra sucursal o instalación. Ingresá un nombre distinto para esta sucursal.",
                        "Usuario existente", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AppLog.Advertencia("Usuarios", "AgregarUsuario", "Nombre de usuario duplicado globalmente.",
                        "FALLA", null, null, null, null,
                        new Dictionary<string, string> { ["Usuario"] = nuevoUsuario.Username });
                    continue;
                }
                catch (Exception ex)
                {
                    ErrorReportHelper.ShowError(ex, "Error al añadir usuario:");
                    AppLog.Error("Usuarios", "AgregarUsuario", "Error al agregar usuario.", ex);
                }

                break;
            }
        }

        private async void BtnModificarUsuario_Click(object sender, RoutedEventArgs e)
        {
            if (!await PermissionGuard.RequireAsync("GestionUsuarios", "gestionar usuarios")) return;
            // A button inside a row carries that row's User as its DataContext, so clicking it
            // edits that user alone; otherwise the checked users are used, and exactly one must be
            // checked.
            var chip = (sender as FrameworkElement)?.DataContext as User;
            var usuariosSeleccionados = chip != null
                ? new List<User> { chip }
                : ListaUsuarios.Where(u => u.IsSelected).ToList();

            if (usuariosSeleccionados.Count == 0)
            {
                CustomMessageBox.Show("Seleccione el usuario a modificar marcando la casilla correspondiente.",
                    "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (usuariosSeleccionados.Count > 1)
            {
                CustomMessageBox.Show("Seleccione solo un usuario para modificar.",
                    "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var usuarioAModificar = usuariosSeleccionados[0];
            AppLog.Info("Usuarios", "ModificarUsuario", "Se abre modificacion de usuario.",
                "OK", null, null, null, null,
                new Dictionary<string, string> { ["Usuario"] = usuarioAModificar.Username });

            // The dialog receives the current list as well as the user being edited.
            var dialog = new ModificarUsuarioWindow(_dbHelper, usuarioAModificar, ListaUsuarios)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    await CargarUsuariosAsync();

                    if (dialog.UpdatedUserId.HasValue)
                    {
                        // The list was replaced by the reload, so the edited user is looked up
                        // again by Id before it is selected and scrolled into view.
                        var refreshedUser = ListaUsuarios
                            .FirstOrDefault(u => u.Id == dialog.UpdatedUserId.Value);

                        if (refreshedUser != null)
                        {
                            dgUsuarios.SelectedItem = refreshedUser;
                            dgUsuarios.ScrollIntoView(refreshedUser);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorReportHelper.ShowError(ex, "No se pudo refrescar la lista de usuarios tras la modificación:");
                    AppLog.Error("Usuarios", "ModificarUsuario", "Error al refrescar usuarios tras modificar.", ex);
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order before any confirmation: the EvaluateDelete role rule,
        /// then the operator's own account, then the "admin" account, then the last administrator.
        /// Only then does the Yes/No prompt appear, with No as the default answer.
        /// </summary>
        private async void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!await PermissionGuard.RequireAsync("GestionUsuarios", "gestionar usuarios")) return;
            var usuariosSeleccionados = ListaUsuarios
                .Where(u => u.IsSelected)
                .ToList();

            if (!usuariosSeleccionados.Any())
            {
                CustomMessageBox.Show("Seleccione al menos un usuario para eliminar marcando la casilla correspondiente.",
                    "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var (canDelete, reason) = EvaluateDelete(App.CurrentUser, usuariosSeleccionados);
            if (!canDelete)
            {
                CustomMessageBox.Show(reason!, "Acción no permitida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The usernames are compared case-insensitively; when no user is logged in, comparing
            // against null is false and this check passes.
            if (usuariosSeleccionados.Any(u =>
                    u.Username.Equals(App.CurrentUser?.Username, StringComparison.OrdinalIgnoreCase)))
            {
                CustomMessageBox.Show("No puedes eliminar tu propia cuenta.",
                    "Acción no permitida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The account named "admin" is protected by its name, whatever role it has.
            if (usuariosSeleccionados.Any(u =>
                    u.Username.Equals("admin", StringComparison.OrdinalIgnoreCase)))
            {
                CustomMessageBox.Show("No se puede eliminar al usuario 'admin'.",
                    "Acción no permitida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: with 2 administrators in the list and both checked, 2 - 2 = 0 and the
            // deletion is blocked; with 3 administrators and 2 checked, 1 remains and it is
            // allowed. The total counts only the users currently loaded.
            var seleccionadosAdmin = usuariosSeleccionados.Count(u =>
                (u.Role?.Trim() ?? string.Empty).Equals("Administrador", StringComparison.OrdinalIgnoreCase));

            if (seleccionadosAdmin > 0)
            {
                var totalAdmins = ListaUsuarios.Count(u =>
                    (u.Role?.Trim() ?? string.Empty).Equals("Administrador", StringComparison.OrdinalIgnoreCase));

                if (totalAdmins - seleccionadosAdmin <= 0)
                {
                    CustomMessageBox.Show("No se puede eliminar al último administrador.",
                        "Acción no permitida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            string confirmMessage = usuariosSeleccionados.Count == 1
                ? $"¿Eliminar al usuario '{usuariosSeleccionados[0].Username}'?\nPerderá el acceso al sistema. Esta acción no se puede deshacer."
                : $"¿Eliminar {usuariosSeleccionados.Count} usuarios?\nPerderán el acceso al sistema. Esta acción no se puede deshacer.";

            var confirmResult = CustomMessageBox.Show(
                confirmMessage,
                $"Eliminar {usuariosSeleccionados.Count} usuario(s)",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            if (confirmResult == MessageBoxResult.Yes)
            {
                try
                {
                    // Users are deleted one at a time. If one delete throws, the earlier deletions
                    // are not undone here, and the catch block does not reload the list.
                    foreach (var usuario in usuariosSeleccionados)
                    {
                        await _dbHelper.DeleteUserAsync(usuario.Id).ConfigureAwait(true);
                    }

                    await CargarUsuariosAsync();
                    CustomMessageBox.Show(
                        usuariosSeleccionados.Count == 1
                            ? $"Usuario '{usuariosSeleccionados[0].Username}' eliminado."
                            : $"{usuariosSeleccionados.Count} usuarios eliminados.",
                        "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    AppLog.Info("Usuarios", "EliminarUsuario", "Usuario eliminado.", "OK", null, null, null, null,
                        new Dictionary<string, string> { ["Cantidad"] = usuariosSeleccionados.Count.ToString() });
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("Error al eliminar usuario: " + ex.Message,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    AppLog.Error("Usuarios", "EliminarUsuario", "Error al eliminar usuario.", ex, "FALLA", null, null, null, null,
                        new Dictionary<string, string> { ["Cantidad"] = usuariosSeleccionados.Count.ToString() });
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only changes to IsSelected affect the delete state; edits to any other property are
        /// ignored.
        /// </summary>
        private void Usuario_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(User.IsSelected))
                ActualizarAccionesProtegidas();
        }

        /// <summary>
        /// The delete button is enabled or disabled, and the help text shown or collapsed, from the
        /// same EvaluateDelete result that BtnEliminar_Click checks again on click.
        /// </summary>
        private void ActualizarAccionesProtegidas()
        {
            var (canDelete, reason) = EvaluateDelete(App.CurrentUser,
                ListaUsuarios.Where(u => u.IsSelected));

            btnEliminar.IsEnabled = canDelete;
            txtEliminarAyuda.Text = reason ?? string.Empty;
            txtEliminarAyuda.Visibility = canDelete ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A pure check over its arguments. It refuses only when the selection contains an
        /// administrator and the actor is null or not an administrator. Example: an "Empleado"
        /// actor with an administrator among the checked users gets false and the message. An empty
        /// selection passes with an empty reason. Roles are tested through
        /// DatabaseHelper.IsAdministradorRole rather than by comparing strings.
        /// </summary>
        internal static (bool Permitido, string? Motivo) EvaluateDelete(
            User? actor, IEnumerable<User> selected)
        {
            bool seleccionAdmin = selected.Any(u => DatabaseHelper.IsAdministradorRole(u.Role));
            bool actorAdmin = actor != null && DatabaseHelper.IsAdministradorRole(actor.Role);
            if (seleccionAdmin && !actorAdmin)
                return (false, "Solo un administrador puede eliminar a un administrador.");
            return (true, string.Empty);
        }

        private async void BtnGestionarPermisosEmpleado_Click(object sender, RoutedEventArgs e)
        {
            if (!await PermissionGuard.RequireAsync("GestionUsuarios", "cambiar los permisos de los empleados")) return;

            // Two gates in sequence: the module permission is awaited first, then the operator
            // must also be an administrator.
            if (!PermissionGuard.RequireAdministrator("cambiar los permisos de los empleados")) return;

            var accessControlOptions = App.ServiceProvider.GetRequiredService<IOptions<AccessControlSettings>>();
            var dialog = new ConfigurarPermisosEmpleado(_dbHelper, accessControlOptions)
            {
                Owner = Window.GetWindow(this)
            };

            AppLog.Info("Usuarios", "PermisosEmpleado", "Se abre configuracion de permisos para empleado.", "OK");
            dialog.ShowDialog();
        }

        private async void BtnVerCodigosRecuperacion_Click(object sender, RoutedEventArgs e)
        {
            if (!await PermissionGuard.RequireAsync("GestionUsuarios", "ver los códigos de recuperación")) return;

            // The first administrator in the list is used, which under the list's ordering is the
            // one with the highest NumeroVisible. Without one, the current user's Id is used, and
            // if both are missing GetValueOrDefault passes 0 to the dialog.
            var adminId = ListaUsuarios?
                .FirstOrDefault(u => (u.Role ?? string.Empty).Trim().Equals("Administrador", StringComparison.OrdinalIgnoreCase))?.Id;

            if (adminId == null && App.CurrentUser != null)
                adminId = App.CurrentUser.Id;

            var dialog = new MostrarCodigosRecuperacion(_dbHelper, adminId.GetValueOrDefault())
            {
                Owner = Window.GetWindow(this)
            };

            AppLog.Info("Usuarios", "CodigosRecuperacion", "Se abre visualizacion de codigos de recuperacion.", "OK");
            dialog.ShowDialog();
        }

        private async void BtnConfigurarEmailRecuperacion_Click(object sender, RoutedEventArgs e)
        {
            // Only the module permission is required here, with no separate administrator check.
            if (!await PermissionGuard.RequireAsync("GestionUsuarios", "configurar el email de recuperación")) return;

            var dialog = new ConfigurarEmailRecuperacionWindow
            {
                Owner = Window.GetWindow(this)
            };

            AppLog.Info("Usuarios", "EmailRecuperacion", "Se abre configuracion de email de recuperacion.", "OK");
            dialog.ShowDialog();
        }
    }
}
