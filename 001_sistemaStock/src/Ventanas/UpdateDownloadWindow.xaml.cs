/*
 * Shows the progress of an update download and hands a CancellationToken to the code driving the
 * download. The window refuses to close until that code calls AllowClose or the user confirms
 * cancelling. A close attempt is cancelled and a confirmation dialog is queued on the dispatcher.
 * Answering yes cancels the token and closes the window.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class UpdateDownloadWindow : Window
    {
        private readonly CancellationTokenSource cancellationSource = new();
        private bool allowClose;
        /// <summary>
        /// Stops repeated close attempts from queuing more than one confirmation dialog.
        /// </summary>
        private bool confirmacionProgramada;

        public UpdateDownloadWindow()
        {
            InitializeComponent();
            Closing += UpdateDownloadWindow_Closing;
        }

        public CancellationToken CancellationToken => cancellationSource.Token;

        public void AllowClose()
        {
            allowClose = true;
        }

        /// <summary>
        /// Uses Dispatcher.Invoke, so it can be called from a background thread. The percent is
        /// clamped to 0–100, so 120 becomes 100. A null percent leaves the bar value unchanged.
        /// </summary>
        public void SetStatus(string title, string status, string? detail = null, bool indeterminate = true, double? percent = null)
        {
            Dispatcher.Invoke(() =>
            {
                TitleText.Text = title;
                StatusText.Text = status;
                DetailText.Text = detail ?? string.Empty;
                DownloadProgress.IsIndeterminate = indeterminate;

                if (percent.HasValue)
                {
                    DownloadProgress.Value = Math.Max(0, Math.Min(100, percent.Value));
                }
            });
        }

        private void UpdateDownloadWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (allowClose || cancellationSource.IsCancellationRequested)
            {
                return;
            }

            e.Cancel = true;

            if (confirmacionProgramada)
            {
                return;
            }

            confirmacionProgramada = true;
            // The dialog is deferred to the dispatcher instead of being shown inside the Closing
            // handler.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ConfirmarCancelacionDeDescarga));
        }

        private void ConfirmarCancelacionDeDescarga()
        {
            confirmacionProgramada = false;

            if (allowClose || cancellationSource.IsCancellationRequested)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            // No dialog is shown while the application is shutting down.
            if (dispatcher != null && (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
            {
                return;
            }

            var result = CustomMessageBox.Show(
                this,
                "Si cerras esta ventana, se cancelara la descarga de la actualizacion.\n\n¿Queres cancelar la descarga?",
                "Cancelar actualizacion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The token is cancelled and allowClose is set before Close, so the Closing handler
            // lets this close through.
            cancellationSource.Cancel();
            allowClose = true;
            Close();
        }
    }
}
