/*
 * Shows one version's release notes in a WPF window, with separate news and fixes lists and a
 * button that opens the version history in the default browser. The constructor fills the title,
 * subtitle and lists and hides any section with no items. If the browser cannot start, a copy-link
 * fallback appears, and both handlers report through the same message text.
 */
using System;
using System.Diagnostics;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class NovedadesWindow : Window
    {
        private readonly string historyUrl;

        public NovedadesWindow(string version, ReleaseNotes notes, bool justUpdated)
        {
            InitializeComponent();
            // The URL is computed once so that opening and copying always use the same link.
            historyUrl = ReleaseNotesHelper.GetHistoryUrl(version);

            TitleText.Text = "Novedades de la versión " + version;
            SubtitleText.Text = BuildSubtitle(notes, justUpdated);

            NewsList.ItemsSource = notes.News;
            FixesList.ItemsSource = notes.Fixes;
            NewsSection.Visibility = notes.News.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FixesSection.Visibility = notes.Fixes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (notes.News.Count == 0)
            {
                // With the news section collapsed, zeroing this margin stops the fixes section
                // from keeping its offset at the top.
                FixesSection.Margin = new Thickness(0);
            }
        }

        internal static string BuildSubtitle(ReleaseNotes notes, bool justUpdated)
        {
            // Empty notes get a subtitle that points to the history instead of the empty lists;
            // justUpdated only adds the success prefix.
            if (notes.IsEmpty)
            {
                return justUpdated
                    ? "PRIRATO se actualizó correctamente. El detalle de los cambios está en el historial."
                    : "El detalle de los cambios de esta versión está en el historial.";
            }

            return justUpdated
                ? "PRIRATO se actualizó correctamente. Esto es lo que cambió."
                : "Esto es lo que cambió en la versión que tenés instalada.";
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(historyUrl) { UseShellExecute = true });
                // A successful launch clears any earlier error and hides the copy fallback.
                ErrorText.Visibility = Visibility.Collapsed;
                CopyLink.Visibility = Visibility.Collapsed;
                AppLog.Info("Ayuda", "HistorialDeVersiones", "Se abre el historial de versiones en el navegador.");
            }
            catch (Exception)
            {
                ShowMessage("No se pudo abrir el enlace. Podés copiarlo y abrirlo en tu navegador.");
                CopyLink.Visibility = Visibility.Visible;
            }
        }

        private void CopyLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(historyUrl);
                ShowMessage("Enlace copiado.");
            }
            catch (Exception)
            {
                // Clipboard.SetText throws when another process holds the clipboard, so the user
                // is asked to retry.
                ShowMessage("El portapapeles está ocupado. Volvé a intentar.");
            }
        }

        private void ShowMessage(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
