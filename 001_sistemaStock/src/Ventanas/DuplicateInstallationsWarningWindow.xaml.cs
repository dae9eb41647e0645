/*
 * Shows a warning window that lists detected duplicate installations and changes its title,
 * summary, checkbox text and help text to match the channels found. The user can open the system's
 * uninstall page or show a detected path in Explorer. The window cannot be dismissed until the
 * acknowledgement box is ticked and Continue is pressed. Closing is gated by _allowClose, which
 * only Continue sets. Any other close attempt is cancelled and one warning is queued on the
 * dispatcher, with _avisoProgramado stopping repeated attempts from stacking warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

public partial class DuplicateInstallationsWarningWindow : Window
{
    /// <summary>
    /// Serves as the list source, and each item's Channel picks the wording while CanOpenPath and
    /// Path drive the reveal button.
    /// </summary>
    private readonly IReadOnlyList<DuplicateInstallationDetector.DuplicateInstallation> _installations;
    private bool _acknowledged;
    /// <summary>
    /// Only BtnContinue_Click sets this to true, and while it is false OnClosing cancels every
    /// close.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while a close warning is queued but not yet shown, so repeated close attempts queue
    /// just one.
    /// </summary>
    private bool _avisoProgramado;

    internal DuplicateInstallationsWarningWindow(IReadOnlyList<DuplicateInstallationDetector.DuplicateInstallation> installations)
    {
        InitializeComponent();
        _installations = installations;

        LstDetectedInstallations.ItemsSource = _installations;
        // Preselects the first item so the reveal button reflects a real entry at start, while an
        // empty list gets -1 and leaves that button disabled.
        LstDetectedInstallations.SelectedIndex = _installations.Count > 0 ? 0 : -1;

        var hasAppInstaller = _installations.Any(item =>
            string.Equals(item.Channel, "AppInstaller", StringComparison.OrdinalIgnoreCase));
        var hasLegacy = _installations.Any(item =>
            string.Equals(item.Channel, "LegacyExe", StringComparison.OrdinalIgnoreCase));
        // For example, channels {LegacyExe} make onlyLegacy true and use the "delete the copy"
        // wording, while {AppInstaller, LegacyExe} show the uninstall wording and both help texts.
        // Matching ignores case, and channels matching neither value get the generic title and no
        // help text.
        var onlyLegacy = hasLegacy && !hasAppInstaller;

        BtnOpenUninstall.Visibility = hasAppInstaller ? Visibility.Visible : Visibility.Collapsed;
        TxtHeaderTitle.Text = onlyLegacy
            ? "Borrá la copia anterior"
            : hasAppInstaller
            ? "Desinstalá la versión anterior"
            : "Revisá la instalación anterior";
        TxtSummary.Text = onlyLegacy
            ? "Ya tenés PRIRATO instalado en su versión nueva. También detectamos otra copia anterior. Para evitar duplicados, accesos erróneos y problemas de actualización, es necesario que borres la copia vieja."
            : "Ya tenés PRIRATO instalado en su versión nueva. También detectamos otra instalación anterior. Para evitar duplicados, accesos erróneos y problemas de actualización, es necesario que desinstales o elimines la versión vieja.";
        ChkAcknowledge.Content = onlyLegacy
            ? "Entiendo que debo borrar la copia anterior detectada para evitar errores."
            : "Entiendo que debo desinstalar o eliminar las versiones anteriores detectadas para evitar errores.";

        if (hasAppInstaller)
        {
            BtnOpenUninstall.FontWeight = FontWeights.SemiBold;
            TxtAppInstallerHelp.Visibility = Visibility.Visible;
            TxtAppInstallerHelp.Text =
                "Si al buscar 'PRIRATO' en Aplicaciones instaladas ves 2 entradas, desinstalá la que pesa alrededor de 750 MB y debajo dice 'JALRAFEN SISTEMAS'. Esa es la versión vieja. La nueva instalación debe quedar activa.";
            BtnOpenUninstall.ToolTip =
                "Abrí Aplicaciones instaladas, buscá PRIRATO y desinstalá la entrada de ~750 MB que dice JALRAFEN SISTEMAS.";
        }

        if (hasLegacy)
        {
            TxtLegacyHelp.Visibility = Visibility.Visible;
            TxtLegacyHelp.Text =
                "Detectamos una copia anterior de PRIRATO. No vuelvas a abrir ese ejecutable: borrá este archivo para evitar iniciar una versión obsoleta o confundirla con la instalación actual.";
        }

        // Runs after the list is bound and preselected so the reveal button's state matches the
        // initial selection.
        UpdateSelectedPathButton();
        Closing += OnClosing;
    }

    private void BtnOpenUninstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Windows 10 and later open the Settings apps page through its URI, and older versions
            // open the classic Programs and Features applet. UseShellExecute lets the shell
            // resolve the URI.
            if (OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo("control.exe", "appwiz.cpl") { UseShellExecute = true });
            }
        }
        catch
        {
            // Any launch failure falls back to telling the user to open the page by hand.
            CustomMessageBox.Show(
                this,
                "No se pudo abrir la pantalla de desinstalación automáticamente. Abrila manualmente desde Panel de control o Configuración.",
                "Desinstalación",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void BtnOpenSelectedPath_Click(object sender, RoutedEventArgs e)
    {
        // Returns without acting unless the selection is an installation with CanOpenPath true,
        // which matches the rule behind the button's enabled state.
        if (LstDetectedInstallations.SelectedItem is not DuplicateInstallationDetector.DuplicateInstallation { CanOpenPath: true } selected)
        {
            return;
        }

        try
        {
            // Explorer's /select option opens the containing folder with the item highlighted, and
            // the quotes keep a path with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{selected.Path}\"")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            CustomMessageBox.Show(
                this,
                "No se pudo abrir la ruta detectada automáticamente.",
                "Ruta detectada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void ChkAcknowledge_Changed(object sender, RoutedEventArgs e)
    {
        _acknowledged = ChkAcknowledge.IsChecked == true;
        // Continue is enabled only while the box is checked, and unchecking it disables Continue
        // again.
        BtnContinue.IsEnabled = _acknowledged;
    }

    private void LstDetectedInstallations_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSelectedPathButton();
    }

    private void BtnContinue_Click(object sender, RoutedEventArgs e)
    {
        _acknowledged = true;
        _allowClose = true;
        // Setting DialogResult on a window shown as a dialog closes it and raises Closing, so
        // _allowClose must already be true at this point.
        DialogResult = true;
        Close();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelar el cierre dentro de un evento WPF puede disparar después una
        // excepción en WindowsBase internamente; mostrar el aviso en el siguiente
        // ciclo evita esa excepción falsa y mantiene visible el aviso al usuario.
        if (_allowClose)
        {
            return;
        }

        // Every close not started by Continue, such as the title-bar button or Alt+F4, is refused
        // here.
        e.Cancel = true;
        if (_avisoProgramado)
        {
            return;
        }

        _avisoProgramado = true;
        // ContextIdle priority runs the warning only after the current close handling has
        // finished.
        Dispatcher.BeginInvoke(new Action(MostrarAvisoDeCierre), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void MostrarAvisoDeCierre()
    {
        // Cleared first so a later close attempt can queue a new warning.
        _avisoProgramado = false;
        if (_allowClose)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Skips the message box once the application's dispatcher is shutting down or has shut
        // down.
        if (dispatcher != null && (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
        {
            return;
        }

        CustomMessageBox.Show(
            this,
            "Antes de continuar, confirmá que entendés que debés desinstalar o eliminar las versiones anteriores detectadas.",
            "Instalaciones duplicadas",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void UpdateSelectedPathButton()
    {
        // Disabled when nothing is selected or the selected entry has no path that can be opened.
        BtnOpenSelectedPath.IsEnabled = LstDetectedInstallations.SelectedItem is DuplicateInstallationDetector.DuplicateInstallation installation
                                       && installation.CanOpenPath;
    }
}
