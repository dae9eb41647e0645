using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class DeleteConfirmationWindow : Window
    {
        public DeleteConfirmationWindow(int count)
        {
            InitializeComponent();
            // Título/mensaje/botón de la eliminación MASIVA de todos los productos.
            // La lista individual usa el constructor de abajo.
            lblTitle.Text = "Eliminar todos los productos";
            lblMessage.Text = $"Se eliminarán {count} productos del catálogo. Esta acción no se puede deshacer. Revisá que tenés un respaldo antes de continuar.";
            btnConfirm.Content = $"Eliminar {count} productos";

            Loaded += (_, _) => btnCancel.Focus();
        }

        public DeleteConfirmationWindow(IReadOnlyList<Producto> productos)
        {
            InitializeComponent();
            Title = "Confirmar eliminación de productos";
            lblTitle.Text = "Eliminar productos seleccionados";
            lblMessage.Text = $"Se eliminarán {productos.Count} producto(s). Revisá la lista completa antes de confirmar.";
            massDeleteConfirmationPanel.Visibility = Visibility.Collapsed;
            productDeleteDetailsPanel.Visibility = Visibility.Visible;
            lstProducts.ItemsSource = productos;
            btnConfirm.Content = $"Eliminar {productos.Count} productos";
            // An empty list leaves confirm disabled, so the dialog can only be cancelled.
            btnConfirm.IsEnabled = productos.Count > 0;

            Loaded += (_, _) => btnCancel.Focus();
        }

        private void TxtConfirmation_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = txtConfirmation.Text?.Trim() ?? string.Empty;
            btnConfirm.IsEnabled = string.Equals(text, "eliminar todo", StringComparison.CurrentCultureIgnoreCase);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Closing from the title bar leaves DialogResult unset, so ShowDialog returns false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
