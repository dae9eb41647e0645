/*
 * Handles the sales history screen's filter controls, quick date-range buttons, per-row
 * print-format combos and the detail and PDF buttons. Most handlers first check IsLoaded and the
 * shared _suspendHistorialFilters flag, so setting controls from code does not start filtering.
 * Text and combo filters clear the temporary sale filters and call ApplyHistorialFilters. Date
 * changes save the dates and start a new BuscarHistorialAsync query instead. Each row's format
 * combo stores its chosen tag on its VentaHistorialItem, and the PDF and detail buttons stay
 * disabled while their await runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Properties;
using sistemaStock.Services;
using MessageBox = System.Windows.MessageBox;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Módulo de informes operativos y financieros del negocio.
    /// </summary>
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        #region Historial
        /// <summary>
        /// Rebuilds the seller list from _historialPage.Sellers while keeping the current choice.
        /// For example, if "B" is selected and the new page lists only "A", the items become [first
        /// item, A, B] and "B" is selected again.
        /// </summary>
        private void ActualizarOpcionesVendedor()
        {
            if (cmbVendedorHistorial == null)
            {
                return;
            }

            var seleccionActual = (cmbVendedorHistorial.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // Only items after index 0 are removed, so the first entry is kept. It is the fallback
            // selection below.
            while (cmbVendedorHistorial.Items.Count > 1)
            {
                cmbVendedorHistorial.Items.RemoveAt(1);
            }

            IEnumerable<string> opciones = _historialPage?.Sellers ?? Array.Empty<string>();
            var opcionesConActual = opciones
                .Concat(!string.IsNullOrWhiteSpace(seleccionActual) && seleccionActual != "Todos" ? new[] { seleccionActual } : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x);

            foreach (var vendedor in opcionesConActual.ToList())
            {
                cmbVendedorHistorial.Items.Add(new ComboBoxItem { Content = vendedor });
            }

            // If the old choice is not found, selection falls back to item 0 instead of being left
            // empty.
            if (!string.IsNullOrWhiteSpace(seleccionActual))
            {
                cmbVendedorHistorial.SelectedItem = cmbVendedorHistorial.Items
                    .OfType<ComboBoxItem>()
                    .FirstOrDefault(x => string.Equals(x.Content?.ToString(), seleccionActual, StringComparison.OrdinalIgnoreCase))
                    ?? cmbVendedorHistorial.Items[0];
            }
            else
            {
                cmbVendedorHistorial.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// _historialDocumentReference is always cleared. The temporary sale, origin and remito
        /// filters and the forced-detail flag are cleared only when not suspended, so they survive
        /// control updates made while filters are suspended.
        /// </summary>
        private void LimpiarVentaFiltroTemporal()
        {
            _historialDocumentReference = null;
            if (_suspendHistorialFilters)
            {
                return;
            }

            _ventaIdFiltroTemporal = null;
            _ventaOrigenIdFiltroTemporal = null;
            _remitoOrigenIdFiltroTemporal = null;
            _abrirDetalleVentaForzado = false;
        }

        /// <summary>
        /// The IsLoaded check skips events raised while the control is still loading. Filter
        /// changes reapply filters through ApplyHistorialFilters without the new
        /// BuscarHistorialAsync query that date changes start.
        /// </summary>
        private void FiltroHistorialChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _suspendHistorialFilters)
            {
                return;
            }

            LimpiarVentaFiltroTemporal();
            ApplyHistorialFilters();
        }

        private void FiltroHistorialChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded || _suspendHistorialFilters)
            {
                return;
            }

            LimpiarVentaFiltroTemporal();
            ApplyHistorialFilters();
        }

        private void CmbVendedorHistorial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _suspendHistorialFilters)
            {
                return;
            }

            LimpiarVentaFiltroTemporal();
            ApplyHistorialFilters();
        }

        /// <summary>
        /// A date change is treated as a new query range rather than a local filter. The dates are
        /// saved and a search is started without awaiting it.
        /// </summary>
        private void DpHistorial_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _suspendHistorialFilters)
            {
                return;
            }

            PersistirFechasHistorial();
            _ = BuscarHistorialAsync(null, reason: nameof(DpHistorial_SelectedDateChanged));
        }

        /// <summary>
        /// Both pickers are set while suspended, so their two SelectedDateChanged events do not
        /// each start a search. Exactly one search runs afterwards. The finally block resets the
        /// flag even if setting a date throws.
        /// </summary>
        private async Task AplicarRangoHistorialAsync(DateTime desde, DateTime hasta)
        {
            if (!IsLoaded)
            {
                return;
            }

            _suspendHistorialFilters = true;
            try
            {
                // Only the Date part is kept, so any time of day in the arguments is dropped.
                dpHistorialDesde.SelectedDate = desde.Date;
                dpHistorialHasta.SelectedDate = hasta.Date;
            }
            finally
            {
                _suspendHistorialFilters = false;
            }

            LimpiarVentaFiltroTemporal();
            PersistirFechasHistorial();
            await BuscarHistorialAsync(null, reason: nameof(AplicarRangoHistorialAsync));
        }

        private async void BtnHistorialHoy_Click(object sender, RoutedEventArgs e)
        {
            var hoy = DateTime.Today;
            await AplicarRangoHistorialAsync(hoy, hoy);
        }

        private async void BtnHistorialAyer_Click(object sender, RoutedEventArgs e)
        {
            var ayer = DateTime.Today.AddDays(-1);
            await AplicarRangoHistorialAsync(ayer, ayer);
        }

        private async void BtnHistorialUltimaSemana_Click(object sender, RoutedEventArgs e)
        {
            var hoy = DateTime.Today;
            // The range includes both ends. From day 10 it covers day 3 through day 10, which is
            // eight calendar days.
            await AplicarRangoHistorialAsync(hoy.AddDays(-7), hoy);
        }

        private async void BtnHistorialUltimoMes_Click(object sender, RoutedEventArgs e)
        {
            var hoy = DateTime.Today;
            // AddMonths clamps to the last valid day. From the 31st, going back into a 30-day
            // month gives the 30th.
            await AplicarRangoHistorialAsync(hoy.AddMonths(-1), hoy);
        }

        private async void BtnHistorialUltimoAnio_Click(object sender, RoutedEventArgs e)
        {
            var hoy = DateTime.Today;
            // AddYears also clamps, so a leap day moves to the 28th in a non-leap year.
            await AplicarRangoHistorialAsync(hoy.AddYears(-1), hoy);
        }

        private async void BtnVerVenta_Click(object sender, RoutedEventArgs e)
        {
            // The scope records the clicked row as the document origin until the method ends,
            // including the await.
            using var documentOrigin = DocumentOriginScope.Use((sender as FrameworkElement)?.DataContext);

            if ((sender as Button)?.DataContext is VentaHistorialItem item)
            {
                await ShowVentaPdfAsync(
                    item.VentaId,
                    PdfHelper.TicketFormato.A4,
                    soloCopia: true,
                    numeroInterno: item.NumeroInterno,
                    fechaVentaOverride: item.FechaOrden);
            }
        }

        /// <summary>
        /// The invoice-type combo and its label are shown only when "Fiscal" is selected, compared
        /// case-insensitively. Leaving Fiscal resets the invoice type to index 0 so a hidden value
        /// cannot keep filtering.
        /// </summary>
        private void CmbFiscal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || cmbTipoFactura == null || lblFactura == null)
            {
                return;
            }

            var estado = (sender as ComboBox)?.SelectedItem as ComboBoxItem;
            var esFiscal = string.Equals(estado?.Content?.ToString(), "Fiscal", StringComparison.OrdinalIgnoreCase);

            cmbTipoFactura.Visibility = esFiscal ? Visibility.Visible : Visibility.Collapsed;
            lblFactura.Visibility = esFiscal ? Visibility.Visible : Visibility.Collapsed;

            if (!esFiscal && cmbTipoFactura.SelectedIndex != 0)
            {
                cmbTipoFactura.SelectedIndex = 0;
            }

            LimpiarVentaFiltroTemporal();
            ApplyHistorialFilters();
        }
        private void TxtCliente_SelectionChanged(object? sender, EventArgs e)
        {
            if (!IsLoaded || _suspendHistorialFilters)
            {
                return;
            }

            LimpiarVentaFiltroTemporal();
            ApplyHistorialFilters();
        }
        /// <summary>
        /// Moves the selection cyclically. With 3 items, forward from index 2 goes to 0. Backward
        /// from 0, or from -1 when nothing is selected, goes to index 2. Forward from -1 gives
        /// (-1+1)%3 = 0.
        /// </summary>
        private static void MoverSeleccionLista(ListBox listBox, int direction)
        {
            if (listBox.Items.Count == 0)
            {
                return;
            }

            var currentIndex = listBox.SelectedIndex;
            var newIndex = direction > 0
                ? (currentIndex + 1) % listBox.Items.Count
                : currentIndex <= 0 ? listBox.Items.Count - 1 : currentIndex - 1;

            listBox.SelectedIndex = newIndex;
            listBox.ScrollIntoView(listBox.SelectedItem);
        }

        /// <summary>
        /// Returns the data item of the ListBoxItem that contains the clicked element. It returns
        /// null when the click was not inside an item, such as empty list space, or when the source
        /// is not a DependencyObject.
        /// </summary>
        private static object? GetClickedListItem(ListBox listBox, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return null;
            }

            var container = ItemsControl.ContainerFromElement(listBox, source) as ListBoxItem;
            return container?.DataContext;
        }

        /// <summary>
        /// Every filter goes back to its empty text or first option. The invoice-type controls are
        /// hidden directly to match the non-fiscal state. The given dates are assigned as they are.
        /// </summary>
        private void RestablecerFiltrosHistorial(DateTime desde, DateTime hasta)
        {
            dpHistorialDesde.SelectedDate = desde;
            dpHistorialHasta.SelectedDate = hasta;
            txtBuscarNumero.Text = string.Empty;
            txtCliente.Clear();
            txtMontoMin.Text = string.Empty;
            txtMontoMax.Text = string.Empty;
            cmbMoneda.SelectedIndex = 0;
            cmbMetodoPagoHistorial.SelectedIndex = 0;
            cmbVendedorHistorial.SelectedIndex = 0;
            cmbFiscal.SelectedIndex = 0;
            cmbTipoFactura.SelectedIndex = 0;
            cmbTipoFactura.Visibility = Visibility.Collapsed;
            lblFactura.Visibility = Visibility.Collapsed;
            SincronizarFiltroComprobantesConProblema(false);
        }

        /// <summary>
        /// Temporary filters are cleared before the reset, and the default dates are saved before
        /// the fresh search is started.
        /// </summary>
        private void BtnLimpiarFiltros_Click(object sender, RoutedEventArgs e)
        {
            LimpiarVentaFiltroTemporal();
            RestablecerFiltrosHistorial(HistorialDesdeDefault, HistorialHastaDefault);
            PersistirFechasHistorial();
            _ = BuscarHistorialAsync(null, reason: nameof(BtnLimpiarFiltros_Click));
        }

        private void BtnToggleFiltros_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            wrpFiltros.Visibility = wrpFiltros.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// The count comes from CommercialCount and the amount from Amount, both 0 when no page is
        /// loaded.
        /// </summary>
        private void ActualizarTotales()
        {
            var cantidad = _historialPage?.CommercialCount ?? 0;
            var monto = _historialPage?.Amount ?? 0m;

            txtCantidadVentas.Text = cantidad.ToString();
            // An incomplete amount shows a message instead of a partial total, so a misleading
            // figure is never displayed.
            if (_historialPage?.AmountIncomplete == true)
            {
                txtTotalVentas.Text = "Incompleto: hay comprobantes USD sin cotización histórica";
                return;
            }

            // A USD filter shows a plain number followed by "USD". Any other currency is formatted
            // as currency with es-AR culture.
            txtTotalVentas.Text = _historialQuery?.Filter.Moneda == "USD"
                ? $"{CurrencyFormatter.FormatNumber(monto)} USD"
                : monto.ToCurrencyClean(new CultureInfo("es-AR"));
        }

        #endregion

        #region Combo Formato handlers

        /// <summary>
        /// Maps the selected item's Tag to a format. "58" gives T58 and "A4" gives A4. Anything
        /// else, including "80", null or no selection, gives T80.
        /// </summary>
        private PdfHelper.TicketFormato ParseFormato(ComboBox cb)
        {
            var item = cb.SelectedItem as ComboBoxItem;
            var tagStr = item?.Tag?.ToString();
            return tagStr == "58" ? PdfHelper.TicketFormato.T58
                 : tagStr == "A4" ? PdfHelper.TicketFormato.A4
                 : PdfHelper.TicketFormato.T80;
        }

        /// <summary>
        /// A button inside a DataGrid row uses that row's combo named cmbFormato. Outside a row,
        /// the nearest ancestor ComboBox is used. If neither is found, the result is T80.
        /// </summary>
        private PdfHelper.TicketFormato ObtenerFormatoDesdeContexto(DependencyObject origin)
        {
            ComboBox? combo = null;

            var row = VisualTreeHelpers.FindAncestor<DataGridRow>(origin);
            if (row != null)
            {
                combo = VisualTreeHelpers.FindDescendant<ComboBox>(
                    row,
                    cb => string.Equals(cb.Name, "cmbFormato", StringComparison.Ordinal));
            }

            combo ??= VisualTreeHelpers.FindAncestor<ComboBox>(origin);

            return combo != null
                ? ParseFormato(combo)
                : PdfHelper.TicketFormato.T80;
        }

        /// <summary>
        /// Reads the format from the file name suffix. "x-58mm.pdf" gives "58", "x-80mm.pdf" gives
        /// "80", any other name gives "A4", and a blank path gives null.
        /// </summary>
        private static string? InferirFormatoDesdeRuta(string? ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta))
            {
                return null;
            }

            var archivo = System.IO.Path.GetFileNameWithoutExtension(ruta);
            if (archivo.EndsWith("-58mm", StringComparison.OrdinalIgnoreCase))
            {
                return "58";
            }

            if (archivo.EndsWith("-80mm", StringComparison.OrdinalIgnoreCase))
            {
                return "80";
            }

            return "A4";
        }

        /// <summary>
        /// Adds or removes the A4 option based on the row's document kind, then selects a preferred
        /// format. It does nothing unless the combo's DataContext is a VentaHistorialItem.
        /// </summary>
        private static void AjustarOpcionesFormato(ComboBox? cb)
        {
            if (cb?.DataContext is not VentaHistorialItem ctx)
            {
                return;
            }

            var esNota = ctx.EsNota;
            var esPres = ctx.EsPresupuesto;
            // For notes, fiscal status comes from NotaEsFiscal. For other documents it depends on
            // whether a CAE value is present.
            var esVenta = esNota ? ctx.NotaEsFiscal : ctx.Cae.HasValue;
            var esNoFiscal = esNota
                ? !ctx.NotaEsFiscal
                : ctx.EsRemito || esPres || string.Equals(ctx.Tipo, "NO FISCAL", StringComparison.OrdinalIgnoreCase);

            var itemA4 = cb.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(it => string.Equals(it.Tag?.ToString(), "A4", StringComparison.OrdinalIgnoreCase));

            // A4 is removed only for a document that is not a note, has no CAE, and is not a
            // remito, a presupuesto or of type "NO FISCAL". The null check keeps A4 from being
            // added twice.
            if (esNota || esVenta || esNoFiscal || esPres)
            {
                if (itemA4 == null)
                {
                    cb.Items.Add(new ComboBoxItem { Content = "A4", Tag = "A4" });
                }
            }
            else if (itemA4 != null)
            {
                cb.Items.Remove(itemA4);
            }

            // The row's stored choice wins. Otherwise the default comes from the PaperWidth
            // setting, then from "80", then from whatever item comes first.
            var preferredTag = ctx.FormatoVistaSeleccionado
                ?? ObtenerFormatoPredeterminadoDesdeAncho(Settings.Default.PaperWidth);

            var preferredItem = cb.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(it => string.Equals(it.Tag?.ToString(), preferredTag, StringComparison.OrdinalIgnoreCase))
                ?? cb.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(it => string.Equals(it.Tag?.ToString(), "80", StringComparison.OrdinalIgnoreCase))
                ?? cb.Items.OfType<ComboBoxItem>().FirstOrDefault();

            if (preferredItem != null)
            {
                cb.SelectedItem = preferredItem;
            }
        }

        /// <summary>
        /// Width 200 or more gives "A4", and 1 to 60 gives "58". Zero, negative widths and 61 to
        /// 199 give "80". For example, 58 gives "58" and 80 gives "80".
        /// </summary>
        private static string ObtenerFormatoPredeterminadoDesdeAncho(int paperWidth)
        {
            if (paperWidth >= 200)
            {
                return "A4";
            }

            if (paperWidth > 0 && paperWidth <= 60)
            {
                return "58";
            }

            return "80";
        }

        /// <summary>
        /// Only the three known tags are stored. Clearing the selection, such as the -1 reset in
        /// Combo_Print_Click, leaves the stored value unchanged.
        /// </summary>
        private void CmbFormato_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo &&
                combo.DataContext is VentaHistorialItem ctx &&
                combo.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag &&
                (tag == "58" || tag == "80" || tag == "A4"))
            {
                ctx.FormatoVistaSeleccionado = tag;
            }
        }

        private void CmbFormato_Loaded(object sender, RoutedEventArgs e)
        {
            AjustarOpcionesFormato(sender as ComboBox);
        }

        /// <summary>
        /// Runs again when the combo gets a new data item, so a reused combo shows the options and
        /// selection for its current row.
        /// </summary>
        private void CmbFormato_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            AjustarOpcionesFormato(sender as ComboBox);
        }

        /// <summary>
        /// Opens the PDF of the grid's selected row in the chosen format. Unlike ParseFormato, an
        /// unknown tag here gives A4.
        /// </summary>
        private async void Combo_Print_Click(object sender, SelectionChangedEventArgs e)
        {
            using var documentOrigin = DocumentOriginScope.Use(dgHistorialVentas.SelectedItem);

            if ((sender as ComboBox)?.SelectedItem is not ComboBoxItem cbi)
            {
                return;
            }

            if (dgHistorialVentas.SelectedItem is not VentaHistorialItem sel)
            {
                return;
            }

            var fmt = (cbi.Tag?.ToString()) switch
            {
                "58" => PdfHelper.TicketFormato.T58,
                "80" => PdfHelper.TicketFormato.T80,
                _ => PdfHelper.TicketFormato.A4
            };

            await ShowVentaPdfAsync(
                sel.VentaId,
                fmt,
                soloCopia: true,
                numeroInterno: sel.NumeroInterno,
                fechaVentaOverride: sel.FechaOrden);

            if (sender is ComboBox combo)
            {
                // Resetting to -1 lets the same format be picked again. The SelectionChanged event
                // raised by this reset exits early because nothing is selected.
                combo.SelectedIndex = -1;
            }
        }

        #endregion

        /// <summary>
        /// The remito flag is checked before the note flag, so an item with both flags goes to the
        /// remito handler.
        /// </summary>
        internal static Task DispatchHistoryCardDetailsAsync(
            VentaHistorialItem item,
            Func<VentaHistorialItem, Task> sale,
            Func<VentaHistorialItem, Task> note,
            Func<VentaHistorialItem, Task> remito) =>
            item.EsRemito ? remito(item)
            : item.EsNota ? note(item)
            : sale(item);

        /// <summary>
        /// A value that is not a VentaHistorialItem gives a completed task, so callers can always
        /// await the result.
        /// </summary>
        private Task ShowHistoryCardDetailsAsync(object? value) =>
            value is VentaHistorialItem item
                ? DispatchHistoryCardDetailsAsync(
                    item,
                    row => MostrarVentaDetalleAsync(row),
                    row => MostrarNotaDetalleAsync(row),
                    MostrarRemitoDetalleAsync)
                : Task.CompletedTask;

        private async void BtnVerHistorial_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not VentaHistorialItem it)
            {
                return;
            }

            // Remitos skip the timing log and the busy-button state used for sales.
            if (it.EsRemito)
            {
                await MostrarRemitoDetalleAsync(it);
                return;
            }

            var sw = Stopwatch.StartNew();
            LogHistorialTiming("HistorialVerDetalleTrace", "Click en ver detalle de venta.", sw, it, "VentaDetalle");

            var originalContent = btn.Content;
            btn.IsEnabled = false;
            // The loading icon replaces the button content and the button is disabled, which
            // blocks repeated clicks while the detail loads. The finally block restores both even
            // if loading fails.
            btn.Content = new PackIcon { Kind = PackIconKind.Loading, Width = 16, Height = 16 };

            try
            {
                await MostrarVentaDetalleAsync(it, sw);
            }
            finally
            {
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }
        private async void BtnAbrirVentaPdf_Click(object sender, RoutedEventArgs e)
        {
            using var documentOrigin = DocumentOriginScope.Use((sender as FrameworkElement)?.DataContext);

            if (sender is not Button btn || btn.DataContext is not VentaHistorialItem it)
            {
                return;
            }

            if (it.EsRemito)
            {
                // Remitos bypass the sale PDF path and go through the remito path, which opens the
                // PDF without printing it.
                await GenerarYSalirRemitoPdfAsync(btn, it, imprimir: false);
                return;
            }

            // The format is read from the row's combo before the button content is replaced.
            var formato = ObtenerFormatoDesdeContexto(btn);
            var sw = Stopwatch.StartNew();
            LogHistorialTiming("HistorialAbrirVentaPdfTrace", "Click en abrir PDF de venta.", sw, it, "VentaPdf", formato);
            var originalContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new PackIcon { Kind = PackIconKind.Loading, Width = 16, Height = 16 };
            // The wait cursor covers the whole application until the finally block clears it,
            // including when ShowVentaPdfAsync throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await ShowVentaPdfAsync(
                    it.VentaId,
                    formato,
                    soloCopia: true,
                    numeroInterno: it.NumeroInterno,
                    fechaVentaOverride: it.FechaOrden,
                    traceItem: it,
                    traceStopwatch: sw);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }

    }
}
