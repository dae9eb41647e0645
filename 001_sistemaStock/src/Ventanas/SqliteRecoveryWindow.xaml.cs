/*
 * Recovery dialog for a local SQLite database that cannot be used, offering two ways out: stage a
 * restore from a chosen backup file, or replace the database with an empty one while keeping the
 * old file. Both handlers run their file work on a thread-pool task and wrap it in SetBusy, which
 * locks all three buttons. Each logs its result and closes the window with a true result on
 * success. Callers tell the two outcomes apart through StartedFreshDatabase; the import path
 * instead sets DbRestartPending in the user settings.
 */
using Microsoft.Win32;
using sistemaStock.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class SqliteRecoveryWindow : Window
    {
        /// <summary>
        /// Fixed at construction; both the import and the fresh-start operations act on this same
        /// path.
        /// </summary>
        private readonly string _databasePath;

        /// <summary>
        /// Becomes true only after StartFreshDatabase returns without throwing. A successful import
        /// leaves it false, so a true dialog result with this false means a restore was staged.
        /// </summary>
        public bool StartedFreshDatabase { get; private set; }

        /// <summary>
        /// The public entry always passes false, so the canonical-path check cannot be skipped from
        /// outside the assembly.
        /// </summary>
        public SqliteRecoveryWindow(string databasePath) : this(databasePath, false)
        {
        }

        /// <summary>
        /// Internal overload that can bypass the path check; localDataLikelyCopied only swaps the
        /// displayed texts, while the buttons and their handlers stay the same.
        /// </summary>
        internal SqliteRecoveryWindow(
            string databasePath,
            bool allowNonCanonicalPath,
            bool localDataLikelyCopied = false)
        {
            // Validation runs before InitializeComponent, so a rejected path throws without
            // building any UI.
            if (!allowNonCanonicalPath &&
                !SecureSqliteDatabase.IsCanonicalMainDatabasePath(databasePath))
            {
                throw new ArgumentException(
                    "La pantalla de recuperación solo acepta la base local principal.",
                    nameof(databasePath));
            }

            InitializeComponent();
            _databasePath = databasePath;

            if (localDataLikelyCopied)
            {
                Title = "Los datos no pueden abrirse en este equipo";
                TitleText.Text = "Los datos no pueden abrirse en este equipo";
                DescriptionText.Text =
                    "Estos datos parecen provenir de otra PC o perfil de Windows. " +
                    "PRIRATO encontró la información, pero no puede usar aquí la clave con la que fue protegida.";
                WarningText.Text =
                    "La base puede estar sana. Para conservarla, importá un respaldo con contraseña creado en el equipo original. " +
                    "Un respaldo automático sin contraseña sólo puede restaurarse en la misma sesión de Windows.";
            }
        }
        /// <summary>
        /// Async void event handler; every failure after the file and password prompts is caught
        /// below, so none escapes to the dispatcher.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            // The using keeps the guard alive until the whole method ends, including the awaited
            // staging. When it reports Skipped the handler does nothing.
            using var accionUnica = ButtonActionGuard.Enter(
                sender,
                "Importar respaldo de recuperacion");
            if (accionUnica.Skipped) return;

            var dialog = new OpenFileDialog
            {
                Title = "Importar copia de respaldo",
                Filter = "Respaldos PRIRATO (*.sicobak;*.zip)|*.sicobak;*.zip|" +
                         "Respaldo PRIRATO cifrado (*.sicobak)|*.sicobak|" +
                         "ZIP legacy (*.zip)|*.zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // ShowDialog returns bool?, so a cancel or a null result both return here before
            // anything changes.
            if (dialog.ShowDialog(this) != true) return;

            // Stays null for backups not detected as password-protected, and is passed to staging
            // as null.
            string password = null;
            if (BackupHelper.IsPasswordProtectedSecureBackup(dialog.FileName))
            {
                var passwordWindow = new BackupPasswordWindow(
                    "Contraseña del respaldo",
                    "Ingresá la contraseña con la que se creó este respaldo.",
                    false)
                {
                    Owner = this
                };

                // Cancelling the password prompt aborts before the busy state is entered.
                if (passwordWindow.ShowDialog() != true) return;
                password = passwordWindow.Password;
            }

            SetBusy(true, "Preparando la copia para restaurar...");
            try
            {
                var report = await Task.Run(() =>
                    BackupHelper.StageRecoveryRestoreBackup(
                        dialog.FileName,
                        password,
                        _databasePath));

                // Reached only if staging did not throw. The flag is then saved with failure
                // reporting requested.
                Settings.Default.DbRestartPending = true;
                UserSettingsSaveHelper.TrySaveFromCaller(reportFailure: true);

                // Null WAL or key names in the report are logged as "N/A" rather than left empty.
                AppLog.Info(
                    "Respaldo",
                    "ImportarDesdeRecuperacion",
                    "El respaldo quedó preparado desde la pantalla de recuperación previa al inicio.",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Origen"] = dialog.FileName,
                        ["BaseDañada"] = report.DatabaseFileName,
                        ["WalDañado"] = report.WalFileName ?? "N/A",
                        ["ClavePreservada"] = report.KeyFileName ?? "N/A"
                    });

                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Respaldo",
                    "ImportarDesdeRecuperacion",
                    "No se pudo preparar el respaldo desde la pantalla de recuperación.",
                    ex,
                    "FALLA",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Origen"] = dialog.FileName
                    });

                // Shows a mapped message instead of the raw exception text, except for the cases
                // GetFriendlyError passes through.
                CustomMessageBox.ShowInfo(
                    GetFriendlyError(ex),
                    "No se pudo importar la copia");
            }
            finally
            {
                // Runs even after a successful close, so the buttons are always re-enabled when
                // the handler ends.
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// The switch takes the first matching arm. The not-portable and unsupported cases show
        /// their own exception message. IO and access errors share one message, and any other
        /// exception gets a generic text.
        /// </summary>
        private static string GetFriendlyError(Exception ex)
        {
            return ex switch
            {
                BackupHelper.SecureBackupInvalidPasswordException => "La contraseña ingresada no es correcta.",
                BackupHelper.SecureBackupPasswordRequiredException => "Este respaldo está protegido con contraseña.",
                BackupHelper.SecureBackupNotPortableException => ex.Message,
                BackupHelper.SecureBackupUnsupportedException => ex.Message,
                InvalidDataException => "El archivo de respaldo no es válido o está dañado.",
                UnauthorizedAccessException or IOException =>
                    "No se pudo leer el respaldo o conservar la base dañada. Verificá permisos, espacio disponible y que el archivo no esté abierto.",
                _ => "No se pudo preparar el respaldo. Contactá a soporte de PRIRATO."
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and reports false to the caller.
            DialogResult = false;
        }

        private async void StartFresh_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(
                sender,
                "Iniciar base nueva");
            if (accionUnica.Skipped) return;

            var confirmation = CustomMessageBox.ShowOptions(
                "ATENCIÓN: iniciar sin datos no recupera las ventas, productos, " +
                "clientes ni caja de la base dañada. La base anterior se conservará " +
                "en la carpeta de datos para soporte, pero PRIRATO comenzará vacío.\n\n" +
                "¿Querés continuar?",
                "Iniciar base nueva",
                150,
                "Cancelar",
                "Iniciar sin datos");

            // Only a return value of 1 proceeds; any other value, including a dismissed dialog,
            // leaves the database untouched.
            if (confirmation != 1) return;

            SetBusy(true, "Creando una base nueva y conservando la anterior...");
            try
            {
                // The returned report supplies the preserved file name and whether a new key was
                // generated, both written to the log.
                var report = await Task.Run(() =>
                    SecureSqliteDatabase.StartFreshDatabase(_databasePath));

                // Set before closing so the caller can read it once ShowDialog returns.
                StartedFreshDatabase = true;
                AppLog.Advertencia(
                    "Respaldo",
                    "IniciarBaseNueva",
                    "El usuario eligió iniciar una base nueva desde la pantalla de recuperación.",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["BaseAnterior"] = report.PreservedFileName,
                        ["ClaveRegenerada"] = report.KeyRegenerated ? "SI" : "NO"
                    });

                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Respaldo",
                    "IniciarBaseNueva",
                    "No se pudo crear la base nueva sin datos.",
                    ex);
                // A failure here shows a fixed message and logs the exception; the property stays
                // false.
                CustomMessageBox.ShowInfo(
                    "No se pudo iniciar una base nueva sin datos. La base anterior no fue reemplazada. Contactá a soporte de PRIRATO.",
                    "No se pudo iniciar");
            }
            finally
            {
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// Single place that toggles all three buttons and the progress indicator together. Callers
        /// pass an empty status when clearing.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            ImportButton.IsEnabled = !busy;
            CloseButton.IsEnabled = !busy;
            FreshButton.IsEnabled = !busy;
            Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = status;
        }
    }
}
