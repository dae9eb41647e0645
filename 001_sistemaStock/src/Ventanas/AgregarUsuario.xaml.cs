/*
 * Collects a username and a password and checks them in order: non-empty username, non-empty
 * password, at least 6 characters, and a matching confirmation. It stops at the first failure,
 * shows a message and focuses the field at fault. On success it exposes a User carrying the role
 * given to the constructor, keeps the password in a separate property, and closes with
 * DialogResult true. Nothing is stored here; the caller reads both properties.
 */
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class AgregarUsuario : Window
    {
        /// <summary>
        /// Stays null unless Save succeeds, so callers should read it only after a true dialog
        /// result.
        /// </summary>
        public User NuevoUsuario { get; private set; }
        public string PasswordIngresada { get; private set; } = string.Empty;

        private readonly string _rolAsignado;

        /// <summary>
        /// The role defaults to "Empleado". It is fixed for the life of the dialog and only
        /// displayed, never edited.
        /// </summary>
        public AgregarUsuario(string rolAsignado = "Empleado")
        {
            InitializeComponent();
            _rolAsignado = rolAsignado;
            lblRolInfo.Text = "Rol asignado: " + _rolAsignado;
            txtUsername.Focus();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed, so "  ana " becomes "ana". Spaces in the password
            // count toward its length and must match the confirmation exactly.
            string username = txtUsername.Text.Trim();
            string password = pwdPassword.Password;
            string confirmPassword = pwdConfirmPassword.Password;

            if (string.IsNullOrWhiteSpace(username))
            {
                CustomMessageBox.Show("El nombre de usuario no puede estar vacío.", "Campo Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsername.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                CustomMessageBox.Show("La contraseña no puede estar vacía.", "Campo Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
                pwdPassword.Focus();
                return;
            }

            // Validación simple de longitud
            if (password.Length < 6)
            {
                // The check counts characters: "abc12" has 5 and is rejected, while "abc123"
                // passes.
                CustomMessageBox.Show("La contraseña debe tener al menos 6 caracteres.", "Contraseña Débil", MessageBoxButton.OK, MessageBoxImage.Warning);
                pwdPassword.Focus();
                return;
            }

            // The comparison is case-sensitive. On a mismatch the confirmation text is selected so
            // it can be retyped at once.
            if (password != confirmPassword)
            {
                CustomMessageBox.Show("Las contraseñas no coinciden.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                pwdConfirmPassword.Focus();
                pwdConfirmPassword.SelectAll();
                return;
            }

            // Todo validado: empaquetamos en el modelo
            NuevoUsuario = new User
            {
                Username = username,
                Role = _rolAsignado
            };
            // Both properties are assigned only after every check has passed.
            PasswordIngresada = password;

            AppLog.Info("Usuarios", "AgregarUsuario", "Usuario preparado para guardar.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
            {
                ["Usuario"] = NuevoUsuario.Username,
                ["Rol"] = NuevoUsuario.Role
            });
            DialogResult = true;
            Close();
        }
    }
}
