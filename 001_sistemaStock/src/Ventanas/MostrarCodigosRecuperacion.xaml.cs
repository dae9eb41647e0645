/*
 * Shows a user's stored recovery codes in a window, exports them to a text file and, when none are
 * stored, can generate a new set. The public constructors all chain into the private one; the
 * parameterless and database-aware ones load the codes from local storage first. Regeneration only
 * works when the window was built with a database helper and a user id. It hashes new codes with
 * BCrypt, replaces the user's codes through the database helper, passes the codes to the local
 * storage helper, and then shows them in the same list the export button writes out.
 */
using Microsoft.Win32;
using sistemaStock.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class MostrarCodigosRecuperacion : Window
    {
        private readonly List<string> _codes;
        private readonly IDatabaseHelper? _dbHelper;
        private readonly int? _userId;

        public MostrarCodigosRecuperacion() : this(AlmacenamientoCodigosRecuperacionHelper.CargarCodigos())
        {
        }

        public MostrarCodigosRecuperacion(IEnumerable<string> codes) : this(codes, dbHelper: null, userId: null)
        {
        }

        public MostrarCodigosRecuperacion(IDatabaseHelper dbHelper, int userId)
            : this(AlmacenamientoCodigosRecuperacionHelper.CargarCodigos(), dbHelper, userId)
        {
        }

        private MostrarCodigosRecuperacion(IEnumerable<string> codes, IDatabaseHelper? dbHelper, int? userId)
        {
            InitializeComponent();
            _dbHelper = dbHelper;
            _userId = userId;
            // A null sequence becomes an empty list. The copy is this window's own list, which
            // regeneration later clears and refills in place.
            _codes = codes?.ToList() ?? new List<string>();
            txtCodes.Text = string.Join("\n", _codes);
            btnExportar.IsEnabled = _codes.Count > 0;

            // With no codes, the text box is hidden and the empty-state panel is shown instead.
            // Regenerate is enabled only if both a helper and a user id were passed, which only
            // the third constructor does.
            if (_codes.Count == 0)
            {
                txtTitulo.Text = "No hay códigos de recuperación guardados";
                txtCodes.Visibility = Visibility.Collapsed;
                panelSinCodigos.Visibility = Visibility.Visible;
                btnRegenerar.IsEnabled = dbHelper != null && userId.HasValue;
            }
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = ExportPathHelper.CreateSaveDialog(
                "Exportar códigos de recuperación",
                "Archivo de texto (*.txt)|*.txt",
                "txt",
                "codigos-recuperacion.txt",
                System.Environment.SpecialFolder.MyDocuments);
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // ends the export here.
            if (sfd.ShowDialog(this) != true) return;
            if (!ExportPathHelper.TryValidatePath(sfd.FileName, out var fullPath, out var validationError))
            {
                CustomMessageBox.Show(this, validationError, "Error al exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The file uses the platform's newline, while the on-screen list is joined with
                // "\n".
                System.IO.File.WriteAllText(fullPath, string.Join(System.Environment.NewLine, _codes));
                CustomMessageBox.Show(this, "Los códigos de recuperación se exportaron correctamente.", "Exportación exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                CustomMessageBox.Show(this, "No se pudieron exportar los códigos: " + ex.Message, "Error al exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnRegenerar_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the constructor's enabling condition, so a click can never reach the
            // database without both values.
            if (_dbHelper == null || !_userId.HasValue) return;

            var confirm = CustomMessageBox.Show(this,
                "Se generarán nuevos códigos de recuperación. Los códigos anteriores dejaron de ser válidos.\n\n¿Desea continuar?",
                "Generar nuevos códigos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Disabling the button before the awaits stops a second click from starting another
            // regeneration meanwhile. After a success it stays disabled.
            btnRegenerar.IsEnabled = false;
            try
            {
                var newCodes = SecurityHelper.GenerarCodigosRecuperacion(8);
                // Select is deferred, so BCrypt hashes each code whenever the sequence is
                // enumerated, not on this line.
                var hashes = newCodes.Select(c => BCrypt.Net.BCrypt.HashPassword(c));
                // The database replacement is awaited before the local save. If it throws, the
                // catch runs and the locally stored codes are left as they were.
                await _dbHelper.ReemplazarCodigosRecuperacionAsync(_userId.Value, hashes);
                AlmacenamientoCodigosRecuperacionHelper.GuardarCodigos(newCodes);

                _codes.Clear();
                _codes.AddRange(newCodes);
                txtCodes.Text = string.Join("\n", _codes);
                btnExportar.IsEnabled = true;
                txtTitulo.Text = "Guarde estos códigos de recuperación:";
                txtCodes.Visibility = Visibility.Visible;
                panelSinCodigos.Visibility = Visibility.Collapsed;

                AppLog.Info("Seguridad", "CodigosRecuperacion", "Codigos de recuperacion regenerados.", "OK", extra: new Dictionary<string, string?> { ["UserId"] = _userId.Value.ToString() });
                CustomMessageBox.Show(this, "Se generaron nuevos códigos de recuperación. Guárdelos en un lugar seguro.", "Códigos generados", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // The button is re-enabled only on failure, so the user can retry.
                btnRegenerar.IsEnabled = true;
                AppLog.Error("Seguridad", "CodigosRecuperacion", "Error al regenerar codigos.", ex, "FALLA");
                CustomMessageBox.Show(this, "No se pudieron generar los nuevos códigos: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
