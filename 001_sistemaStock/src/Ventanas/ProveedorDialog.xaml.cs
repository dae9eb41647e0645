/*
 * Dialog for creating or editing a supplier. When editing, the boxes are pre-filled from the given
 * object; when creating, the dialog starts from a new one. On save, it checks the name, writes the
 * trimmed values into that object, logs them and closes with DialogResult true. ProveedorEditado
 * stays null unless Guardar_Click gets past validation.
 */
using System.Collections.Generic;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class ProveedorDialog : Window
    {
        /// <summary>
        /// Holds the caller's object or a new one. Save writes into it and hands it out as
        /// ProveedorEditado.
        /// </summary>
        private readonly Proveedor _proveedorOriginal;
        public Proveedor ProveedorEditado { get; private set; }

        public ProveedorDialog(Proveedor proveedorAEditar)
        {
            InitializeComponent();
            ContentRendered += (s, e) => WindowWorkAreaHelper.EnsureVisible(this);
            _proveedorOriginal = proveedorAEditar ?? new Proveedor();

            // Si estamos editando, rellenamos los campos
            if (proveedorAEditar != null)
            {
                Title = "Editar Proveedor";
                txtNombre.Text = _proveedorOriginal.Nombre;
                txtDireccion.Text = _proveedorOriginal.Direccion ?? "";
                txtContacto.Text = _proveedorOriginal.Contacto ?? "";
                txtObservaciones.Text = _proveedorOriginal.Observaciones ?? "";
            }
            else
            {
                Title = "Nuevo Proveedor";
                txtNombre.Focus();
            }
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            // A name made only of spaces counts as missing; the dialog stays open and focus
            // returns to the box.
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                CustomMessageBox.Show("El nombre del proveedor es obligatorio.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNombre.Focus();
                return;
            }

            ProveedorEditado = _proveedorOriginal;
            ProveedorEditado.Nombre = txtNombre.Text.Trim();
            // Blank optional fields are stored as null, not as empty strings, and filled ones are
            // trimmed.
            ProveedorEditado.Direccion = string.IsNullOrWhiteSpace(txtDireccion.Text) ? null : txtDireccion.Text.Trim();
            ProveedorEditado.Contacto = string.IsNullOrWhiteSpace(txtContacto.Text) ? null : txtContacto.Text.Trim();
            ProveedorEditado.Observaciones = string.IsNullOrWhiteSpace(txtObservaciones.Text) ? null : txtObservaciones.Text.Trim();
            // Only name, address and contact go into the log entry; Observaciones is left out.
            IDictionary<string, string> datos = new Dictionary<string, string>
            {
                ["Nombre"] = ProveedorEditado.Nombre,
                ["Direccion"] = ProveedorEditado.Direccion,
                ["Contacto"] = ProveedorEditado.Contacto
            };
            AppLog.Info("Proveedores", "GuardarProveedor", "Proveedor guardado en dialogo.", "OK", null, null, null, null, datos);

            DialogResult = true; // Esto cierra la ventana y devuelve "true"
        }
    }
}
