/*
 * Drives the inventory-rotation panel and the no-sales product grid of the reports window. It
 * turns trend and segmentation results into display strings and brushes, pages the rotation
 * product list in memory, and keeps the pager controls of both grids in sync. Rotation paging
 * filters the loaded list by the selected segment, slices out the current page, and groups the
 * view by category only when that page mixes categories. The no-sales grid instead reloads each
 * page through LoadUnsoldPageAsync. Both pagers share one pattern: handlers change the page
 * fields, a refresh recomputes the data, and a UI-sync method rewrites the combos under suppress
 * flags so that its own writes do not re-enter the handlers.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Data;
using System.Windows.Media;
using PdfiumViewer;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataGrid = System.Windows.Controls.DataGrid;
using Ellipse = System.Windows.Shapes.Ellipse;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Partial: rotación de inventario y paginación de grillas.
    /// </summary>
    public partial class Informes
    {
        /// <summary>
        /// Fills the four trend deltas, their brushes and the subtitle from the comparison against
        /// the previous period. A null trend, or one whose Disponible is false, sets every delta to
        /// neutral "Sin comparación" text and returns early.
        /// </summary>
        private void ActualizarTendenciaRotacion(RotacionTendencia t)
        {
            if (t == null || !t.Disponible)
            {
                RotacionTendenciaProductosDelta = "Sin comparación";
                RotacionTendenciaCostoDelta = "Sin comparación";
                RotacionTendenciaVentaDelta = "Sin comparación";
                RotacionTendenciaMargenDelta = "Sin comparación";
                RotacionTendenciaProductosBrush = ThemeBrush("AppNeutralBrush");
                RotacionTendenciaCostoBrush = ThemeBrush("AppNeutralBrush");
                RotacionTendenciaVentaBrush = ThemeBrush("AppNeutralBrush");
                RotacionTendenciaMargenBrush = ThemeBrush("AppNeutralBrush");
                // The `== true` test keeps a null trend on the second message. Only a trend that
                // reports a failed previous query gets the retry hint.
                RotacionTendenciaSubtitulo = t?.ConsultaAnteriorFallida == true
                    ? "No se pudo consultar el período anterior. Los datos actuales están disponibles; volvé a generar para reintentar la comparación."
                    : "No hay un período anterior válido para comparar con este rango.";
                return;
            }

            // Each delta is formatted as a percentage by FormatDelta. For example, 12.34 becomes
            // "+12,3%". A delta that is null on its own still shows "Sin comparación", even though
            // the trend as a whole is available.
            RotacionTendenciaProductosDelta = FormatDelta(t.ProductosBajaRotacionDelta, "%");
            RotacionTendenciaCostoDelta = FormatDelta(t.ValorInmovilizadoCostoDelta, "%");
            RotacionTendenciaVentaDelta = FormatDelta(t.ValorInmovilizadoVentaDelta, "%");
            RotacionTendenciaMargenDelta = FormatDelta(t.MargenInmovilizadoDelta, "%");
            // Brush colour follows the sign of each delta. The rule is in BrushPorDelta.
            RotacionTendenciaProductosBrush = BrushPorDelta(t.ProductosBajaRotacionDelta);
            RotacionTendenciaCostoBrush = BrushPorDelta(t.ValorInmovilizadoCostoDelta);
            RotacionTendenciaVentaBrush = BrushPorDelta(t.ValorInmovilizadoVentaDelta);
            RotacionTendenciaMargenBrush = BrushPorDelta(t.MargenInmovilizadoDelta);
            // The previous range bounds are concatenated in their default string form.
            RotacionTendenciaSubtitulo = "Comparado contra " + t.PeriodoAnteriorDesde + " → " + t.PeriodoAnteriorHasta;
        }

        /// <summary>
        /// Sets count, immobilized sale value, margin and units for the three segment keys
        /// "liquidarYa", "revisar" and "vigilar". A missing key sets the count to "0" and the other
        /// three values to a dash, so absent segments still display something. The dictionary is
        /// dereferenced directly, so it must not be null.
        /// </summary>
        private void ActualizarSegmentacionRotacion(Dictionary<string, RotacionSegmentacion> segmentacion)
        {
            // The same out variable `a` is reused for all three lookups. Each branch reads it only
            // after its own successful TryGetValue.
            if (segmentacion.TryGetValue("liquidarYa", out var a))
            {
                // "N0" formats the count with no decimals and with the group separators of
                // CulturaArs.
                RotacionLiquidarCount = a.Count.ToString("N0", CulturaArs);
                RotacionLiquidarInmovilizado = a.InmovilizadoVenta.ToCurrencyClean(CulturaArs);
                RotacionLiquidarMargen = a.Margen.ToCurrencyClean(CulturaArs);
                RotacionLiquidarUnidades = FormatearCantidadRotacion(a.Unidades);
            }
            else { RotacionLiquidarCount = "0"; RotacionLiquidarInmovilizado = RotacionLiquidarMargen = RotacionLiquidarUnidades = "—"; }

            // Same mapping as the first segment, for the "revisar" key.
            if (segmentacion.TryGetValue("revisar", out a))
            {
                RotacionRevisarCount = a.Count.ToString("N0", CulturaArs);
                RotacionRevisarInmovilizado = a.InmovilizadoVenta.ToCurrencyClean(CulturaArs);
                RotacionRevisarMargen = a.Margen.ToCurrencyClean(CulturaArs);
                RotacionRevisarUnidades = FormatearCantidadRotacion(a.Unidades);
            }
            else { RotacionRevisarCount = "0"; RotacionRevisarInmovilizado = RotacionRevisarMargen = RotacionRevisarUnidades = "—"; }

            // Same mapping again, for the "vigilar" key.
            if (segmentacion.TryGetValue("vigilar", out a))
            {
                RotacionVigilarCount = a.Count.ToString("N0", CulturaArs);
                RotacionVigilarInmovilizado = a.InmovilizadoVenta.ToCurrencyClean(CulturaArs);
                RotacionVigilarMargen = a.Margen.ToCurrencyClean(CulturaArs);
                RotacionVigilarUnidades = FormatearCantidadRotacion(a.Unidades);
            }
            else { RotacionVigilarCount = "0"; RotacionVigilarInmovilizado = RotacionVigilarMargen = RotacionVigilarUnidades = "—"; }
        }

        /// <summary>
        /// Recomputes the rotation grid page from _productosRotacionData. The segment filter runs
        /// on the list before paging, so item counts and page totals reflect the selected segment
        /// rather than the full list.
        /// </summary>
        private void RefrescarVistaAgrupadaRotacion()
        {
            var filtrados = _productosRotacionData.Where(item => RotacionProductoFiltro(item)).ToList();
            _rotacionFilteredItemsCount = filtrados.Count;
            // A page size of zero or less means "show all": the result is one page holding every
            // filtered item. Otherwise the total is a ceiling division with a floor of 1. For
            // example, 45 items at 20 per page gives ceil(2.25) = 3 pages, and 0 items still gives
            // 1 page.
            _rotacionTotalPages = _rotacionRowsPerPage <= 0
                ? 1
                : Math.Max(1, (int)Math.Ceiling(_rotacionFilteredItemsCount / (double)_rotacionRowsPerPage));
            // Clamping keeps the current page valid after a filter or size change shrinks the
            // total. For example, page 5 with only 3 pages becomes 3, and page 0 becomes 1.
            _rotacionCurrentPage = Math.Clamp(_rotacionCurrentPage, 1, _rotacionTotalPages);
            // Example: page 3 at 20 rows per page skips 40 items and takes up to 20, which yields
            // items 41 to 45 out of 45.
            _productosRotacionPageData = _rotacionRowsPerPage <= 0
                ? filtrados
                : filtrados
                    .Skip((_rotacionCurrentPage - 1) * _rotacionRowsPerPage)
                    .Take(_rotacionRowsPerPage)
                    .ToList();

            // Assigning a new Source makes the CollectionViewSource build a new view, so View is
            // read only after this line.
            RotacionProductosViewSource.Source = _productosRotacionPageData;

            var view = RotacionProductosViewSource.View;
            // Without a view, only the pager text and buttons are updated; grouping and thumbnail
            // warming are skipped.
            if (view == null)
            {
                ActualizarPaginacionRotacionUi();
                return;
            }

            // Filtering already happened on the list, so any view filter is removed. Group
            // descriptions are cleared so that repeated refreshes do not stack duplicate
            // groupings.
            view.Filter = null;
            view.GroupDescriptions.Clear();

            // Take(2) stops as soon as a second distinct category appears, so the check stays
            // cheap. The comparison ignores case, so "Bebidas" and "bebidas" count as a single
            // category and produce no grouping.
            bool agruparPorCategoria = _productosRotacionPageData
                .Select(item => item.CategoriaDisplay)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .Count() > 1;

            if (agruparPorCategoria)
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProductoRotacionRow.CategoriaDisplay)));

            // Refresh applies the new grouping. Then the pager is updated, and thumbnails for the
            // page's image URL/path pairs are prewarmed through WarmGridThumbnails.
            view.Refresh();
            ActualizarPaginacionRotacionUi();
            WarmGridThumbnails(dgRotacionProductos,
                _productosRotacionPageData.Select(i => (i.ImagenUrl, i.ImagenPath)));
        }

        /// <summary>
        /// Binds the page-size combo to its options and selects the current size with the suppress
        /// flag raised. Without the flag, the selection handler would reset to page 1 and start a
        /// reload. The page-jump combo is bound to the options collection that the UI sync refills.
        /// </summary>
        private void InicializarPaginacionGraficosSinVentas()
        {
            if (cmbGraficosSinVentasFilasPorPagina == null)
                return;

            _suppressGraficosSinVentasRowsPerPageSelectionChanged = true;
            cmbGraficosSinVentasFilasPorPagina.ItemsSource = GraficosSinVentasPageSizeOptions;
            cmbGraficosSinVentasFilasPorPagina.DisplayMemberPath = nameof(PageSizeOption.DisplayName);
            cmbGraficosSinVentasFilasPorPagina.SelectedValuePath = nameof(PageSizeOption.Value);
            cmbGraficosSinVentasFilasPorPagina.SelectedValue = _graficosSinVentasRowsPerPage;
            _suppressGraficosSinVentasRowsPerPageSelectionChanged = false;

            if (cmbGraficosSinVentasPaginaActual != null)
                cmbGraficosSinVentasPaginaActual.ItemsSource = _graficosSinVentasPageJumpOptions;

            ActualizarPaginacionGraficosSinVentasUi();
        }

        /// <summary>
        /// Bridges the synchronous handlers to LoadUnsoldPageAsync. Being async void, each caller
        /// resumes as soon as the load first yields, so callers set the page fields before calling.
        /// </summary>
        private async void RefrescarPaginacionGraficosSinVentas()
        {
            await LoadUnsoldPageAsync();
        }

        /// <summary>
        /// Rewrites the no-sales pager from the paging fields alone and never starts a load. Each
        /// programmatic selection is wrapped in its suppress flag, so the selection handlers ignore
        /// it.
        /// </summary>
        private void ActualizarPaginacionGraficosSinVentasUi()
        {
            if (cmbGraficosSinVentasFilasPorPagina != null)
            {
                _suppressGraficosSinVentasRowsPerPageSelectionChanged = true;
                cmbGraficosSinVentasFilasPorPagina.SelectedValue = _graficosSinVentasRowsPerPage;
                _suppressGraficosSinVentasRowsPerPageSelectionChanged = false;
            }

            // A floor of 1 lets an empty result still show "de 1" and a one-entry jump list.
            int totalPages = Math.Max(1, _graficosSinVentasTotalPages);
            if (cmbGraficosSinVentasPaginaActual != null)
            {
                _suppressGraficosSinVentasPageJumpSelectionChanged = true;
                // The jump list is rebuilt only when the total changes. For example, going from 5
                // to 7 pages refills it with 1 to 7, while a page move within the same total
                // leaves it untouched.
                if (_lastGraficosSinVentasPageJumpTotal != totalPages)
                {
                    _graficosSinVentasPageJumpOptions.Clear();
                    for (int i = 1; i <= totalPages; i++)
                        _graficosSinVentasPageJumpOptions.Add(i);
                    _lastGraficosSinVentasPageJumpTotal = totalPages;
                }

                // Text is set as well as SelectedItem because the Enter and focus-loss handlers
                // commit the typed Text. Resetting it discards any stale input.
                cmbGraficosSinVentasPaginaActual.SelectedItem = Math.Clamp(_graficosSinVentasCurrentPage, 1, totalPages);
                cmbGraficosSinVentasPaginaActual.Text = Math.Clamp(_graficosSinVentasCurrentPage, 1, totalPages)
                    .ToString(CultureInfo.InvariantCulture);
                // The page-jump combo is disabled in show-all mode or when there is only one page.
                cmbGraficosSinVentasPaginaActual.IsEnabled = _graficosSinVentasRowsPerPage > 0 && totalPages > 1;
                _suppressGraficosSinVentasPageJumpSelectionChanged = false;
            }

            // Example range: with 45 items at 20 per page, page 2 shows 21-40 and page 3 shows
            // 41-45. Show-all mode gives 1-45, and no items gives 0-0 with the summary "Sin
            // resultados".
            int desde = _graficosSinVentasFilteredItemsCount == 0
                ? 0
                : _graficosSinVentasRowsPerPage <= 0
                    ? 1
                    : ((_graficosSinVentasCurrentPage - 1) * _graficosSinVentasRowsPerPage) + 1;
            int hasta = _graficosSinVentasFilteredItemsCount == 0
                ? 0
                : _graficosSinVentasRowsPerPage <= 0
                    ? _graficosSinVentasFilteredItemsCount
                    : Math.Min(_graficosSinVentasCurrentPage * _graficosSinVentasRowsPerPage, _graficosSinVentasFilteredItemsCount);

            if (txtGraficosSinVentasPaginaTotal != null)
                txtGraficosSinVentasPaginaTotal.Text = $"de {totalPages}";

            if (txtGraficosSinVentasResumenPaginacion != null)
            {
                txtGraficosSinVentasResumenPaginacion.Text = _graficosSinVentasFilteredItemsCount == 0
                    ? "Sin resultados"
                    : $"Mostrando {desde}-{hasta} de {_graficosSinVentasFilteredItemsCount}";
            }

            // Previous and Next are enabled only in paged mode, and only when the current page is
            // not at the first or last page respectively.
            if (btnGraficosSinVentasPaginaAnterior != null)
                btnGraficosSinVentasPaginaAnterior.IsEnabled =
                    _graficosSinVentasRowsPerPage > 0 && _graficosSinVentasCurrentPage > 1;

            if (btnGraficosSinVentasPaginaSiguiente != null)
                btnGraficosSinVentasPaginaSiguiente.IsEnabled =
                    _graficosSinVentasRowsPerPage > 0 && _graficosSinVentasCurrentPage < _graficosSinVentasTotalPages;
        }

        /// <summary>
        /// A new page size sends the grid back to page 1, because the old page number may not exist
        /// under the new size. Events raised while the sync is writing, or a selected value that is
        /// not an int, are ignored.
        /// </summary>
        private void CmbGraficosSinVentasFilasPorPagina_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_suppressGraficosSinVentasRowsPerPageSelectionChanged ||
                cmbGraficosSinVentasFilasPorPagina?.SelectedValue is not int nextSize)
            {
                return;
            }

            _graficosSinVentasRowsPerPage = nextSize;
            _graficosSinVentasCurrentPage = 1;
            RefrescarPaginacionGraficosSinVentas();
        }

        /// <summary>
        /// These guards repeat the enable conditions of the buttons, so the page never moves below
        /// 1 or past the total.
        /// </summary>
        private void BtnGraficosSinVentasPaginaAnterior_Click(object sender, RoutedEventArgs e)
        {
            if (_graficosSinVentasRowsPerPage <= 0 || _graficosSinVentasCurrentPage <= 1)
                return;

            _graficosSinVentasCurrentPage--;
            RefrescarPaginacionGraficosSinVentas();
        }

        private void BtnGraficosSinVentasPaginaSiguiente_Click(object sender, RoutedEventArgs e)
        {
            if (_graficosSinVentasRowsPerPage <= 0 || _graficosSinVentasCurrentPage >= _graficosSinVentasTotalPages)
                return;

            _graficosSinVentasCurrentPage++;
            RefrescarPaginacionGraficosSinVentas();
        }

        /// <summary>
        /// A page picked from the list navigates directly. The suppress flag stops the sync's own
        /// SelectedItem write from triggering navigation.
        /// </summary>
        private void CmbGraficosSinVentasPaginaActual_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_suppressGraficosSinVentasPageJumpSelectionChanged || cmbGraficosSinVentasPaginaActual == null)
                return;

            if (cmbGraficosSinVentasPaginaActual.SelectedItem is int selectedPage)
                GraficosSinVentasNavigateToPage(selectedPage);
        }

        /// <summary>
        /// Enter commits the typed page number. Marking the key handled keeps the combo from
        /// processing it further.
        /// </summary>
        private void CmbGraficosSinVentasPaginaActual_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || cmbGraficosSinVentasPaginaActual == null)
                return;

            e.Handled = true;
            GraficosSinVentasCommitTypedPageSelection(cmbGraficosSinVentasPaginaActual.Text);
        }

        /// <summary>
        /// Losing focus also commits the typed text, so a typed page applies without pressing
        /// Enter.
        /// </summary>
        private void CmbGraficosSinVentasPaginaActual_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (cmbGraficosSinVentasPaginaActual == null)
                return;

            GraficosSinVentasCommitTypedPageSelection(cmbGraficosSinVentasPaginaActual.Text);
        }

        /// <summary>
        /// In show-all mode, or when the text does not parse, the UI sync rewrites the text back to
        /// the current page, so input like "abc" simply reverts. Parsing trims spaces and accepts a
        /// sign, so " 3 " gives 3 and "-2" is later clamped to page 1.
        /// </summary>
        private void GraficosSinVentasCommitTypedPageSelection(string? rawText)
        {
            if (_graficosSinVentasRowsPerPage <= 0)
            {
                ActualizarPaginacionGraficosSinVentasUi();
                return;
            }

            if (!int.TryParse((rawText ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedPage))
            {
                ActualizarPaginacionGraficosSinVentasUi();
                return;
            }

            GraficosSinVentasNavigateToPage(requestedPage);
        }

        /// <summary>
        /// The requested page is clamped into 1..total. For example, 99 with 7 pages becomes 7. If
        /// the clamped page equals the current one, only the UI is resynced, which still corrects
        /// the text; otherwise the page is stored and reloaded.
        /// </summary>
        private void GraficosSinVentasNavigateToPage(int requestedPage)
        {
            if (_graficosSinVentasRowsPerPage <= 0)
            {
                ActualizarPaginacionGraficosSinVentasUi();
                return;
            }

            int safePage = Math.Clamp(requestedPage, 1, Math.Max(1, _graficosSinVentasTotalPages));
            if (safePage == _graficosSinVentasCurrentPage)
            {
                ActualizarPaginacionGraficosSinVentasUi();
                return;
            }

            _graficosSinVentasCurrentPage = safePage;
            RefrescarPaginacionGraficosSinVentas();
        }

        /// <summary>
        /// Same setup as the no-sales pager, but for the rotation combos. Here the refresh is the
        /// in-memory RefrescarVistaAgrupadaRotacion.
        /// </summary>
        private void InicializarPaginacionRotacion()
        {
            if (cmbRotacionFilasPorPagina == null)
                return;

            _suppressRotacionRowsPerPageSelectionChanged = true;
            cmbRotacionFilasPorPagina.ItemsSource = RotacionPageSizeOptions;
            cmbRotacionFilasPorPagina.DisplayMemberPath = nameof(PageSizeOption.DisplayName);
            cmbRotacionFilasPorPagina.SelectedValuePath = nameof(PageSizeOption.Value);
            cmbRotacionFilasPorPagina.SelectedValue = _rotacionRowsPerPage;
            _suppressRotacionRowsPerPageSelectionChanged = false;

            if (cmbRotacionPaginaActual != null)
                cmbRotacionPaginaActual.ItemsSource = _rotacionPageJumpOptions;

            ActualizarPaginacionRotacionUi();
        }

        /// <summary>
        /// Rotation counterpart of the no-sales UI sync. It reads the values computed by
        /// RefrescarVistaAgrupadaRotacion and writes them back under the rotation suppress flags.
        /// </summary>
        private void ActualizarPaginacionRotacionUi()
        {
            if (cmbRotacionFilasPorPagina != null)
            {
                _suppressRotacionRowsPerPageSelectionChanged = true;
                cmbRotacionFilasPorPagina.SelectedValue = _rotacionRowsPerPage;
                _suppressRotacionRowsPerPageSelectionChanged = false;
            }

            int totalPages = Math.Max(1, _rotacionTotalPages);
            if (cmbRotacionPaginaActual != null)
            {
                _suppressRotacionPageJumpSelectionChanged = true;
                if (_lastRotacionPageJumpTotal != totalPages)
                {
                    _rotacionPageJumpOptions.Clear();
                    for (int i = 1; i <= totalPages; i++)
                        _rotacionPageJumpOptions.Add(i);
                    _lastRotacionPageJumpTotal = totalPages;
                }
                cmbRotacionPaginaActual.SelectedItem = Math.Clamp(_rotacionCurrentPage, 1, totalPages);
                cmbRotacionPaginaActual.Text = Math.Clamp(_rotacionCurrentPage, 1, totalPages)
                    .ToString(CultureInfo.InvariantCulture);
                cmbRotacionPaginaActual.IsEnabled = _rotacionRowsPerPage > 0 && totalPages > 1;
                _suppressRotacionPageJumpSelectionChanged = false;
            }

            // Same range arithmetic as the no-sales pager. For example, 45 filtered items at 20
            // per page show 41-45 on page 3.
            int desde = _rotacionFilteredItemsCount == 0
                ? 0
                : _rotacionRowsPerPage <= 0
                    ? 1
                    : ((_rotacionCurrentPage - 1) * _rotacionRowsPerPage) + 1;
            int hasta = _rotacionFilteredItemsCount == 0
                ? 0
                : _rotacionRowsPerPage <= 0
                    ? _rotacionFilteredItemsCount
                    : Math.Min(_rotacionCurrentPage * _rotacionRowsPerPage, _rotacionFilteredItemsCount);

            if (txtRotacionPaginaTotal != null)
                txtRotacionPaginaTotal.Text = $"de {totalPages}";

            if (txtRotacionResumenPaginacion != null)
            {
                txtRotacionResumenPaginacion.Text = _rotacionFilteredItemsCount == 0
                    ? "Sin resultados"
                    : $"Mostrando {desde}-{hasta} de {_rotacionFilteredItemsCount}";
            }

            if (btnRotacionPaginaAnterior != null)
                btnRotacionPaginaAnterior.IsEnabled = _rotacionRowsPerPage > 0 && _rotacionCurrentPage > 1;

            if (btnRotacionPaginaSiguiente != null)
                btnRotacionPaginaSiguiente.IsEnabled = _rotacionRowsPerPage > 0 && _rotacionCurrentPage < _rotacionTotalPages;
        }

        /// <summary>
        /// A size change resets to page 1 and reslices the list locally; no reload is involved.
        /// </summary>
        private void CmbRotacionFilasPorPagina_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressRotacionRowsPerPageSelectionChanged || cmbRotacionFilasPorPagina?.SelectedValue is not int nextSize)
                return;

            _rotacionRowsPerPage = nextSize;
            _rotacionCurrentPage = 1;
            RefrescarVistaAgrupadaRotacion();
        }

        /// <summary>
        /// Previous and Next mirror the button enable rules, then reslice the list in memory.
        /// </summary>
        private void BtnRotacionPaginaAnterior_Click(object sender, RoutedEventArgs e)
        {
            if (_rotacionRowsPerPage <= 0 || _rotacionCurrentPage <= 1)
                return;

            _rotacionCurrentPage--;
            RefrescarVistaAgrupadaRotacion();
        }

        private void BtnRotacionPaginaSiguiente_Click(object sender, RoutedEventArgs e)
        {
            if (_rotacionRowsPerPage <= 0 || _rotacionCurrentPage >= _rotacionTotalPages)
                return;

            _rotacionCurrentPage++;
            RefrescarVistaAgrupadaRotacion();
        }

        /// <summary>
        /// A selection from the jump list navigates unless the sync is the one writing the
        /// selection.
        /// </summary>
        private void CmbRotacionPaginaActual_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressRotacionPageJumpSelectionChanged || cmbRotacionPaginaActual == null)
                return;

            if (cmbRotacionPaginaActual.SelectedItem is int selectedPage)
                RotacionNavigateToPage(selectedPage);
        }

        /// <summary>
        /// Enter commits the typed text and is marked handled.
        /// </summary>
        private void CmbRotacionPaginaActual_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || cmbRotacionPaginaActual == null)
                return;

            e.Handled = true;
            RotacionCommitTypedPageSelection(cmbRotacionPaginaActual.Text);
        }

        /// <summary>
        /// Focus loss commits whatever page number was typed.
        /// </summary>
        private void CmbRotacionPaginaActual_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (cmbRotacionPaginaActual == null)
                return;

            RotacionCommitTypedPageSelection(cmbRotacionPaginaActual.Text);
        }

        /// <summary>
        /// Unparseable text, or show-all mode, makes the sync restore the current page number in
        /// the text.
        /// </summary>
        private void RotacionCommitTypedPageSelection(string? rawText)
        {
            if (_rotacionRowsPerPage <= 0)
            {
                ActualizarPaginacionRotacionUi();
                return;
            }

            if (!int.TryParse((rawText ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedPage))
            {
                ActualizarPaginacionRotacionUi();
                return;
            }

            RotacionNavigateToPage(requestedPage);
        }

        /// <summary>
        /// The page is clamped into the valid range. An unchanged page only resyncs the pager;
        /// otherwise the page is stored and the list is resliced.
        /// </summary>
        private void RotacionNavigateToPage(int requestedPage)
        {
            if (_rotacionRowsPerPage <= 0)
            {
                ActualizarPaginacionRotacionUi();
                return;
            }

            int safePage = Math.Clamp(requestedPage, 1, Math.Max(1, _rotacionTotalPages));
            if (safePage == _rotacionCurrentPage)
            {
                ActualizarPaginacionRotacionUi();
                return;
            }

            _rotacionCurrentPage = safePage;
            RefrescarVistaAgrupadaRotacion();
        }

        /// <summary>
        /// LoadingRow fires as the grid realizes rows, so thumbnail work follows the rows being
        /// realized. The returned task is discarded, and its failures are caught inside.
        /// </summary>
        private void DgRotacionProductos_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            if (e.Row?.Item is ProductoRotacionRow row)
                _ = WarmRotacionThumbnailAsync(row);
        }

        /// <summary>
        /// Nothing is scheduled when the window is not loaded, when resource-constrained mode is
        /// on, when the row has neither a URL nor a path, or when the thumbnail is already cached.
        /// A cached image therefore never causes a grid refresh.
        /// </summary>
        private async Task WarmRotacionThumbnailAsync(ProductoRotacionRow row)
        {
            if (row == null || !IsLoaded || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled ||
                ((string.IsNullOrWhiteSpace(row.ImagenUrl) && string.IsNullOrWhiteSpace(row.ImagenPath)) ||
                 ProductThumbnailConverter.IsCached(row.ImagenUrl, row.ImagenPath)))
            {
                return;
            }

            try
            {
                // ConfigureAwait(false) may resume the method off the UI thread. For that reason
                // the refresh request is marshalled back through the Dispatcher at Background
                // priority.
                await ProductThumbnailConverter.ResolveAsync(row.ImagenUrl, row.ImagenPath).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(RequestRotacionThumbnailGridRefresh, DispatcherPriority.Background);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each resolved thumbnail restarts the debounce timer. A burst of completions therefore
        /// collapses into a single Items.Refresh once the timer runs without interruption.
        /// </summary>
        private void RequestRotacionThumbnailGridRefresh()
        {
            if (!IsLoaded || dgRotacionProductos == null)
                return;

            _pendingRotacionThumbnailRefresh = true;
            _rotacionThumbnailRefreshDebounce.Stop();
            _rotacionThumbnailRefreshDebounce.Start();
        }

        /// <summary>
        /// The timer is stopped first so that each arming produces one tick. The pending flag is
        /// cleared before refreshing, so any request made after this point arms the timer again.
        /// </summary>
        private void RotacionThumbnailRefreshDebounce_Tick(object? sender, EventArgs e)
        {
            _rotacionThumbnailRefreshDebounce.Stop();
            if (!_pendingRotacionThumbnailRefresh || !IsLoaded || dgRotacionProductos == null)
                return;

            _pendingRotacionThumbnailRefresh = false;
            try
            {
                dgRotacionProductos.Items.Refresh();
            }
            catch (InvalidOperationException)
            {
                RequestRotacionThumbnailGridRefresh();
            }
        }

        /// <summary>
        /// No-sales counterpart of the rotation row hook. It starts thumbnail warming for each
        /// realized ProductoSinVentaRow.
        /// </summary>
        private void DgGraficosSinVentasProductos_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            if (e.Row?.Item is ProductoSinVentaRow row)
                _ = WarmGraficosSinVentasThumbnailAsync(row);
        }

        /// <summary>
        /// Same skip rules and Dispatcher hop as the rotation version, but it feeds the no-sales
        /// debounce.
        /// </summary>
        private async Task WarmGraficosSinVentasThumbnailAsync(ProductoSinVentaRow row)
        {
            if (row == null || !IsLoaded || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled ||
                ((string.IsNullOrWhiteSpace(row.ImagenUrl) && string.IsNullOrWhiteSpace(row.ImagenPath)) ||
                 ProductThumbnailConverter.IsCached(row.ImagenUrl, row.ImagenPath)))
            {
                return;
            }

            try
            {
                await ProductThumbnailConverter.ResolveAsync(row.ImagenUrl, row.ImagenPath).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(RequestGraficosSinVentasThumbnailGridRefresh, DispatcherPriority.Background);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restarts the no-sales debounce so that many completions produce one refresh.
        /// </summary>
        private void RequestGraficosSinVentasThumbnailGridRefresh()
        {
            if (!IsLoaded || dgGraficosSinVentasProductos == null)
                return;

            _pendingGraficosSinVentasThumbnailRefresh = true;
            _graficosSinVentasThumbnailRefreshDebounce.Stop();
            _graficosSinVentasThumbnailRefreshDebounce.Start();
        }

        /// <summary>
        /// One-shot tick. On InvalidOperationException it re-arms the debounce and tries again
        /// later.
        /// </summary>
        private void GraficosSinVentasThumbnailRefreshDebounce_Tick(object? sender, EventArgs e)
        {
            _graficosSinVentasThumbnailRefreshDebounce.Stop();
            if (!_pendingGraficosSinVentasThumbnailRefresh || !IsLoaded || dgGraficosSinVentasProductos == null)
                return;

            _pendingGraficosSinVentasThumbnailRefresh = false;
            try
            {
                dgGraficosSinVentasProductos.Items.Refresh();
            }
            catch (InvalidOperationException)
            {
                RequestGraficosSinVentasThumbnailGridRefresh();
            }
        }

        /// <summary>
        /// The three segment keys match rows with ordinal, case-sensitive equality. Any other
        /// filter value, including null, shows every row, and objects that are not rotation rows
        /// are excluded.
        /// </summary>
        private bool RotacionProductoFiltro(object obj)
        {
            if (obj is not ProductoRotacionRow row)
                return false;

            return RotacionSegmentoFiltro switch
            {
                "liquidarYa" => row.Segmento == "liquidarYa",
                "revisar" => row.Segmento == "revisar",
                "vigilar" => row.Segmento == "vigilar",
                _ => true
            };
        }

        /// <summary>
        /// Raises change notifications for the twelve segmentation strings that
        /// ActualizarSegmentacionRotacion assigns: four values for each of the three segments.
        /// </summary>
        private void NotificarBindingsRotacionSegmentacion()
        {
            OnProp(nameof(RotacionLiquidarCount)); OnProp(nameof(RotacionLiquidarInmovilizado)); OnProp(nameof(RotacionLiquidarMargen)); OnProp(nameof(RotacionLiquidarUnidades));
            OnProp(nameof(RotacionRevisarCount)); OnProp(nameof(RotacionRevisarInmovilizado)); OnProp(nameof(RotacionRevisarMargen)); OnProp(nameof(RotacionRevisarUnidades));
            OnProp(nameof(RotacionVigilarCount)); OnProp(nameof(RotacionVigilarInmovilizado)); OnProp(nameof(RotacionVigilarMargen)); OnProp(nameof(RotacionVigilarUnidades));
        }

        /// <summary>
        /// Raises notifications for the four trend deltas and their four brushes.
        /// </summary>
        private void NotificarBindingsRotacionTendencia()
        {
            OnProp(nameof(RotacionTendenciaProductosDelta));
            OnProp(nameof(RotacionTendenciaCostoDelta));
            OnProp(nameof(RotacionTendenciaVentaDelta));
            OnProp(nameof(RotacionTendenciaMargenDelta));
            OnProp(nameof(RotacionTendenciaProductosBrush));
            OnProp(nameof(RotacionTendenciaCostoBrush));
            OnProp(nameof(RotacionTendenciaVentaBrush));
            OnProp(nameof(RotacionTendenciaMargenBrush));
        }

        /// <summary>
        /// The es-AR culture is created on every call. Positive values get an explicit "+", while
        /// negative values carry their own "-". The sign comes from the unrounded value, so 0.04
        /// shows "+0,0%" and 0 shows "0,0%".
        /// </summary>
        private static string FormatDelta(decimal? delta, string sufijo)
        {
            if (!delta.HasValue)
                return "Sin comparación";
            return (delta.Value > 0 ? "+" : "") + delta.Value.ToString("N1", CultureInfo.CreateSpecificCulture("es-AR")) + sufijo;
        }

        /// <summary>
        /// An increase in any immobilized metric is painted with the danger brush and a decrease
        /// with the success brush. Zero or null uses the neutral brush.
        /// </summary>
        private static System.Windows.Media.Brush BrushPorDelta(decimal? delta)
        {
            if (!delta.HasValue || delta.Value == 0m)
                return ThemeBrush("AppNeutralBrush");
            return delta.Value > 0m
                ? ThemeBrush("AppDangerBrush")
                : ThemeBrush("AppSuccessForegroundBrush");
        }

    }
}
