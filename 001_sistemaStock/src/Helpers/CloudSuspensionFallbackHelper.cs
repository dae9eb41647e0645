/*
 * Shows a prompt when the cloud account is suspended, letting the user switch to a local SQLite or
 * MySQL database or close the app. On either switch it rewrites and saves the connection settings,
 * then tells the user. It either restarts the app or says the cloud setup is kept for later. The
 * _dialogOpen flag is set and cleared only on the UI thread and keeps a second prompt from
 * stacking on the one already showing. The runtime guard calls PromptAndApply once it has
 * confirmed a suspension.
 */
using System;
using System.Windows;

namespace sistemaStock.Helpers;

public static class CloudSuspensionFallbackHelper
{
    private static bool _dialogOpen;

    public static CloudSuspensionFallbackResult PromptAndApply(
        string? message = null,
        bool restartAfterSwitch = false)
    {
        // A call arriving while the dialog is up gets Cancelled instead of a second prompt.
        if (_dialogOpen)
            return CloudSuspensionFallbackResult.Cancelled;

        // Invoke runs the dialog on the UI thread and blocks the caller until the user answers.
        // With no Application or Dispatcher the null result falls through to Cancelled.
        return Application.Current?.Dispatcher?.Invoke(() =>
        {
            _dialogOpen = true;
            try
            {
                var text = string.IsNullOrWhiteSpace(message)
                    ? "Tu cuenta de PRIRATO Nube esta suspendida."
                    : message.Trim();

                // The extra paragraph is appended only when the incoming message does not already
                // talk about local mode, so a server-supplied text that covers it is not repeated.
                if (!text.Contains("modo local", StringComparison.OrdinalIgnoreCase))
                {
                    text += "\n\nPodes seguir usando PRIRATO en modo local, pero no se sincronizara ni conectara a la nube hasta que se reactive.";
                }

                if (!text.Contains("base local", StringComparison.OrdinalIgnoreCase)
                    && !text.Contains("SQLite", StringComparison.OrdinalIgnoreCase))
                {
                    text += "\n\nSi no existe una base local previa, SQLite creara una base local vacia. Los datos de la nube no estaran disponibles en esa base local.";
                }

                // The option buttons map to indexes 0, 1 and 2 in the order listed. Any index
                // other than 0 or 1 ends up as Close.
                var choice = CustomMessageBox.ShowOptions(
                    text,
                    "Cuenta Nube suspendida",
                    175,
                    "Usar SQLite local",
                    "Configurar MySQL local",
                    "Cerrar");

                if (choice == 0)
                {
                    ApplySqliteLocal(restartAfterSwitch);
                    NotifyApplied(restartAfterSwitch);
                    return CloudSuspensionFallbackResult.UseSqliteLocal;
                }

                if (choice == 1)
                {
                    ApplyMySqlLocal(restartAfterSwitch);
                    NotifyApplied(restartAfterSwitch);
                    return CloudSuspensionFallbackResult.ConfigureMySqlLocal;
                }

                return CloudSuspensionFallbackResult.Close;
            }
            finally
            {
                // Cleared in finally so that an exception while applying settings still lets a
                // later suspension show the prompt again.
                _dialogOpen = false;
            }
        }) ?? CloudSuspensionFallbackResult.Cancelled;
    }

    /// <summary>
    /// Steps both engine switches share: leave cloud mode, drop the session id, record whether a
    /// restart is pending, and clear stored cloud DB config and branch context. Each caller runs
    /// this first and then overwrites the engine fields.
    /// </summary>
    private static void ApplyCommonLocalSettings(bool restartAfterSwitch)
    {
        Settings.Default.AppMode = "Local";
        Settings.Default.CloudSessionId = string.Empty;
        Settings.Default.DbRestartPending = restartAfterSwitch;
        CloudSecretsConfig.ClearDbConfig();
        SucursalContextHelper.ResetCloudBranch();
        SucursalContextHelper.ResetLocalBranchFocus();
    }

    private static void ApplySqliteLocal(bool restartAfterSwitch)
    {
        ApplyCommonLocalSettings(restartAfterSwitch);
        Settings.Default.DbEngine = "SQLite";
        // Host, name, user and password are blanked for SQLite. DbPort and DbRole keep whatever
        // values they had.
        Settings.Default.DbHost = string.Empty;
        Settings.Default.DbName = string.Empty;
        Settings.Default.DbUser = string.Empty;
        Settings.Default.DbPassword = string.Empty;
        UserSettingsSaveHelper.TrySaveFromCaller(true);
    }

    private static void ApplyMySqlLocal(bool restartAfterSwitch)
    {
        ApplyCommonLocalSettings(restartAfterSwitch);
        Settings.Default.DbEngine = "MySql";
        // Each active Db* field is copied from its Local* counterpart, with a default when that is
        // blank or invalid. For example, LocalDbPort 0 gives DbPort 3306, and an empty LocalDbHost
        // gives 127.0.0.1.
        Settings.Default.DbRole = string.IsNullOrWhiteSpace(Settings.Default.LocalDbRole) ? "Host" : Settings.Default.LocalDbRole;
        Settings.Default.DbHost = string.IsNullOrWhiteSpace(Settings.Default.LocalDbHost) ? "127.0.0.1" : Settings.Default.LocalDbHost;
        Settings.Default.DbPort = Settings.Default.LocalDbPort > 0 ? Settings.Default.LocalDbPort : 3306;
        Settings.Default.DbName = string.IsNullOrWhiteSpace(Settings.Default.LocalDbName) ? "prirato" : Settings.Default.LocalDbName;
        Settings.Default.DbUser = string.IsNullOrWhiteSpace(Settings.Default.LocalDbUser) ? "prirato" : Settings.Default.LocalDbUser;
        Settings.Default.DbPassword = Settings.Default.LocalDbPassword ?? string.Empty;
        UserSettingsSaveHelper.TrySaveFromCaller(true);
    }

    private static void NotifyApplied(bool restartAfterSwitch)
    {
        // The info box is shown before App.Restart so the user sees why the app is restarting.
        if (restartAfterSwitch)
        {
            CustomMessageBox.ShowInfo(
                "Se cambio a modo local. PRIRATO se reiniciara para aplicar el cambio de base de datos.",
                "Modo local");

            App.Restart("CambioAutomaticoAModoLocal", false);
            return;
        }

        CustomMessageBox.ShowInfo(
            "Se cambio a modo local. La nube queda conservada para volver a conectarla cuando el tenant se reactive.",
            "Modo local");
    }
}
