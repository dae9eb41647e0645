/*
 * Shows an informational window about the cloud plan. Two buttons open external links in the
 * default browser, and one hands off to the main window's settings at the cloud connection
 * section. A failed browser launch is logged, and the link is then shown as text so the user can
 * open it manually.
 */
using System;
using System.Diagnostics;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

/// <summary>
/// Ventana de presentación con acceso directo a la conexión del plan Nube.
/// </summary>
public partial class PriratoNubeWindow : Window
{
    public PriratoNubeWindow()
    {
        InitializeComponent();
        // Both Loaded and DpiChanged re-run the work-area check, so it applies after the first
        // layout and again whenever the window's DPI changes.
        Loaded += (_, _) => WindowWorkAreaHelper.EnsureVisible(this);
        DpiChanged += (_, _) => WindowWorkAreaHelper.EnsureVisible(this);
    }

    private void Plans_Click(object sender, RoutedEventArgs e)
    {
        OpenLink("https://vendor.example/prirato/nube");
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        OpenLink("https://wa.me/5490000000000");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The window closes first. If the application's main window is not a MainWindow, the click
        // only closes; otherwise the settings call is started without being awaited.
        Close();
        if (Application.Current?.MainWindow is MainWindow mainWindow)
        {
            mainWindow.AbrirAjustesEnAsync(AjustesDestino.NubeConexion);
        }
    }

    private void OpenLink(string url)
    {
        try
        {
            // UseShellExecute = true makes the URL open through the system's registered handler
            // rather than being run as an executable path; on success any earlier error text is
            // hidden.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            LinkStatus.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Inicio", "AbrirInformacionNube", "No se pudo abrir el navegador.", ex.GetType().Name);
            LinkStatus.Text = $"No se pudo abrir el navegador. Abrí este enlace manualmente: {url}";
            LinkStatus.Visibility = Visibility.Visible;
        }
    }
}
