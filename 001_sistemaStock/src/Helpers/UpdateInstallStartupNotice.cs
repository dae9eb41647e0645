using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>
/// Si al abrir PRIRATO se está instalando una actualización, avisa y pide cerrar: el instalador
/// vuelve a abrir el programa al terminar.
/// </summary>
internal static class UpdateInstallStartupNotice
{
    internal static bool ShowIfInstalling()
    {
        var target = UpdateAttemptTracker.InstallHoldingStartup(UpdateChecker.GetCurrentVersion());
        if (target == null)
            return false;

        AppLog.Info("Actualizaciones", "InicioDuranteInstalacion",
            "Se abrió PRIRATO mientras se instalaba una actualización; se cierra este inicio.", "OMITIDO",
            extra: new Dictionary<string, string> { ["VersionDestino"] = target });
        CustomMessageBox.Show(
            $"Se está instalando la versión {target} de PRIRATO. Esperá a que termine: el programa se abre solo al finalizar.",
            "Actualización en curso",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return true;
    }
}
