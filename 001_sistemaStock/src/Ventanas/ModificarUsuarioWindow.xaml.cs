/*
 * Edits an existing user's name and, optionally, password; the role is kept. Validation runs in
 * order: non-empty name, no other user in the given list with the same name ignoring case, then a
 * new password of at least six characters with a matching confirmation. The update goes to the
 * database with a hash, or with null to keep the current password. The database can still report a
 * duplicate name, which is handled separately from other errors. UpdatedUserId and DialogResult
 * tell the caller what was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class ModificarUsuarioWindow : Window
    {
        private readonly IDatabaseHelper _dbHelper;
        private readonly User _usuario;
        /// <summary>
        /// Used only for the local duplicate-name check before saving.
        /// </summary>
        private readonly IEnumerable<User> _usuarios;

        /// <summary>Id del usuario guardado; null mientras no se guardó nada.</summary>
        public int? UpdatedUserId { get; private set; }

        public ModificarUsuarioWindow(IDatabaseHelper dbHelper, User usuario, IEnumerable<User> usuarios)
        {
            InitializeComponent();
            _dbHelper = dbHelper;
            _usuario = usuario;
            _usuarios = usuarios;
            txtUsername.Text = usuario.Username;
            lblRolInfo.Text = "Rol: " + usuario.Role;
            // The current name is selected so typing replaces it.
            txtUsername.Focus();
            txtUsername.SelectAll();
        }

        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed but the password is taken as typed.
            string username = txtUsername.Text.Trim();
            string password = pwdPassword.Password;

            if (string.IsNullOrWhiteSpace(username))
            {
                CustomMessageBox.Show("El nombre de usuario no puede estar vacío.", "Campo Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsername.Focus();
                return;
            }

            // The user being edited is excluded. Example: renaming user 3 to "Ana" is refused if
            // user 5 is "ana".
            if (_usuarios.Any(u => u.Id != _usuario.Id && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                CustomMessageBox.Show($"El nombre de usuario '{username}' ya existe.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsername.Focus();
                return;
            }

            // La contraseña solo cambia si se escribe una nueva.
            string? nuevoHash = null;
            // An empty password box means the password stays the same, and null is passed as the
            // hash.
            if (password.Length > 0)
            {
                // Six spaces reach the length limit but are still rejected as whitespace-only.
                if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
                {
                    CustomMessageBox.Show("La contraseña debe tener al menos 6 caracteres.", "Contraseña Débil", MessageBoxButton.OK, MessageBoxImage.Warning);
                    pwdPassword.Focus();
                    return;
                }

                // The confirmation is checked only when a new password was typed.
                if (password != pwdConfirmPassword.Password)
                {
                    CustomMessageBox.Show("Las contraseñas no coinciden.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    pwdConfirmPassword.Focus();
                    pwdConfirmPassword.SelectAll();
                    return;
                }

                // Only the hash is passed on; the plain password is never sent to the database
                // helper.
                nuevoHash = SecurityHelper.HashPassword(password);
            }

            // Disabling the whole window blocks a second click during the update; each error path
            // turns it back on.
            IsEnabled = false;
            try
            {
                // The role is passed unchanged, so this window cannot change it.
                await _dbHelper.UpdateUserAsync(_usuario.Id, username, _usuario.Role, nuevoHash);
                // Set only after the update succeeds, so the caller sees null on cancel or
                // failure.
                UpdatedUserId = _usuario.Id;
                AppLog.Info("Usuarios", "ModificarUsuario", "Usuario modificado.", "OK", extra: new Dictionary<string, string>
                {
                    ["Usuario"] = username,
                    ["CambioContrasena"] = (nuevoHash != null).ToString()
                });
                DialogResult = true;
                Close();
            }
            catch (DuplicateUsernameException)
            {
                IsEnabled = true;
                CustomMessageBox.Show("Ese nombre de usuario ya existe. Ingresá un nombre distinto.", "Usuario existente", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsername.Focus();
            }
            catch (Exception ex)
            {
                IsEnabled = true;
                ErrorReportHelper.ShowError(ex, "Error al modificar el usuario:");
                AppLog.Error("Usuarios", "ModificarUsuario", "Error al modificar usuario.", ex);
            }
        }
    }
}
