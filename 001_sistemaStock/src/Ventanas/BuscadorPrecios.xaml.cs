/*
 * Looks up a typed barcode across the enabled markets, showing progress per market and then the
 * offers cheapest first with an average price. Each search cancels the previous one through a
 * shared cancellation source field. A search writes results only while its token is uncancelled,
 * and only the search that still owns the field re-enables the button. The last shown result and
 * code drive whether the detail and product-load actions are available.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Compara el precio de un código de barras en los comercios habilitados para el país y el
    /// rubro del negocio. Con precios encontrados se puede ver el detalle o cargar el producto
    /// nuevo con el código, el nombre, la imagen y los precios de referencia.
    /// </summary>
    public partial class BuscadorPrecios : UserControl
    {
        /// <summary>
        /// Null when App.ServiceProvider is null or the service is not registered; BuscarAsync then
        /// reports the searcher as unavailable.
        /// </summary>
        private readonly MarketPriceSearchService? _marketSearchService;
        /// <summary>
        /// Belongs to the running search. A finishing search compares it by reference to learn
        /// whether a newer search replaced it.
        /// </summary>
        private CancellationTokenSource? _busquedaCts;
        /// <summary>
        /// Set only by MostrarResultado and cleared when a new search starts, so both actions stay
        /// disabled while a search runs.
        /// </summary>
        private MarketPriceSearchResult? _ultimoResultado;
        private string? _ultimoCodigo;
        /// <summary>
        /// Never null. It holds the offers currently listed and is handed on to the detail window
        /// and to the new-product form.
        /// </summary>
        private List<DetallePrecioMarket> _detalle = new();

        public BuscadorPrecios()
        {
            InitializeComponent();
            _marketSearchService = App.ServiceProvider?.GetService<MarketPriceSearchService>();
            // Cancelling on unload stops a pending search from writing to a control that is no
            // longer shown.
            Unloaded += (_, _) => _busquedaCts?.Cancel();
            Loaded += (_, _) => TxtCodigo.Focus();
            // No result exists yet, so both action buttons start disabled.
            ActualizarAcciones();
        }

        private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            await BuscarAsync();
        }

        private async void TxtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through untouched. Enter is marked handled before the search starts.
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            await BuscarAsync();
        }

        /// <summary>
        /// Validates the code and the market list, resets the previous result, runs the search with
        /// live progress and then shows the outcome. Every early exit leaves the previous result
        /// untouched.
        /// </summary>
        private async Task BuscarAsync()
        {
            var codigo = (TxtCodigo.Text ?? string.Empty).Trim();
            if (codigo.Length == 0)
            {
                TxtEstado.Text = "Ingresá un código de barras.";
                return;
            }

            if (_marketSearchService == null)
            {
                TxtEstado.Text = "El buscador de precios no está disponible.";
                return;
            }

            // The market list depends on the clothing-mode setting; an empty list stops the search
            // before anything is reset.
            var mercados = _marketSearchService.GetEnabledMarkets(Settings.Default.ModoIndumentaria);
            if (mercados.Count == 0)
            {
                TxtEstado.Text = "No hay comercios habilitados para comparar precios en el país del negocio.";
                return;
            }

            // A new search replaces the previous one; its late results are dropped.
            _busquedaCts?.Cancel();
            // The new source is stored before any await, so a search that finishes later sees it
            // is no longer current.
            var cts = new CancellationTokenSource();
            _busquedaCts = cts;
            // Clearing here, together with ActualizarAcciones, disables both action buttons until
            // this search shows a result.
            _ultimoResultado = null;
            _ultimoCodigo = null;
            _detalle = new List<DetallePrecioMarket>();
            ListaPrecios.ItemsSource = null;
            TxtNombre.Text = string.Empty;
            TxtPromedio.Text = string.Empty;
            ActualizarAcciones();

            // Counts the finished markets. Progress created on the UI thread posts its callbacks
            // back there; for example, the third report of five gives "Buscando... 3 de 5
            // comercios."
            var terminados = 0;
            var progreso = new Progress<MarketSearchOutcome>(_ =>
            {
                // A replaced search stops updating the status so it cannot overwrite the newer
                // search's text.
                if (!cts.IsCancellationRequested)
                {
                    TxtEstado.Text = $"Buscando... {++terminados} de {mercados.Count} comercios.";
                }
            });
            TxtEstado.Text = $"Buscando en {mercados.Count} comercios...";
            BtnBuscar.IsEnabled = false;
            try
            {
                var resultado = await _marketSearchService.SearchAsync(codigo, mercados, progreso, cts.Token);
                // The service can return even after cancellation; in that case the result is
                // dropped.
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                MostrarResultado(codigo, resultado);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Error("BuscadorPrecios", "Buscar", "No se pudo completar la búsqueda de precios.", ex, "FALLA");
                TxtEstado.Text = "No se pudo completar la búsqueda. Probá de nuevo.";
            }
            finally
            {
                // Only the current search re-enables Buscar. A replaced one leaves the button to
                // the newer search.
                if (ReferenceEquals(_busquedaCts, cts))
                {
                    BtnBuscar.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the list from the outcomes the policy accepts and stores the result and code. The
        /// average is taken from the service result as given and is not recomputed from the
        /// filtered list.
        /// </summary>
        private void MostrarResultado(string codigo, MarketPriceSearchResult resultado)
        {
            // Only the offers the policy allows for this country and code are listed, cheapest first.
            var pais = BusinessRegion.RequireCountryCode();
            // Example: if 8 outcomes come back and 3 pass the policy, three rows show and the
            // status reads "Precio encontrado en 3 de 8 comercios."
            _detalle = resultado.Outcomes
                .Where(o => MarketComparisonPolicy.CanCompare(o.Result, pais, codigo))
                .Select(o => DetallePreciosComparadosWindow.Para(o.Market, o.Result.Price, o.Result.Url, o.Result.CurrencyConversion))
                .OrderBy(d => d.Precio)
                .ToList();
            _ultimoResultado = resultado;
            _ultimoCodigo = codigo;

            ListaPrecios.ItemsSource = _detalle;
            TxtNombre.Text = resultado.PrimaryName ?? string.Empty;
            // A missing or non-positive average counts as no prices found, even if some rows were
            // listed.
            if (resultado.AveragePrice is decimal promedio && promedio > 0m)
            {
                TxtPromedio.Text = "Precio promedio: " + promedio.ToCurrencyClean();
                TxtEstado.Text = $"Precio encontrado en {_detalle.Count} de {resultado.Outcomes.Count} comercios.";
            }
            else
            {
                TxtPromedio.Text = string.Empty;
                TxtEstado.Text = "No se encontraron precios para ese código.";
            }

            ActualizarAcciones();
        }

        private void ActualizarAcciones()
        {
            // Detail needs a positive average and at least one row. Loading a product needs only a
            // code, so it stays possible when no price was found.
            var hayPrecios = _ultimoResultado?.AveragePrice is decimal promedio && promedio > 0m && _detalle.Count > 0;
            BtnVerDetalle.IsEnabled = hayPrecios;
            BtnCargarProducto.IsEnabled = !string.IsNullOrEmpty(_ultimoCodigo);
        }

        private void BtnVerDetalle_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the enabling conditions so the dialog never opens without a positive average
            // and rows.
            if (_ultimoResultado?.AveragePrice is not decimal promedio || promedio <= 0m || _detalle.Count == 0)
            {
                return;
            }

            new DetallePreciosComparadosWindow(_detalle, promedio)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }

        private async void BtnCargarProducto_Click(object sender, RoutedEventArgs e)
        {
            // The action works only when the control is hosted in MainWindow; otherwise it does
            // nothing.
            if (string.IsNullOrEmpty(_ultimoCodigo) || Window.GetWindow(this) is not MainWindow mainWindow)
            {
                return;
            }

            var permisos = App.ServiceProvider?.GetService<PermissionService>();
            // A missing PermissionService counts as no permission.
            if (permisos == null || !await permisos.HasPermissionAsync("Stock"))
            {
                CustomMessageBox.Show("No tenés permiso para cargar productos.", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Replaces the main content with the new-product form, prefilled from the last search.
            // The average becomes 0 when there is none.
            mainWindow.MainContent.Content = new NuevoProducto
            {
                PrecargarEan = _ultimoCodigo,
                PrecargarNombre = _ultimoResultado?.PrimaryName,
                PrecargarImagenUrl = _ultimoResultado?.PrimaryImage,
                PrecioPromedioComparado = _ultimoResultado?.AveragePrice ?? 0m,
                PrecargarPreciosDetalle = _detalle
            };
        }
    }
}
