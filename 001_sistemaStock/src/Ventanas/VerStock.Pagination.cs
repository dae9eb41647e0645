/*
 * Manages the stock grid's pagination, its column and export actions, and the saving and restoring
 * of the grid's view state when the user leaves for an editor and comes back. Before the editor
 * opens, CaptureReturnStateForEditor stores filters, scroll offsets, the top visible product and
 * the page in a static pending state. On return, ApplyPendingReturnState copies the restore state
 * back into the filter fields and controls. Once items load, ScheduleRestoreReturnState retries
 * TryRestoreReturnState at idle priority until the grid can be scrolled, then reveals the grid.
 * UpdatePaginationUi derives the page selector, summary text and button states from the shared
 * counters.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Transactions;
using System.Xml.Serialization;
using ClosedXML.Excel;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Web.WebView2.Wpf;
using MySqlConnector;
using Newtonsoft.Json;
using PdfiumViewer;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Security;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas.Exportacion;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using MessageBox = sistemaStock.Helpers.CustomMessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Point = System.Windows.Point;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para VerStock.xaml
    /// </summary>
    public partial class VerStock : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One-shot scroll to the top, used after a render that asked for it; the flag stays set
        /// while the grid is not loaded, so a later call can still act on it.
        /// </summary>
        private void ScrollGridToTopIfRequested()
        {
            if (!_scrollToTopOnNextRender || gridProductos?.IsLoaded != true)
            {
                return;
            }

            // The flag is cleared before the queued scroll, so repeated renders queue at most one
            // scroll per request.
            _scrollToTopOnNextRender = false;
            // Background priority lets the grid finish generating its visual tree first; before
            // that the ScrollViewer descendant may not exist and the call does nothing.
            Dispatcher.InvokeAsync(() =>
            {
                var scrollViewer = gridProductos.FindDescendant<ScrollViewer>();
                scrollViewer?.ScrollToVerticalOffset(0);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Reads and clears the static pending state in one step, so a saved state is handed to at
        /// most one consumer.
        /// </summary>
        private static StockGridReturnState ConsumePendingReturnState()
        {
            var state = _pendingReturnState;
            _pendingReturnState = null;
            return state;
        }

        /// <summary>
        /// Copies a saved view state into the filter fields and visible controls; with no state to
        /// restore, every field keeps its current value.
        /// </summary>
        private void ApplyPendingReturnState()
        {
            if (_restoreReturnState == null)
            {
                return;
            }

            _filterTerm = _restoreReturnState.SearchTerm;
            _filterCategoria = _restoreReturnState.Categoria;
            _filterProveedor = _restoreReturnState.Proveedor;
            _filterVariante1 = _restoreReturnState.Variante1;
            _filterVariante2 = _restoreReturnState.Variante2;
            _filterOcultarSinStock = _restoreReturnState.OcultarSinStock;
            _mostrarDesglose = _restoreReturnState.MostrarDesglose;
            _listaPrecioFiltroId = _restoreReturnState.ListaPrecioFiltroId;
            // A negative saved page size is treated as absent and keeps the current value; zero is
            // accepted and, as UpdatePaginationUi shows, means no paging (all rows on one page).
            _rowsPerPage = _restoreReturnState.RowsPerPage >= 0
                ? _restoreReturnState.RowsPerPage
                : _rowsPerPage;
            _sessionRowsPerPage = _rowsPerPage;

            // A stored page of 0 or less becomes page 1, so later range math such as (page - 1) *
            // rows never goes negative.
            _currentPage = Math.Max(1, _restoreReturnState.CurrentPage);

            // Each control is checked for null because this can run before the XAML elements
            // exist.
            if (txtBusqueda != null)
            {
                txtBusqueda.Text = _restoreReturnState.SearchTerm;
            }

            if (chkOcultarSinStock != null)
            {
                chkOcultarSinStock.IsChecked = _restoreReturnState.OcultarSinStock;
            }

            if (chkDesglose != null)
            {
                chkDesglose.IsChecked = _restoreReturnState.MostrarDesglose;
            }
        }

        /// <summary>
        /// Binds the page-size and page-jump combo boxes to their option lists and then syncs all
        /// pagination text and buttons.
        /// </summary>
        private void InitializePaginationControls()
        {
            if (cmbFilasPorPagina == null)
            {
                return;
            }

            // Setting ItemsSource and SelectedValue raises SelectionChanged; the suppress flag
            // keeps the handler from treating this setup as a user change and reloading.
            _suppressRowsPerPageSelectionChanged = true;
            cmbFilasPorPagina.ItemsSource = _pageSizeOptions;
            cmbFilasPorPagina.DisplayMemberPath = nameof(PageSizeOption.DisplayName);
            cmbFilasPorPagina.SelectedValuePath = nameof(PageSizeOption.Value);
            cmbFilasPorPagina.SelectedValue = _rowsPerPage;
            _suppressRowsPerPageSelectionChanged = false;

            if (cmbPaginaActual != null)
            {
                cmbPaginaActual.ItemsSource = _pageJumpOptions;
            }

            // The jump options are filled here, since UpdatePaginationUi rebuilds them from the
            // current page total.
            UpdatePaginationUi();
        }

        /// <summary>
        /// While a return state is pending, the grid is hidden and disabled behind the busy
        /// overlay, so the user does not see it jump from the top to the restored position.
        /// </summary>
        private void ApplyDeferredGridRevealState()
        {
            if (gridProductos == null || BusyOverlay == null)
            {
                return;
            }

            if (_delayGridRevealUntilRestore)
            {
                gridProductos.Opacity = 0;
                gridProductos.IsEnabled = false;
                BusyOverlay.Visibility = Visibility.Visible;
                return;
            }

            // While a load is running the overlay is left as it is; it is only hidden once neither
            // a restore nor a load is pending.
            if (!_isLoading)
            {
                gridProductos.Opacity = 1;
                gridProductos.IsEnabled = true;
                BusyOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves the current filters, scroll position, page and an optional product to highlight
        /// into the static pending state before another view replaces this one.
        /// </summary>
        private void CaptureReturnStateForEditor(int? highlightedProductId = null)
        {
            // With no grid or ScrollViewer, both offsets fall back to 0, so the restore goes to
            // the top-left.
            var scrollViewer = gridProductos?.FindDescendant<ScrollViewer>();
            var verticalOffset = scrollViewer?.VerticalOffset ?? 0d;
            var horizontalOffset = scrollViewer?.HorizontalOffset ?? 0d;

            // Control values win over the stored filter fields; the stored fields are used only
            // when a control is null or its selection is not a string.
            _pendingReturnState = new StockGridReturnState
            {
                SearchTerm = txtBusqueda?.Text?.Trim() ?? _filterTerm,
                Categoria = (cmbCategoria?.SelectedItem as string) ?? _filterCategoria,
                Proveedor = (cmbProveedor?.SelectedItem as string) ?? _filterProveedor,
                Variante1 = (cmbVariante1?.SelectedItem as string) ?? _filterVariante1,
                Variante2 = (cmbVariante2?.SelectedItem as string) ?? _filterVariante2,
                OcultarSinStock = chkOcultarSinStock?.IsChecked == true,
                MostrarDesglose = chkDesglose?.IsChecked == true,
                ListaPrecioFiltroId = _listaPrecioFiltroId,
                VerticalOffset = verticalOffset,
                HorizontalOffset = horizontalOffset,
                TopProductId = ResolveTopVisibleProductId(verticalOffset),
                HighlightedProductId = highlightedProductId,
                HighlightedVisibleRowId = highlightedProductId,
                RowsPerPage = _rowsPerPage,
                CurrentPage = _currentPage,
                SkipLocateOnReturn = true
            };
        }

        /// <summary>
        /// Finds the id of the product at the top of the viewport by reading the vertical offset as
        /// an item index, which matches item-based (logical) scrolling in a DataGrid.
        /// </summary>
        private int? ResolveTopVisibleProductId(double verticalOffset)
        {
            if (gridProductos?.Items != null)
            {
                // The offset is floored and kept at least 0; for example an offset of 12.7 skips
                // 12 products and returns the 13th.
                var itemIndex = Math.Max(0, (int)Math.Floor(verticalOffset));
                var visibleProduct = gridProductos.Items
                    .OfType<Producto>()
                    .Skip(itemIndex)
                    .FirstOrDefault();

                if (visibleProduct != null)
                {
                    return visibleProduct.Id;
                }
            }

            // If the grid has no items or the index runs past them, the same index is looked up in
            // the paged product list; past that list the result is null.
            var pagedIndex = Math.Max(0, (int)Math.Floor(verticalOffset));

            return _pagedProducts
                .Skip(pagedIndex)
                .Select(p => (int?)p.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Queues one restore attempt at a time; the scheduled flag blocks duplicate queueing until
        /// the attempt runs or asks for a retry.
        /// </summary>
        private void ScheduleRestoreReturnState(int loadGeneration, int attempt = 0)
        {
            if (_restoreReturnStateScheduled || _restoreReturnState == null)
            {
                return;
            }

            _restoreReturnStateScheduled = true;
            // ApplicationIdle runs the attempt after data binding and layout, when rows and the
            // ScrollViewer are more likely to exist.
            Dispatcher.BeginInvoke(new Action(() => RestoreReturnState(loadGeneration, attempt)), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Runs one queued restore attempt and either retries or finishes by clearing the state and
        /// revealing the grid.
        /// </summary>
        private void RestoreReturnState(int loadGeneration, int attempt)
        {
            // A different generation means a newer load has started since this attempt was queued,
            // so the stale attempt is dropped and the newer load owns the restore.
            if (_restoreReturnState == null || loadGeneration != _loadGeneration)
            {
                return;
            }

            var restored = TryRestoreReturnState(_restoreReturnState);

            // Attempts are numbered from 0, so a failed attempt is retried while attempt < 4,
            // giving five tries in all before giving up.
            if (!restored && attempt < 4)
            {
                _restoreReturnStateScheduled = false;
                ScheduleRestoreReturnState(loadGeneration, attempt + 1);
                return;
            }

            // The state is dropped and the grid revealed even after the last failed try, so the
            // grid never stays hidden behind the overlay.
            _restoreReturnState = null;
            _delayGridRevealUntilRestore = false;
            ApplyDeferredGridRevealState();
        }

        /// <summary>
        /// Reapplies scroll offsets and the highlighted row; returns false while the grid has no
        /// items or no ScrollViewer, which tells the caller to retry.
        /// </summary>
        private bool TryRestoreReturnState(StockGridReturnState state)
        {
            if (gridProductos == null || gridProductos.Items.Count == 0)
            {
                return false;
            }

            // Forcing layout makes the ScrollViewer's scrollable extent reflect the current items
            // before the offsets are applied.
            gridProductos.UpdateLayout();

            // Scrolling the saved top product into view first makes its row exist under
            // virtualization; the exact offsets are applied right after.
            if (state.TopProductId.HasValue)
            {
                var topVisibleProduct = gridProductos.Items
                    .OfType<Producto>()
                    .FirstOrDefault(p => p.Id == state.TopProductId.Value);

                if (topVisibleProduct != null)
                {
                    gridProductos.ScrollIntoView(topVisibleProduct);
                    gridProductos.UpdateLayout();
                }
            }

            var scrollViewer = gridProductos.FindDescendant<ScrollViewer>();
            if (scrollViewer == null)
            {
                return false;
            }

            // Offsets are clamped to the current extent; for example a saved offset of 300 with
            // ScrollableHeight 180 becomes 180, and a negative value becomes 0.
            var boundedVertical = Math.Max(0, Math.Min(state.VerticalOffset, scrollViewer.ScrollableHeight));
            var boundedHorizontal = Math.Max(0, Math.Min(state.HorizontalOffset, scrollViewer.ScrollableWidth));

            scrollViewer.ScrollToVerticalOffset(boundedVertical);
            scrollViewer.ScrollToHorizontalOffset(boundedHorizontal);

            RestoreHighlightedRow(state);
            return true;
        }

        /// <summary>
        /// Selects the saved product row, moves the current cell onto it and shows its image; with
        /// no target id, or the product not in the current items, nothing changes.
        /// </summary>
        private void RestoreHighlightedRow(StockGridReturnState state)
        {
            // The visible-row id takes precedence over the product id when both are set.
            var targetId = state.HighlightedVisibleRowId ?? state.HighlightedProductId;
            if (!targetId.HasValue || gridProductos == null)
            {
                return;
            }

            var row = gridProductos.Items
                .OfType<Producto>()
                .FirstOrDefault(p => p.Id == targetId.Value);

            if (row == null)
            {
                return;
            }

            // Set just before selecting so the selection handler skips its clear-once behaviour
            // for this programmatic selection.
            _suppressGridSelectionClearOnce = true;
            gridProductos.SelectedItem = row;

            // The current cell goes to the first visible column other than the selection column;
            // if there is none, only SelectedItem is set.
            var focusColumn = gridProductos.Columns
                .FirstOrDefault(c => c.Visibility == Visibility.Visible && c != colSeleccion);

            if (focusColumn != null)
            {
                gridProductos.CurrentCell = new DataGridCellInfo(row, focusColumn);
            }

            // Keeps the image panel in sync with the restored selection.
            MostrarImagen(row);
        }
        /// <summary>
        /// Reloads the products for the current filters, optionally from page 1; ignored while
        /// initialising or before the control is loaded.
        /// </summary>
        private void RefreshPagedResults(bool resetPage)
        {
            if (_initializing || !_isControlLoaded)
            {
                return;
            }

            if (resetPage)
            {
                _currentPage = 1;
            }

            CargarProductosAsync(false, false);
        }

        /// <summary>
        /// Same as the one-argument overload, but when the grid should respond quickly it first
        /// tries the cached quick search and skips the reload if that succeeds.
        /// </summary>
        private void RefreshPagedResults(bool resetPage, bool prioritizeGridResponse)
        {
            if (_initializing || !_isControlLoaded)
            {
                return;
            }

            if (resetPage)
            {
                _currentPage = 1;
            }

            if (prioritizeGridResponse && TryApplyQuickSearchFromCache())
            {
                return;
            }

            // The priority flag is passed on, so the loader sees the same fast-path request.
            CargarProductosAsync(false, prioritizeGridResponse);
        }
        /// <summary>
        /// Derives every pagination display from _rowsPerPage, _currentPage, _totalPages and
        /// _filteredItemsCount; it only writes UI and leaves the counters alone.
        /// </summary>
        private void UpdatePaginationUi()
        {
            if (cmbFilasPorPagina != null)
            {
                _suppressRowsPerPageSelectionChanged = true;
                cmbFilasPorPagina.SelectedValue = _rowsPerPage;
                _suppressRowsPerPageSelectionChanged = false;
            }

            // Page numbers are shown as at least 1, so an empty result still reads page 1 of 1.
            var totalPages = Math.Max(1, _totalPages);

            if (cmbPaginaActual != null)
            {
                _suppressPageJumpSelectionChanged = true;

                // The jump list is rebuilt only when the total changes, so calls with the same
                // total do not reset the combo box items.
                if (_lastPageJumpTotal != totalPages)
                {
                    _pageJumpOptions.Clear();
                    for (int i = 1; i <= totalPages; i++)
                    {
                        _pageJumpOptions.Add(i);
                    }

                    _lastPageJumpTotal = totalPages;
                }

                // The shown page is clamped into 1..total, so a page beyond the total displays as
                // the last page.
                cmbPaginaActual.SelectedItem = Math.Clamp(_currentPage, 1, totalPages);
                cmbPaginaActual.Text = Math.Clamp(_currentPage, 1, totalPages).ToString(CultureInfo.InvariantCulture);
                // Jumping is disabled when paging is off (rows per page 0 or less) or there is a
                // single page.
                cmbPaginaActual.IsEnabled = _rowsPerPage > 0 && totalPages > 1;

                _suppressPageJumpSelectionChanged = false;
            }

            // Row range of the current page; for example 50 rows per page, page 3 and 120 matches
            // give 101-120, and with paging off the range is 1 to the full count.
            var desde = _filteredItemsCount == 0 ? 0 : (_rowsPerPage <= 0 ? 1 : (_currentPage - 1) * _rowsPerPage + 1);
            var hasta = _filteredItemsCount == 0
                ? 0
                : (_rowsPerPage <= 0
                    ? _filteredItemsCount
                    : Math.Min(_currentPage * _rowsPerPage, _filteredItemsCount));

            if (txtPaginaTotal != null)
            {
                txtPaginaTotal.Text = $"de {totalPages}";
            }

            if (txtResumenPaginacion != null)
            {
                // The loading text takes precedence, so stale counts are not shown while a load is
                // running.
                txtResumenPaginacion.Text = _isLoading
                    ? "Cargando…"
                    : _filteredItemsCount == 0
                        ? "Sin resultados"
                        : $"Mostrando {desde}-{hasta} de {_filteredItemsCount}";
            }

            if (btnPaginaAnterior != null)
            {
                // Previous is enabled only with paging on and a page above 1; Next is enabled only
                // while the page is below the raw total.
                btnPaginaAnterior.IsEnabled = _rowsPerPage > 0 && _currentPage > 1;
            }

            if (btnPaginaSiguiente != null)
            {
                btnPaginaSiguiente.IsEnabled = _rowsPerPage > 0 && _currentPage < _totalPages;
            }
        }

        /// <summary>
        /// Opens the column visibility dialog for the active clothing mode, saves the hidden column
        /// ids and reapplies column preferences; any exception becomes a message.
        /// </summary>
        private async void BtnConfigurarColumnas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeColumnOptions();

                var modoIndumentaria = Settings.Default.ModoIndumentaria;
                // Each mode keeps its own hidden-column list, so changes here apply only to the
                // mode active when the dialog opened.
                var hiddenColumns = ParseHiddenColumns(
                    modoIndumentaria
                        ? Settings.Default.VerStockColumnasOcultasIndumentaria
                        : Settings.Default.VerStockColumnasOcultasGeneral);
                // Only columns that apply to the mode, the price list and the current context are
                // offered; each starts checked unless its id is in the hidden list.
                var selections = _columnOptions
                    .Where(c => c.AppliesToModo(modoIndumentaria)
                                && IsColumnEnabledForLista(c.Id)
                                && IsColumnAvailableForCurrentContext(c.Id))   // ← filter by contexto
                    .Select(c => c.CreateSelection(!hiddenColumns.Contains(c.Id)))
                    .ToList();

                if (selections.Count == 0)
                {
                    Msg("No hay columnas configurables para este modo.");
                    return;
                }

                var scopeDescription = modoIndumentaria
                    ? "Configuración aplicada cuando el modo indumentaria está activo."
                    : "Configuración aplicada cuando el modo indumentaria está desactivado.";
                var dialog = new ColumnVisibilitySettingsWindow(
                    selections,
                    scopeDescription,
                    "Columnas de stock",
                    canResetWidths: true);

                // The dialog is owned by the hosting window, or by the application's main window
                // when this control is not in a window, so it stays in front and modal to it.
                var owner = Window.GetWindow(this);
                if (owner != null)
                {
                    dialog.Owner = owner;
                }
                else if (System.Windows.Application.Current?.MainWindow is Window mainWindow)
                {
                    dialog.Owner = mainWindow;
                }

                if (dialog.ShowDialog() == true)
                {
                    var updatedHidden = dialog.GetSelections()
                        .Where(s => !s.IsVisible)
                        .Select(s => s.ColumnId)
                        .ToList();

                    // Hidden columns are saved before preferences are applied, so
                    // ApplyColumnPreferences reads the new list.
                    SaveHiddenColumns(modoIndumentaria, updatedHidden);
                    ApplyColumnPreferences(persistWidths: true);

                    if (dialog.ResetWidthsRequested)
                    {
                        // Widths are reset only when the dialog asked for it, after visibility has
                        // been applied.
                        await DataGridLayoutBehavior.ResetPersistedLayoutAsync(gridProductos);
                    }
                }
            }
            catch (Exception ex)
            {
                Msg("Ocurrió un error al abrir la configuración de columnas: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the always-selected IVA export column; its property depends on the business
        /// region, so the exporter reads the value for that region.
        /// </summary>
        internal static ColumnSelection BuildIvaExportColumn()
        {
            return new ColumnSelection
            {
                Header = "IVA",
                PropertyName = sistemaStock.Helpers.BusinessRegion.IsUruguay ? "IvaGestionPorcentaje" : "AlicuotaIva",
                IsSelected = true
            };
        }


        /// <summary>
        /// Lets the user choose columns and an optional range or list of numbers, loads all rows
        /// for the current filters, and writes Excel or PDF on a background task.
        /// </summary>
        private async void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // The guard makes repeated clicks skip while an export from this button is already
            // under way.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Exportar stock");
            if (accionUnica.Skipped)
            {
                return;
            }

            // Tracks whether this method showed the busy overlay, so the outer catch hides it only
            // in that case.
            bool overlayWasShown = false;
            try
            {
                if (_filteredItemsCount == 0)
                {
                    Msg("No hay productos visibles para exportar.");
                    return;
                }

                // Mapeo completo de todas las columnas disponibles a sus nombres de propiedad
                var columnMapping = new Dictionary<string, string>
                {
                    { "Id", "NumeroVisibleStock" },
                    { "Articulo", "Articulo" },
                    { "Marca", "Marca" },
                    { "CodigoBarra", "CodigoBarra" },
                    { "Categoria", "Categoria" },
                    { "Talle", "Talle" },
                    { "Color", "Color" },
                    { "Dato", "Dato" },
                    { "Unidad", "UnidadMedida" },
                    { "Proveedor", "NombreProveedor" },
                    { "Cantidad", "Cantidad" },
                    { "StockMinimo", "StockMinimo" },
                    { "PrecioCosto", "Precio" },
                    { "PrecioUnitarioCosto", "PrecioUnitario" },
                    { "PrecioVenta", "PrecioVenta" },
                    { "PrecioVenta2", "PrecioVenta2" },
                    { "PrecioVenta3", "PrecioVenta3" },
                    { "PrecioVenta4", "PrecioVenta4" },
                    { "PrecioVenta5", "PrecioVenta5" },
                    { "FechaRegistro", "FechaRegistroFormateada" }
                };

                var modoIndumentaria = Settings.Default.ModoIndumentaria;
                var columnasDisponibles = new List<ColumnSelection>();

                // A column is offered only if it passes the same three checks as in the column
                // dialog and has a property mapping; its on-screen visibility decides whether it
                // starts checked.
                foreach (var col in _columnOptions.Where(c => c.AppliesToModo(modoIndumentaria) 
                                                        && IsColumnEnabledForLista(c.Id)
                                                        && IsColumnAvailableForCurrentContext(c.Id)))
                {
                    if (columnMapping.TryGetValue(col.Id, out var propName))
                    {
                        var isVisible = col.Column.Visibility == Visibility.Visible;
                        columnasDisponibles.Add(new ColumnSelection
                        {
                            Header = col.DisplayName,
                            PropertyName = propName,
                            IsSelected = isVisible // Lo preseleccionamos por defecto según su visibilidad en pantalla
                        });
                    }
                }

                // IVA is added after the mapped columns, so it is always the last option and
                // always checked.
                columnasDisponibles.Add(BuildIvaExportColumn());

                var dialog = new ExportDialog(columnasDisponibles, mostrarFiltros: true, mostrarColumnas: true)
                {
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    // Selected columns are copied into new objects, so the export does not depend
                    // on the dialog's instances.
                    var colSelected = dialog.ColumnasSeleccionadas
                        .Where(c => c.IsSelected)
                        .Select(c => new ColumnSelection
                        {
                            Header = c.Header,
                            PropertyName = c.PropertyName,
                            IsSelected = true
                        })
                        .ToList();

                    if (colSelected.Count == 0)
                    {
                        Msg("Debe seleccionar al menos una columna.");
                        return;
                    }

                    // Crear DatabaseHelper si es necesario
                    if (_dbHelper == null || _dbHelper is sistemaStock.Helpers.NullDatabaseHelper)
                    {
                        // When no usable helper exists, one is built from the registered service;
                        // if none is registered, the null helper below is used.
                        if (App.ServiceProvider?.GetService<sistemaStock.Helpers.IDatabaseHelper>() is sistemaStock.Helpers.IDatabaseHelper factory)
                        {
                            _dbHelper = CreateStockDatabaseHelper(factory);
                        }
                    }

                    var db = _dbHelper ?? new sistemaStock.Helpers.NullDatabaseHelper();
                    BusyOverlay.Visibility = Visibility.Visible;
                    overlayWasShown = true;
                    // includeAllRows asks for every row matching the current filters, not just the
                    // visible page.
                    var productosTodos = await db.GetStockExportItemsAsync(BuildCurrentStockQuery(includeAllRows: true));

                    List<sistemaStock.Models.Producto> productosExportar = productosTodos;

                    // A missing start becomes 0 and a missing end becomes int.MaxValue, so a range
                    // with one bound open covers everything on that side.
                    if (dialog.FiltroPorRango)
                    {
                        var start = dialog.RangoInicio.GetValueOrDefault();
                        var end = dialog.RangoFin.GetValueOrDefault(int.MaxValue);
                        productosExportar = sistemaStock.Helpers.StockExportFilter.ByRange(productosExportar, start, end);
                    }
                    else if (dialog.FiltroEspecifico)
                    {
                        var ids = dialog.IdsEspecificos!;
                        productosExportar = sistemaStock.Helpers.StockExportFilter.ByNumbers(productosExportar, ids);
                    }

                    // Each early return hides the overlay and clears the flag first, so the outer
                    // catch does not hide it a second time.
                    if (productosExportar.Count == 0)
                    {
                        Msg("No hay productos que coincidan con el filtro seleccionado.");
                        BusyOverlay.Visibility = Visibility.Collapsed;
                        overlayWasShown = false;
                        return;
                    }

                    var esExcel = dialog.ExportarAExcel;
                    var pdfVertical = dialog.PdfEnVertical;
                    string ext = esExcel ? "xlsx" : "pdf";
                    // The suggested file name carries the current time, so repeated exports
                    // default to different names.
                    var saveDialog = sistemaStock.Helpers.ExportPathHelper.CreateSaveDialog(
                        esExcel ? "Guardar stock en Excel" : "Guardar stock en PDF",
                        esExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                        ext,
                        esExcel
                            ? $"Stock_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                            : $"Stock_{DateTime.Now:dd-MM-yyyy_HH.mm.ss}.pdf",
                        Environment.SpecialFolder.MyDocuments);

                    if (saveDialog.ShowDialog() == true)
                    {
                        // An invalid path stops the export before any work starts, and the
                        // helper's message is shown.
                        if (!sistemaStock.Helpers.ExportPathHelper.TryValidatePath(saveDialog.FileName, out var path, out var pathError))
                        {
                            BusyOverlay.Visibility = Visibility.Collapsed;
                            overlayWasShown = false;
                            Msg(pathError);
                            return;
                        }

                        // The file is written off the UI thread and not awaited, so the click
                        // handler returns; all UI work after it goes through the Dispatcher.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                var exportSvc = new ExportacionService();
                                if (esExcel)
                                {
                                    exportSvc.ExportarExcel(
                                        productosExportar,
                                        colSelected,
                                        path);
                                }
                                else
                                {
                                    exportSvc.ExportarPdf(
                                        productosExportar,
                                        colSelected,
                                        path,
                                        "Reporte de Stock",
                                        vertical: pdfVertical);
                                }

                                Dispatcher.Invoke(() =>
                                {
                                    BusyOverlay.Visibility = Visibility.Collapsed;
                                    var openReport = MessageBox.ShowOptions(
                                        "La exportación se completó correctamente.\nArchivo: " + System.IO.Path.GetFileName(path),
                                        "Exportación completada",
                                        "Abrir", "Cerrar");
                                    // Option 0 is the first button, "Abrir", which opens the file
                                    // with the shell's default application.
                                    if (openReport == 0)
                                    {
                                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true }); }
                                        catch (Exception ex) { Msg("El archivo se guardó correctamente, pero no se pudo abrir: " + ex.Message); }
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    Msg("Error al exportar: " + ex.Message);
                                });
                            }
                            finally
                            {
                                // Hides the overlay on success and on failure alike; on success it
                                // is already hidden, so the second call has no visible effect.
                                Dispatcher.Invoke(() => BusyOverlay.Visibility = Visibility.Collapsed);
                            }
                        });
                    }
                    else
                    {
                        // Cancelling the save dialog hides the overlay again.
                        BusyOverlay.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                if (overlayWasShown)
                {
                    BusyOverlay.Visibility = Visibility.Collapsed;
                }

                Msg("Error general al iniciar exportación: " + ex.Message);
            }
        }

        /// <summary>
        /// Reacts only to changes of the clothing-mode and variant-support settings by updating the
        /// variant UI, reapplying columns and reloading products.
        /// </summary>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(Settings.ModoIndumentaria), StringComparison.Ordinal) &&
                !string.Equals(e.PropertyName, nameof(Settings.SoporteVariantes), StringComparison.Ordinal))
            {
                return;
            }

            // The setting can change on another thread; work runs directly when already on the UI
            // thread, otherwise it is marshalled there synchronously.
            if (Dispatcher.CheckAccess())
            {
                AplicarModoVariantesUi();
                ApplyColumnPreferences(persistWidths: true);
                CargarProductosAsync(true, false);
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    AplicarModoVariantesUi();
                    ApplyColumnPreferences(persistWidths: true);
                    CargarProductosAsync(true, false);
                });
            }
        }
    }
}
