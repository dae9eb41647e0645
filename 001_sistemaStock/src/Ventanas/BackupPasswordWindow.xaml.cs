/*
 * Modal prompt that reads a password and, when asked, a matching confirmation. Only a non-blank
 * entry that passes the confirmation check is stored in Password, and the dialog then closes with
 * a true result.
 */
using System;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class BackupPasswordWindow : Window
    {
        private readonly bool _requireConfirmation;

        public BackupPasswordWindow(string title, string message, bool requireConfirmation)
        {
            InitializeComponent();
            _requireConfirmation = requireConfirmation;
            Title = title;
            MessageText.Text = message;
            // The confirmation label and input share one visibility and are collapsed, not just
            // hidden, when no confirmation is asked.
            ConfirmLabel.Visibility =
            ConfirmInput.Visibility = requireConfirmation
                ? Visibility.Visible
                : Visibility.Collapsed;
            Loaded += delegate { PasswordInput.Focus(); };
        }

        /// <summary>
        /// Stays null unless Accept passes both checks.
        /// </summary>
        public string Password { get; private set; }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            var password = PasswordInput.Password;
            if (string.IsNullOrWhiteSpace(password))
            {
                ErrorText.Text = "La contraseña no puede estar vacia.";
                return;
            }

            // Ordinal comparison, so case and every character must match exactly.
            if (_requireConfirmation &&
                !string.Equals(password, ConfirmInput.Password, StringComparison.Ordinal))
            {
                ErrorText.Text = "Las contraseñas no coinciden.";
                return;
            }

            Password = password;
            DialogResult = true;
        }
    }
}
