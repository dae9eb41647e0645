/*
 * Builds the informative IVA summary for the sales report, drives the quick date-range buttons for
 * the sales charts and the product report, and shows a short-lived snackbar message. Each range
 * button first writes its bounds into a pair of date pickers and then awaits the matching report
 * routine, so that routine sees the new dates. The IVA summary is worked out only under the
 * Uruguay business region, and its result is stored in three properties: rows, coverage text and a
 * visibility flag. Each snackbar message restarts one shared hide timer, whose tick collapses the
 * message.
 */
using System.Collections.Generic;
using System.Linq;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using sistemaStock.Services;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using LiveCharts;
using LiveCharts.Wpf;

namespace sistemaStock.Ventanas;

public partial class Informes : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Sales with an Importe of zero or less are dropped before summing. When the region is not
    /// Uruguay, or no positive line remains, the section is reset instead of computed.
    /// </summary>
    private void AplicarIvaGestionInformativo(IReadOnlyList<VentaItem> ventas)
    {
        if (!BusinessRegion.IsUruguay)
        {
            LimpiarIvaGestionInformativo();
            return;
        }

        var lineas = ventas
            .Where(v => v.Importe > 0)
            .Select(v => new IvaGestionSummaryHelper.LineaInput(v.Importe, v.IvaGestionPorcentaje))
            .ToList();

        if (lineas.Count == 0)
        {
            LimpiarIvaGestionInformativo();
            return;
        }

        IvaGestionSummaryHelper.Resumen resumen;
        try
        {
            resumen = IvaGestionSummaryHelper.Calcular(lineas, 0m, 0m);
        }
        catch (ArgumentException)
        {
            // Calcular throwing ArgumentException is reported as an incompatible IVA
            // classification. The rows are emptied but the section stays visible, so the user sees
            // the explanation instead of a silently hidden block.
            IvaGestionInformativoFilas = Array.Empty<IvaGestionSummaryHelper.FilaInformativa>();
            IvaGestionInformativoCobertura = "No calculable: hay artículos con una clasificación de IVA incompatible; revisá su configuración.";
            MostrarIvaGestionInformativo = true;
            return;
        }

        IvaGestionInformativoFilas = IvaGestionSummaryHelper.DescribirGrupos(resumen);
        IvaGestionInformativoCobertura = IvaGestionSummaryHelper.DescribirCobertura(resumen);
        // Rows and coverage text are always assigned here, but the section is shown only when the
        // summary has data or only partial coverage.
        MostrarIvaGestionInformativo = resumen.TieneDatos || resumen.CoberturaParcial;
    }

    /// <summary>
    /// Puts the three properties back into the empty, hidden state.
    /// </summary>
    private void LimpiarIvaGestionInformativo()
    {
        IvaGestionInformativoFilas = Array.Empty<IvaGestionSummaryHelper.FilaInformativa>();
        IvaGestionInformativoCobertura = null;
        MostrarIvaGestionInformativo = false;
    }

    /// <summary>
    /// Only the date part of each bound reaches the pickers. Awaiting the regeneration keeps the
    /// report from running before both pickers hold the new range.
    /// </summary>
    private async Task AplicarRangoGraficosAsync(DateTime desde, DateTime hasta)
    {
        dpDesde.SelectedDate = desde.Date;
        dpHasta.SelectedDate = hasta.Date;
        await GenerarInformeVentasAsync();
    }

    private async void BtnGraficoMes_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoGraficosAsync(new DateTime(hoy.Year, hoy.Month, 1), hoy);
    }

    private async void BtnGraficoMesAnt_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        var mesAnt = hoy.AddMonths(-1);
        // AddMonths(-1) also crosses year boundaries, so from any January day this gives all of
        // the previous December. DaysInMonth supplies the last day, for example 28 or 29 for
        // February depending on the year.
        await AplicarRangoGraficosAsync(new DateTime(mesAnt.Year, mesAnt.Month, 1),
                          new DateTime(mesAnt.Year, mesAnt.Month, DateTime.DaysInMonth(mesAnt.Year, mesAnt.Month)));
    }

    private async void BtnGraficoAnio_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoGraficosAsync(new DateTime(hoy.Year, 1, 1), hoy);
    }

    private async void BtnGraficoHoy_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoGraficosAsync(hoy, hoy);
    }

    private async void BtnGraficoAyer_Click(object sender, RoutedEventArgs e)
    {
        var ayer = DateTime.Today.AddDays(-1);
        await AplicarRangoGraficosAsync(ayer, ayer);
    }

    private async void BtnGrafico7D_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        // The start is seven days before today and today is the end, so the pickers span eight
        // calendar dates.
        await AplicarRangoGraficosAsync(hoy.AddDays(-7), hoy);
    }

    private async void BtnGrafico14D_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoGraficosAsync(hoy.AddDays(-14), hoy);
    }

    /// <summary>
    /// The product-filter buttons mirror the chart buttons, but they write dpProdDesde and
    /// dpProdHasta and run the product search instead of the sales report.
    /// </summary>
    private async void BtnFiltroMes_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        dpProdDesde.SelectedDate = new DateTime(hoy.Year, hoy.Month, 1);
        dpProdHasta.SelectedDate = hoy;
        await BuscarReporteProductoAsync();
    }

    private async void BtnFiltroMesAnt_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        var mesAnt = hoy.AddMonths(-1);
        dpProdDesde.SelectedDate = new DateTime(mesAnt.Year, mesAnt.Month, 1);
        dpProdHasta.SelectedDate = new DateTime(mesAnt.Year, mesAnt.Month, DateTime.DaysInMonth(mesAnt.Year, mesAnt.Month));
        await BuscarReporteProductoAsync();
    }

    private async void BtnFiltroAnio_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        dpProdDesde.SelectedDate = new DateTime(hoy.Year, 1, 1);
        dpProdHasta.SelectedDate = hoy;
        await BuscarReporteProductoAsync();
    }

    private async void BtnFiltroHoy_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        dpProdDesde.SelectedDate = hoy;
        dpProdHasta.SelectedDate = hoy;
        await BuscarReporteProductoAsync();
    }

    private async void BtnFiltroAyer_Click(object sender, RoutedEventArgs e)
    {
        var ayer = DateTime.Today.AddDays(-1);
        dpProdDesde.SelectedDate = ayer;
        dpProdHasta.SelectedDate = ayer;
        await BuscarReporteProductoAsync();
    }

    private async void BtnFiltro7D_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        dpProdDesde.SelectedDate = hoy.AddDays(-7);
        dpProdHasta.SelectedDate = hoy;
        await BuscarReporteProductoAsync();
    }

    private async void BtnFiltro14D_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        dpProdDesde.SelectedDate = hoy.AddDays(-14);
        dpProdHasta.SelectedDate = hoy;
        await BuscarReporteProductoAsync();
    }

    /// <summary>
    /// Blank or whitespace text shows nothing. When called off the UI thread, the display is queued
    /// with BeginInvoke, so this method returns before the snackbar changes.
    /// </summary>
    private void MostrarSnackbar(string texto, PackIconKind icono = PackIconKind.CheckCircleOutline)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return;

        if (Dispatcher.CheckAccess())
        {
            MostrarSnackbarCore();
            return;
        }

        Dispatcher.BeginInvoke(new Action(MostrarSnackbarCore));

        void MostrarSnackbarCore()
        {
            // Stopping before restarting gives each new message a full display period instead of
            // the time left over from the previous one.
            _snackbarHideTimer.Stop();
            // If the host is missing, the method returns with the timer already stopped, so no
            // hide is left pending.
            if (SnackbarHost == null)
                return;

            SnackbarText.Text = texto.Trim();
            SnackbarIcon.Kind = icono;
            SnackbarHost.Visibility = Visibility.Visible;
            _snackbarHideTimer.Start();
        }
    }

    private void SnackbarHideTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping on the first tick makes the timer one-shot; only the next MostrarSnackbar call
        // starts it again.
        _snackbarHideTimer.Stop();
        if (SnackbarHost == null)
            return;

        SnackbarHost.Visibility = Visibility.Collapsed;
    }
}
