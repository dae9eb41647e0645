/*
 * Asks for a new password twice, checks that it is not blank, has at least 6 characters and
 * matches its confirmation, then exposes it in NuevaPassword with DialogResult true. The password
 * is not stored here.
 */
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class CambiarContraseña : Window
    {
        /// <summary>
        /// Without a username the title ends after the colon.
        /// </summary>
        public CambiarContraseña() : this(string.Empty)
        {
        }

        public string NuevaPassword { get; private set; } = string.Empty;

        public CambiarContraseña(string username)
        {
            InitializeComponent();
            tbTitulo.Text = "Cambiar Contraseña para: " + username;
            pwdNuevaPassword.Focus();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            string nueva = pwdNuevaPassword.Password;
            string confirmar = pwdConfirmarNueva.Password;

            // Whitespace-only input is rejected here, before the length check counts its
            // characters.
            if (string.IsNullOrWhiteSpace(nueva))
            {
                CustomMessageBox.Show("La nueva contraseña no puede estar vacía.", "Campo Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
                pwdNuevaPassword.Focus();
                return;
            }
            if (nueva.Length < 6)
            {
                CustomMessageBox.Show("La nueva contraseña debe tener al menos 6 caracteres.", "Contraseña Débil", MessageBoxButton.OK, MessageBoxImage.Warning);
                pwdNuevaPassword.Focus();
                return;
            }
            if (nueva != confirmar)
            {
                CustomMessageBox.Show("Las contraseñas no coinciden.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                pwdConfirmarNueva.Focus();
                pwdConfirmarNueva.SelectAll();
                return;
            }

            NuevaPassword = nueva;
            // The log entry records neither the username nor the password.
            AppLog.Info("Usuarios", "CambiarContrasena", "Contrasena actualizada en dialogo.");
            DialogResult = true;
            Close();
        }
    }
}
