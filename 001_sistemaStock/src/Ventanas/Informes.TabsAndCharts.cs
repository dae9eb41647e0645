/*
 * Pages and sorts the grid of products that have stock but no sales, sizes the report tab
 * navigation, lays out paired charts and colors chart series from theme resources. For the unsold
 * grid, the sort handler and pager set pending page, size and sort fields. LoadUnsoldPageAsync
 * then lays those fields over the last applied request in _sinVentasQuery and reads the page off
 * the UI thread. ApplyUnsoldPage makes the result the new applied request. RestoreUnsoldPage rolls
 * the pending fields back to it. Paging does nothing while _sinVentasQuery is null or while
 * _generatingCharts is set.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PdfiumViewer;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using Shapes = System.Windows.Shapes;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Makes the page just read the displayed state. _sinVentasQuery stays the baseline that
        /// later reads start from and that RestoreUnsoldPage rolls back to.
        /// </summary>
        private void ApplyUnsoldPage(
            ProductosSinVentasPageRequest query,
            ListPage<ProductoSinVentaRow> page)
        {
            // The page number and snapshot id come from the returned page, not the request, so the
            // next read carries the snapshot id forward along with the server's page number.
            _sinVentasQuery = query with
            {
                PageNumber = page.PageNumber,
                SnapshotId = page.SnapshotId
            };
            // Both fields reference the same list of the current page's rows.
            _productosSinVentasData = page.Items.ToList();
            _productosSinVentasPageData = _productosSinVentasData;
            _graficosSinVentasCurrentPage = page.PageNumber;
            // A non-positive requested size is kept as 0 rather than the size the page reports.
            // For example, a request with PageSize 0 leaves rows per page at 0 even if the page
            // reports 150.
            _graficosSinVentasRowsPerPage = query.PageSize <= 0
                ? 0
                : page.PageSize;
            _graficosSinVentasFilteredItemsCount = page.TotalCount;
            _graficosSinVentasTotalPages = page.PageCount;

            ProductosSinVentasList.Clear();
            foreach (ProductoSinVentaRow row in page.Items)
                ProductosSinVentasList.Add(row);
            WarmGridThumbnails(dgGraficosSinVentasProductos,
                page.Items.Select(row => (row.ImagenUrl, row.ImagenPath)));

            // The sorting handler marks the event handled, so the grid never sets sort arrows
            // itself. Here only the column whose sort path equals the applied SortKey shows an
            // arrow, and all others are cleared.
            foreach (DataGridColumn column in dgGraficosSinVentasProductos.Columns)
            {
                column.SortDirection = UnsoldSortPath(column) == query.SortKey
                    ? query.Descending
                        ? ListSortDirection.Descending
                        : ListSortDirection.Ascending
                    : null;
            }

            // The count is the total across all pages, not the rows on this page.
            ProductosSinVentasHeader =
                $"Productos con stock sin ventas en el período ({page.TotalCount})";
            OnProp(nameof(ProductosSinVentasHeader));
            ActualizarPaginacionGraficosSinVentasUi();
        }

        /// <summary>
        /// Reads one page for the pending page, size and sort. It leaves the previous page on
        /// screen until the read succeeds.
        /// </summary>
        private async Task LoadUnsoldPageAsync()
        {
            if (_sinVentasQuery == null || _generatingCharts) return;

            // Cancelling the previous read makes its catch return silently, so only the latest
            // request can change the grid.
            _sinVentasReadCts?.Cancel();
            // The source is disposed when this call ends. The finally clears the field only while
            // it still holds this source, so a newer call's source survives.
            using var cts = new CancellationTokenSource();
            _sinVentasReadCts = cts;
            // Captured before the await so the result can be discarded if the user or branch
            // changed while reading.
            UiReadContext readContext = UiReadContext.Capture();
            // Filters come from the applied request. Only page, size and sort take the pending
            // values.
            ProductosSinVentasPageRequest query = _sinVentasQuery with
            {
                PageNumber = _graficosSinVentasCurrentPage,
                PageSize = _graficosSinVentasRowsPerPage,
                SortKey = _sinVentasSortKey,
                Descending = _sinVentasDescending
            };
            // Placeholder until ApplyUnsoldPage redraws the pager or RestoreUnsoldPage writes a
            // message.
            txtGraficosSinVentasResumenPaginacion.Text = "Actualizando página…";

            try
            {
                ListPage<ProductoSinVentaRow> page =
                    await UiReadScheduler.RunAsync(
                        () => _dbHelper.GetProductosSinVentasPageAsync(
                            query, cts.Token),
                        operation: "Graficos.SinVentasPagina",
                        token: cts.Token);
                // A cancellation that arrives after the read finished still discards the result.
                cts.Token.ThrowIfCancellationRequested();
                if (!readContext.IsCurrent)
                {
                    RestoreUnsoldPage(
                        "Cambió el usuario o la sucursal. Volvé a generar el informe.");
                    return;
                }

                ApplyUnsoldPage(query, page);
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Other failures are logged, and the pending fields roll back so the pager matches
                // the rows still shown.
                AppLog.Error("Informes", "SinVentasPagina",
                    "No se pudo actualizar la página de productos sin ventas.", ex);
                RestoreUnsoldPage(
                    "No se pudo actualizar. Se conserva la página anterior; volvé a intentar.");
            }
            finally
            {
                if (ReferenceEquals(_sinVentasReadCts, cts))
                    _sinVentasReadCts = null;
            }
        }

        /// <summary>
        /// Resets page, size and sort to the last applied request, then redraws the pager and
        /// replaces its summary with the message.
        /// </summary>
        private void RestoreUnsoldPage(string message)
        {
            if (_sinVentasQuery == null) return;
            _graficosSinVentasCurrentPage = _sinVentasQuery.PageNumber;
            _graficosSinVentasRowsPerPage = _sinVentasQuery.PageSize;
            _sinVentasSortKey = _sinVentasQuery.SortKey;
            _sinVentasDescending = _sinVentasQuery.Descending;
            ActualizarPaginacionGraficosSinVentasUi();
            txtGraficosSinVentasResumenPaginacion.Text = message;
        }

        /// <summary>
        /// Uses SortMemberPath when set, otherwise the binding path of a bound column. Columns with
        /// neither give null and cannot be sorted.
        /// </summary>
        private static string? UnsoldSortPath(DataGridColumn column)
            => string.IsNullOrEmpty(column.SortMemberPath)
                ? (column as DataGridBoundColumn)?.Binding
                    is Binding binding
                    ? binding.Path?.Path
                    : null
                : column.SortMemberPath;

        private async void UnsoldProducts_Sorting(object sender,
            DataGridSortingEventArgs e)
        {
            // Marked handled so the DataGrid does not sort only the rows of the current page.
            // Sorting happens in the read instead.
            e.Handled = true;
            string? path = UnsoldSortPath(e.Column);
            if (path == null || _generatingCharts) return;
            _sinVentasSortKey = path;
            // Toggles the direction. A column showing Ascending becomes descending, and one
            // showing Descending or no arrow becomes ascending.
            _sinVentasDescending =
                e.Column.SortDirection == ListSortDirection.Ascending;
            // A new order starts from the first page.
            _graficosSinVentasCurrentPage = 1;
            await LoadUnsoldPageAsync();
        }

        private void TabInformes_SizeChanged(object sender, SizeChangedEventArgs e) =>
            ActualizarNavegacionTabsInformes();

        /// <summary>
        /// Marking the event handled stops this routed SelectionChanged from bubbling to handlers
        /// on the TabControl.
        /// </summary>
        private void InformesCompactSectionSelector_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Template parts are found by name and are null until the template has been applied.
        /// </summary>
        private Panel? ObtenerPanelCabecerasTabs()
            => tabInformes?.Template?.FindName("InformesTabHeaderPanel", tabInformes) as Panel;

        private ComboBox? ObtenerSelectorCompactoTabs()
            => tabInformes?.Template?.FindName("InformesCompactSectionSelector", tabInformes)
                as ComboBox;

        private TabItem[] TabsVisiblesInformes()
            => tabInformes.Items.OfType<TabItem>()
                .Where(tab => tab.Visibility == Visibility.Visible)
                .ToArray();

        /// <summary>
        /// Rebuilds the compact selector's options, one per visible tab, labelled with the header
        /// text or an empty string.
        /// </summary>
        private void RefrescarOpcionesTabsInformes()
        {
            if (tabInformes == null) return;
            // Applying the template first lets FindName work before the control's first layout
            // pass.
            tabInformes.ApplyTemplate();
            var selector = ObtenerSelectorCompactoTabs();
            if (selector == null) return;

            selector.ItemsSource = TabsVisiblesInformes()
                .Select(tab => new InformesSeccionOpcion(
                    tab.Header?.ToString() ?? string.Empty, tab))
                .ToArray();

            Panel? panel = ObtenerPanelCabecerasTabs();
            if (panel != null) panel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Picks either the header panel or the compact selector, depending on whether the visible
        /// headers fit the control's width.
        /// </summary>
        private void ActualizarNavegacionTabsInformes()
        {
            // The flag stops a re-entrant call while this one is changing visibilities.
            if (_actualizandoNavegacionTabs || tabInformes == null) return;

            _actualizandoNavegacionTabs = true;
            try
            {
                tabInformes.ApplyTemplate();

                Panel? panel = ObtenerPanelCabecerasTabs();
                ComboBox? selector = ObtenerSelectorCompactoTabs();
                if (panel == null || selector == null) return;

                TabItem[] visibles = TabsVisiblesInformes();
                if (visibles.Length == 0)
                {
                    panel.Visibility = Visibility.Visible;
                    selector.Visibility = Visibility.Collapsed;
                    return;
                }

                // Options are built only once here. RefrescarOpcionesTabsInformes rebuilds them
                // when needed.
                if (selector.ItemsSource == null)
                    RefrescarOpcionesTabsInformes();

                double ancho = tabInformes.ActualWidth;
                // Before layout the width is 0, so the current visibilities are kept.
                if (ancho <= 0) return;

                double anchoRequerido = AnchoRequeridoCabecerasTabs(visibles);
                if (anchoRequerido <= 0) return;

                // One pixel of tolerance absorbs rounding. With headers needing 801 and a width of
                // 800, the full header panel stays.
                bool requiereCompacto = anchoRequerido > ancho + 1;

                panel.Visibility = requiereCompacto ? Visibility.Collapsed : Visibility.Visible;
                selector.Visibility = requiereCompacto ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _actualizandoNavegacionTabs = false;
            }
        }

        private static double AnchoRequeridoCabecerasTabs(TabItem[] visibles)
        {
            // Medir sin forzar el ancho del TabControl: si esa medición se queda con su último
            // tamaño final, el panel de cabeceras deja de parecer desbordado y los tabs ocultos
            // también ocultan su contenido.
            var neutral = new Size(double.PositiveInfinity, double.PositiveInfinity);
            double anchoMaximo = 0;
            foreach (TabItem tab in visibles)
            {
                tab.Measure(neutral);
                anchoMaximo = Math.Max(anchoMaximo, tab.DesiredSize.Width);
            }
            // Estimates as if every tab were as wide as the widest one. Widths 90, 120 and 100
            // give 120 × 3 = 360.
            return anchoMaximo * visibles.Length;
        }

        /// <summary>
        /// Margin is the sale amount minus total cost, for example 1000 − 150 × 4 = 400. The result
        /// is negative when cost exceeds the amount.
        /// </summary>
        internal static decimal CalcularMargenComercial(decimal importe,
            decimal costoUnitario, decimal cantidad) =>
            importe - costoUnitario * cantidad;

        /// <summary>
        /// For a grid with exactly two columns, stacks the children one per row when it is narrower
        /// than 760 wide. Otherwise it places them side by side with a 6 px gap on each inner edge.
        /// </summary>
        private void ReportChartPair_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not Grid grid || grid.ColumnDefinitions.Count != 2) return;

            bool compact = e.NewSize.Width < 760;
            grid.ColumnDefinitions[1].Width = compact
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);

            int chartIndex = 0;
            foreach (UIElement child in grid.Children)
            {
                // The child's position is its row in compact mode and its column otherwise. In
                // compact mode the second column is collapsed to zero width.
                Grid.SetRow(child, compact ? chartIndex : 0);
                Grid.SetColumn(child, compact ? 0 : chartIndex);
                if (child is FrameworkElement element)
                {
                    element.Margin = compact
                        ? new Thickness(0, 0, 0, 12)
                        : new Thickness(chartIndex == 0 ? 0 : 6, 0,
                            chartIndex == 0 ? 6 : 0, 0);
                }
                chartIndex++;
            }
        }

        /// <summary>
        /// Only a SolidColorBrush resource counts. Any other resource, or a missing key, gives the
        /// fallback or gray.
        /// </summary>
        private static Brush ThemeBrush(string key, Brush? fallback = null) =>
            Application.Current?.TryFindResource(key) is SolidColorBrush brush
                ? brush
                : fallback ?? Brushes.Gray;

        /// <summary>
        /// The index wraps over the palette, and Math.Abs handles negative values. With 6 keys,
        /// index 7 uses key 1.
        /// </summary>
        private static Brush GetChartSeriesBrush(int index)
            => ResolveSolidBrush(ChartSeriesBrushKeys[Math.Abs(index) % ChartSeriesBrushKeys.Length], Brushes.Gray);

        /// <summary>
        /// The opacity is set on a clone so the shared theme brush is left unchanged.
        /// </summary>
        private static Brush CloneWithOpacity(Brush brush, double opacity)
        {
            var clone = brush.Clone();
            clone.Opacity = opacity;
            return clone;
        }

        private static Brush ResolveSolidBrush(string brushKey, Brush fallback)
        {
            // A brush whose Color equals default(Color) is treated as not found.
            if (Application.Current?.TryFindResource(brushKey) is SolidColorBrush brush &&
                brush.Color != default)
            {
                return brush;
            }

            return fallback;
        }

        /// <summary>
        /// Each Series takes the next palette color from startIndex on. Items that are not Series
        /// are skipped without using up a color.
        /// </summary>
        private static void ApplyChartSeriesColors(IEnumerable series, int startIndex = 0)
        {
            Brush labelBrush = ResolveSolidBrush("ChartLabelBrush", Brushes.Gray);
            Brush outlineBrush = ResolveSolidBrush("ChartSeriesOutlineBrush", Brushes.Transparent);
            int seriesIndex = startIndex;
            foreach (object item in series)
            {
                if (item is not Series chartSeries) continue;

                Brush solidBrush = GetChartSeriesBrush(seriesIndex++);
                chartSeries.Foreground = labelBrush;

                switch (chartSeries)
                {
                    case LineSeries lineSeries:
                        lineSeries.Stroke = solidBrush;
                        // Line areas get the same color at 16% opacity, so the stroke stays
                        // visible over the fill.
                        lineSeries.Fill = CloneWithOpacity(solidBrush, 0.16);
                        lineSeries.PointForeground = solidBrush;
                        break;
                    case PieSeries:
                        // Pie slices use the outline brush for their stroke, which separates
                        // neighbouring slices.
                        chartSeries.Fill = solidBrush;
                        chartSeries.Stroke = outlineBrush;
                        break;
                    default:
                        chartSeries.Fill = solidBrush;
                        chartSeries.Stroke = solidBrush;
                        break;
                }
            }
        }

        private static ColorsCollection CreateChartColors()
        {
            var collection = new ColorsCollection();
            foreach (string brushKey in ChartSeriesBrushKeys)
            {
                // The Transparent fallback is itself a SolidColorBrush, so each key adds one color
                // and positions stay aligned with GetChartSeriesBrush indexes.
                if (ResolveSolidBrush(brushKey, Brushes.Transparent) is SolidColorBrush brush)
                    collection.Add(brush.Color);
            }

            return collection;
        }

        /// <summary>
        /// Reapplies theme colors to every series collection, then gives each chart in the visual
        /// tree a fresh palette. Starting at index 1 offsets those two collections from the first
        /// palette color.
        /// </summary>
        public void ActualizarColoresGraficos()
        {
            ApplyChartSeriesColors(TopVendidosSeries);
            ApplyChartSeriesColors(TopGananciaSeries, startIndex: 1);

            ApplyChartSeriesColors(MetodoPagoSeries);
            ApplyChartSeriesColors(TendenciaSeries);
            ApplyChartSeriesColors(DiaSemanaSeries);
            ApplyChartSeriesColors(HorasSeries, startIndex: 1);
            ApplyChartSeriesColors(VendedoresSeries);
            ApplyChartSeriesColors(RotacionInmovilizadoSeries);
            ApplyChartSeriesColors(RotacionCategoriaSeries);
            ApplyChartSeriesColors(StockValorSeries);
            ApplyChartSeriesColors(StockUnidadesSeries);
            ApplyChartSeriesColors(ReporteTrendSeries);

            foreach (CartesianChart chart in FindVisualDescendants<CartesianChart>(this))
                chart.SeriesColors = CreateChartColors();

            // The embedded profits control, when present, recolors itself.
            gananciasInformeHost?.Children.OfType<GananciasInformesControl>()
                .FirstOrDefault()?.ActualizarColores();

            foreach (PieChart chart in FindVisualDescendants<PieChart>(this))
                chart.SeriesColors = CreateChartColors();
        }

        /// <summary>
        /// Walks the visual tree depth first and includes the root itself.
        /// </summary>
        private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root)
            where T : DependencyObject
        {
            if (root is T typed) yield return typed;

            int childCount;
            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(root);
            }
            catch (InvalidOperationException)
            {
                // GetChildrenCount throws for objects that are not Visual or Visual3D, so that
                // branch is simply not descended.
                yield break;
            }

            for (int i = 0; i < childCount; i++)
            {
                foreach (T descendant in FindVisualDescendants<T>(VisualTreeHelper.GetChild(root, i)))
                    yield return descendant;
            }
        }
        public ICommand ReintentarAfipCommand { get; }

        public bool PuedeVerRemitos { get; private set; }
        public bool PuedeConvertirRemitos { get; private set; }
        public bool PuedeAnularRemitos { get; private set; }
        public bool PuedeEliminarVentas { get; private set; }

        /// <summary>
        /// Any value other than the three known segment keys, including null, reads as all
        /// segments.
        /// </summary>
        public string RotacionSegmentoFiltroLabel => RotacionSegmentoFiltro switch
        {
            "liquidarYa" => "Liquidar ya",
            "revisar" => "Revisar",
            "vigilar" => "Vigilar",
            _ => "Todos los segmentos"
        };

        /// <summary>
        /// Raises the change notification only when the value actually changes.
        /// </summary>
        public int RotacionPeriodoDias
        {
            get => _rotacionPeriodoDias;
            set
            {
                if (_rotacionPeriodoDias != value)
                {
                    _rotacionPeriodoDias = value;
                    OnProp(nameof(RotacionPeriodoDias));
                }
            }
        }

        public Func<double, string> FormatterVendidos { get; }
        public Func<double, string> FormatterGanancia { get; }

        /// <summary>
        /// Converts with the current rate only when the currency is USD, compared
        /// case-insensitively. Any other currency returns the peso amount unchanged.
        /// </summary>
        private decimal Conv(decimal montoPesos) =>
            string.Equals(_monedaActual, "USD", StringComparison.OrdinalIgnoreCase)
                ? CurrencyHelper.ConvertAmount(montoPesos, "USD", _cotizacionActual)
                : montoPesos;

        public ICommand GenerarInformeVentasCommand { get; }
        public ICommand ExportarVentasCommand { get; }
        public ICommand BuscarHistorialCommand { get; }

        /// <summary>
        /// Uses ordinal comparison, so setting the same printer name raises no notification.
        /// </summary>
        public string SelectedHistorialPrinter
        {
            get => _selectedHistorialPrinter;
            set
            {
                if (string.Equals(_selectedHistorialPrinter, value, StringComparison.Ordinal))
                    return;

                _selectedHistorialPrinter = value;
                OnProp(nameof(SelectedHistorialPrinter));
            }
        }
    }
}
