/*
 * Backs the stock view's actions: deleting all products, adjusting prices, printing labels,
 * importing from Excel and undoing an import, plus teardown when the control unloads. It also
 * looks up a product image online by barcode and shares images between products that have the same
 * barcode. When the stored database helper is missing or a NullDatabaseHelper, several handlers
 * first try to build a real one from the app's service provider. After changing data, the handlers
 * invalidate the quick-search cache and reload through CargarProductosAsync. Each button handler
 * runs inside a ButtonActionGuard and returns at once when the guard reports Skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;



namespace sistemaStock.Ventanas
{
    public partial class VerStock : UserControl
    {
        /// <summary>
        /// Counts the products, asks the user to confirm with that count, deletes, logs,
        /// invalidates the caches and reloads. Any exception along the way becomes a message and an
        /// error log entry.
        /// </summary>
        private async void btnEliminarTodo_Click(object sender, RoutedEventArgs e)
        {
            // The guard is disposed when the method ends, which includes the awaited steps, so the
            // action stays marked for its whole run.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Eliminar todos los productos");
            if (accionUnica.Skipped)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // A missing or null helper is replaced with one built from the registered
                // IDatabaseHelper. If none is registered, the field keeps its value and the
                // fallback below is used.
                if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
                {
                    var baseHelper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                    if (baseHelper != null)
                        _dbHelper = CreateStockDatabaseHelper(baseHelper);
                }

                // Falls back to a NullDatabaseHelper so the calls below always have a target.
                var db = _dbHelper ?? new NullDatabaseHelper();
                object? countParameters = null;
                var countSql = "SELECT COUNT(1) FROM Productos";
                // In cloud mode with a "separate" catalog, only the current branch's products are
                // counted. A branch id of 0 or less is treated as 1. COALESCE counts rows with a
                // null SucursalId as branch 1, so branch 1 also counts unassigned rows. This
                // filter applies only to the count shown in the dialog.
                if (SucursalContextHelper.IsCloudMode
                    && string.Equals(SucursalContextHelper.GetCurrentCatalogMode(), "separate", StringComparison.OrdinalIgnoreCase))
                {
                    var sucursalId = SucursalContextHelper.GetCurrentSucursalId();
                    if (sucursalId <= 0) sucursalId = 1;
                    countParameters = new { SucursalId = sucursalId };
                    countSql += " WHERE COALESCE(SucursalId, 1) = @SucursalId";
                }
                int totalProductos = await db.ExecuteScalarAsync<int>(countSql, countParameters);
                // A count of zero or less ends here with a warning, and no dialog is shown.
                if (totalProductos <= 0)
                {
                    Msg("No hay productos para eliminar.");
                    AppLog.Advertencia("Stock", "EliminarTodos", "No hay productos para eliminar.");
                    return;
                }

                var deleteConfirmationWindow = new DeleteConfirmationWindow(totalProductos);
                // The dialog is owned by the hosting window, or else by the main window, so it
                // stays in front of the app.
                var owner = Window.GetWindow(this);
                if (owner != null)
                    deleteConfirmationWindow.Owner = owner;
                else if (Application.Current.MainWindow != null)
                    deleteConfirmationWindow.Owner = Application.Current.MainWindow;

                bool? confirmado = deleteConfirmationWindow.ShowDialog();
                // A null result (dialog closed) and a false result both cancel without deleting.
                if (confirmado != true)
                {
                    return;
                }

                await db.DeleteAllProductosAsync();
                Msg($"{totalProductos} producto(s) eliminado(s).");
                AppLog.Info("Stock", "EliminarTodos", "Se eliminaron todos los productos.", extra: new Dictionary<string, string>
                {
                    ["Cantidad"] = totalProductos.ToString(CultureInfo.InvariantCulture)
                });

                // The caches are cleared before the reload so the refreshed list and searches do
                // not reuse deleted products.
                _geminiService?.InvalidateProductCache();
                InvalidateQuickSearchCache(warmAfterLoad: false);
                await CargarProductosAsync();
            }
            catch (Exception ex)
            {
                Msg("Error durante la eliminación: " + ex.Message);
                AppLog.Error("Stock", "EliminarTodos", "Error al eliminar todos los productos.", ex);
            }
            finally
            {
                // The finally block restores the cursor on success, on early return and on
                // failure.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Prefers the explicit selection kept in _selectionOrder, returned in click order. Ids
        /// that no longer have an entry in _selectedProductsById are skipped. Only when that yields
        /// nothing does it use the grid's own SelectedItems.
        /// </summary>
        private List<Producto> Seleccionados()
        {
            var selected = _selectionOrder
                .Where(id => _selectedProductsById.ContainsKey(id))
                .Select(id => _selectedProductsById[id])
                .ToList();
            if (selected.Count > 0)
                return selected;

            return gridProductos.SelectedItems
                .Cast<Producto>()
                .ToList();
        }

        /// <summary>
        /// Re-reads the requested products from the database before a deletion. When all of them
        /// still exist, it returns the current database copies, one per distinct positive id, in
        /// request order. Otherwise it removes the vanished ones from the selection, tells the
        /// user, logs a cancellation and returns null so the caller stops. Example: requested ids
        /// 5, 5 and 9 with 9 deleted become the query [5, 9], the database returns only 5, 9 is
        /// missing, and the result is null.
        /// </summary>
        private async Task<List<Producto>?> ValidateProductsForDeletionAsync(
            IReadOnlyCollection<Producto> requested,
            IDatabaseHelper db,
            string origin)
        {
            // Ids of 0 or less are never queried, so such products end up in the missing list.
            int[] requestedIds = requested
                .Select(p => p.Id)
                .Where(id => id > 0)
                .Distinct()
                .ToArray();

            List<Producto> current = await db.GetProductosPorIdsAsync(requestedIds);
            Dictionary<int, Producto> currentById = current.ToDictionary(p => p.Id);
            List<Producto> missing = requested
                .Where(p => !currentById.ContainsKey(p.Id))
                .ToList();

            if (missing.Count == 0)
            {
                // Every queried id has an entry here, because an empty missing list means each
                // requested product was found.
                return requestedIds
                    .Select(id => currentById[id])
                    .ToList();
            }

            foreach (var product in missing)
            {
                _selectedProductsById.Remove(product.Id);
                _selectionOrder.Remove(product.Id);
            }

            // Refreshes the selection UI after the pruning, before the message box blocks.
            UpdateSelectionUiState();
            // Each missing product is listed as its visible stock number and article name,
            // separated by commas.
            string mensaje = string.Join(", ", missing.Select(p => $"{p.NumeroVisibleStock} - {p.Articulo}"));
            Msg($"No se pudo confirmar la selección porque estos productos ya no existen:\n{mensaje}\n\n" +
                "No se eliminó ningún producto. Actualice la lista e intente nuevamente.");
            AppLog.Advertencia("Stock", "EliminarProductosValidacion",
                "La eliminación fue detenida porque uno o más productos seleccionados ya no existen.",
                "CANCELADO",
                extra: BuildDeleteLogExtra(missing, origin + "Validacion"));
            return null;
        }

        /// <summary>
        /// Needs the "ajustar precios" permission. It opens the price-adjustment window over the
        /// database helper. Only when the window returns true does it reload the list and offer to
        /// print labels for the ids the window reports as updated.
        /// </summary>
        private async void btnAjustarPrecios_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Abrir ajustar precios");
            if (accionUnica.Skipped)
                return;

            if (!await PermissionGuard.RequireAsync("Stock", "ajustar precios"))
                return;

            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var baseHelper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (baseHelper != null)
                    _dbHelper = CreateStockDatabaseHelper(baseHelper);
            }

            var db = _dbHelper ?? new NullDatabaseHelper();
            AppLog.Info("Stock", "AjustarPrecios", "Se abre ajustar precios.");

            var ventana = new AjustarPreciosWindow(db)
            {
                Owner = Window.GetWindow(this)
            };

            if (ventana.ShowDialog() == true)
            {
                await CargarProductosAsync();
                AppLog.Info("Stock", "AjustarPrecios", "Ajuste de precios finalizado.");

                // The confirm step is a Yes/No box worded by TextoOfertaEtiquetas. Labels opened
                // from this path reload the listing afterwards.
                OfrecerEtiquetasTrasAjuste(
                    ventana.ProductosActualizadosIds,
                    n => CustomMessageBox.Show(
                            TextoOfertaEtiquetas(n),
                            "Ajustar precios",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question,
                            MessageBoxResult.None) == MessageBoxResult.Yes,
                    (ids, origen) => MostrarEtiquetas(ids, origen, recargarListado: true));
            }
        }

        private void btnImprimirEtiquetas_Click(object sender, RoutedEventArgs e)
        {
            // Labels for the current selection open without reloading the listing; an empty
            // selection only shows a notice.
            ImprimirEtiquetasDeSeleccion(Seleccionados(),
                (ids, origen) => MostrarEtiquetas(ids, origen, recargarListado: false), Msg);
        }

        /// <summary>
        /// Static and driven by delegates, so the caller decides how labels are shown and how
        /// warnings are displayed. It returns false after a warning when the selection is empty.
        /// Otherwise it passes distinct ids tagged with the origin "Stock" and returns true.
        /// Example: products with ids 3, 3 and 7 send [3, 7].
        /// </summary>
        internal static bool ImprimirEtiquetasDeSeleccion(
            IReadOnlyCollection<Producto> seleccion,
            Action<IEnumerable<int>, string> mostrarEtiquetas,
            Action<string> avisar)
        {
            if (seleccion.Count == 0)
            {
                avisar("Seleccione uno o más productos para imprimir sus etiquetas.");
                AppLog.Advertencia("Stock", "ImprimirEtiquetas", "No hay productos seleccionados.");
                return false;
            }

            mostrarEtiquetas(seleccion.Select(p => p.Id).Distinct().ToList(), "Stock");
            return true;
        }

        /// <summary>
        /// The singular wording is used only when the count is exactly 1; every other count, 0
        /// included, gets the plural form with the number.
        /// </summary>
        internal static string TextoOfertaEtiquetas(int cantidad) =>
            cantidad == 1
                ? "¿Imprimir la etiqueta del producto ajustado?"
                : $"¿Imprimir etiquetas de los {cantidad} productos ajustados?";

        /// <summary>
        /// An empty id list returns false before confirmar runs, so the user is never asked about
        /// zero products. It returns true only when labels were opened, with the origin
        /// "AjustarPrecios".
        /// </summary>
        internal static bool OfrecerEtiquetasTrasAjuste(
            IReadOnlyList<int> productIds,
            Func<int, bool> confirmar,
            Action<IEnumerable<int>, string> mostrarEtiquetas)
        {
            if (productIds.Count == 0 || !confirmar(productIds.Count))
                return false;

            mostrarEtiquetas(productIds, "AjustarPrecios");
            return true;
        }

        /// <summary>
        /// The dialog's result is ignored. The undo button, the cache and the list are refreshed
        /// after any close, whether or not anything was imported. The cache is set to warm again
        /// after the load.
        /// </summary>
        private async void btnImportar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Importar productos desde Excel");
            if (accionUnica.Skipped)
                return;

            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var baseHelper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (baseHelper != null)
                    _dbHelper = CreateStockDatabaseHelper(baseHelper);
            }

            var db = _dbHelper ?? new NullDatabaseHelper();
            AppLog.Info("Stock", "ImportarProductos", "Se abre importacion desde Excel.");

            var ventana = new ImportarProductosWindow(db)
            {
                Owner = Window.GetWindow(this)
            };
            ventana.ShowDialog();

            ActualizarBotonDeshacerImportacion();
            InvalidateQuickSearchCache(warmAfterLoad: true);
            await CargarProductosAsync();
            AppLog.Info("Stock", "ImportarProductos", "Se recarga el listado luego de importacion.");
        }

        /// <summary>
        /// Unlike the other handlers, this one does not resolve a fresh database helper. With a
        /// NullDatabaseHelper, ImportUndoUi receives that object. The undo button state is
        /// refreshed either way, but the reload happens only when an undo was performed.
        /// </summary>
        private async void btnDeshacerImportacion_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Deshacer importacion");
            if (accionUnica.Skipped)
                return;

            var db = _dbHelper ?? new NullDatabaseHelper();
            bool deshecha = await ImportUndoUi.RunAsync(Window.GetWindow(this), db);
            ActualizarBotonDeshacerImportacion();
            if (deshecha)
            {
                InvalidateQuickSearchCache(warmAfterLoad: true);
                await CargarProductosAsync();
            }
        }

        /// <summary>
        /// When called off the UI thread, it re-queues itself on the dispatcher and returns. The
        /// button is visible only with a real helper that has a latest undo entry for its
        /// connection string.
        /// </summary>
        private void ActualizarBotonDeshacerImportacion()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ActualizarBotonDeshacerImportacion));
                return;
            }
            bool disponible = _dbHelper != null && _dbHelper is not NullDatabaseHelper
                && Services.ImportUndoStore.Latest(_dbHelper.GetConnectionString()) != null;
            btnDeshacerImportacion.Visibility = disponible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Marks the control as unloaded and bumps the load generation atomically. It stops both
        /// debounce timers, clears the busy flags and cancels every pending token source.
        /// Exceptions from Cancel, such as one from an already disposed source, are swallowed so
        /// the settings subscription is still removed.
        /// </summary>
        private void VerStock_Unloaded(object sender, RoutedEventArgs e)
        {
            _isControlLoaded = false;
            Interlocked.Increment(ref _loadGeneration);
            _searchDebounce.Stop();
            _thumbnailRefreshDebounce.Stop();
            _pendingThumbnailRefresh = false;
            _isLoading = false;
            _metadataLoading = false;
            _quickSearchCacheLoading = false;
            try
            {
                _loadCts?.Cancel();
                _metadataCts?.Cancel();
                _thumbnailWarmupCts?.Cancel();
                _assetMaintenanceCts?.Cancel();
                _quickSearchCacheCts?.Cancel();
            }
            catch { }
            RemoveSettingsPropertySubscription();
        }

        // ─── Imagen HD desde catalogos online ───

        private async Task<(string? url, FravegaLookupResult? fravegaDatos)> BuscarImagenOnlineAsync(
            HttpClient http, string ean, CancellationToken token)
        {
            // Tries sources in a fixed order and returns the first non-blank image URL. The order
            // is the catalog lookup service (in clothing mode when that setting is on), then each
            // storefront search URL, then a suggest endpoint. The lookup result is returned with
            // every outcome, so its data is kept even when the image comes from a later source.
            // Each source's failure is caught and the next is tried.
            FravegaLookupResult? fravegaDatos = null;
            try
            {
                try
                {
                    fravegaDatos = await FravegaCatalogService.BuscarAsync(ean, Settings.Default.ModoIndumentaria, token);
                    if (!string.IsNullOrWhiteSpace(fravegaDatos?.ImagenUrl))
                        return (fravegaDatos.ImagenUrl, fravegaDatos);
                }
                catch (Exception)
                {
                    // Seguimos la cascada web aunque Fravega este caido o sacuda la proteccion.
                }

            // === Large storefronts with stable VTEX catalogs ===
            string eanEscaped = Uri.EscapeDataString(ean);
            // The URLs are queried in list order with the barcode escaped. The last entry hits the
            // same host again but matches the reference id instead of the barcode.
            string[] vtexSearchUrls =
            {
                "https://www.carrefour.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped + "&sc=1",
                "https://www.masonline.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.jumbo.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.disco.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.vea.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.farmacity.com/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://diaonline.supermercadosdia.com.ar/api/catalog_system/pub/products/search/?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.norauto.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.sportline.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.coppel.com.ar/api/catalog_system/pub/products/search/?fq=alternateIds_Ean:" + eanEscaped,
                "https://www.coppel.com.ar/api/catalog_system/pub/products/search/?fq=alternateIds_RefId:" + eanEscaped,
            };

            foreach (var vtexUrl in vtexSearchUrls)
            {
                // This check sits inside the per-URL try, so a cancelled token makes each
                // remaining request fail fast and be skipped. It does not end the method, and the
                // final return still runs.
                token.ThrowIfCancellationRequested();
                try
                {
                    var arr = JArray.Parse(await http.GetStringAsync(vtexUrl, token));
                    if (!arr.Any()) continue;

                    // Products or items that cannot be matched to the barcode move on to the next
                    // URL.
                    var (prod, item) = MarketPriceSearchService.ResolveProductAndItem(arr, ean);
                    if (prod == null || item == null) continue;

                    var imagen = MarketPriceSearchService.NormalizeImageUrl(prod, item);
                    if (!string.IsNullOrWhiteSpace(imagen))
                        return (imagen, fravegaDatos);
                }
                catch (Exception)
                {
                    /* cadena VTEX a la siguiente URL */
                }
            }

            // === SoloDeportes.com.ar — catalogo deportivo local con GTIN ===
            try
            {
                token.ThrowIfCancellationRequested();
                string suggestUrl = SoloDeportesBaseUrl + "/search/ajax/suggest/?q=" + eanEscaped;
                string suggestJson = (await http.GetStringAsync(suggestUrl, token))?.Trim() ?? string.Empty;
                // Only a body that starts with a JSON array is parsed; anything else, such as an
                // HTML page, falls through to the final return.
                if (suggestJson.StartsWith("[", StringComparison.Ordinal))
                {
                    var arr = JArray.Parse(suggestJson);
                    // Takes the first suggestion whose "type" is "product", ignoring case, and
                    // skips other suggestion kinds.
                    var product = arr.OfType<JObject>().FirstOrDefault(o =>
                        string.Equals((string?)o["type"], "product", StringComparison.OrdinalIgnoreCase));
                    if (product != null)
                    {
                        string? rawImage = product.Value<string>("image");
                        string? normalized = NormalizeSoloDeportesImage(rawImage);
                        if (!string.IsNullOrWhiteSpace(normalized))
                            return (normalized, fravegaDatos);
                    }
                }
            }
            catch (Exception)
            {
                /* siguiente fallback */
            }

            }
            catch (Exception)
            {
                /* lookup cancelado o fallido */
            }

            // Any non-blank image from the first service would already have been returned, so the
            // URL here is null or blank. The lookup data is still passed back.
            return (fravegaDatos?.ImagenUrl, fravegaDatos);
        }

        /// <summary>
        /// Turns a raw image value into a usable URL. Blank input gives null. A value starting with
        /// "//" gets "https:" prefixed. An absolute URI is returned in its normalized form. A
        /// relative path is resolved against SoloDeportesBaseUrl. If none of these apply, the
        /// trimmed text is returned unchanged.
        /// </summary>
        private static string? NormalizeSoloDeportesImage(string? imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
                return null;

            string candidate = imageUrl.Trim();
            if (candidate.StartsWith("//", StringComparison.Ordinal))
                return "https:" + candidate;
            if (Uri.TryCreate(candidate, UriKind.Absolute, out Uri? absoluteUri))
                return absoluteUri.ToString();
            if (Uri.TryCreate(SoloDeportesBaseUrl, UriKind.Absolute, out Uri? baseUri)
                && Uri.TryCreate(baseUri, candidate, out Uri? combinedUri))
            {
                return combinedUri.ToString();
            }

            return candidate;
        }

        // ─── Utilidades ───

        private static void Msg(string m) =>
            CustomMessageBox.Show(m, "Stock", MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Selecting all text on focus lets a typed value replace the old one.
        /// </summary>
        private void TextBox_GotFocus(object s, RoutedEventArgs e)
        { if (s is TextBox tb) tb.SelectAll(); }

        /// <summary>
        /// Makes every product in a group share one image. A group is the products with the same
        /// trimmed barcode; when variants are enabled, the size, color and parent id must match
        /// too. Products without a barcode are left alone. In cloud mode the first non-blank
        /// ImagenUrl wins. Locally, the first path that exists on disk wins, else the first
        /// non-blank path. Example: local paths [blank, "a.jpg" missing, "b.jpg" present] give
        /// "b.jpg" to all three. Groups with no candidate are skipped.
        /// </summary>
        private void SincronizarImagenesCompartidas(IEnumerable<Producto>? productos)
        {
            if (productos == null)
                return;

            bool cloudMode = string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
            // VariantModeHelper is consulted for each product's key, so the grouping follows the
            // setting at the time of the call.
            foreach (var grupo in productos
                .Where(p => !string.IsNullOrWhiteSpace(p.CodigoBarra))
                .GroupBy(p => VariantModeHelper.AreVariantsEnabled()
                    ? (
                        Codigo: p.CodigoBarra!.Trim(),
                        Talle: (p.Talle ?? string.Empty).Trim(),
                        Color: (p.Color ?? string.Empty).Trim(),
                        Padre: p.PadreID ?? 0
                    )
                    : (
                        Codigo: p.CodigoBarra!.Trim(),
                        Talle: string.Empty,
                        Color: string.Empty,
                        Padre: 0
                    )))
            {
                string? preferida = null;
                if (cloudMode)
                {
                    preferida = grupo
                        .Select(p => p.ImagenUrl)
                        .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url));
                }
                else
                {
                    preferida = grupo
                        .Select(p => p.ImagenPath)
                        .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path!));

                    if (string.IsNullOrWhiteSpace(preferida))
                    {
                        preferida = grupo
                            .Select(p => p.ImagenPath)
                            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
                    }
                }

                if (string.IsNullOrWhiteSpace(preferida))
                    continue;

                // Only values that are blank or differ, ignoring case, are overwritten; a matching
                // value keeps its original casing.
                foreach (var producto in grupo)
                {
                    if (cloudMode)
                    {
                        if (string.IsNullOrWhiteSpace(producto.ImagenUrl) ||
                            !string.Equals(producto.ImagenUrl, preferida, StringComparison.OrdinalIgnoreCase))
                        {
                            producto.ImagenUrl = preferida;
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(producto.ImagenPath) ||
                        !string.Equals(producto.ImagenPath, preferida, StringComparison.OrdinalIgnoreCase))
                    {
                        producto.ImagenPath = preferida;
                    }
                }
            }
        }

        /// <summary>
        /// Fills in an image only for a product that has neither a URL nor a path and that does
        /// have a barcode. It first searches the loaded _currentSourceProducts and copies the first
        /// match. If none is found, it asks the database. Cloud mode only considers ImagenUrl and
        /// local mode only ImagenPath.
        /// </summary>
        private async Task EnsureSharedImageForSelectionAsync(Producto producto)
        {
            if (!string.IsNullOrWhiteSpace(producto.ImagenUrl) || !string.IsNullOrWhiteSpace(producto.ImagenPath))
                return;

            string codigo = producto.CodigoBarra?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(codigo))
                return;

            bool variantesActivas = VariantModeHelper.AreVariantsEnabled();
            string talle = variantesActivas ? (producto.Talle ?? string.Empty).Trim() : string.Empty;
            string color = variantesActivas ? (producto.Color ?? string.Empty).Trim() : string.Empty;
            bool cloudMode = string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
            // With variants enabled but no size or color on the product, only the product itself
            // or its children count as matches, so another variant's picture is not borrowed.
            bool filtrarSinVariante = variantesActivas && string.IsNullOrWhiteSpace(talle) && string.IsNullOrWhiteSpace(color);

            foreach (var candidato in _currentSourceProducts)
            {
                if (!string.Equals(candidato.CodigoBarra?.Trim(), codigo, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (variantesActivas)
                {
                    if (filtrarSinVariante)
                    {
                        // A candidate is kept if it is the product itself or a child whose PadreID
                        // equals this product's id.
                        if (candidato.Id != producto.Id && !(candidato.PadreID.HasValue && candidato.PadreID.Value == producto.Id))
                            continue;
                    }
                    else
                    {
                        // Otherwise size and color must both match, trimmed and ignoring case;
                        // with variants disabled, any product with the same barcode qualifies.
                        if (!string.Equals((candidato.Talle ?? string.Empty).Trim(), talle, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!string.Equals((candidato.Color ?? string.Empty).Trim(), color, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                }

                if (cloudMode)
                {
                    if (string.IsNullOrWhiteSpace(candidato.ImagenUrl))
                        continue;
                    producto.ImagenUrl = candidato.ImagenUrl;
                    return;
                }

                if (!string.IsNullOrWhiteSpace(candidato.ImagenPath))
                {
                    producto.ImagenPath = candidato.ImagenPath;
                    return;
                }
            }

            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var baseHelper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (baseHelper != null)
                    _dbHelper = CreateStockDatabaseHelper(baseHelper);
            }

            var db = _dbHelper ?? new NullDatabaseHelper();
            // The database lookup filters by size and color only when variants are on and the
            // product has at least one of them, which mirrors the in-memory rules above.
            bool filtrarVariantes = variantesActivas && !filtrarSinVariante;

            if (cloudMode)
            {
                string? imagenUrl = await db.GetSharedImageUrlAsync(codigo, talle, color, producto.Id, filtrarVariantes);
                if (!string.IsNullOrWhiteSpace(imagenUrl))
                    producto.ImagenUrl = imagenUrl;
                return;
            }

            string? imagenPath = await db.GetSharedImagePathAsync(codigo, talle, color, producto.Id, filtrarVariantes);
            if (!string.IsNullOrWhiteSpace(imagenPath))
                producto.ImagenPath = imagenPath;
        }

        /// <summary>
        /// Reports whether a URL contains "/tmp/", ignoring case. Null or blank input gives false.
        /// </summary>
        private static bool IsTransientCloudImageUrl(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.IndexOf("/tmp/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
