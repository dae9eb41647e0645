/*
 * Drives the stock grid's price-list labels and filter buttons, its multi-page product selection,
 * its custom sorting, and the cleanup of cloud images for removed products. Price-list lookups
 * check the loaded lists first and then the defaults; the results feed the column headers, the
 * column-option names and the filter panel. The active filter button is highlighted later through
 * the dispatcher. Selection keeps a clone of each selected product keyed by id, plus an order list
 * used to recompute the last selected product. Sorting replaces the DataGrid's own sort with a
 * field and direction pair that drives a paged reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

/// <summary>
/// Interaction logic for VerStock.xaml
/// </summary>
public partial class VerStock : UserControl
{
    private sistemaStock.Models.ListaPrecio? GetListaPrecio(int listaId)
    {
        // Loaded lists take precedence over the defaults, so an id present in both returns the
        // loaded one; null when neither has it.
        var lista = _listasPrecios.FirstOrDefault(l => l.Id == listaId);
        if (lista != null) return lista;
        return _listasPreciosDefault.FirstOrDefault(l => l.Id == listaId);
    }

    private bool IsListaPrecioActiva(int listaId)
    {
        // With no active ids recorded, list 1 alone counts as active, e.g. id 1 gives true and id
        // 2 gives false.
        if (_listasPreciosActivas.Count == 0)
            return listaId == 1;
        return _listasPreciosActivas.Contains(listaId);
    }

    private string BuildPrecioHeader(int listaId, bool abreviado)
    {
        // The short label is used for grid headers and the long one for column-option names; a
        // null list from GetListaPrecio is passed to the helper as is.
        return PrecioListaHelper.BuildPrecioHeader(
            abreviado ? "P. Venta" : "Precio de venta",
            GetListaPrecio(listaId));
    }

    private void ActualizarHeadersPrecioVenta()
    {
        // The five columns map to list ids 1 to 5 by fixed position; each column is null-checked
        // before its header is set.
        if (colPrecioVenta != null)
            colPrecioVenta.Header = BuildPrecioHeader(1, true);
        if (colPrecioVenta2 != null)
            colPrecioVenta2.Header = BuildPrecioHeader(2, true);
        if (colPrecioVenta3 != null)
            colPrecioVenta3.Header = BuildPrecioHeader(3, true);
        if (colPrecioVenta4 != null)
            colPrecioVenta4.Header = BuildPrecioHeader(4, true);
        if (colPrecioVenta5 != null)
            colPrecioVenta5.Header = BuildPrecioHeader(5, true);

        // These change the names shown in the column options, which are looked up by id rather
        // than by the column objects above.
        UpdateColumnOptionDisplayName("PrecioVenta", BuildPrecioHeader(1, false));
        UpdateColumnOptionDisplayName("PrecioVenta2", BuildPrecioHeader(2, false));
        UpdateColumnOptionDisplayName("PrecioVenta3", BuildPrecioHeader(3, false));
        UpdateColumnOptionDisplayName("PrecioVenta4", BuildPrecioHeader(4, false));
        UpdateColumnOptionDisplayName("PrecioVenta5", BuildPrecioHeader(5, false));
    }

    private void ActualizarFiltrosListasPrecios(bool reloadPage = true)
    {
        // Filter items are rebuilt from scratch on every call, and inactive lists are left out.
        _listasPreciosFiltro.Clear();
        var listasOrdenadas = _listasPrecios
            .Where(l => l.Activa)
            .OrderBy(l => l.Orden == 0 ? l.Id : l.Orden)
            .ThenBy(l => l.Id);

        foreach (var lista in listasOrdenadas)
        {
            // A blank name is shown as "Lista {Id}", so every button has a label.
            var nombre = string.IsNullOrWhiteSpace(lista.Nombre) ? $"Lista {lista.Id}" : lista.Nombre.Trim();
            _listasPreciosFiltro.Add(new ListaPrecioFiltroItem(lista.Id, nombre));
        }

        // Visibility depends on the active-id set, not on how many filter items were built.
        var mostrarPanel = _listasPreciosActivas.Count > 1;
        if (panelFiltroListas != null)
            panelFiltroListas.Visibility = mostrarPanel ? Visibility.Visible : Visibility.Collapsed;
        if (panelAgregarListaSolo != null)
            panelAgregarListaSolo.Visibility = Visibility.Collapsed;

        // With the panel hidden, or when the chosen list is no longer active, the filter resets to
        // none, so no stale list id stays in use.
        if (!mostrarPanel)
        {
            _listaPrecioFiltroId = null;
        }
        else if (_listaPrecioFiltroId.HasValue && !_listasPreciosActivas.Contains(_listaPrecioFiltroId.Value))
        {
            _listaPrecioFiltroId = null;
        }

        if (reloadPage)
        {
            // Callers can pass reloadPage false to defer the reload; resetPage false keeps the
            // current page.
            RefreshPagedResults(resetPage: false);
        }

        // Background priority lets the ItemsControl generate containers for the rebuilt items
        // before EncontrarBotonLista looks for them; run synchronously, the containers could still
        // be missing.
        Dispatcher.BeginInvoke(new Action(MarcarBotonFiltroActivo), System.Windows.Threading.DispatcherPriority.Background);
    }

    private bool IsSoloLista1Activa()
    {
        // Uses the same default as IsListaPrecioActiva: an empty set means list 1 alone.
        if (_listasPreciosActivas.Count == 0)
            return true;
        if (_listasPreciosActivas.Count != 1)
            return false;
        return _listasPreciosActivas.Contains(1);
    }

    private void MarcarBotonFiltroActivo()
    {
        // When the panel is not visible, any previous highlight is removed.
        if (panelFiltroListas == null || panelFiltroListas.Visibility != Visibility.Visible)
        {
            SetFiltroButtonActivo(null);
            return;
        }

        // No filter, or a non-positive id, highlights the "all" button.
        if (!_listaPrecioFiltroId.HasValue || _listaPrecioFiltroId.Value <= 0)
        {
            SetFiltroButtonActivo(btnFiltroTodas);
            return;
        }

        var boton = EncontrarBotonLista(_listaPrecioFiltroId.Value);
        // Falls back to the "all" button when no matching list button is found.
        SetFiltroButtonActivo(boton ?? btnFiltroTodas);
    }

    private Button? EncontrarBotonLista(int listaId)
    {
        foreach (var item in itemsListasFiltro.Items)
        {
            // Items whose container has not been generated return null and are skipped.
            var presenter = itemsListasFiltro.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
            if (presenter == null)
                continue;

            var button = FindVisualChild<Button>(presenter);
            // The button Tag holds the list id and is parsed from its string form, so both int and
            // string tags match.
            if (button?.Tag != null && int.TryParse(button.Tag.ToString(), out var id) && id == listaId)
                return button;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order; the parent itself is not
    /// tested.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            var result = FindVisualChild<T>(child);
            if (result != null)
                return result;
        }
        return null;
    }

    private void SetFiltroButtonActivo(Button? button)
    {
        if (_botonFiltroActivo != null)
        {
            // ClearValue removes the local resource reference, so the button goes back to its
            // style brushes.
            _botonFiltroActivo.ClearValue(Control.BackgroundProperty);
            _botonFiltroActivo.ClearValue(Control.BorderBrushProperty);
        }

        _botonFiltroActivo = button;

        if (_botonFiltroActivo != null)
        {
            // A resource reference, unlike a fixed brush, follows later changes to these
            // resources.
            _botonFiltroActivo.SetResourceReference(Control.BackgroundProperty, "DataGridRowHighlightBrush");
            _botonFiltroActivo.SetResourceReference(Control.BorderBrushProperty, "GlobalSeparatorBrush");
        }
    }

    private void UpdateColumnOptionDisplayName(string id, string displayName)
    {
        // Matching is case-insensitive; an unknown id is ignored.
        var option = _columnOptions.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
        if (option != null)
            option.DisplayName = displayName;
    }

    private static List<(string key, string? url)> CollectRemoteImageKeys(IEnumerable<Producto> productos)
    {
        // Keys are deduplicated without regard to case, e.g. "a.jpg" and "A.JPG" give one entry,
        // which keeps the first product's URL.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lista = new List<(string, string?)>();
        foreach (var p in productos)
        {
            var url = string.IsNullOrWhiteSpace(p.ImagenUrl) ? null : p.ImagenUrl.Trim();
            // An explicit ImagenKey wins; otherwise the key is derived from the URL path.
            var key = !string.IsNullOrWhiteSpace(p.ImagenKey) ? p.ImagenKey.Trim() : ExtractKeyFromUrl(url);
            if (string.IsNullOrWhiteSpace(key))
                continue;
            if (!vistos.Add(key))
                continue;
            lista.Add((key, url));
        }
        return lista;
    }

    private async Task TryDeleteRemoteImagesAsync(List<(string key, string? url)> keys)
    {
        if (keys.Count == 0)
            return;

        // Remote deletion runs only in "Nube" mode and only with a configured image service.
        if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
            return;

        var svc = App.ServiceProvider?.GetService<CloudImageService>();
        if (svc == null || !svc.IsConfigured)
            return;

        // A missing or placeholder helper is rebuilt from the registered IDatabaseHelper, and the
        // rebuilt helper is stored in the field for later calls.
        if (_dbHelper is null || _dbHelper is NullDatabaseHelper)
        {
            var fallbackHelper = App.ServiceProvider?.GetService<IDatabaseHelper>();
            if (fallbackHelper != null)
                _dbHelper = CreateStockDatabaseHelper(fallbackHelper);
        }

        var db = _dbHelper ?? new NullDatabaseHelper();

        foreach (var entry in keys)
        {
            try
            {
                // Remaining rows that still hold the key mean another product uses the image, and
                // the image is kept.
                var countByKey = await db.ExecuteScalarAsync<long>(
                    "SELECT COUNT(1) FROM Productos WHERE ImagenKey = @Key",
                    new { Key = entry.key },
                    operationName: nameof(TryDeleteRemoteImagesAsync));
                var stillReferenced = countByKey;
                // The URL lookup runs only when no row matches the key and a URL exists.
                if (stillReferenced == 0 && !string.IsNullOrWhiteSpace(entry.url))
                {
                    stillReferenced = await db.ExecuteScalarAsync<long>(
                        "SELECT COUNT(1) FROM Productos WHERE ImagenUrl = @Url",
                        new { Url = entry.url },
                        operationName: nameof(TryDeleteRemoteImagesAsync));
                }

                if (stillReferenced == 0)
                {
                    // A false result is logged as a warning. An exception is logged for that key
                    // alone, and the loop moves on to the next entry.
                    var ok = await svc.DeleteImageAsync(entry.key);
                    if (!ok)
                    {
                        AppLog.Advertencia("Stock", "EliminarImagenCloud", "No se pudo borrar imagen en S3.", "WARN", extra: new Dictionary<string, string> { ["Key"] = entry.key });
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Stock", "EliminarImagenCloud", "Error al borrar imagen remota.", ex, extra: new Dictionary<string, string> { ["Key"] = entry.key });
            }
        }
    }

    private static string? ExtractKeyFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var path = uri.AbsolutePath.TrimStart('/');
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    private void CopiarProducto_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem ||
            menuItem.CommandParameter is not Producto producto)
        {
            return;
        }

        // Tab-separated values paste as one row of spreadsheet cells; the numbers use
        // current-culture formatting.
        Clipboard.SetText(
            $"{producto.Id}\t{producto.Articulo}\t{producto.Marca}\t{producto.CodigoBarra}\t{producto.Categoria}\t{producto.Cantidad}\t{producto.Precio}\t{producto.PrecioVenta}");
    }

    private void AbrirEdicionProducto(Producto producto, string? operationId = null, DateTime? requestedAtUtc = null)
    {
        var editor = new NuevoProducto
        {
            ProductoId = producto.Id
        };

        // Editing opens only when hosted in a MainWindow, by swapping its main content; otherwise
        // the user sees a message and a warning is logged.
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            // Return state is captured before the selection is cleared and the content replaced.
            CaptureReturnStateForEditor(producto.Id);
            ClearSelection();
            mainWindow.MainContent.Content = editor;
            AppLog.Info("Stock", "EditarProductoVisible", "Editor de producto visible en el contenedor principal.", "OK", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: new Dictionary<string, string>
            {
                ["ProductoId"] = producto.Id.ToString(CultureInfo.InvariantCulture),
                ["Producto"] = producto.Articulo,
                ["Editor"] = editor.GetType().Name
            });
            return;
        }

        Msg("No se pudo abrir la ventana de edición.");
        AppLog.Advertencia("Stock", "EditarProducto", "No se pudo abrir la ventana de edicion.", "FALLA", operationId);
    }
    private void ClearSelection()
    {
        // Flags are cleared on both the source and the paged collections, since the clones in the
        // selection dictionary are separate instances.
        foreach (var producto in _currentSourceProducts)
        {
            producto.IsSelected = false;
        }

        foreach (var producto in _pagedProducts)
        {
            producto.IsSelected = false;
        }

        _selectedProductsById.Clear();
        _selectionOrder.Clear();
        _lastSelectedProductId = null;

        // The grid's own selection is cleared too, and the image preview is reset.
        gridProductos.SelectedItem = null;
        gridProductos.SelectedItems.Clear();
        MostrarImagen(null);
        UpdateSelectionUiState();
    }

    private void SetVisibleProductsSelectionState(bool isSelected)
    {
        foreach (var producto in _pagedProducts)
        {
            // Only the current page changes; selections made on other pages stay in the
            // dictionary.
            SetProductSelectionState(producto, isSelected);
        }

        // The image update is queued at Background priority, so UpdateSelectionUiState runs before
        // it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MostrarImagen(GetLastSelectedProduct());
        }), System.Windows.Threading.DispatcherPriority.Background);

        UpdateSelectionUiState();
    }

    private void SetProductSelectionState(Producto producto, bool isSelected)
    {
        producto.IsSelected = isSelected;

        if (isSelected)
        {
            // Stores a clone, so the selection holds its own copy apart from the page instances;
            // selecting again overwrites it with a fresh clone.
            _selectedProductsById[producto.Id] = producto.Clone();
            // Selecting again keeps the id's first position in the order list but still makes it
            // the last selected.
            if (!_selectionOrder.Contains(producto.Id))
            {
                _selectionOrder.Add(producto.Id);
            }

            _lastSelectedProductId = producto.Id;
            return;
        }

        _selectedProductsById.Remove(producto.Id);
        _selectionOrder.Remove(producto.Id);

        if (_lastSelectedProductId == producto.Id)
        {
            // e.g. order [5,8,3] with last 3: deselecting 3 makes 8 last; deselecting 5 leaves 3
            // last.
            _lastSelectedProductId = _selectionOrder.Count > 0 ? _selectionOrder[^1] : null;
        }
    }

    private void UpdateSelectionUiState()
    {
        // The count comes from the dictionary, so it includes products selected on other pages.
        var selectedCount = _selectedProductsById.Count;
        StockSelectionSummary?.SetCount(selectedCount);

        if (btnEliminar != null)
        {
            btnEliminar.IsEnabled = selectedCount > 0;
            btnEliminar.Content = selectedCount > 0 ? $"Eliminar ({selectedCount})" : "Eliminar";
            btnEliminar.ToolTip = selectedCount > 0
                ? $"Eliminar {selectedCount} producto(s) seleccionado(s)."
                : "Seleccione uno o más productos usando la columna Sel.";
        }

        if (btnImprimirEtiquetas != null)
        {
            btnImprimirEtiquetas.IsEnabled = selectedCount > 0;
            btnImprimirEtiquetas.ToolTip = selectedCount > 0
                ? $"Imprimir las etiquetas de {selectedCount} producto(s) seleccionado(s)."
                : "Seleccione uno o más productos usando la columna Sel.";
        }

        if (btnEditar != null)
        {
            // Editing needs exactly one selected product, while delete and print accept any
            // positive count.
            btnEditar.IsEnabled = selectedCount == 1;
            btnEditar.ToolTip = selectedCount == 1
                ? "Editar el producto seleccionado."
                : "Seleccione exactamente un producto usando la columna Sel.";
        }
    }

    private void ClearStockSelection_Click(object sender, RoutedEventArgs e)
    {
        ClearSelection();
    }

    private static Dictionary<string, string> BuildDeleteLogExtra(IEnumerable<Producto> productos, string origen, int? eliminados = null, int? errores = null)
    {
        // Materialized once, because the sequence is enumerated several times below.
        var productosLista = productos.ToList();
        var ids = string.Join(",", productosLista.Select(p => p.Id.ToString(CultureInfo.InvariantCulture)));
        // The detail text is capped at DeleteLogMaxProducts, e.g. with a cap of 10 and 13 products
        // it ends with "... +3 más"; the id list is not capped.
        var detalleProductos = string.Join(" | ", productosLista
            .Take(DeleteLogMaxProducts)
            .Select(p => $"{p.Id}:N°{p.NumeroVisibleStock}:{p.Articulo}:{p.CodigoBarra ?? string.Empty}"));

        if (productosLista.Count > DeleteLogMaxProducts)
        {
            detalleProductos += $" | ... +{productosLista.Count - DeleteLogMaxProducts} más";
        }

        var extra = new Dictionary<string, string>
        {
            ["Origen"] = origen,
            ["Seleccionados"] = productosLista.Count.ToString(CultureInfo.InvariantCulture),
            ["ProductoIds"] = ids,
            ["Productos"] = detalleProductos
        };

        // The result counts are added only when the caller passes them, such as after a delete
        // runs.
        if (eliminados.HasValue)
        {
            extra["Eliminados"] = eliminados.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (errores.HasValue)
        {
            extra["Errores"] = errores.Value.ToString(CultureInfo.InvariantCulture);
        }

        return extra;
    }

    private void gridProductos_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Ordering is applied by the paged reload using the stored field and direction.
        e.Handled = true; // bloquear el Sort nativo del DataGrid

        // Ignorar clics de ordenar que caigan sobre un editor abierto (evita la
        // excepción CanNotTransferKeyboardFocusFromFocusTarget).
        if (DataGridEditDismissBehavior.DebeCancelarOrdenamiento(gridProductos))
            return;

        // A column whose sort path maps to Default is treated as not sortable.
        var field = StockGridSort.FieldFor(e.Column?.SortMemberPath);
        if (field == StockSortField.Default) return; // columna no ordenable (Item, etc.)

        // The new field and direction come from the current state and the clicked field.
        var nuevo = StockGridSort.Next(_stockSortField, _stockSortDescending, field);
        _stockSortField = nuevo.Field;
        _stockSortDescending = nuevo.Descending;
        ApplyStockSortIndicator();
        // The reload starts again at the first page, and the next render scrolls back to the top.
        _scrollToTopOnNextRender = true;
        RefreshPagedResults(resetPage: true);
    }

    private void ApplyStockSortIndicator()
    {
        if (gridProductos == null) return;
        foreach (var col in gridProductos.Columns)
        {
            // Only columns whose mapped field equals the active field show an arrow; all others
            // are cleared.
            col.SortDirection = _stockSortField != StockSortField.Default
                && StockGridSort.FieldFor(col.SortMemberPath) == _stockSortField
                ? (_stockSortDescending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending)
                : null;
        }
    }

    /// <summary>
    /// Orden por defecto (último cargado arriba) cuando no hay un ordenamiento elegido.
    /// </summary>
    private void EnforceDefaultDescendingSort()
    {
        try
        {
            if (gridProductos == null) return;
            // This is the view the grid shares for _pagedProducts, so its sort descriptions
            // reorder the visible rows.
            var view = CollectionViewSource.GetDefaultView(_pagedProducts);
            if (view == null) return;

            // Con orden manual activo no aplicar el orden por defecto (se reordena al recargar).
            if (_stockSortField != StockSortField.Default)
            {
                if (view.SortDescriptions.Count > 0) view.SortDescriptions.Clear();
                ApplyStockSortIndicator();
                return;
            }

            // If the view already sorts descending by Id, nothing is done, which avoids a needless
            // re-sort.
            if (view.SortDescriptions.Count > 0 &&
                view.SortDescriptions[0].Direction == System.ComponentModel.ListSortDirection.Descending &&
                string.Equals(view.SortDescriptions[0].PropertyName, "Id", StringComparison.Ordinal))
            {
                return;
            }

            // Clearing first leaves descending Id as the only sort description.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription("Id", System.ComponentModel.ListSortDirection.Descending));
        }
        catch
        {
        }
    }
}
