/*
 * Reads two user-level preferences, the default focus field and whether to keep the product window
 * open after adding, into the radio buttons and checkbox when the window loads. Save writes them
 * back, persists them, logs the chosen values and closes with DialogResult true. Cancel closes
 * with false and logs a warning. A failure while saving leaves the window open with the message
 * shown inline, so the user can retry.
 */
using System;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Configuración de foco para la ventana "Agregar Producto" de Ventas.
    ///  - Foco: "Al abrir, poner el cursor en el campo de Artículo o en el de Código."
    ///  - "Mantener esta ventana abierta después de agregar un artículo al detalle."
    /// Los valores se guardan en la configuración del USUARIO.
    /// </summary>
    public partial class AddProductoVentaFocusSettingsWindow : Window
    {
        public AddProductoVentaFocusSettingsWindow()
        {
            InitializeComponent();
            Loaded += AddProductoVentaFocusSettingsWindow_Loaded;
        }

        private void AddProductoVentaFocusSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only "Codigo", in any letter case, selects the code field. Any other stored
                // value, including null or empty, falls back to the article field.
                if (string.Equals(Settings.Default.AddProductoVentaDefaultFocus, "Codigo", StringComparison.OrdinalIgnoreCase))
                    RbCodigo.IsChecked = true;
                else
                    RbArticulo.IsChecked = true;

                ChkMantenerAbierta.IsChecked = Settings.Default.AddProductoVentaMantenerAbierta;
            }
            catch (Exception ex)
            {
                // If the settings cannot be read, the article field is checked and the checkbox
                // keeps the state it has before this handler runs.
                ErrorReportHelper.ShowError(ex, "No se pudo cargar la preferencia de foco:", "Error de configuración");
                // Defaults seguros.
                RbArticulo.IsChecked = true;
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only "Codigo" or "Articulo" is ever written, which keeps the value in step with
                // the comparison on load.
                string foco = RbCodigo.IsChecked == true ? "Codigo" : "Articulo";
                Settings.Default.AddProductoVentaDefaultFocus = foco;
                // IsChecked is a nullable bool, so an unchecked or indeterminate box saves false.
                Settings.Default.AddProductoVentaMantenerAbierta = ChkMantenerAbierta.IsChecked == true;
                // The values are set in memory first and persisted here. If an exception reaches
                // this point, the log entry and DialogResult are skipped.
                UserSettingsSaveHelper.TrySaveFromCaller();

                AppLog.Info("Ventas", "ConfigurarFoco", "Preferencias de foco guardadas.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Foco"] = foco,
                    ["MantenerAbierta"] = Settings.Default.AddProductoVentaMantenerAbierta ? "SI" : "NO"
                });
                DialogResult = true;
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // Configuration errors get their own message. The text is shown in the window as
                // well as in a dialog.
                TxtError.Text = $"No se pudo guardar la configuración: {ex.Message}";
                TxtError.Visibility = Visibility.Visible;
                ErrorReportHelper.ShowError(ex, "No se pudo guardar la preferencia de foco:", "Error de configuración");
                AppLog.Error("Ventas", "ConfigurarFoco", "Error al guardar preferencia de foco.", ex, "FALLA");
            }
            catch (Exception ex)
            {
                // Any other failure is handled the same way under a generic message.
                TxtError.Text = $"Ocurrió un error inesperado: {ex.Message}";
                TxtError.Visibility = Visibility.Visible;
                ErrorReportHelper.ShowError(ex, "Error inesperado al guardar la preferencia de foco:", "Error");
                AppLog.Error("Ventas", "ConfigurarFoco", "Error inesperado al guardar preferencia de foco.", ex, "FALLA");
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            AppLog.Advertencia("Ventas", "ConfigurarFoco", "Configuracion de foco cancelada.", "CANCELADO");
        }
    }
}
