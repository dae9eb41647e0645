/*
 * Code-behind for a sale-detail window bound to a VentaDetalleViewModel. It keeps the window
 * inside the screen work area: the initial height is set when the native window is created, an
 * immediate pass runs on Loaded, and later size changes are merged into one deferred pass guarded
 * by two flags. Its click handlers pass work to the MainWindow: opening linked notes or remitos,
 * creating a note, or loading the sale into Ventas. Generating a remito opens a dialog instead.
 * Every action handler holds a DocumentOriginScope built from the view model's HistorialItem and
 * disposes it in a finally block.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Ventanas;

namespace sistemaStock.Ventanas
{
    public partial class VentaDetalleWindow : Window
    {
        /// <summary>
        /// True while a deferred ApplyWorkAreaConstraints call is queued on the dispatcher, so a
        /// burst of SizeChanged events queues only one call.
        /// </summary>
        private bool _pendingWorkAreaUpdate;
        /// <summary>
        /// Re-entrancy guard. A call to ApplyWorkAreaConstraints that arrives while EnsureVisible
        /// is still running returns without doing anything.
        /// </summary>
        private bool _applyingWorkArea;

        public VentaDetalleWindow(VentaDetalleViewModel viewModel)
        {
            InitializeComponent();
            // A null view model fails here, before the title is read or any binding happens.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            Title = viewModel.TituloVentana;

            // The initial height is computed only once, when the native handle exists and before
            // the first show. Later size changes never recompute it; see the note in
            // OnWindowSizeChanged.
            SourceInitialized += (_, _) => WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
        }

        private void Cerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Constraints are applied synchronously before the thumbnails load, so the window is
            // placed on screen even while loading is still in progress.
            RequestWorkAreaUpdate(immediate: true);
            if (DataContext is VentaDetalleViewModel vm)
                await vm.CargarMiniaturasAsync();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // No tocar la altura de la ventana aca.
            // Si crece automaticamente con el contenido y luego el usuario la achica
            // manualmente, ese handler vuelve a estirarla y parece que la X no funciona.
            // La medida inicial la fija WindowWorkAreaHelper desde SourceInitialized.
            if (e.HeightChanged || e.WidthChanged)
                RequestWorkAreaUpdate();
        }

        /// <summary>
        /// Coalescing example: three SizeChanged events arrive during a drag. The first sets the
        /// flag and queues a call, the second and third see the flag and return, and the queued
        /// call clears the flag when it runs. The immediate path skips the queue, but a call
        /// already queued still runs later.
        /// </summary>
        private void RequestWorkAreaUpdate(bool immediate = false)
        {
            if (immediate)
            {
                _pendingWorkAreaUpdate = false;
                ApplyWorkAreaConstraints();
                return;
            }

            if (_pendingWorkAreaUpdate)
                return;

            _pendingWorkAreaUpdate = true;
            // Background priority runs after pending layout and render work, so the ScrollViewer
            // measurements read later are current.
            Dispatcher.BeginInvoke(new Action(ApplyWorkAreaConstraints), DispatcherPriority.Background);
        }

        private void ApplyWorkAreaConstraints()
        {
            if (_applyingWorkArea)
                return;

            // The flag is cleared before EnsureVisible runs. Size changes that EnsureVisible
            // itself causes can then queue a fresh pass instead of being dropped.
            _pendingWorkAreaUpdate = false;
            _applyingWorkArea = true;

            try
            {
                WindowWorkAreaHelper.EnsureVisible(this, ShouldExpandToWorkAreaHeight());
            }
            finally
            {
                _applyingWorkArea = false;
            }
        }

        /// <summary>
        /// Content counts as overflowing when it can scroll more than one unit or the vertical bar
        /// is shown. For example, a ScrollableHeight of 0.5 with the bar hidden returns false, so a
        /// sub-unit difference does not stretch the window.
        /// </summary>
        private bool ShouldExpandToWorkAreaHeight()
        {
            // Without the scroll viewer nothing can be measured, so the window is not expanded.
            if (RootScrollViewer == null)
                return false;

            if (RootScrollViewer.ScrollableHeight > 1)
                return true;

            return RootScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        }

        private async void NotasAsociadasHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The scope is created before any check, so navigation started from here carries this
            // sale's HistorialItem. It is disposed on every exit path, including early returns.
            var origin = DocumentOriginScope.Use((DataContext as VentaDetalleViewModel)?.HistorialItem);
            try
            {
                // Marking the click handled stops it from bubbling to parent elements.
                e.Handled = true;

                // The visibility flag is checked again in code, so a click is ignored if the link
                // should not be shown.
                if (!(DataContext is VentaDetalleViewModel vm && vm.MostrarNotasAsociadasLink))
                    return;

                if (vm.NotasFiltro == null)
                {
                    CustomMessageBox.Show(
                        "No se encontró información suficiente para mostrar las notas asociadas.",
                        "Notas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The fallback is Application.Current.MainWindow. The note and presupuesto
                // handlers instead take the first open MainWindow from the application's window
                // list.
                var owner = Owner as MainWindow ?? (Application.Current?.MainWindow as MainWindow);
                if (owner == null)
                {
                    CustomMessageBox.Show(
                        "No se pudo localizar la ventana principal para abrir la sección de notas.",
                        "Notas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // This window closes only after the awaited navigation completes. If it
                    // throws, the window stays open and shows the error.
                    await owner.MostrarNotasAsociadasAVentaAsync(vm.NotasFiltro);
                    owner.Activate();
                    Close();
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        "No fue posible abrir la sección de notas: " + ex.Message,
                        "Notas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                origin?.Dispose();
            }
        }

        private async void RemitosAsociadosHyperlink_Click(object sender, RoutedEventArgs e)
        {
            var origin = DocumentOriginScope.Use((DataContext as VentaDetalleViewModel)?.HistorialItem);
            try
            {
                e.Handled = true;

                // Unlike the notes link, a missing filter returns silently with no message.
                if (!(DataContext is VentaDetalleViewModel vm && vm.RemitosFiltro != null))
                    return;

                var owner = Owner as MainWindow ?? (Application.Current?.MainWindow as MainWindow);
                if (owner == null)
                {
                    CustomMessageBox.Show(
                        "No se pudo localizar la ventana principal para abrir el historial de remitos.",
                        "Remitos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // The owner reports whether the view was opened. On false, this window stays
                    // open and no message is shown here.
                    var abierto = await owner.MostrarRemitosAsociadosAVentaAsync(vm.RemitosFiltro);
                    if (abierto)
                    {
                        owner.Activate();
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        "No fue posible abrir los remitos asociados: " + ex.Message,
                        "Remitos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                origin?.Dispose();
            }
        }

        private async void RealizarNota_Click(object sender, RoutedEventArgs e)
        {
            var origin = DocumentOriginScope.Use((DataContext as VentaDetalleViewModel)?.HistorialItem);
            try
            {
                if (!(DataContext is VentaDetalleViewModel vm && vm.MostrarRealizarNota))
                    return;

                // Falls back to the first MainWindow among all open application windows.
                var owner = Owner as MainWindow
                    ?? Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();

                if (owner == null)
                {
                    CustomMessageBox.Show(
                        "No se pudo localizar la ventana principal para abrir la sección de notas.",
                        "Notas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // Receives the whole HistorialItem rather than a prepared filter.
                    await owner.MostrarNotasDesdeHistorialAsync(vm.HistorialItem);
                    owner.Activate();
                    Close();
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        "No fue posible abrir la sección de notas: " + ex.Message,
                        "Notas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                origin?.Dispose();
            }
        }

        /// <summary>
        /// True si se generó un remito exitosamente desde esta ventana.
        /// </summary>
        public bool RemitoGenerado { get; private set; }

        /// <summary>
        /// Blocks a second click while the permission check is being awaited. Because the handler
        /// is async void, a second click during that await would otherwise open a second dialog.
        /// </summary>
        private bool _generandoRemito;

        private async void GenerarRemito_Click(object sender, RoutedEventArgs e)
        {
            var origin = DocumentOriginScope.Use((DataContext as VentaDetalleViewModel)?.HistorialItem);
            try
            {
                if (_generandoRemito) return;
                if (!(DataContext is VentaDetalleViewModel vm && vm.MostrarGenerarRemito))
                    return;

                _generandoRemito = true;
                try
                {
                    // If PermissionService cannot be resolved, the user is treated as lacking
                    // permission.
                    var permService = App.ServiceProvider?.GetService(typeof(PermissionService)) as PermissionService;
                    if (permService == null || !await permService.HasPermissionAsync("Ventas.CrearRemito"))
                    {
                        CustomMessageBox.Show("No tenés permiso para crear remitos.",
                            "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var ventana = new GenerarRemitoVentaWindow(vm.VentaId) { Owner = this };
                    // Success needs both a true dialog result and a positive generated id. A true
                    // result with an id of zero is ignored.
                    if (ventana.ShowDialog() == true && ventana.RemitoGeneradoId > 0)
                    {
                        // Exposed publicly so code that opened this window can read it after the
                        // window closes.
                        RemitoGenerado = true;
                        AppLog.Info(
                            "VentasDetalle",
                            "GenerarRemitoVenta",
                            "Remito parcial generado desde el detalle de venta.",
                            resultado: "OK",
                            extra: new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["VentaId"] = vm.VentaId.ToString(),
                                ["RemitoId"] = ventana.RemitoGeneradoId.ToString()
                            });
                        CustomMessageBox.Show("Remito generado correctamente.", "Remito",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("No se pudo abrir el generador de remitos: " + ex.Message,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Reset in finally so that a denied, cancelled or failed attempt allows a
                    // retry.
                    _generandoRemito = false;
                }
            }
            finally
            {
                origin?.Dispose();
            }
        }

        private async void AgregarAPresupuesto_Click(object sender, RoutedEventArgs e)
        {
            var origin = DocumentOriginScope.Use((DataContext as VentaDetalleViewModel)?.HistorialItem);
            try
            {
                if (!(DataContext is VentaDetalleViewModel vm && vm.MostrarAgregarAPresupuesto))
                    return;

                var owner   = Owner as MainWindow
                    ?? Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
                if (owner == null)
                {
                    CustomMessageBox.Show(
                        "No se pudo localizar la ventana principal para abrir Ventas.",
                        "Presupuesto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The button is disabled and relabelled while the owner loads, which prevents
                // repeated submissions.
                var btn = sender as Button;
                if (btn != null)
                    { btn.IsEnabled = false; btn.Content = "Cargando..."; }
                try
                {
                    var ok = await owner.AgregarPresupuestoAVentasAsync(vm.VentaId);
                    // Closes only when the owner reports success. Otherwise the window stays open
                    // and the finally block restores the button.
                    if (ok) Close();
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        "No fue posible cargar el presupuesto en Ventas: " + ex.Message,
                        "Presupuesto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    // After a successful Close the window is no longer visible, so the button is
                    // left alone. The restored caption is a literal here, not the previous Content
                    // value.
                    if (IsVisible) { if (btn != null) { btn.IsEnabled = true; btn.Content = "Agregar a Ventas"; } }
                }
            }
            finally
            {
                origin?.Dispose();
            }
        }
    }
}
