/*
 * Lets the user create an encrypted manual backup, stage an existing backup for restore on
 * restart, and set the folder and frequency for automatic backups. On load it reads
 * Settings.Default to fill the folder box, select the stored frequency (rewriting one legacy
 * value) and describe the last automatic backup. The create and import handlers follow the same
 * sequence: a guard against repeated clicks, a permission check, input checks, a password prompt,
 * then BackupHelper work on a thread-pool task while SetBusy locks the controls. Each known
 * exception type maps to its own warning and log entry. Settings.Default is the state every
 * handler reads and writes, and changes are persisted through UserSettingsSaveHelper.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using sistemaStock.Helpers;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para BackupControl.xaml
    /// </summary>
    public partial class BackupControl : UserControl
    {
        public BackupControl()
        {
            InitializeComponent();

            // Settings are read in the Loaded handler, not here. WPF can raise Loaded more than
            // once, so the fields are refreshed from Settings.Default each time the control
            // re-enters the visual tree.
            Loaded += BackupControl_Loaded;
        }

        private void BackupControl_Loaded(object sender, RoutedEventArgs e)
        {
            TxtAuto.Text = Settings.Default.AutoBackupFolder;
            // This must run before the status refresh. It can rewrite AutoBackupFrequency, and the
            // status text should be built from the normalized value.
            ApplyStoredFrequencySelection();
            RefreshAutoBackupStatus();
        }

        private void RefreshAutoBackupStatus()
        {
            // BackupSchedulerService builds the whole label from the stored last-run time, the
            // current time, the frequency and the folder; this method only displays the result.
            TxtUltimoAuto.Text = BackupSchedulerService.DescribeLastAutomaticBackup(
                Settings.Default.LastAutoBackup,
                DateTime.Now,
                Settings.Default.AutoBackupFrequency,
                Settings.Default.AutoBackupFolder);
        }

        private void ApplyStoredFrequencySelection()
        {
            // A null setting becomes empty, and FindFrequencyItem returns null for it, so nothing
            // is selected. Example: a stored " cada 1 hora " is trimmed, matched
            // case-insensitively, selected, and then saved back as "cada 1 hora" because the
            // stored text differed by its spaces.
            var storedFrequency = Settings.Default.AutoBackupFrequency?.Trim() ?? string.Empty;
            var selectedItem = FindFrequencyItem(storedFrequency);

            // Compatibilidad con versiones anteriores que guardaban el nombre
            // sin la cantidad de horas. Lo dejamos normalizado para que las
            // próximas ejecuciones ya reconozcan la frecuencia correcta.
            if (selectedItem == null && string.Equals(storedFrequency, "Cada hora", StringComparison.OrdinalIgnoreCase))
            {
                selectedItem = FindFrequencyItem("Cada 1 hora");
                if (selectedItem != null)
                {
                    CmbFrecuencia.SelectedItem = selectedItem;
                    TryUpdateFrequencySetting("Cada 1 hora");
                }
                // Returns even when "Cada 1 hora" is not among the items. In that case the legacy
                // value stays stored unchanged and the combo box is left without a selection.
                return;
            }

            // An unrecognised value is neither selected nor overwritten. The combo box stays
            // empty, so GuardarAuto_Click will ask the user to pick a frequency.
            if (selectedItem == null)
            {
                return;
            }

            CmbFrecuencia.SelectedItem = selectedItem;
            TryUpdateFrequencySetting(storedFrequency);
        }

        private ComboBoxItem? FindFrequencyItem(string frequency)
        {
            // Blank input returns null without scanning. Otherwise the first ComboBoxItem whose
            // Content is a string equal to the input, ignoring case, wins; items without string
            // content are skipped.
            if (string.IsNullOrWhiteSpace(frequency))
            {
                return null;
            }

            foreach (var item in CmbFrecuencia.Items)
            {
                if (item is ComboBoxItem comboBoxItem
                    && comboBoxItem.Content is string content
                    && string.Equals(content, frequency, StringComparison.OrdinalIgnoreCase))
                {
                    return comboBoxItem;
                }
            }

            return null;
        }

        private static void TryUpdateFrequencySetting(string normalizedFrequency)
        {
            // The comparison ignores case, so a value differing only in letter case causes no
            // save. The stored casing is kept in that case.
            if (string.Equals(Settings.Default.AutoBackupFrequency, normalizedFrequency, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The in-memory setting is assigned before the save attempt. If saving throws, the
            // exception is only reported and the new value stays in Settings.Default for the rest
            // of the session.
            Settings.Default.AutoBackupFrequency = normalizedFrequency;

            try
            {
                UserSettingsSaveHelper.TrySaveFromCaller(true);
            }
            catch (ConfigurationErrorsException ex)
            {
                ErrorReportHelper.ReportMessage($"No se pudo actualizar la frecuencia del respaldo automático: {ex}");
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ReportMessage($"Error inesperado al actualizar la frecuencia del respaldo automático: {ex}");
            }
        }

        private void Examinar_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name carries a timestamp down to the second, so repeated backups
            // get distinct default names in the Desktop folder.
            var dlg = ExportPathHelper.CreateSaveDialog(
                "Guardar respaldo de PRIRATO",
                "Respaldo PRIRATO cifrado (*.sicobak)|*.sicobak",
                ".sicobak",
                $"PRIRATO_backup_{DateTime.Now:yyyyMMdd_HHmmss}.sicobak",
                Environment.SpecialFolder.Desktop);

            if (dlg.ShowDialog() == true)
            {
                // Only a path accepted by ExportPathHelper is written to the box, and it is the
                // returned safePath, not the raw dialog name. A rejected path shows the error and
                // leaves the previous text in place. Cancelling does nothing.
                if (ExportPathHelper.TryValidatePath(dlg.FileName, out var safePath, out var error))
                {
                    TxtRuta.Text = safePath;
                    return;
                }

                CustomMessageBox.Show(
                    error,
                    "Copia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private async void BtnCrear_Click(object sender, RoutedEventArgs e)
        {
            // The guard is disposed when the method ends, after every await and early return.
            // While it is held, a second click on the same action is skipped.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Crear respaldo");
            if (accionUnica.Skipped) return;

            if (!await PermissionGuard.RequireAsync("Ajustes.Respaldo", "crear respaldos", AvisarSinPermiso)) return;

            // The path is normalized before the checks. "C:\x\copia" becomes "C:\x\copia.sicobak"
            // and passes, while "copia.zip" keeps its extension and is rejected just below.
            var destino = NormalizeBackupDestination(TxtRuta.Text.Trim());
            if (string.IsNullOrWhiteSpace(destino))
            {
                Avisar("Selecciona una ruta valida.", "Copia", MessageBoxImage.Warning);
                return;
            }

            if (!IsSecureBackupPath(destino))
            {
                Avisar("Las copias nuevas se guardan como .sicobak, protegidas con tu contraseña. Cambiá la extensión del archivo a .sicobak.\n\nUn respaldo .zip anterior se puede seguir importando.",
                    "Copia",
                    MessageBoxImage.Warning);
                return;
            }

            // Writes the normalized path back so the user sees any extension that was appended.
            TxtRuta.Text = destino;

            try
            {
                // The password is asked for before the overlay is shown. Cancelling or entering
                // only whitespace ends the method silently, and the finally block still runs.
                var password = PromptBackupPassword(
                    "Contraseña del respaldo",
                    "Ingresá una contraseña para este respaldo. Será necesaria para importarlo en esta u otra PC.",
                    requireConfirmation: true);
                if (string.IsNullOrWhiteSpace(password))
                {
                    return;
                }

                // The lambda captures the destination and password, so the background task uses
                // exactly the values checked above.
                Action backupAction = () => BackupHelper.CreatePortableBackup(destino, password);

                SetBusy(true, "Creando respaldo...");
                // The backup runs on the thread pool so the window stays responsive. The await
                // resumes on the UI thread, which allows the dialogs and control updates that
                // follow.
                await Task.Run(backupAction);

                // Avisar also clears the busy state, so the overlay is hidden before the success
                // dialog appears.
                Avisar("Respaldo creado de forma exitosa.", "Copia", MessageBoxImage.Information);
                AppLog.Info("Respaldo", "CrearRespaldo", "Respaldo creado manualmente.", "OK", extra: new Dictionary<string, string>
                {
                    ["Destino"] = destino
                });
            }
            catch (Exception ex)
            {
                // The overlay is hidden first so that any dialog or recovery flow below is not
                // shown behind it.
                SetBusy(false, "Procesando respaldo...");
                // For the SQLite engine, an exception that SqliteCorruptionHelper says requires
                // stopping the database is handed to the application-level handler, and no local
                // message is shown.
                if (string.Equals(Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase)
                    && SqliteCorruptionHelper.RequiresDatabaseStop(ex))
                {
                    App.HandleSqliteFailureDuringBackup(ex, "RecuperarBaseSQLiteDañadaDesdeRespaldo");
                    return;
                }

                // A storage exception carries its own message, which is shown as-is under a "not
                // enough space" title.
                if (ex is BackupHelper.BackupStorageException)
                {
                    Avisar(ex.Message, "Espacio insuficiente", MessageBoxImage.Warning);
                    return;
                }

                // Permission and general I/O failures get a generic message plus a warning log
                // entry that records the destination and the exception text.
                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    Avisar("No se pudo guardar el respaldo en la ubicacion elegida. Verifica permisos, espacio disponible y que el archivo no este abierto.",
                        "Copia",
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "CrearRespaldo", "No se pudo escribir el respaldo manual.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Destino"] = destino,
                            ["Error"] = ex.Message
                        });
                    return;
                }

                // Any other exception gets the full error report and an error log entry that
                // includes the exception object.
                ErrorReportHelper.ShowError(ex, "Error al crear respaldo:", "Copia");
                AppLog.Error("Respaldo", "CrearRespaldo", "Error al crear respaldo manual.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["Destino"] = destino });
            }
            finally
            {
                // Runs on every exit path, including a cancelled password prompt. SetBusy only
                // assigns properties, so calling it again after the catch block does no harm.
                SetBusy(false, "Procesando respaldo...");
            }
        }

        private void ImportExaminar_Click(object sender, RoutedEventArgs e)
        {
            // Only puts the chosen file in the box. Whether the file exists is checked at import
            // time, and both .sicobak and legacy .zip files are listed.
            var dlg = new OpenFileDialog
            {
                Filter = "Respaldos PRIRATO (*.sicobak;*.zip)|*.sicobak;*.zip|Respaldo PRIRATO cifrado (*.sicobak)|*.sicobak|ZIP legacy (*.zip)|*.zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (dlg.ShowDialog() == true)
            {
                TxtImportar.Text = dlg.FileName;
            }
        }

        private async void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Importar respaldo");
            if (accionUnica.Skipped) return;

            if (!await PermissionGuard.RequireAsync("Ajustes.Respaldo", "importar respaldos", AvisarSinPermiso)) return;

            // The existence check happens when the user clicks. A file removed after this point
            // surfaces later as an I/O exception in the catch chain.
            var origen = TxtImportar.Text.Trim();
            if (string.IsNullOrWhiteSpace(origen) || !File.Exists(origen))
            {
                Avisar("Selecciona un archivo de respaldo valido.", "Copia", MessageBoxImage.Warning);
                return;
            }

            // Declining the confirmation leaves everything untouched, because nothing has been
            // changed yet.
            if (!ConfirmarReemplazoDeDatos())
            {
                return;
            }

            try
            {
                // Stays null for files that BackupHelper does not report as password protected,
                // and StageRestoreBackup then receives null.
                string? password = null;
                if (BackupHelper.IsPasswordProtectedSecureBackup(origen))
                {
                    password = PromptBackupPassword(
                        "Contraseña del respaldo",
                        "Ingresá la contraseña con la que se creó este respaldo.",
                        requireConfirmation: false);
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        return;
                    }
                }

                SetBusy(true, "Preparando respaldo para restaurar...");

                // Staging runs off the UI thread. If it throws, the restart flag below is never
                // set and no restart happens.
                await Task.Run(() => BackupHelper.StageRestoreBackup(origen, password));
                // The flag is set only after staging succeeded. It is saved immediately so it
                // survives the restart that follows.
                Settings.Default.DbRestartPending = true;
                UserSettingsSaveHelper.TrySaveFromCaller(true);

                Avisar("El respaldo quedó listo para restaurarse. PRIRATO se reiniciará para aplicar los cambios de forma segura.",
                    "Copia",
                    MessageBoxImage.Information);

                AppLog.Info("Respaldo", "ImportarRespaldo", "Respaldo preparado para restauración diferida con reinicio.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Origen"] = origen
                    });

                // Restarting is the last step, after the user has been told and the log entry has
                // been written.
                App.Restart("RestaurarRespaldo");
            }
            catch (Exception ex)
            {
                // The exception checks run in order and the first matching type handles the case.
                // Each known BackupHelper exception gets its own title and log message, and
                // unknown exceptions fall through to the generic error report.
                SetBusy(false, "Procesando respaldo...");
                if (ex is BackupHelper.SecureBackupInvalidPasswordException)
                {
                    Avisar("La contraseña ingresada no es correcta. Verificala e intenta nuevamente.",
                        "Contraseña incorrecta",
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "Contraseña incorrecta al importar respaldo.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen
                        });
                    return;
                }

                // Raised when the helper needed a password that was not supplied. The user is
                // asked to retry instead of being shown a generic error.
                if (ex is BackupHelper.SecureBackupPasswordRequiredException)
                {
                    Avisar("Este respaldo esta protegido con contraseña. Ingresala para poder importarlo.",
                        "Contraseña requerida",
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "Se intento importar un respaldo protegido sin contraseña.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen
                        });
                    return;
                }

                if (ex is BackupHelper.BackupStorageException)
                {
                    Avisar(ex.Message, "Espacio insuficiente", MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "No hay espacio para comprobar la copia antes de importarla.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen
                        });
                    return;
                }

                // For non-portable and unsupported backups, the helper's own message is shown,
                // since it explains the specific incompatibility.
                if (ex is BackupHelper.SecureBackupNotPortableException)
                {
                    Avisar(ex.Message,
                        "Respaldo no portable",
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "Se intento importar un respaldo local-only en un entorno no compatible.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen
                        });
                    return;
                }

                if (ex is BackupHelper.SecureBackupUnsupportedException)
                {
                    Avisar(ex.Message,
                        "Respaldo no compatible",
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "Respaldo no compatible con esta version.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen,
                            ["Error"] = ex.Message
                        });
                    return;
                }

                if (ex is BackupHelper.BackupDatabaseInvalidException)
                {
                    Avisar(ex.Message, "Copia no valida", MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "La base de datos de la copia no se pudo abrir; no se tocó ningún dato actual.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen
                        });
                    return;
                }

                // Corrupt archive data is reported with a fixed message. The exception text goes
                // only to the log.
                if (ex is InvalidDataException)
                {
                    Avisar("El archivo de respaldo no es valido o esta dañado.", "Copia", MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "Archivo de respaldo invalido o dañado.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen,
                            ["Error"] = ex.Message
                        });
                    return;
                }

                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    Avisar("No se pudo leer el respaldo. Verifica permisos y que el archivo no este abierto en otro programa.",
                        "Copia",
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Respaldo", "ImportarRespaldo", "No se pudo leer el respaldo.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = origen,
                            ["Error"] = ex.Message
                        });
                    return;
                }

                ErrorReportHelper.ShowError(ex, "Error al importar respaldo:", "Copia");
                AppLog.Error("Respaldo", "ImportarRespaldo", "Error al importar respaldo.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["Origen"] = origen });
            }
            finally
            {
                SetBusy(false, "Procesando respaldo...");
            }
        }

        private void AutoExaminar_Click(object sender, RoutedEventArgs e)
        {
            // The picker starts at the folder already in the box, or at the Desktop when the box
            // is blank. The choice only fills the box; nothing is saved until GuardarAuto_Click.
            var dlg = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = "Elige la carpeta donde guardar los backups",
                InitialDirectory = string.IsNullOrWhiteSpace(TxtAuto.Text)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : TxtAuto.Text
            };
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                TxtAuto.Text = dlg.FileName;
            }
        }

        private async void GuardarAuto_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Guardar respaldo automático");
            if (accionUnica.Skipped) return;

            if (!await PermissionGuard.RequireAsync("Ajustes.Respaldo", "configurar los respaldos automáticos", AvisarSinPermiso)) return;

            // The folder is checked only for being non-blank here; its existence is not verified.
            var carpeta = TxtAuto.Text.Trim();
            if (string.IsNullOrWhiteSpace(carpeta))
            {
                CustomMessageBox.Show("Selecciona una carpeta valida.", "Automatico", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CmbFrecuencia.SelectedItem is not ComboBoxItem item)
            {
                CustomMessageBox.Show("Selecciona la frecuencia deseada.", "Automatico", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The frequency is taken from the selected item's display text, the same string that
            // ApplyStoredFrequencySelection later matches against.
            var frequency = item.Content?.ToString() ?? string.Empty;

            // Si el motor no es MySql y el usuario activa el respaldo automático
            // sin haber cargado aún la contraseña global, la pedimos acá mismo
            // para que el respaldo programado tenga con qué cifrar.
            if (!string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(frequency, "Nunca", StringComparison.OrdinalIgnoreCase)
                && !CloudSecretsConfig.HasBackupPassword())
            {
                // Reached only for engines other than MySql, a frequency other than "Nunca", and
                // no stored backup password. Cancelling aborts the save, so the folder and
                // frequency stay unchanged.
                var nuevaPassword = PromptBackupPassword(
                    "Contraseña de respaldos automáticos",
                    "Ingresá la contraseña que se usará para los respaldos automáticos. Será necesaria para restaurarlos en esta u otra PC.",
                    requireConfirmation: true);

                if (string.IsNullOrWhiteSpace(nuevaPassword))
                {
                    CustomMessageBox.Show(
                        "Para activar respaldos automáticos en esta versión necesitás configurar una contraseña.",
                        "Contraseña requerida",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The password is stored before the settings are written, so a scheduled backup
                // enabled by this save already has a password available.
                CloudSecretsConfig.SetBackupPassword(nuevaPassword);
            }

            Settings.Default.AutoBackupFolder = carpeta;
            Settings.Default.AutoBackupFrequency = frequency;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            // The status label is refreshed after saving so it reflects the new folder and
            // frequency.
            RefreshAutoBackupStatus();

            CustomMessageBox.Show("Configuracion guardada.", "Automatico", MessageBoxButton.OK, MessageBoxImage.Information);
            AppLog.Info("Respaldo", "ConfigurarRespaldoAuto", "Configuracion de respaldo automatico guardada.", "OK",
                extra: new Dictionary<string, string> { ["Carpeta"] = carpeta, ["Frecuencia"] = item.Content?.ToString() });
        }

        private static bool IsSecureBackupPath(string path)
        {
            // The extension check ignores case: "copia.SICOBAK" passes, and "copia.zip" or a name
            // without an extension fails.
            return string.Equals(Path.GetExtension(path), ".sicobak", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeBackupDestination(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // An extension is appended only when the path has none. "respaldo.bak" is left alone
            // and then rejected by IsSecureBackupPath, and "copia" becomes "copia.sicobak".
            return string.IsNullOrWhiteSpace(Path.GetExtension(path)) ? path + ".sicobak" : path;
        }

        private MessageBoxResult Avisar(string mensaje, string titulo, MessageBoxImage icono)
        {
            // Every message shown through this method first hides the overlay and re-enables the
            // controls, which is why the create and import flows can show a dialog at any point.
            SetBusy(false, "Procesando respaldo...");

            // The dialog is owned by the hosting window when there is one, and is shown without an
            // owner otherwise. Both calls pass MessageBoxResult.None as the default result.
            var owner = Window.GetWindow(this) as Window;
            return owner == null
                ? CustomMessageBox.Show(mensaje, titulo, MessageBoxButton.OK, icono, MessageBoxResult.None)
                : CustomMessageBox.Show(owner, mensaje, titulo, MessageBoxButton.OK, icono, MessageBoxResult.None);
        }

        private void AvisarSinPermiso(string mensaje, string titulo)
        {
            // Adapts the (message, title) callback that PermissionGuard.RequireAsync expects,
            // always using the warning icon.
            Avisar(mensaje, titulo, MessageBoxImage.Warning);
        }

        private bool ConfirmarReemplazoDeDatos()
        {
            const string mensaje = "Importar esta copia reemplaza los datos actuales de este equipo (base de datos y configuración).\n\n" +
                                   "Antes de reemplazarlos, PRIRATO comprueba que la copia se pueda abrir y guarda una copia de seguridad de lo que hay ahora. Al terminar, el programa se reinicia.\n\n" +
                                   "¿Querés continuar?";

            var owner = Window.GetWindow(this) as Window;
            // No is the default button, and only an explicit Yes returns true. Any other result
            // cancels the import.
            var result = owner == null
                ? CustomMessageBox.Show(mensaje, "Importar copia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : CustomMessageBox.Show(owner, mensaje, "Importar copia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            return result == MessageBoxResult.Yes;
        }

        private string? PromptBackupPassword(string title, string message, bool requireConfirmation)
        {
            // The dialog is owned by the window hosting this control, so it stays modal over it.
            var dialog = new BackupPasswordWindow(title, message, requireConfirmation)
            {
                Owner = Window.GetWindow(this)
            };

            var confirmed = dialog.ShowDialog();
            // Returns null unless the dialog returned true. Callers treat null and whitespace-only
            // passwords the same way, as a cancellation.
            return confirmed == true ? dialog.Password : null;
        }

        private void SetBusy(bool isBusy, string message = "Procesando respaldo...")
        {
            // The message text is updated even when the overlay is being hidden. The hiding calls
            // pass the default text so the next display starts from it.
            BusyText.Text = message;
            BusyOverlay.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;

            // The scroll content is disabled as a whole, and each action button and the frequency
            // combo box are also disabled, so no second operation can start during a backup.
            ContentScroll.IsEnabled = !isBusy;
            BtnExaminarCrear.IsEnabled = !isBusy;
            BtnCrear.IsEnabled = !isBusy;
            BtnExaminarImportar.IsEnabled = !isBusy;
            BtnImportar.IsEnabled = !isBusy;
            BtnExaminarAuto.IsEnabled = !isBusy;
            BtnGuardarAuto.IsEnabled = !isBusy;
            CmbFrecuencia.IsEnabled = !isBusy;
        }
    }
}
