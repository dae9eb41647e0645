/*
 * WPF panel for making and restoring MySQL backups by hand and for storing the folder and
 * frequency of automatic backups. On load it reads the stored folder and frequency from user
 * settings and shows a status line from BackupSchedulerService. Creating and importing share one
 * pattern: a button guard against repeated clicks, a permission check on "Ajustes.Respaldo", input
 * checks, then the MySqlBackupHelper call on a worker thread. Each known exception type maps to
 * its own message and log entry. SetBusy disables the panel and shows a wait cursor while work
 * runs, and every path turns it off again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Settings = sistemaStock.Properties.Settings;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    public partial class MySqlBackupControl : System.Windows.Controls.UserControl
    {
        public MySqlBackupControl()
        {
            InitializeComponent();
            // Loaded can fire again if the control is re-added to a visual tree, and each time the
            // fields are reloaded from settings.
            Loaded += BackupControl_Loaded;
        }

        private void BackupControl_Loaded(object sender, RoutedEventArgs e)
        {
            TxtAuto.Text = Settings.Default.AutoBackupFolder;
            // Must run before RefreshAutoBackupStatus, because it may rewrite the stored frequency
            // (for example "Cada hora" becomes "Cada 1 hora") and the status text should use that
            // value.
            ApplyStoredFrequencySelection();
            RefreshAutoBackupStatus();
        }

        private void RefreshAutoBackupStatus()
        {
            // Passes the current time explicitly, so the text is only as fresh as the last
            // refresh; it is recomputed on load and after saving settings.
            TxtUltimoAuto.Text = sistemaStock.Services.BackupSchedulerService.DescribeLastAutomaticBackup(
                Settings.Default.LastAutoBackup,
                DateTime.Now,
                Settings.Default.AutoBackupFrequency,
                Settings.Default.AutoBackupFolder);
        }

        /// <summary>
        /// Trims the stored value and matches it against the combo items ignoring case; on a match
        /// it selects the item and stores the trimmed text, so " cada 1 hora " is saved as "cada 1
        /// hora". If nothing matches, no item is selected and settings are left alone.
        /// </summary>
        private void ApplyStoredFrequencySelection()
        {
            var stored = Settings.Default.AutoBackupFrequency?.Trim() ?? string.Empty;
            var item = FindFrequencyItem(stored);
            if (item != null)
            {
                CmbFrecuencia.SelectedItem = item;
                TryUpdateFrequencySetting(stored);
                return;
            }

            // Reached only when no combo item is literally "Cada hora", so that value is mapped to
            // the "Cada 1 hora" item, if one exists.
            if (string.Equals(stored, "Cada hora", StringComparison.OrdinalIgnoreCase))
            {
                item = FindFrequencyItem("Cada 1 hora");
                if (item != null)
                {
                    CmbFrecuencia.SelectedItem = item;
                    TryUpdateFrequencySetting("Cada 1 hora");
                }
            }
        }

        /// <summary>
        /// Compares only items whose Content is a string, ignoring case; a null or blank frequency
        /// returns null without scanning.
        /// </summary>
        private ComboBoxItem FindFrequencyItem(string frequency)
        {
            if (string.IsNullOrWhiteSpace(frequency)) return null;
            foreach (ComboBoxItem cb in CmbFrecuencia.Items)
            {
                if (cb.Content is string c &&
                    string.Equals(c, frequency, StringComparison.OrdinalIgnoreCase))
                {
                    return cb;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns early when the value already matches ignoring case, so a normal load does not
        /// rewrite the settings file.
        /// </summary>
        private static void TryUpdateFrequencySetting(string normalizedFrequency)
        {
            if (string.Equals(Settings.Default.AutoBackupFrequency, normalizedFrequency, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The in-memory setting keeps the new value even if the save below fails.
            Settings.Default.AutoBackupFrequency = normalizedFrequency;
            try
            {
                Helpers.UserSettingsSaveHelper.TrySaveFromCaller();
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // Save errors are reported rather than thrown, so a failed save does not stop the
                // panel from loading.
                Helpers.ErrorReportHelper.ReportMessage($"No se pudo actualizar la frecuencia del respaldo automático: {ex}");
            }
            catch (Exception ex)
            {
                Helpers.ErrorReportHelper.ReportMessage($"Error inesperado al actualizar la frecuencia del respaldo automático: {ex}");
            }
        }

        private void Examinar_Click(object sender, RoutedEventArgs e)
        {
            // Suggests a timestamped name built from the current time in yyyyMMdd_HHmmss form,
            // starting on the Desktop.
            var saveFileDialog = Helpers.ExportPathHelper.CreateSaveDialog(
                "Guardar respaldo MySQL",
                "Archivo SQL (*.sql)|*.sql",
                "sql",
                $"PRIRATO_backup_{DateTime.Now:yyyyMMdd_HHmmss}.sql",
                Environment.SpecialFolder.Desktop);

            if (saveFileDialog.ShowDialog() != true) return;

            // Only a path that passes validation reaches TxtRuta; on failure the warning is shown
            // and the previous text stays.
            if (!Helpers.ExportPathHelper.TryValidatePath(saveFileDialog.FileName, out var fullPath, out var error))
            {
                Helpers.CustomMessageBox.Show(error, "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtRuta.Text = fullPath;
        }

        private async void BtnCrear_Click(object sender, RoutedEventArgs e)
        {
            // The using keeps the guard held across every await, so it is released only when the
            // whole handler finishes.
            using var _accionUnica = Helpers.ButtonActionGuard.Enter(sender, "Crear respaldo MySQL");
            if (_accionUnica.Skipped) return;

            if (!await Helpers.PermissionGuard.RequireAsync(
                    "Ajustes.Respaldo",
                    "crear respaldos"))
            {
                return;
            }

            // TxtRuta can also be typed by hand, so an edited path gets only this emptiness check,
            // not the validation done in Examinar_Click.
            var destino = TxtRuta.Text.Trim();
            if (string.IsNullOrWhiteSpace(destino))
            {
                Helpers.CustomMessageBox.Show("Selecciona una ruta valida.", "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SetBusy(true);
                // Runs the dump off the UI thread; exceptions thrown inside resurface at the await
                // and reach the catch blocks below.
                await Task.Run(() => Helpers.MySqlBackupHelper.CreateBackup(destino));
                // Cleared before the success dialog so the dialog appears with a normal cursor and
                // an enabled panel; the finally call repeats this harmlessly.
                SetBusy(false);

                Helpers.CustomMessageBox.Show("Respaldo creado de forma exitosa.", "Copia", MessageBoxButton.OK, MessageBoxImage.Information);
                Helpers.AppLog.Info("Respaldo", "CrearRespaldo", "Respaldo MySQL creado manualmente.", "OK", extra: new Dictionary<string, string?> { ["Destino"] = destino });
            }
            catch (FileNotFoundException ex)
            {
                // The user message assumes the missing file is mysqldump, while the actual
                // exception text is kept in the log.
                SetBusy(false);
                Helpers.CustomMessageBox.Show(
                    "No se encontró la herramienta 'mysqldump'. Verifica que MySQL esté instalado y que el directorio bin esté agregado a PATH.",
                    "Copia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Helpers.AppLog.Advertencia("Respaldo", "CrearRespaldo", "mysqldump no encontrado.", "FALLA", extra: new Dictionary<string, string?> { ["Destino"] = destino, ["Error"] = ex.Message });
            }
            catch (TimeoutException ex)
            {
                SetBusy(false);
                // Timeout and invalid-data cases show the exception's own message as a warning,
                // since those messages come from the helper.
                Helpers.CustomMessageBox.Show(ex.Message, "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                Helpers.AppLog.Advertencia("Respaldo", "CrearRespaldo", "mysqldump superó el tiempo máximo.", "FALLA", extra: new Dictionary<string, string?> { ["Destino"] = destino });
            }
            catch (InvalidDataException ex)
            {
                SetBusy(false);
                Helpers.CustomMessageBox.Show(ex.Message, "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                Helpers.AppLog.Advertencia("Respaldo", "CrearRespaldo", "El respaldo MySQL no terminó correctamente y se descartó.", "FALLA", extra: new Dictionary<string, string?> { ["Destino"] = destino });
            }
            catch (Exception ex)
            {
                SetBusy(false);
                // Any other failure shows the full exception through ErrorReportHelper and is
                // logged at Error level instead of Advertencia.
                Helpers.ErrorReportHelper.ShowError(ex, "Error al crear respaldo:", "Copia");
                Helpers.AppLog.Error("Respaldo", "CrearRespaldo", "Error al crear respaldo MySQL.", ex, "FALLA", extra: new Dictionary<string, string?> { ["Destino"] = destino });
            }
            finally
            {
                // Restores the cursor and panel even if a message box or log call inside a catch
                // block throws.
                SetBusy(false);
            }
        }

        private void ImportExaminar_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the save path, the chosen file gets no extra validation here; its existence
            // is checked only when importing.
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Archivo SQL (*.sql)|*.sql",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (openFileDialog.ShowDialog() == true)
            {
                TxtImportar.Text = openFileDialog.FileName;
            }
        }

        private async void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            using var _accionUnica = Helpers.ButtonActionGuard.Enter(sender, "Importar respaldo MySQL");
            if (_accionUnica.Skipped) return;

            if (!await Helpers.PermissionGuard.RequireAsync(
                    "Ajustes.Respaldo",
                    "importar respaldos"))
            {
                return;
            }

            var origen = TxtImportar.Text.Trim();
            // Checked again at click time because the text box can be edited after browsing or the
            // file may have been moved.
            if (string.IsNullOrWhiteSpace(origen) || !File.Exists(origen))
            {
                Helpers.CustomMessageBox.Show("Selecciona un archivo de respaldo valido.", "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The user must answer Yes explicitly; the dialog defaults to No.
            if (!ConfirmarReemplazoDeDatos())
            {
                return;
            }

            try
            {
                SetBusy(true);
                await Task.Run(() => Helpers.MySqlBackupHelper.RestoreBackup(origen));

                // The in-app database is reloaded only when the running application is App;
                // otherwise the restore completes without a reload.
                if (Application.Current is App app)
                {
                    await app.ReloadDatabaseAfterRestoreAsync();
                }

                // Busy is cleared only after both restore and reload finish, so the panel stays
                // disabled for the whole sequence.
                SetBusy(false);

                Helpers.CustomMessageBox.Show(
                    "Respaldo importado con exito.",
                    "Copia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Helpers.AppLog.Info("Respaldo", "ImportarRespaldo", "Respaldo MySQL importado manualmente.", "OK", extra: new Dictionary<string, string?> { ["Origen"] = origen });
            }
            catch (FileNotFoundException ex)
            {
                // Shows the exception message because here either a MySQL tool or the backup file
                // itself may be missing.
                SetBusy(false);
                Helpers.CustomMessageBox.Show(
                    ex.Message,
                    "Copia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Helpers.AppLog.Advertencia("Respaldo", "ImportarRespaldo", "Falta una herramienta de MySQL o el archivo.", "FALLA", extra: new Dictionary<string, string?> { ["Origen"] = origen, ["Error"] = ex.Message });
            }
            catch (InvalidDataException ex)
            {
                SetBusy(false);
                Helpers.CustomMessageBox.Show(ex.Message, "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                Helpers.AppLog.Advertencia("Respaldo", "ImportarRespaldo", "El respaldo MySQL está incompleto y no se restauró.", "FALLA", extra: new Dictionary<string, string?> { ["Origen"] = origen });
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
            {
                // FileNotFoundException is an IOException, so it must stay caught above this
                // filtered block to keep its Error-level dialog and separate log entry.
                SetBusy(false);
                Helpers.CustomMessageBox.Show(ex.Message, "Copia", MessageBoxButton.OK, MessageBoxImage.Warning);
                Helpers.AppLog.Advertencia("Respaldo", "ImportarRespaldo", "La restauración MySQL no se completó.", "FALLA", extra: new Dictionary<string, string?> { ["Origen"] = origen });
            }
            catch (Exception ex)
            {
                SetBusy(false);
                // Unlisted exception types fall through to the general error report.
                Helpers.ErrorReportHelper.ShowError(ex, "Error al importar respaldo:", "Copia");
                Helpers.AppLog.Error("Respaldo", "ImportarRespaldo", "Error al importar respaldo MySQL.", ex, "FALLA", extra: new Dictionary<string, string?> { ["Origen"] = origen });
            }
            finally
            {
                SetBusy(false);
            }
        }

        private bool ConfirmarReemplazoDeDatos()
        {
            // Without a hosting window the dialog is shown with no owner.
            var owner = Window.GetWindow(this);
            var mensaje = "Importar esta copia reemplaza los datos actuales de la base MySQL.\n\n" +
                          "Antes de reemplazarlos, PRIRATO guarda una copia de seguridad de lo que hay ahora y, si la restauración falla, la repone. " +
                          "Mientras dure, no uses el sistema desde otras PC.\n\n¿Querés continuar?";
            // Any result other than Yes, including closing the dialog, cancels the import.
            return (owner != null
                ? Helpers.CustomMessageBox.Show(owner, mensaje, "Importar copia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : Helpers.CustomMessageBox.Show(mensaje, "Importar copia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No))
                   == MessageBoxResult.Yes;
        }

        private void SetBusy(bool isBusy)
        {
            // Disabling the control also disables all its child buttons, so no second action
            // starts while work runs; OverrideCursor applies to the whole application.
            IsEnabled = !isBusy;
            Mouse.OverrideCursor = isBusy ? Cursors.Wait : null;
        }

        private void AutoExaminar_Click(object sender, RoutedEventArgs e)
        {
            // Opens at the folder currently in TxtAuto, or the Desktop when it is blank.
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = "Elige la carpeta donde guardar los backups",
                InitialDirectory = string.IsNullOrWhiteSpace(TxtAuto.Text)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : TxtAuto.Text
            };

            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                TxtAuto.Text = dialog.FileName;
            }
        }

        private async void GuardarAuto_Click(object sender, RoutedEventArgs e)
        {
            using var _accionUnica = Helpers.ButtonActionGuard.Enter(sender, "Guardar respaldo automático");
            if (_accionUnica.Skipped) return;

            if (!await Helpers.PermissionGuard.RequireAsync(
                    "Ajustes.Respaldo",
                    "configurar los respaldos automáticos"))
            {
                return;
            }

            // Only emptiness is checked; the folder is stored as typed, even if it does not exist
            // yet.
            var carpeta = TxtAuto.Text.Trim();
            if (string.IsNullOrWhiteSpace(carpeta))
            {
                Helpers.CustomMessageBox.Show("Selecciona una carpeta valida.", "Automatico", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CmbFrecuencia.SelectedItem is not ComboBoxItem selected)
            {
                Helpers.CustomMessageBox.Show("Selecciona la frecuencia deseada.", "Automatico", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both values are written before saving, so the stored folder and frequency change
            // together.
            Settings.Default.AutoBackupFolder = carpeta;
            Settings.Default.AutoBackupFrequency = (string)selected.Content;
            Helpers.UserSettingsSaveHelper.TrySaveFromCaller();
            // Refreshes the status line so it reflects the folder and frequency just saved.
            RefreshAutoBackupStatus();

            Helpers.CustomMessageBox.Show("Configuracion guardada.", "Automatico", MessageBoxButton.OK, MessageBoxImage.Information);
            // The log entry records both the folder and the chosen frequency.
            Helpers.AppLog.Info("Respaldo", "ConfigurarRespaldoAuto", "Configuracion de respaldo automatico guardada.", "OK", extra: new Dictionary<string, string?> { ["Carpeta"] = carpeta, ["Frecuencia"] = selected.Content?.ToString() });
        }
    }
}
