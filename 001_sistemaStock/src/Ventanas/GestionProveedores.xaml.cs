/*
 * Shows a searchable supplier list where suppliers are picked by checkboxes, and lets the user
 * create, edit and delete them. CargarProveedoresAsync sets the _listLoading, _listLoadFailed and
 * _lastListUpdate flags, and UpdateListStatus turns those into the status text, the retry button
 * visibility and the card empty state. Reads and saves first try the online database when the
 * cloud runtime reports a connection; on a connectivity error they mark the connection lost and
 * fall back to _dbHelper. The dialog loop rejects duplicate names, saves, reloads the list and
 * makes sure the saved supplier is shown. Connection monitor events enable or disable the control
 * unless the cloud-offline handler takes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Linq;
using FuzzySharp;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace sistemaStock.Ventanas
{
    public partial class GestionProveedores : UserControl, INotifyPropertyChanged
    {
        // DependencyInjection
        private readonly IDatabaseHelper _dbHelper = default!;
        /// <summary>
        /// True while a load runs; CargarProveedoresAsync also uses it to reject overlapping loads.
        /// </summary>
        private bool _listLoading;
        /// <summary>
        /// Set when the latest load threw, and reset at the start of each load.
        /// </summary>
        private bool _listLoadFailed;
        /// <summary>
        /// Time of the last successful load; it survives later failures so the status can say which
        /// data is still shown.
        /// </summary>
        private DateTime? _lastListUpdate;
        private readonly ConnectionMonitor? _connectionMonitor;
        /// <summary>
        /// Retry shows only after a failed load and never while a new load runs. It has no setter,
        /// so UpdateListStatus raises its change notification.
        /// </summary>
        public Visibility RetryVisibility => _listLoadFailed && !_listLoading ? Visibility.Visible : Visibility.Collapsed;

        private async void RetryList_Click(object sender, RoutedEventArgs e)
        {
            // A click during a running load returns at once because of the _listLoading guard.
            await CargarProveedoresAsync();
        }

        private string _listStatus = string.Empty;
        public string ListStatus
        {
            get => _listStatus;
            private set { _listStatus = value; OnPropertyChanged(nameof(ListStatus)); }
        }

        private void UpdateListStatus()
        {
            // Returns while either named element is still null, as before InitializeComponent has
            // assigned them.
            if (dgProveedores == null || txtBuscarProveedor == null) return;
            // Priority order: loading, then failure (the message depends on whether earlier data
            // exists, with the time shown as day/month hour:minute), then no text when rows exist,
            // then a message that tells an empty list apart from a search with no matches.
            ListStatus = _listLoading
                ? "Actualizando proveedores…"
                : _listLoadFailed
                    ? _lastListUpdate.HasValue
                        ? $"No se pudo actualizar. Se conservan los datos del {_lastListUpdate:dd/MM HH:mm}."
                        : "No se pudo cargar el listado. No significa que no haya proveedores."
                    : dgProveedores.HasItems
                        ? string.Empty
                        : string.IsNullOrWhiteSpace(txtBuscarProveedor.Text)
                            ? "Todavía no hay proveedores en este listado."
                            : "No hay coincidencias para esta búsqueda.";
            OnPropertyChanged(nameof(RetryVisibility));
            // Cards get no empty state while loading, after a failure, or before any successful
            // load, so an unconfirmed empty list is never shown as empty.
            providerCards?.SetEmptyState(_listLoading || _listLoadFailed || !_lastListUpdate.HasValue
                ? CardGridEmptyState.None
                : CardGridHost.ResolveEmptyState(dgProveedores.HasItems, !string.IsNullOrWhiteSpace(txtBuscarProveedor.Text)));
        }

        private void LimpiarBusquedaProveedor_Click(object sender, RoutedEventArgs e)
        {
            // Clear raises the TextBox TextChanged event; focus then returns to the box for a new
            // search.
            txtBuscarProveedor.Clear();
            txtBuscarProveedor.Focus();
        }

        private ObservableCollection<Proveedor> _proveedoresList = new();
        public ObservableCollection<Proveedor> ProveedoresList
        {
            get => _proveedoresList;
            // Replacing the collection notifies bindings of the new instance;
            // CargarProveedoresAsync attaches the filter to each new collection's default view.
            set { _proveedoresList = value; OnPropertyChanged(nameof(ProveedoresList)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public GestionProveedores()
        {
            InitializeComponent();
            // The control is its own DataContext so the XAML can bind to ListStatus,
            // RetryVisibility and ProveedoresList.
            DataContext = this;

            try
            {
                // If resolution fails, the catch shows an error, disables the control and assigns
                // NullDatabaseHelper so later calls still have a non-null helper.
                _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();

                if (_connectionMonitor != null)
                {
                    _connectionMonitor.ConnectionLost += ConnectionMonitor_ConnectionLost;
                    _connectionMonitor.ConnectionRestored += ConnectionMonitor_ConnectionRestored;

                    // Cleanup on unload
                    this.Unloaded += (_, __) =>
                    {
                        _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                        _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
                    };
                }
            }
            catch (Exception)
            {
                CustomMessageBox.Show("Ocurrió un problema al cargar esta sección. Intente cerrar y volver a abrir la aplicación.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = false;
                _dbHelper = new NullDatabaseHelper();
            }

            // Every Loaded event starts a fresh load.
            Loaded += async (s, e) =>
            {
                await CargarProveedoresAsync();
            };

            dgProveedores.SelectionChanged += DgProveedores_SelectionChanged;
        }

        /// <summary>
        /// Clears any row selection made by clicking, so the IsSelected checkboxes are the only way
        /// to choose suppliers for editing and deleting. The clearing raises SelectionChanged
        /// again, which then finds nothing selected.
        /// </summary>
        private void DgProveedores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Eliminar selección simple si existe, forzando uso de checkboxes.
            if (dgProveedores.SelectedItem != null)
            {
                dgProveedores.SelectedItem = null;
            }
            // Se puede eliminar cualquier item en seleccion multiple seleccionado por detalle, dejadno solo por columna checkbox
            if (dgProveedores.SelectedItems.Count > 0)
            {
                dgProveedores.SelectedItems.Clear();
            }
        }

        private async Task CargarProveedoresAsync()
        {
            // An overlapping call returns immediately instead of waiting for the running load.
            if (_listLoading) return;
            _listLoading = true;
            _listLoadFailed = false;
            // The status is updated before the await so the loading text appears right away.
            UpdateListStatus();
            try
            {
                var proveedores = await GetAllProveedoresForManagementAsync(CancellationToken.None);
                // Sorts descending by NumeroSucursal, using Id when NumeroSucursal is null; for
                // example, (NumeroSucursal 3), (null, Id 7) and (NumeroSucursal 5) come out as 7,
                // 5, 3.
                ProveedoresList = new ObservableCollection<Proveedor>(proveedores.OrderByDescending(p => p.NumeroSucursal ?? p.Id));
                // Set only on success; after a failure the previous collection and timestamp stay
                // in place.
                _lastListUpdate = DateTime.Now;
                // The filter belongs to the new collection's default view, so it must be
                // reattached after every replacement.
                CollectionViewSource.GetDefaultView(ProveedoresList).Filter = FiltrarProveedor;
            }
            catch (Exception ex)
            {
                // With this flag set, the earlier list stays visible and the status names when it
                // was last updated.
                _listLoadFailed = true;
                ErrorReportHelper.ShowError(ex, "Error al cargar proveedores:", "Proveedor", true);
            }
            finally
            {
                // Runs even on failure, so the guard is always released and the status refreshed.
                _listLoading = false;
                UpdateListStatus();
            }
        }

        private async Task<List<Proveedor>> GetAllProveedoresForManagementAsync(CancellationToken cancellationToken)
        {
            // The online path is taken only when a runtime exists and reports IsConnected.
            if (CloudOfflineUiFallbackHelper.TryGetRuntime(out var runtime) && runtime is { IsConnected: true })
            {
                try
                {
                    return await runtime.OnlineDb.GetAllProveedoresAsync(cancellationToken);
                }
                catch (Exception ex) when (ErrorReportHelper.IsClientConnectivityError(ex))
                {
                    runtime.MarkConnectionLostFromInvocationFailure();
                }
            }

            // The operation label identifies this read for the fallback helper.
            return await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetAllProveedoresAsync(ct),
                "GestionProveedores.Cargar",
                cancellationToken);
        }

        /// <summary>
        /// Same online-then-local pattern as the full load, for one supplier looked up by name;
        /// null means not found.
        /// </summary>
        private async Task<Proveedor?> GetProveedorByNombreForManagementAsync(string nombre, CancellationToken cancellationToken)
        {
            if (CloudOfflineUiFallbackHelper.TryGetRuntime(out var runtime) && runtime is { IsConnected: true })
            {
                try
                {
                    return await runtime.OnlineDb.GetProveedorPorNombreAsync(nombre, cancellationToken);
                }
                catch (Exception ex) when (ErrorReportHelper.IsClientConnectivityError(ex))
                {
                    runtime.MarkConnectionLostFromInvocationFailure();
                }
            }

            return await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetProveedorPorNombreAsync(nombre, ct),
                "GestionProveedores.ValidarProveedorExistente",
                cancellationToken);
        }

        /// <summary>
        /// Same pattern for writes: it returns after a successful online save, and after a
        /// connectivity error it saves straight through _dbHelper without the read helper.
        /// </summary>
        private async Task SaveProveedorForManagementAsync(Proveedor proveedor, bool esUpdate, CancellationToken cancellationToken)
        {
            if (CloudOfflineUiFallbackHelper.TryGetRuntime(out var runtime) && runtime is { IsConnected: true })
            {
                try
                {
                    await runtime.OnlineDb.SaveProveedorAsync(proveedor, esUpdate, cancellationToken);
                    return;
                }
                catch (Exception ex) when (ErrorReportHelper.IsClientConnectivityError(ex))
                {
                    runtime.MarkConnectionLostFromInvocationFailure();
                }
            }

            await _dbHelper.SaveProveedorAsync(proveedor, esUpdate, cancellationToken);
        }

        /// <summary>
        /// Skips a supplier with neither a positive Id nor a name. Otherwise it matches by Id when
        /// positive, else by trimmed case-insensitive name, and inserts the supplier at the top if
        /// it is not already listed.
        /// </summary>
        private void EnsureProveedorVisibleAfterSave(Proveedor proveedor)
        {
            if (proveedor.Id <= 0 && string.IsNullOrWhiteSpace(proveedor.Nombre))
            {
                return;
            }

            bool yaVisible = proveedor.Id > 0
                ? ProveedoresList.Any(p => p.Id == proveedor.Id)
                : ProveedoresList.Any(p => string.Equals(p.Nombre?.Trim(), proveedor.Nombre.Trim(), StringComparison.OrdinalIgnoreCase));

            if (!yaVisible)
            {
                ProveedoresList.Insert(0, proveedor);
                // Refresh reapplies the search filter to the view after the insert.
                CollectionViewSource.GetDefaultView(ProveedoresList)?.Refresh();
            }
        }

        /// <summary>
        /// An empty search accepts every item. Otherwise a Proveedor matches on a fuzzy name score,
        /// a case-insensitive substring in Nombre, Contacto or Direccion; any other item type is
        /// rejected.
        /// </summary>
        private bool FiltrarProveedor(object item)
        {
            if (string.IsNullOrWhiteSpace(txtBuscarProveedor.Text))
                return true;

            if (item is Proveedor proveedor)
            {
                var filtro = txtBuscarProveedor.Text.Trim();

                // Búsqueda en nombre
                if (proveedor.Nombre != null && Fuzz.PartialRatio(proveedor.Nombre.ToLower(), filtro.ToLower()) > 80)
                    return true;

                // Búsqueda exacta en nombre (por si acaso)
                if (proveedor.Nombre?.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // Búsqueda en campos adicionales
                if (proveedor.Contacto?.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (proveedor.Direccion?.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private void TxtBuscarProveedor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refrescar la vista filtrada cada vez que se escribe
            CollectionViewSource.GetDefaultView(dgProveedores.ItemsSource)?.Refresh();
            UpdateListStatus();
        }


        private async void BtnNuevoProveedor_Click(object sender, RoutedEventArgs e)
        {
            // A null supplier with esUpdate false opens an empty dialog for creating one.
            await MostrarDialogoProveedorAsync(null, false);
        }

        private async void BtnEditarProveedor_Click(object sender, RoutedEventArgs e)
        {
            // Si el botón está dentro de la ligera del DataTemplate, usar DataContext del botón
            var proveedorDesdeBoton = (sender as FrameworkElement)?.DataContext as Proveedor;

            var proveedorSeleccionado = proveedorDesdeBoton ?? ProveedoresList.FirstOrDefault(p => p.IsSelected);
            // From a row button the count is 1, whatever the checkboxes say.
            int seleccionados = proveedorDesdeBoton != null ? 1 : ProveedoresList.Count(p => p.IsSelected);

            if (seleccionados == 1 && proveedorSeleccionado != null)
            {
                await MostrarDialogoProveedorAsync(proveedorSeleccionado, true);
            }
            else if (seleccionados == 0)
            {
                CustomMessageBox.Show("Seleccione el proveedor a editar marcando la casilla correspondiente.", "Ningun proveedor seleccionado");
            }
            else
            {
                CustomMessageBox.Show("Seleccione solo un proveedor para editar.", "Multiples proveedores seleccionados");
            }
        }

        /// <summary>
        /// The loop reopens the dialog with the user's entered data after a duplicate-name warning;
        /// every other path leaves after one pass.
        /// </summary>
        private async Task MostrarDialogoProveedorAsync(Proveedor? proveedor, bool esUpdate)
        {
            var proveedorParaDialogo = proveedor;
            while (true)
            {
                var dlg = new ProveedorDialog(proveedorParaDialogo) { Owner = Window.GetWindow(this) };
                // Cancel, or a dialog that returns no supplier, ends the loop.
                if (dlg.ShowDialog() != true || dlg.ProveedorEditado == null) break;

                try
                {
                    var existente = await GetProveedorByNombreForManagementAsync(dlg.ProveedorEditado.Nombre, CancellationToken.None);
                    // A duplicate is a same-name supplier on create, or one with a different Id on
                    // update. Example: renaming Id 4 to a name owned by Id 9 is rejected, while Id
                    // 4 keeping its own name passes.
                    if (existente != null && (!esUpdate || existente.Id != dlg.ProveedorEditado.Id))
                    {
                        CustomMessageBox.Show($"Ya existe un proveedor con el nombre '{dlg.ProveedorEditado.Nombre}'.", "Nombre duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        proveedorParaDialogo = dlg.ProveedorEditado;
                        continue; // reabre el modal con los datos ingresados
                    }

                    await SaveProveedorForManagementAsync(dlg.ProveedorEditado, esUpdate, CancellationToken.None);

                    // Re-reading by name checks that the save persisted; a miss is only logged,
                    // not shown to the user.
                    var persistido = await GetProveedorByNombreForManagementAsync(dlg.ProveedorEditado.Nombre, CancellationToken.None);
                    if (persistido == null)
                    {
                        AppLog.Advertencia("Proveedores", "GuardarProveedorVerificacion", "El proveedor no apareció al verificar la persistencia.", "FALLA",
                            extra: new Dictionary<string, string>
                            {
                                ["Nombre"] = dlg.ProveedorEditado.Nombre,
                                ["ProveedorId"] = dlg.ProveedorEditado.Id.ToString()
                            });
                    }

                    // The search is cleared so the reloaded list is unfiltered and the saved row
                    // can be seen.
                    if (!string.IsNullOrWhiteSpace(txtBuscarProveedor.Text))
                    {
                        txtBuscarProveedor.Clear();
                    }

                    // If a load is already running, this call returns immediately and the list is
                    // not replaced.
                    await CargarProveedoresAsync();

                    // Prefers the re-read record; the dialog result is used only if it has a
                    // positive Id. A new supplier that was not found is not inserted.
                    var visible = persistido ?? (dlg.ProveedorEditado.Id > 0 ? dlg.ProveedorEditado : null);
                    if (visible != null)
                    {
                        EnsureProveedorVisibleAfterSave(visible);
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the lookup, save or reload are reported, and the loop still
                    // exits.
                    ErrorReportHelper.ShowError(ex, "Error al guardar proveedor:", "Proveedor", true);
                }
                break;
            }
        }

        private void ConnectionMonitor_ConnectionLost()
        {
            // Marshal back to UI thread if needed
            Dispatcher.Invoke(() =>
            {
                // When the cloud-offline handler takes the event, the control stays enabled;
                // otherwise it is disabled until the connection is restored.
                if (ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionLost())
                {
                    return;
                }

                IsEnabled = false;
            });
        }

        private void ConnectionMonitor_ConnectionRestored()
        {
            Dispatcher.Invoke(() =>
            {
                // Mirrors the lost handler: the control is re-enabled only when the cloud-offline
                // handler does not take the event.
                if (ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionRestored())
                {
                    return;
                }

                IsEnabled = true;
            });
        }

        /// <summary>
        /// Deletes the checked suppliers one at a time after confirmation. The first failure stops
        /// the loop, earlier deletions stay done, and the list is not reloaded.
        /// </summary>
        private async void BtnEliminarProveedor_Click(object sender, RoutedEventArgs e)
        {
            var seleccionados = ProveedoresList.Where(p => p.IsSelected).ToList();

            if (!seleccionados.Any())
            {
                CustomMessageBox.Show("Seleccione al menos un proveedor para eliminar marcando la casilla correspondiente.", "Ningun proveedor seleccionado");
                return;
            }

            var confirm = CustomMessageBox.Show($"Esta seguro de eliminar {seleccionados.Count} proveedor(es)?\n(Esto puede afectar productos asociados)", "Confirmar Eliminacion", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm == MessageBoxResult.Yes)
            {
                try
                {
                    int eliminados = 0;
                    foreach (var item in seleccionados)
                    {
                        // Deletes go through _dbHelper directly, without the online attempt used
                        // by loads and saves.
                        await _dbHelper.DeleteProveedorAsync(item.Id);
                        eliminados++;
                    }

                    await CargarProveedoresAsync();
                    CustomMessageBox.Show($"{eliminados} Proveedor(es) eliminado(s).");
                }
                catch (Exception ex)
                {
                    ErrorReportHelper.ShowError(ex, "Error al eliminar proveedor(es):", "Proveedor", true);
                }
            }
        }
    }
}
