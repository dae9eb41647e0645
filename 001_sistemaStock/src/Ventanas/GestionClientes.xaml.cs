/*
 * Lists clients one page at a time from a database helper in a WPF control, with search, sorting,
 * paging, checkbox selection that survives page changes, and create, edit and delete actions.
 * Every refresh goes through CargarClientesAsync. It builds a ClientesPageRequest from the search
 * box, sort fields, page size and selected ids, reads it through CloudOfflineUiFallbackHelper, and
 * passes the result to ApplyClientPage, which replaces ClientesList and the paging state.
 * _selectedClients, _appliedPage and _listReadCts are shared by all these handlers, and each new
 * load cancels the one in flight. The debt total shows either the sum of the checked clients or
 * the balance the server computed for the filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.ComponentModel;
using System.Threading;

namespace sistemaStock.Ventanas
{
    public partial class GestionClientes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once in the constructor; when no service provider exists it is a NullDatabaseHelper
        /// and the control is disabled.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;

        // Paginación honesta. El listado ya no pide la tabla completa:
        // el servidor filtra, pagina y calcula el saldo visible.
        private bool _listLoading;
        /// <summary>
        /// Token source of the load in flight. A new load cancels it, and only the load that still
        /// owns it may clear the loading state in its finally block, so an older load ending late
        /// cannot switch off the spinner of a newer one.
        /// </summary>
        private CancellationTokenSource _listReadCts;
        /// <summary>
        /// Suppresses ClientSelectionChanged while ClearClientSelection_Click unchecks clients;
        /// otherwise each uncheck would remove an entry from _selectedClients while its Values are
        /// being enumerated.
        /// </summary>
        private bool _changingSelection;
        /// <summary>
        /// Search typing only triggers a reload after 200 ms without further changes.
        /// </summary>
        private readonly AsyncDebouncer _filterDebouncer = new(TimeSpan.FromMilliseconds(200));

        /// <summary>
        /// Checked clients by Id, kept across pages and searches. Their ids go to the server as
        /// SelectedIds, and each load refreshes their Saldo or drops them.
        /// </summary>
        private readonly Dictionary<int, Cliente> _selectedClients = new();

        /// <summary>
        /// Request of the last applied load, with the page number and snapshot id the server
        /// returned; null until the first successful load, which also blocks the page-size handler
        /// and the card empty state.
        /// </summary>
        private ClientesPageRequest _appliedPage;
        /// <summary>
        /// Server-side count of clients matching the applied search, used for the page count and
        /// summary.
        /// </summary>
        private int _clientTotal;
        /// <summary>
        /// Balance of all clients matching the filter, shown when nothing is checked.
        /// </summary>
        private decimal _filteredBalance;
        private bool _listLoadFailed;
        /// <summary>
        /// Time of the last successful load, quoted in the failure message so the user knows how
        /// old the kept data is.
        /// </summary>
        private DateTime? _lastListUpdate;
        private readonly ConnectionMonitor _connectionMonitor;

        /// <summary>
        /// Indica si ya se mostró el error de carga inicial. Evita spamear
        /// el MessageBox en reintentos.
        /// </summary>
        private bool _cargarErrorMostrado;
        /// <summary>
        /// Default order is by Id, newest first, until a column header or card sort changes these
        /// two fields.
        /// </summary>
        private string _clientSortKey = "Id";
        private bool _clientSortDescending = true;

        public int[] ClientPageSizes { get; } = { 50, 100, 200 };
        /// <summary>
        /// Read when each request is built; the page count instead uses the size of the applied
        /// page.
        /// </summary>
        public int ClientPageSize { get; set; } = 50;
        public int ClientPageNumber => _appliedPage?.PageNumber ?? 1;
        /// <summary>
        /// Rounds up with the applied page size: 101 clients at 50 per page gives ceil(2.02) = 3
        /// pages; 0 clients still gives 1 page.
        /// </summary>
        public int ClientPageCount => Math.Max(1, (int)Math.Ceiling(_clientTotal / (double)(_appliedPage?.PageSize ?? ClientPageSize)));
        /// <summary>
        /// Every paging and sorting action is blocked while a load is running.
        /// </summary>
        public bool CanUseClients => !_listLoading;
        public bool CanPreviousClientPage => CanUseClients && ClientPageNumber > 1;
        public bool CanNextClientPage => CanUseClients && ClientPageNumber < ClientPageCount;
        public string ClientPageSummary => $"{_clientTotal:N0} clientes · Página {ClientPageNumber} de {ClientPageCount}";
        /// <summary>
        /// The retry button appears only after a failed load and hides again while the next attempt
        /// runs.
        /// </summary>
        public Visibility RetryVisibility => _listLoadFailed && !_listLoading ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Retrying reloads page 1 with no snapshot.
        /// </summary>
        private async void RetryList_Click(object sender, RoutedEventArgs e) => await CargarClientesAsync();

        private string _listStatus = string.Empty;
        public string ListStatus
        {
            get => _listStatus;
            private set { _listStatus = value; OnPropertyChanged(nameof(ListStatus)); }
        }

        /// <summary>
        /// Chooses the list message by priority: loading, then failure (mentioning the kept data
        /// when there was an earlier success), then empty when rows exist, then "no clients" for a
        /// blank search and "no matches" otherwise. It also syncs the retry button and the card
        /// view's empty state.
        /// </summary>
        private void UpdateListStatus()
        {
            // Returns early while the named controls are not available yet.
            if (dgClientes == null || txtBuscarCliente == null) return;
            ListStatus = _listLoading
                ? "Actualizando clientes…"
                : _listLoadFailed
                    ? _lastListUpdate.HasValue
                        ? $"No se pudo actualizar. Se conservan los datos del {_lastListUpdate:dd/MM HH:mm}."
                        : "No se pudo cargar el listado. No significa que no haya clientes."
                    : dgClientes.HasItems ? string.Empty
                    : string.IsNullOrWhiteSpace(txtBuscarCliente.Text) ? "Todavía no hay clientes en este listado."
                    : "No hay coincidencias para esta búsqueda.";
            OnPropertyChanged(nameof(RetryVisibility));
            // The card view shows no empty-state message before the first page, while loading or
            // after a failure. Otherwise it uses the applied search, not whatever is typed in the
            // box right now.
            clientCards?.SetEmptyState(_appliedPage == null || _listLoading || _listLoadFailed
                ? CardGridEmptyState.None
                : CardGridHost.ResolveEmptyState(dgClientes.HasItems, !string.IsNullOrWhiteSpace(_appliedPage.Search)));
        }

        private void LimpiarBusquedaCliente_Click(object sender, RoutedEventArgs e)
        {
            txtBuscarCliente.Clear();
            txtBuscarCliente.Focus();
        }

        private ObservableCollection<Cliente> _clientesList = new ObservableCollection<Cliente>();
        public ObservableCollection<Cliente> ClientesList
        {
            get => _clientesList;
            set
            {
                _clientesList = value;
                OnPropertyChanged(nameof(ClientesList));
                // Replacing the list always recomputes the debt total, so ApplyClientPage does not
                // need its own call.
                CalcularTotalDeuda();
            }
        }

        private string _totalDeudaDisplay = "$ 0,00";
        public string TotalDeudaDisplay
        {
            get => _totalDeudaDisplay;
            set
            {
                _totalDeudaDisplay = value;
                OnPropertyChanged(nameof(TotalDeudaDisplay));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The order matters. The card sort hook and DataContext are set before the DI check, and
        /// the early return on a missing provider skips every Loaded handler, so no load is ever
        /// started.
        /// </summary>
        public GestionClientes()
        {
            InitializeComponent();
            clientCards.QuerySortAsync = SortClientsAsync;
            DataContext = this;

            // Resolver helper DB desde DI centralizado
            if (App.ServiceProvider == null)
            {
                CustomMessageBox.Show("Ocurrió un problema al cargar esta sección. Intente cerrar y volver a abrir la aplicación.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                _dbHelper = new NullDatabaseHelper();
                IsEnabled = false;
                return;
            }

            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();

            // Monitor de conexión: evita cargar con lista vacía si la red se corta
            // mientras la sección está abierta.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            if (_connectionMonitor != null)
            {
                // Unsubscribing first keeps the handlers from being attached twice when the
                // control is loaded again after an unload.
                Loaded += (_, _) =>
                {
                    _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                    _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
                    _connectionMonitor.ConnectionLost += ConnectionMonitor_ConnectionLost;
                    _connectionMonitor.ConnectionRestored += ConnectionMonitor_ConnectionRestored;
                };
                Unloaded += (_, _) =>
                {
                    _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                    _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
                };
            }

            // Each Loaded starts over from page 1 with the current search text.
            Loaded += async (s, e) => await CargarClientesAsync();
            // Leaving the view cancels the load in flight and any pending debounced search.
            Unloaded += (_, _) =>
            {
                _listReadCts?.Cancel();
                _filterDebouncer.Cancel();
            };

            // Evitar la selección de filas en el DataGrid
            dgClientes.SelectionChanged += DgClientes_SelectionChanged;
        }

        /// <summary>
        /// Row selection is cleared as soon as it happens; the checkboxes bound to
        /// Cliente.IsSelected are the only selection.
        /// </summary>
        private void DgClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgClientes.SelectedItem != null)
                dgClientes.SelectedItem = null;
            if (dgClientes.SelectedItems.Count > 0)
                dgClientes.SelectedItems.Clear();
        }

        /// <summary>
        /// Loads one page and applies it. keepSnapshot reuses the server snapshot of the applied
        /// page so paging, sorting and page-size changes see the same result set. Search, retry,
        /// save and delete start without one.
        /// </summary>
        private async Task CargarClientesAsync(
            int pageNumber = 1,
            bool keepSnapshot = false,
            CancellationToken cancellationToken = default)
        {
            _listReadCts?.Cancel();
            // The linked source lets both the debouncer's token and a later load's Cancel stop
            // this read.
            using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _listReadCts = source;
            var loadToken = source.Token;
            // Captured before the await so a result that arrives after the view context changed is
            // dropped instead of applied.
            var readContext = UiReadContext.Capture();

            // Failure is cleared up front so the status line shows loading instead of the old
            // error.
            _listLoading = true;
            _listLoadFailed = false;
            NotifyClientPaging();
            UpdateListStatus();
            try
            {
                var request = new ClientesPageRequest
                {
                    Search = txtBuscarCliente.Text.Trim(),
                    PageNumber = pageNumber,
                    PageSize = ClientPageSize,
                    SnapshotId = keepSnapshot ? _appliedPage?.SnapshotId : null,
                    SortKey = _clientSortKey,
                    Descending = _clientSortDescending,
                    SelectedIds = _selectedClients.Keys.ToArray()
                };
                var result = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetClientesPageAsync(request, ct),
                    "GestionClientes.Cargar",
                    loadToken);
                // A cancellation after the read finished still discards the result, so a
                // superseded load never overwrites a newer one.
                loadToken.ThrowIfCancellationRequested();
                if (!readContext.IsCurrent) return;

                ApplyClientPage(request, result);
                // Reset after a success so the next failure shows its message again.
                _cargarErrorMostrado = false;
                CalcularTotalDeuda();
            }
            catch when (loadToken.IsCancellationRequested)
            {
            }
            catch
            {
                // On failure the previous list stays on screen; the message box appears only once
                // until a load succeeds.
                _listLoadFailed = true;
                if (!_cargarErrorMostrado)
                {
                    CustomMessageBox.Show(
                        "No se pudo actualizar la lista de clientes. Revisá la conexión y usá Reintentar. Los datos anteriores se conservan.");
                    _cargarErrorMostrado = true;
                }
            }
            finally
            {
                // Only the latest load clears the loading flag and the token source.
                if (ReferenceEquals(_listReadCts, source))
                {
                    _listReadCts = null;
                    _listLoading = false;
                    NotifyClientPaging();
                    UpdateListStatus();
                }
            }
        }

        /// <summary>
        /// Applies a server page. Old rows stop notifying, and the checked set is reconciled
        /// against SelectedBalances: an id the server returned gets its fresh balance, any other id
        /// is dropped. For example, checked ids 3 and 9 with balances only for 3 keep 3 with its
        /// new Saldo and remove 9.
        /// </summary>
        private void ApplyClientPage(ClientesPageRequest request, ClientesPageResult result)
        {
            foreach (var old in ClientesList) old.PropertyChanged -= ClientSelectionChanged;
            foreach (int id in _selectedClients.Keys.ToArray())
            {
                if (result.SelectedBalances.TryGetValue(id, out decimal saldo))
                    _selectedClients[id].Saldo = saldo;
                else
                    _selectedClients.Remove(id);
            }

            foreach (var cliente in result.Page.Items)
            {
                // New row objects are marked checked when their Id is in the set, and the
                // dictionary then points to the new instance so later unchecks act on the object
                // shown.
                cliente.IsSelected = _selectedClients.ContainsKey(cliente.Id);
                if (cliente.IsSelected) _selectedClients[cliente.Id] = cliente;
                cliente.PropertyChanged += ClientSelectionChanged;
            }

            // Stores the request with the page number and snapshot the server actually returned,
            // since the server may adjust the requested page.
            _appliedPage = request with { PageNumber = result.Page.PageNumber, SnapshotId = result.Page.SnapshotId };
            _clientTotal = result.Page.TotalCount;
            _filteredBalance = result.SaldoFiltrado;
            ClientesList = new ObservableCollection<Cliente>(result.Page.Items);
            // Only the column whose layout key matches the sort key shows an arrow; the rest are
            // cleared.
            foreach (var column in dgClientes.Columns)
                column.SortDirection = DataGridLayoutBehavior.GetColumnLayoutKey(column) == request.SortKey
                    ? (request.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending)
                    : null;
            clientCards.RefreshSortStatus();
            _lastListUpdate = DateTime.Now;
            NotifyClientPaging();
        }

        /// <summary>
        /// Ignores changes before load, cancels the running load at once, and lets the debouncer
        /// start a filtered page-1 load once typing pauses.
        /// </summary>
        private async void TxtBuscarCliente_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            _listReadCts?.Cancel();
            try { await _filterDebouncer.RunAsync(ApplyClientFilterAsync); }
            catch (Exception ex) { AppLog.Error("Clientes", "Filtrar", "No se pudo filtrar el listado.", ex); }
        }

        private Task ApplyClientFilterAsync(CancellationToken token) => CargarClientesAsync(cancellationToken: token);

        /// <summary>
        /// With checked clients the total is their balance sum, e.g. 1500 and -200 give 1300; with
        /// none it is the filtered balance from the server. It is formatted with the es-AR culture
        /// and also updates the selection bar count.
        /// </summary>
        public void CalcularTotalDeuda()
        {
            try
            {
                decimal total = _selectedClients.Count > 0
                    ? _selectedClients.Values.Sum(c => c.Saldo)
                    : _filteredBalance;
                TotalDeudaDisplay = total.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
                clientSelectionBar?.SetCount(_selectedClients.Count);
            }
            catch (Exception)
            {
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CalcularTotalDeuda();
        }

        /// <summary>
        /// Keeps _selectedClients in step with each checkbox, keyed by Id so the selection survives
        /// leaving the page.
        /// </summary>
        private void ClientSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_changingSelection || e.PropertyName != nameof(Cliente.IsSelected) ||
                sender is not Cliente cliente) return;
            if (cliente.IsSelected) _selectedClients[cliente.Id] = cliente;
            else _selectedClients.Remove(cliente.Id);
            CalcularTotalDeuda();
        }

        private void ClearClientSelection_Click(object sender, RoutedEventArgs e)
        {
            // The flag stops ClientSelectionChanged from removing entries during the loop; the set
            // is cleared in one step afterwards.
            _changingSelection = true;
            try
            {
                foreach (var cliente in _selectedClients.Values) cliente.IsSelected = false;
                _selectedClients.Clear();
            }
            finally { _changingSelection = false; }
            CalcularTotalDeuda();
        }

        /// <summary>
        /// ClientPageNumber feeds the summary and both navigation flags, so they are all raised
        /// together.
        /// </summary>
        private void NotifyClientPaging()
        {
            OnPropertyChanged(nameof(ClientPageNumber));
            OnPropertyChanged(nameof(ClientPageSummary));
            OnPropertyChanged(nameof(CanUseClients));
            OnPropertyChanged(nameof(CanPreviousClientPage));
            OnPropertyChanged(nameof(CanNextClientPage));
        }
        /// <summary>
        /// Page navigation keeps the snapshot so rows do not shift between pages.
        /// </summary>
        private async void PreviousClientPage_Click(object sender, RoutedEventArgs e)
        { if (CanPreviousClientPage) await CargarClientesAsync(ClientPageNumber - 1, keepSnapshot: true); }
        private async void NextClientPage_Click(object sender, RoutedEventArgs e)
        { if (CanNextClientPage) await CargarClientesAsync(ClientPageNumber + 1, keepSnapshot: true); }
        /// <summary>
        /// A new page size reloads from page 1 with the same snapshot; it is ignored before the
        /// first page exists or while loading.
        /// </summary>
        private async void ClientPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (IsLoaded && _appliedPage != null && CanUseClients) await CargarClientesAsync(keepSnapshot: true); }
        /// <summary>
        /// Enter jumps to a typed page only when it is a whole number from 1 to the page count,
        /// e.g. "0" or "7" of 5 pages does nothing.
        /// </summary>
        private async void ClientPageNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || !CanUseClients || sender is not TextBox box) return;
            e.Handled = true;
            if (int.TryParse(box.Text, out int page) && page >= 1 && page <= ClientPageCount)
                await CargarClientesAsync(page, keepSnapshot: true);
            // Refreshes the box from its binding so rejected text is replaced.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// The grid's own sorting is cancelled. An ascending column becomes descending, and any
        /// other state becomes ascending, then the server sorts.
        /// </summary>
        private async void DgClientes_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            await SortClientsAsync(e.Column, e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending);
        }

        /// <summary>
        /// Shared by the grid header and the card view. It is ignored while loading or for columns
        /// without a layout key, and keeps the snapshot.
        /// </summary>
        private async Task SortClientsAsync(DataGridColumn column, ListSortDirection direction)
        {
            if (!CanUseClients) return;
            string key = DataGridLayoutBehavior.GetColumnLayoutKey(column);
            if (string.IsNullOrWhiteSpace(key)) return;
            _clientSortDescending = direction == ListSortDirection.Descending;
            _clientSortKey = key;
            await CargarClientesAsync(keepSnapshot: true);
        }

        private async void BtnNuevoCliente_Click(object sender, RoutedEventArgs e)
        {
            await MostrarDialogoClienteAsync();
        }

        private async void BtnEditarCliente_Click(object sender, RoutedEventArgs e)
        {
            // A row's own button edits that row; the toolbar button edits the checked client and
            // needs exactly one.
            var rowCliente = (sender as FrameworkElement)?.DataContext as Cliente;
            var clienteSeleccionado = rowCliente
                ?? _selectedClients.Values.FirstOrDefault();

            int count = rowCliente != null ? 1 : _selectedClients.Count;
            if (count == 1 && clienteSeleccionado != null)
            {
                try
                {
                    // Re-fetch para asegurar datos frescos
                    var clienteFresco = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.GetClienteByIdAsync(clienteSeleccionado.Id, ct),
                        "Clientes.Editar");
                    // A null read means the client no longer exists, so the list is reloaded
                    // instead of opening the dialog.
                    if (clienteFresco != null)
                    {
                        await MostrarDialogoClienteAsync(clienteFresco, true);
                    }
                    else
                    {
                        // El cliente ya no existe: refrescar la lista
                        await CargarClientesAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("Clientes", "Editar", "No se pudieron consultar los datos actuales del cliente.", ex);
                    CustomMessageBox.Show(
                        "No se pudieron leer los datos actuales del cliente. Revisá la conexión y volvé a intentar.");
                }
            }
            else if (count == 0)
            {
                CustomMessageBox.Show("Seleccione el cliente a editar marcando la casilla correspondiente.", "Ningún cliente seleccionado");
            }
            else
            {
                CustomMessageBox.Show("Seleccione solo un cliente para editar.", "Múltiples clientes seleccionados");
            }
        }

        /// <summary>
        /// Opens the modal client dialog and, on OK, checks the business name for duplicates before
        /// saving. On a duplicate it reopens the dialog with the typed values, so the user keeps
        /// their input. After saving, the list reloads from page 1.
        /// </summary>
        private async Task MostrarDialogoClienteAsync(Cliente cliente = null, bool esUpdate = false)
        {
            var dlg = new ClienteDialog(cliente);
            dlg.Owner = Window.GetWindow(this); // Fija la ventana "padre"

            if (dlg.ShowDialog() == true && dlg.ClienteEditado != null)
            {
                try
                {
                    // ── Validar nombre duplicado ──
                    var existente = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.GetClientePorRazonSocialAsync(dlg.ClienteEditado.RazonSocial, ct),
                        "GestionClientes.ValidarClienteExistente");
                    // En INSERT: si existe CUALQUIER cliente con ese nombre → bloquear
                    // En UPDATE: si existe OTRO cliente con ese nombre → bloquear
                    if (existente != null && (!esUpdate || existente.Id != dlg.ClienteEditado.Id))
                    {
                        CustomMessageBox.Show(
                            $"Ya existe un cliente con la razón social '{dlg.ClienteEditado.RazonSocial}'.",
                            "Nombre duplicado",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        await MostrarDialogoClienteAsync(dlg.ClienteEditado, esUpdate);
                        return;
                    }
                    
                    // ── Guardar en BD ──
                    await _dbHelper.SaveClienteAsync(dlg.ClienteEditado, esUpdate);
                    await CargarClientesAsync();
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("Error al guardar cliente: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the change on the UI thread. When the cloud offline handler
        /// reports the loss as handled, the control stays enabled.
        /// </summary>
        private void ConnectionMonitor_ConnectionLost()
        {
            Dispatcher.Invoke(() =>
            {
                if (ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionLost()) return;
                IsEnabled = false;
            });
        }

        /// <summary>
        /// Re-enables the control unless the offline handler already took care of the restore.
        /// </summary>
        private void ConnectionMonitor_ConnectionRestored()
        {
            Dispatcher.Invoke(() =>
            {
                if (ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionRestored()) return;
                IsEnabled = true;
            });
        }

        /// <summary>
        /// Deletes the checked clients. Any nonzero balance blocks the whole batch, and the message
        /// lists up to 8 of them: 11 with balance shows 8 lines plus "y 3 más". The confirmation
        /// defaults to No, and each client is then deleted on its own, collecting failures.
        /// </summary>
        private async void BtnEliminarCliente_Click(object sender, RoutedEventArgs e)
        {
            var clientes = _selectedClients.Values.ToList();
            if (!clientes.Any()) { CustomMessageBox.Show("Seleccione al menos un cliente para eliminar marcando la casilla correspondiente.", "Ningún cliente seleccionado"); return; }

            // Con saldo en la cuenta corriente no se elimina: se perderían
            // su saldo y todos sus movimientos.
            var conSaldo = clientes.Where(c => c.Saldo != decimal.Zero).ToList();
            if (conSaldo.Count > 0)
            {
                var detalle = string.Join("\n", conSaldo.Take(8).Select(c =>
                    "• " + ClienteIdentidad.NombreVisible(c) + ": " +
                    (c.Saldo > decimal.Zero
                        ? "debe " + c.Saldo.ToCurrencyClean(CurrencyFormatter.LocalCulture)
                        : "tiene " + Math.Abs(c.Saldo).ToCurrencyClean(CurrencyFormatter.LocalCulture) + " a favor")));
                if (conSaldo.Count > 8) detalle += $"\n• y {conSaldo.Count - 8} más";

                CustomMessageBox.Show(
                    "No se pueden eliminar clientes con saldo en la cuenta corriente: " +
                    "se borraría su saldo y todos sus movimientos.\n\n" + detalle +
                    "\n\nRegistrá el pago o un ajuste para dejar la cuenta en cero, o quitalos de la selección.",
                    "Clientes con saldo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The question names the client when only one is checked and gives the count
            // otherwise.
            var confirm = CustomMessageBox.Show(
                (clientes.Count == 1
                    ? "¿Eliminar a «" + ClienteIdentidad.NombreVisible(clientes[0]) + "»?"
                    : $"¿Eliminar {clientes.Count} clientes?") +
                "\n\nTambién se borra el historial de su cuenta corriente. Esta acción no se puede deshacer.",
                "Confirmar eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No
            );
            if (confirm != MessageBoxResult.Yes) return;

            int eliminados = 0;
            var rechazos = new List<string>();
            foreach (var cli in clientes)
            {
                try
                {
                    await _dbHelper.DeleteClienteAsync(cli.Id);
                    eliminados++;
                    AppLog.Info("Clientes", "EliminarCliente", "Cliente eliminado.", "OK", extra: new Dictionary<string, string>
                    {
                        ["ClienteId"] = cli.Id.ToString(CultureInfo.InvariantCulture),
                        ["RazonSocial"] = cli.RazonSocial,
                        ["NroDoc"] = cli.NroDoc
                    });
                }
                catch (Exception ex)
                {
                    // Un 409 (con saldo) o un cliente inexistente no debe abortar el resto.
                    rechazos.Add(ex is InvalidOperationException
                        ? ex.Message
                        : "«" + ClienteIdentidad.NombreVisible(cli) + "»: " + ex.Message);
                    AppLog.Advertencia("Clientes", "EliminarCliente", "No se eliminó el cliente.", "FALLA", extra: new Dictionary<string, string>
                    {
                        ["ClienteId"] = cli.Id.ToString(CultureInfo.InvariantCulture),
                        ["RazonSocial"] = cli.RazonSocial,
                        ["Error"] = ex.Message
                    });
                }
            }
            // The list reloads before the summary, so the grid already reflects what was deleted.
            await CargarClientesAsync();
            CustomMessageBox.Show(rechazos.Count == 0
                ? $"{eliminados} cliente(s) eliminado(s)."
                : $"{eliminados} cliente(s) eliminado(s). No se eliminaron:\n\n" + string.Join("\n", rechazos));
        }

        // Botón para ver detalle de cuenta corriente
        private void BtnVerCuentaCorrienteRow_Click(object sender, RoutedEventArgs e)
        {
            // Obtener el cliente de la fila clickeada (DataContext del botón)
            if (sender is FrameworkElement fe && fe.DataContext is Cliente clteFromRow)
            {
                // Opens the account detail as a modal window for the clicked row, then reloads the
                // list from page 1 so balance changes show.
                var wnd = new DetalleClienteWindow(clteFromRow.Id);
                wnd.Owner = Window.GetWindow(this);
                wnd.ShowDialog();

                CargarClientesAsync();
            }
        }

    }
}
