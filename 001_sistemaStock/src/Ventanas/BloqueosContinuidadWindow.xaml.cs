/*
 * Window that lists operations blocked from syncing to the cloud and lets the user retry, discard
 * or release stock reservations for the selected rows. Each load asks the runtime service for
 * details, passing every id seen so far. A shared busy flag disables the list and buttons and
 * blocks closing while a query or action runs. The currentData flag keeps actions off until the
 * latest load has succeeded. Every action, whether it succeeds or fails, is followed by a reload
 * that refreshes the summary and re-enables the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class BloqueosContinuidadWindow : Window
    {
        private readonly CloudOfflineRuntimeService runtime;
        private IReadOnlyList<CloudOfflineBlockedCommand> operations =
            Array.Empty<CloudOfflineBlockedCommand>();
        /// <summary>
        /// Ids accumulate across reloads and are only ever added, so each query includes every
        /// operation shown since the window opened.
        /// </summary>
        private readonly HashSet<long> trackedIds = new HashSet<long>();
        private bool busy;
        /// <summary>
        /// True only after the latest load succeeded. A failed load leaves the old rows visible but
        /// keeps the action buttons disabled.
        /// </summary>
        private bool currentData;

        internal BloqueosContinuidadWindow(CloudOfflineRuntimeService runtime)
        {
            InitializeComponent();
            this.runtime = runtime;
            Loaded += async (_, _) =>
            {
                BtnCerrar.Focus();
                await ReloadAsync();
            };
            Closing += (_, e) =>
            {
                // Closing is refused while busy, so a running query or action is not left without
                // its window.
                if (busy) e.Cancel = true;
            };
        }

        private async Task ReloadAsync()
        {
            busy = true;
            currentData = false;
            UpdateActions();
            try
            {
                // Each query gets 30 seconds. On timeout or any other failure, the catch keeps the
                // previous rows and logs the message.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var freshData = await runtime.GetBlockedCommandDetailsAsync(
                    trackedIds.ToArray(), timeout.Token);
                // Handlers move from the old rows to the new ones, so selection changes on current
                // rows refresh the buttons and discarded rows no longer trigger it.
                foreach (var row in operations) row.PropertyChanged -= SelectionChanged;
                operations = freshData;
                foreach (var row in operations)
                {
                    trackedIds.Add(row.Id);
                    row.PropertyChanged += SelectionChanged;
                }
                LstBloqueos.ItemsSource = operations;
                // Blocked rows count as under review. Pending, failed and release_pending rows
                // count as pending, and any other state counts in neither. For example, two
                // blocked rows and one failed row give "2 en revisión · 1 pendientes".
                var reviewCount = operations.Count(row => row.Estado == "blocked");
                var pendingCount = operations.Count(row => row.Estado == "pending"
                    || row.Estado == "failed" || row.Estado == "release_pending");
                TxtResumen.Text = operations.Count == 0
                    ? "No hay operaciones bloqueadas."
                    : $"{reviewCount} en revisión · {pendingCount} pendientes · consulta: {DateTime.Now:HH:mm}";
                currentData = true;
            }
            catch (Exception ex)
            {
                TxtResumen.Text = "No se pudo consultar. Los datos anteriores se conservan.";
                AppLog.Advertencia("CloudOffline", "ConsultaBloqueos",
                    "No se pudo consultar el detalle.", resultado: "FALLA",
                    extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
            }
            finally
            {
                busy = false;
                UpdateActions();
            }
        }
        private void SelectionChanged(object sender, PropertyChangedEventArgs e) => UpdateActions();

        private void UpdateActions()
        {
            var selectedOperations = operations.Where(row => row.IsSelected).ToArray();
            // A button is enabled only if every selected row allows its action. If one selected
            // row allows retry and another does not, Retry stays disabled.
            var canAct = !busy && currentData && selectedOperations.Length != 0;
            BtnReintentar.IsEnabled = canAct &&
                selectedOperations.All(row => row.PuedeReintentar);
            BtnDescartar.IsEnabled = canAct &&
                selectedOperations.All(row => row.PuedeDescartar);
            BtnLiberar.IsEnabled = canAct &&
                selectedOperations.All(row => row.PuedeLiberarReserva);
            // Refresh, Close and the list depend only on busy, so they stay usable after a failed
            // load.
            BtnActualizar.IsEnabled = !busy;
            BtnCerrar.IsEnabled = !busy;
            LstBloqueos.IsEnabled = !busy;
        }

        private async Task ActAsync(string action)
        {
            // Repeats the button guards, so a call made while busy, with stale data or with
            // nothing selected does nothing.
            if (busy || !currentData) return;
            var selectedOperations = operations.Where(row => row.IsSelected).ToArray();
            if (selectedOperations.Length == 0) return;
            // Any action other than retry or dismiss is treated as release, both for the message
            // and for the service call.
            var message = action switch
            {
                "retry" => "Se reintentarán las operaciones seleccionadas. Si el problema continúa, seguirán pendientes o en revisión.",
                "dismiss" => "Estos cambios no se enviarán a la nube. Al resolver los pendientes, la copia local podrá reemplazarse.",
                _ => "Se cerrarán las reservas seleccionadas y se devolverá el stock que todavía tengan reservado. No podrán volver a reservar stock."
            };
            // The confirmation lists each selected row's description as a bullet, and anything but
            // OK cancels.
            var selected = string.Join("\n", selectedOperations.Select(row => "• " + row.Descripcion));
            if (CustomMessageBox.Show(this, message + "\n\n" + selected + "\n\n¿Continuar?",
                "Operaciones seleccionadas", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            busy = true; UpdateActions();
            // Whether the call succeeds or fails, the finally block clears busy and reloads, so
            // the list and buttons show the service's current state.
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var changed = action switch
                {
                    "retry" => await runtime.RetryBlockedCommandsAsync(selectedOperations, timeout.Token),
                    "dismiss" => await runtime.DismissBlockedCommandsAsync(selectedOperations, timeout.Token),
                    _ => await runtime.ReleaseBlockedReservationsAsync(selectedOperations, timeout.Token)
                };
                // changed is the count returned by the service, which may differ from the number
                // of selected rows.
                TxtResumen.Text = $"Se aplicó la acción a {changed} operaciones. Consultando su estado…";
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("CloudOffline", "AccionBloqueos",
                    "No se pudo completar la decisión.", resultado: "FALLA",
                    extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
                CustomMessageBox.Show(this, "No se pudo confirmar el resultado completo. Revisá el estado actualizado antes de repetir la acción.",
                    "Operaciones sin sincronizar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { busy = false; await ReloadAsync(); }
        }
        private async void BtnActualizar_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
        private async void BtnReintentar_Click(object sender, RoutedEventArgs e) => await ActAsync("retry");
        private async void BtnDescartar_Click(object sender, RoutedEventArgs e) => await ActAsync("dismiss");
        private async void BtnLiberar_Click(object sender, RoutedEventArgs e) => await ActAsync("release");
        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
