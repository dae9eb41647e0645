/*
 * Drives the stock-rotation report in the Informes control. Users filter it by segment from
 * buttons or a combo box, pick quick date ranges that regenerate it, and export the loaded rows to
 * Excel or PDF. Each segment change resets paging to page 1, refreshes the grouped view, then
 * raises change notifications so bindings reread the filter, its label and the view source. Export
 * works from `_productosRotacionData` and from the last consulted period and threshold, and it
 * refuses to run while no rows are loaded. Chart status and generate/export flags are exposed from
 * the chart state fields.
 */
using Microsoft.Win32;
using SkiaSharp;
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Ventanas;

public partial class Informes : System.Windows.Controls.UserControl, INotifyPropertyChanged
{
    private void BtnRotacionSegmento_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        var segmento = btn.Tag as string ?? "todos";
        RotacionSegmentoFiltro = RotacionSegmentoFiltro == segmento ? "todos" : segmento;
        _rotacionCurrentPage = 1;
        // Setting the combo box raises its SelectionChanged. That handler exits at once because
        // the filter already equals the new value, so the view is refreshed only once.
        if (cmbRotacionSegmento != null)
            cmbRotacionSegmento.SelectedValue = RotacionSegmentoFiltro;
        RefrescarVistaAgrupadaRotacion();
        OnProp(nameof(RotacionSegmentoFiltro));
        OnProp(nameof(RotacionSegmentoFiltroLabel));
        OnProp(nameof(RotacionProductosViewSource));
    }

    private void CmbRotacionSegmento_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores non-string selections, and ignores cases where the selection already matches the
        // filter, such as when the button handler has just synced the combo.
        if (cmbRotacionSegmento?.SelectedValue is not string segmento) return;
        if (RotacionSegmentoFiltro == segmento) return;
        RotacionSegmentoFiltro = segmento;
        _rotacionCurrentPage = 1;
        RefrescarVistaAgrupadaRotacion();
        OnProp(nameof(RotacionSegmentoFiltro));
        OnProp(nameof(RotacionSegmentoFiltroLabel));
        OnProp(nameof(RotacionProductosViewSource));
    }

    /// <summary>
    /// Writes the range into both pickers as date-only values, then awaits regeneration, so the
    /// pickers show the range a quick button chose.
    /// </summary>
    private async Task AplicarRangoRotacionAsync(DateTime desde, DateTime hasta)
    {
        dpRotDesde.SelectedDate = desde.Date;
        dpRotHasta.SelectedDate = hasta.Date;
        await GenerarInformeRotacionAsync();
    }

    private async void BtnRotacion30D_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Subtracting 29 days and including today gives 30 calendar days: with today the 30th, the
        // range starts on the 1st. The 60, 90 and 180 day buttons follow the same n-1 pattern.
        var hoy = DateTime.Today;
        await AplicarRangoRotacionAsync(hoy.AddDays(-29), hoy);
    }

    private async void BtnRotacion60D_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoRotacionAsync(hoy.AddDays(-59), hoy);
    }

    private async void BtnRotacion90D_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoRotacionAsync(hoy.AddDays(-89), hoy);
    }

    private async void BtnRotacion180D_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        await AplicarRangoRotacionAsync(hoy.AddDays(-179), hoy);
    }

    private void BtnExportarRotacion_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no generated rows there is nothing to write, so the user is told to generate the
        // report first.
        if (_productosRotacionData.Count == 0)
        {
            Helpers.CustomMessageBox.Show(
                "Generá el informe de rotación antes de exportarlo.",
                "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Owner falls back to the application's main window when this control is not hosted in a
        // window.
        var exportDialog = new sistemaStock.Ventanas.Exportacion.ExportDialog(null, false, false, false, false)
        {
            Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
            Title = "Exportar rotación"
        };
        if (exportDialog.ShowDialog() != true) return;

        // The format choice sets the extension, the file filter and the default name, which is
        // stamped with today's date as dd-MM-yyyy.
        var ext = exportDialog.ExportarAExcel ? "xlsx" : "pdf";
        var saveFileDialog = Helpers.ExportPathHelper.CreateSaveDialog(
            "Guardar informe de rotación",
            exportDialog.ExportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
            ext,
            $"InformeRotacion_{DateTime.Now:dd-MM-yyyy}.{ext}",
            Environment.SpecialFolder.MyDocuments);

        if (saveFileDialog.ShowDialog() != true) return;

        // The validated path replaces the raw dialog file name. On failure, the helper supplies
        // the message shown to the user.
        if (!Helpers.ExportPathHelper.TryValidatePath(saveFileDialog.FileName, out var path, out var err))
        {
            Helpers.CustomMessageBox.Show(
                err,
                "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (exportDialog.ExportarAExcel)
            ExportarRotacionExcelCore(path);
        else
            ExportarRotacionPdfCore(path, exportDialog.PdfEnVertical);
    }

    /// <summary>
    /// Writes a 13-column sheet with headers in row 1 (A to M, bold on light gray) and one row per
    /// item from row 2. Any exception is caught and shown, and the open-file offer happens only
    /// after a successful save.
    /// </summary>
    private void ExportarRotacionExcelCore(string path)
    {
        try
        {
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var sheet = workbook.Worksheets.Add("Rotación");
            sheet.Cell(1, 1).Value = "Producto";
            sheet.Cell(1, 2).Value = "Código de barras";
            sheet.Cell(1, 3).Value = "Marca";
            sheet.Cell(1, 4).Value = "Categoría";
            sheet.Cell(1, 5).Value = "Stock";
            sheet.Cell(1, 6).Value = "Vendidos";
            sheet.Cell(1, 7).Value = "Última venta";
            sheet.Cell(1, 8).Value = "Días sin vender";
            sheet.Cell(1, 9).Value = "Valor inmovilizado costo";
            sheet.Cell(1, 10).Value = "Valor inmovilizado venta";
            sheet.Cell(1, 11).Value = "Margen unitario";
            sheet.Cell(1, 12).Value = "Margen inmovilizado";
            sheet.Cell(1, 13).Value = "Sugerencia";
            sheet.Range("A1:M1").Style.Font.Bold = true;
            sheet.Range("A1:M1").Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;

            int r = 2;
            foreach (var item in _productosRotacionData)
            {
                sheet.Cell(r, 1).Value = item.Articulo;
                sheet.Cell(r, 2).Value = item.CodigoBarra;
                sheet.Cell(r, 3).Value = item.Marca;
                sheet.Cell(r, 4).Value = item.Categoria;
                // SetValue keeps stock, quantities and money as typed cell values, not text, so
                // they can be summed in Excel.
                sheet.Cell(r, 5).SetValue(item.Stock);
                sheet.Cell(r, 6).SetValue(item.UnidadesVendidas);
                sheet.Cell(r, 7).Value = item.UltimaVentaDisplay;
                // A null value means the product was never sold, so the cell gets "Nunca".
                // Otherwise the number is written as invariant-culture text, which makes this
                // column a mix of text cells.
                sheet.Cell(r, 8).Value = item.DiasSinVender.HasValue
                    ? item.DiasSinVender.Value.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
                    : "Nunca";
                sheet.Cell(r, 9).SetValue(item.ValorInmovilizadoCosto);
                sheet.Cell(r, 10).SetValue(item.ValorInmovilizadoVenta);
                sheet.Cell(r, 11).SetValue(item.MargenUnitario);
                sheet.Cell(r, 12).SetValue(item.MargenInmovilizado);
                sheet.Cell(r, 13).Value = item.Sugerencia;
                r++;
            }
            // Autofit runs after every row is written, so column widths cover all the data, not
            // just the headers.
            sheet.Columns().AdjustToContents();
            workbook.SaveAs(path);
            OfferOpenFile(path);
        }
        catch (Exception ex)
        {
            Helpers.CustomMessageBox.Show(
                "Error al exportar rotación a Excel: " + ex.Message,
                "Exportación",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ExportarRotacionPdfCore(string path, bool vertical)
    {
        try
        {
            // Each PDF row merges the article, brand and both attribute values into one product
            // label and keeps the by-weight flag, which drives the stock KPIs below.
            var filas = _productosRotacionData.Select(item => new Helpers.InformeRotacionPdfFila(
                    FormatearProductoConVariantes(item.Articulo, item.Marca, item.Atributo1Valor, item.Atributo2Valor),
                    item.Stock,
                    item.VentaPorPeso,
                    item.UnidadesVendidas,
                    item.UltimaVentaDisplay,
                    item.DiasSinVender,
                    item.ValorInmovilizadoVenta,
                    item.MargenInmovilizado,
                    item.Sugerencia))
                .ToList();

            var filtros = new List<Helpers.InformePdfFiltro>
            {
                new("Período", _rotacionConsultadaDesde.HasValue && _rotacionConsultadaHasta.HasValue
                    ? $"{_rotacionConsultadaDesde:dd/MM/yyyy} - {_rotacionConsultadaHasta:dd/MM/yyyy}"
                    : "Período consultado"),
                new("Ventas máx.", $"Hasta {_rotacionConsultadaUmbral} por producto en el período")
            };

            // Monetary KPIs pass through FormatearKpiMonetarioPdf, and stock KPIs are inserted
            // afterwards from index 1.
            var kpis = new List<Helpers.InformePdfKpi>
            {
                new("Productos lentos", RotacionKpiProductos, "Con stock y ventas bajo el umbral"),
                new("Valor inmovilizado a costo", FormatearKpiMonetarioPdf(RotacionKpiCosto)),
                new("Valor inmovilizado a venta", FormatearKpiMonetarioPdf(RotacionKpiVenta)),
                new("Margen inmovilizado", FormatearKpiMonetarioPdf(RotacionKpiMargen)),
                new("Peso en el catálogo", RotacionKpiPorcentaje)
            };

            // Kilograms and units can't be added together. When both kinds are present, two
            // separate sums go in at positions 1 and 2, right after "Productos lentos". Otherwise
            // a single KPI reuses RotacionKpiUnidades, labelled in kg only if every row is by
            // weight, and labelled as units when there are no rows.
            var hayPeso = filas.Any(f => f.VentaPorPeso);
            var hayUnidad = filas.Any(f => !f.VentaPorPeso);
            if (hayPeso && hayUnidad)
            {
                kpis.Insert(1, new Helpers.InformePdfKpi(
                    "Stock detenido (unid.)",
                    Helpers.InformesExportPdfService.FormatearCantidad(
                        filas.Where(f => !f.VentaPorPeso).Sum(f => f.Stock))));
                kpis.Insert(2, new Helpers.InformePdfKpi(
                    "Stock detenido (kg)",
                    Helpers.InformesExportPdfService.FormatearCantidad(
                        filas.Where(f => f.VentaPorPeso).Sum(f => f.Stock))));
            }
            else
            {
                kpis.Insert(1, new Helpers.InformePdfKpi(
                    hayPeso ? "Stock detenido (kg)" : "Unidades paradas",
                    RotacionKpiUnidades));
            }

            // The numeric warning goes into the PDF only while its on-screen element is visible.
            var advertencia = RotacionNumericWarning?.Visibility == Visibility.Visible
                ? RotacionNumericWarningText?.Text
                : null;

            Helpers.InformesExportPdfService.GenerarRotacionPdf(
                path,
                filas,
                filtros,
                kpis,
                advertencia,
                DateTime.Now,
                vertical);
            OfferOpenFile(path);
        }
        catch (Exception ex)
        {
            Helpers.CustomMessageBox.Show(
                "Error al exportar rotación a PDF: " + ex.Message,
                "Exportación",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static string FormatearKpiMonetarioPdf(string valor)
    {
        // Reads the displayed KPI string as currency in CulturaArs and reformats it for the PDF.
        // Text that does not parse is returned unchanged.
        if (!decimal.TryParse(valor, global::System.Globalization.NumberStyles.Currency, CulturaArs, out var d))
            return valor;
        return Helpers.ReportPdfDesign.FormatMoney(d);
    }

    public string ChartsStatus
    {
        get => _chartsStatus;
        // The setter raises a change notification so bound status text updates.
        private set { _chartsStatus = value; OnProp(nameof(ChartsStatus)); }
    }

    public bool CanGenerateCharts => !_generatingCharts;
    /// <summary>
    /// Export is enabled only when charts are not generating, the charts are current, and no export
    /// is in progress, meaning its cancellation source is null.
    /// </summary>
    public bool CanExportCharts => !_generatingCharts && _chartsCurrent && _chartsExportCts == null;
}
