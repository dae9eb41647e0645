/*
 * Records one waste ("Desperdicio") cash movement for a single product that has stock. Typing in
 * the search box starts a delayed, cancellable product query whose results fill the grid; the
 * grid's selection drives the summary line and the quantity entry. Saving validates the selection,
 * the quantity and the category, then builds one CajaMovimientoItem and a CajaMovimiento costed at
 * the product's unit price. These are exposed through Items and Movimiento, which only change when
 * saving succeeds. The fields _searchCts and _productoSeleccionadoId are shared state across the
 * search, selection and save handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class CajaDesperdicioWindow : Window
    {
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Holds the token source of the latest search. Each new keystroke cancels the previous
        /// one, so a slower earlier query cannot overwrite newer results.
        /// </summary>
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Last product shown in the summary, compared on each selection update so the quantity box
        /// is reset only when a different product is picked.
        /// </summary>
        private int? _productoSeleccionadoId;

        /// <summary>
        /// Stays null unless BtnGuardar_Click passes every check.
        /// </summary>
        public CajaMovimiento Movimiento { get; private set; }
        private List<Producto> _productos = new List<Producto>();
        /// <summary>
        /// Replaced with a one-element list on a successful save.
        /// </summary>
        public List<CajaMovimientoItem> Items { get; private set; } = new List<CajaMovimientoItem>();

        public CajaDesperdicioWindow(IDatabaseHelper dbHelper)
        {
            InitializeComponent();
            _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            // Column headers and visibility follow the variant setting once, at construction,
            // before any rows are bound.
            ConfigurarColumnasVariantes();
            Loaded += CajaDesperdicioWindow_Loaded;
            SourceInitialized += (_, _) => WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
            ContentRendered += (_, _) => WindowWorkAreaHelper.EnsureVisible(this);
        }

        private async void CajaDesperdicioWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Only categories of the "Desperdicio" kind are offered; the first is preselected, or
            // none when the list is empty.
            var categorias = await _dbHelper.GetCajaCategoriasAsync("Desperdicio");
            cmbCategoria.ItemsSource = categorias;
            cmbCategoria.SelectedIndex = categorias.Count > 0 ? 0 : -1;

            // The window opens with an empty grid and no selection until the user types a search.
            _productos.Clear();
            dgProductos.ItemsSource = null;
            _productoSeleccionadoId = null;
            ActualizarProductoSeleccionado();
            MostrarEstadoBusqueda(ObtenerMensajeBusquedaInicial(), false);

            // Queued at Input priority so focus is set after the window has finished loading.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtBuscar.Focus();
                txtBuscar.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);

            Dispatcher.BeginInvoke(new Action(() => WindowWorkAreaHelper.EnsureVisible(this)));
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Fire-and-forget: the method catches its own failures and cancellations, so nothing
            // is awaited here.
            _ = EjecutarBusquedaDiferidaAsync();
        }

        private void DgProductos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ActualizarProductoSeleccionado();
        }

        private void DgProductos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarProductoSeleccionado();
        }

        private void ActualizarProductoSeleccionado()
        {
            var producto = dgProductos.SelectedItem as Producto;
            if (producto == null)
            {
                tbProductoSeleccionado.Text = "Ninguno";
                lblCantidad.Text = "Cantidad";
                txtCantidad.ToolTip = null;
                _productoSeleccionadoId = null;
                return;
            }

            // Summary is built as article, then brand and variant text when present, then stock.
            var resumen = producto.Articulo;
            if (!string.IsNullOrWhiteSpace(producto.Marca))
            {
                resumen += " - " + producto.Marca;
            }

            if (VariantModeHelper.AreVariantsEnabled())
            {
                var variantes = VariantModeHelper.GetVariantSummary(
                    VariantModeHelper.GetAttribute1Label(),
                    producto.Talle,
                    VariantModeHelper.GetAttribute2Label(),
                    producto.Color);

                // The helper's "Sin variantes" text means there is nothing useful to append, so it
                // is skipped.
                if (!string.Equals(variantes, "Sin variantes", StringComparison.OrdinalIgnoreCase))
                {
                    resumen += " - " + variantes;
                }
            }

            // Weight-based display is turned off whenever ModoIndumentaria is set, even for
            // products marked VentaPorPeso.
            var ventaPorPeso = producto.VentaPorPeso && !Settings.Default.ModoIndumentaria;
            tbProductoSeleccionado.Text = resumen + " | Stock: " + PesoHelper.Format(producto.Cantidad, ventaPorPeso);
            // The id comparison must happen before the field is overwritten on the next line,
            // otherwise a product change would never be detected.
            ActualizarEntradaCantidad(producto, _productoSeleccionadoId != producto.Id);
            _productoSeleccionadoId = producto.Id;
        }

        private void ActualizarEntradaCantidad(Producto producto, bool productoCambio)
        {
            var ventaPorPeso = producto.VentaPorPeso && !Settings.Default.ModoIndumentaria;
            lblCantidad.Text = ventaPorPeso ? "Cantidad (kg)" : "Cantidad";
            txtCantidad.ToolTip = ventaPorPeso
                ? "Ingresá el peso en kilogramos."
                : "Ingresá la cantidad a descontar.";

            // Label and tooltip are refreshed on every call, but the typed quantity is kept when
            // the same product is reselected.
            if (!productoCambio)
            {
                return;
            }

            // Weight products start with an empty box; unit products default to 1.
            txtCantidad.Text = ventaPorPeso ? string.Empty : "1";
            // Background priority lets the grid finish its selection handling before focus moves
            // to the quantity box.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtCantidad.Focus();
                txtCantidad.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private async Task EjecutarBusquedaDiferidaAsync()
        {
            // Cancels and releases the previous search before a new token source takes its place.
            _searchCts?.Cancel();
            _searchCts?.Dispose();

            var cts = new CancellationTokenSource();
            _searchCts = cts;

            var filtro = txtBuscar.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(filtro))
            {
                _productos.Clear();
                dgProductos.ItemsSource = null;
                dgProductos.SelectedItem = null;
                ActualizarProductoSeleccionado();
                MostrarEstadoBusqueda(ObtenerMensajeBusquedaInicial(), false);
                return;
            }

            // A single character such as "a" shows a hint and runs no query.
            if (filtro.Length < 2)
            {
                _productos.Clear();
                dgProductos.ItemsSource = null;
                dgProductos.SelectedItem = null;
                ActualizarProductoSeleccionado();
                MostrarEstadoBusqueda("Ingresá al menos 2 caracteres para buscar.", false);
                return;
            }

            MostrarEstadoBusqueda("Buscando productos con stock...", true);

            try
            {
                // 250 ms debounce: typing "abc" quickly cancels the searches for "a" and "ab"
                // during their delay, so only "abc" reaches the database, capped at 80 rows.
                await Task.Delay(250, cts.Token);
                var resultados = await _dbHelper.SearchProductosParaDesperdicioAsync(
                    filtro,
                    VariantModeHelper.AreVariantsEnabled(),
                    80,
                    cts.Token);

                // Covers a query that finished without throwing after a newer keystroke had
                // already cancelled it.
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // Newest products (highest Id) are listed first.
                _productos = resultados.OrderByDescending(p => p.Id).ToList();
                dgProductos.SelectedItem = null;
                dgProductos.ItemsSource = _productos;

                if (_productos.Count > 0)
                {
                    // Selecting the first row raises SelectionChanged, which refreshes the summary
                    // and quantity entry.
                    dgProductos.SelectedIndex = 0;
                    MostrarEstadoBusqueda($"Se muestran {_productos.Count} resultado(s) con stock.", false);
                }
                else
                {
                    // No row is selected here, so the summary is reset explicitly.
                    ActualizarProductoSeleccionado();
                    MostrarEstadoBusqueda("No se encontraron productos con stock para ese criterio.", false);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled search exits quietly, leaving the status to the newer search.
                return;
            }
            catch (Exception)
            {
                // Any other failure clears the grid and selection instead of showing stale rows.
                _productos.Clear();
                dgProductos.ItemsSource = null;
                dgProductos.SelectedItem = null;
                ActualizarProductoSeleccionado();
                MostrarEstadoBusqueda("No se pudieron cargar resultados. Intentá nuevamente.", false);
            }
        }

        private void MostrarEstadoBusqueda(string mensaje, bool buscando)
        {
            tbEstadoBusqueda.Text = mensaje;
            pbBusqueda.Visibility = buscando ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ConfigurarColumnasVariantes()
        {
            var variantesActivas = VariantModeHelper.AreVariantsEnabled();
            colVariante1.Header = VariantModeHelper.GetAttribute1Label();
            colVariante2.Header = VariantModeHelper.GetAttribute2Label();
            colVariante1.Visibility = variantesActivas ? Visibility.Visible : Visibility.Collapsed;
            colVariante2.Visibility = variantesActivas ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string ObtenerMensajeBusquedaInicial()
        {
            // The hint lists the searchable fields, adding the two variant labels in lowercase
            // when variants are enabled.
            return VariantModeHelper.AreVariantsEnabled()
                ? $"Escribí artículo, marca, código, categoría, {VariantModeHelper.GetAttribute1Label().ToLowerInvariant()} o {VariantModeHelper.GetAttribute2Label().ToLowerInvariant()} para buscar."
                : "Escribí artículo, marca, código o categoría para buscar.";
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            var materia = dgProductos.SelectedItem as Producto;
            if (materia == null)
            {
                CustomMessageBox.Show("Seleccioná un producto.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Checks run in order: product, parsable quantity, positive, within stock, category.
            // With stock 3, entering 5 stops at the stock check.
            if (!NumberParsingHelper.TryParseCantidad(txtCantidad.Text?.Trim(), out decimal cantidad))
            {
                CustomMessageBox.Show("Ingresá una cantidad válida.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (cantidad <= 0)
            {
                CustomMessageBox.Show("La cantidad debe ser mayor a cero.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (cantidad > materia.Cantidad)
            {
                CustomMessageBox.Show("La cantidad supera el stock disponible.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var categoria = cmbCategoria.SelectedItem as CajaCategoria;
            if (categoria == null)
            {
                CustomMessageBox.Show("Seleccioná una categoría.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The unit price is copied into the item as the cost snapshot. The total is rounded to
            // 2 decimals away from zero, so 1.5 × 3.333 = 4.9995 becomes 5.00.
            var item = new CajaMovimientoItem
            {
                ProductoId = materia.Id,
                Articulo = materia.Articulo,
                Variante1 = materia.Talle,
                Variante2 = materia.Color,
                Cantidad = cantidad,
                CostoUnitarioSnapshot = materia.PrecioUnitario,
                CostoTotal = Math.Round(cantidad * materia.PrecioUnitario, 2, MidpointRounding.AwayFromZero),
                VentaPorPeso = materia.VentaPorPeso,
                UnidadMedida = materia.UnidadMedida
            };

            Items = new List<CajaMovimientoItem> { item };
            // The movement is always in PES with rate 1, and its amount equals the single item's
            // cost. A blank observation is stored as null.
            Movimiento = new CajaMovimiento
            {
                Tipo = "Desperdicio",
                CategoriaId = categoria.Id,
                CategoriaNombre = categoria.Nombre,
                MonedaId = "PES",
                MonedaCotizacion = 1,
                Monto = item.CostoTotal,
                Observacion = string.IsNullOrWhiteSpace(txtObservacion.Text) ? null : txtObservacion.Text.Trim(),
                Fecha = DateTime.Now
            };

            // Setting DialogResult to true is how this dialog reports success; Movimiento and
            // Items are filled before it.
            DialogResult = true;
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is intercepted; other keys pass through unchanged.
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter anywhere in the window, including the search box, runs the same validation as
            // the save button, and the key is marked handled so no control processes it.
            e.Handled = true;
            BtnGuardar_Click(this, new RoutedEventArgs(Button.ClickEvent));
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Stops any pending search so it cannot update the grid of a window that is closing.
            _searchCts?.Cancel();
            DialogResult = false;
            Close();
        }
    }
}
