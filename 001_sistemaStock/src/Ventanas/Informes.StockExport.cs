/*
 * Handles exporting the stock report and fills the panels and charts that show it on screen. The
 * export handler works from the last generated summary. When the on-screen list of products priced
 * below cost is a truncated ranking, it lets the user pick between the shown rows and all of them.
 * Choosing all triggers a fresh database read, whose list replaces the screen list in a shallow
 * copy before the PDF or Excel writer runs. Sums go through a helper that catches decimal overflow
 * and flags the result as partial instead of throwing. The chart method keeps the first eight
 * groups and folds the rest into "Otras", then raises property-change notifications so the bound
 * charts refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ClosedXML.Excel;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Extensions.Logging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using sistemaStock;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas.Exportacion;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Export del informe de stock: si la pantalla lista solo una parte de los productos
        /// bajo costo, el diálogo ofrece exportar esos o todos; después genera PDF o Excel
        /// según la elección del diálogo.
        /// </summary>
        private async void BtnExportarInformeStock_Click(object sender, RoutedEventArgs e)
        {
            // Export uses the cached summary from the last report run, so the report is not
            // regenerated here unless the full below-cost list is requested later.
            var summary = _ultimoInformeStock;
            if (summary == null)
            {
                CustomMessageBox.Show("Generá el informe de stock antes de exportarlo.", "Exportar",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The owner falls back to the application's main window when this control is not yet
            // hosted inside a window.
            var exportWindow = new ExportDialog(null, false, false, false, true)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
                Title = "Exportar stock"
            };

            // La pantalla lista solo los de mayor impacto: si hay más, se ofrece exportar todos.
            int totalBajoCosto = TotalBajoCosto(summary);
            if (totalBajoCosto > summary.ProductosBajoCosto.Count)
            {
                int mostrados = summary.ProductosBajoCosto.Count;
                exportWindow.MostrarOpcionesRanking(
                    "Precios por debajo del costo",
                    "Hay " + totalBajoCosto.ToString("N0", CulturaArs) + " productos con el precio de venta por debajo del costo.",
                    new (string, int?)[]
                    {
                        ($"Los {mostrados} de mayor impacto", mostrados),
                        ("Todos", null)
                    });
            }
            // ShowDialog returns null or false on cancel, and both abort the export.
            if (exportWindow.ShowDialog() != true)
                return;

            // One extension value drives the save filter, the default extension and the default
            // file name. The dd-MM-yyyy date keeps slashes out of the name.
            var extension = exportWindow.ExportarAExcel ? "xlsx" : "pdf";
            var saveFileDialog = ExportPathHelper.CreateSaveDialog(
                "Guardar informe de stock",
                exportWindow.ExportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                extension,
                $"InformeStock_{DateTime.Now:dd-MM-yyyy}.{extension}",
                Environment.SpecialFolder.MyDocuments);
            if (saveFileDialog.ShowDialog() != true)
                return;
            // From here on, the path produced by the validation is what gets written, not the raw
            // dialog name.
            if (!ExportPathHelper.TryValidatePath(saveFileDialog.FileName, out var filePath, out var pathError))
            {
                CustomMessageBox.Show(pathError, "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (totalBajoCosto > summary.ProductosBajoCosto.Count && exportWindow.LimiteRanking == null)
            {
                try
                {
                    // The summary query runs again under an operation tag. Only its below-cost
                    // list is used, so every other figure in the export stays as shown on screen.
                    var completo = await UiReadScheduler.RunAsync(
                        () => _dbHelper.GetStockReportSummaryAsync(default, null),
                        "InformeStock.ExportarBajoCosto");
                    summary = CopiarConBajoCosto(summary, completo.ProductosBajoCosto);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    AppLog.Error("Informes", "ExportarInformeStock",
                        "No se pudo leer la lista completa de precios bajo costo.", ex);
                    CustomMessageBox.Show("No se pudo leer la lista completa de precios por debajo del costo. Revisá la conexión e intentá de nuevo.",
                        "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // PdfEnVertical only affects the PDF path. The Excel writer receives just the path and
            // the summary.
            if (exportWindow.ExportarAExcel)
                ExportarInformeStockExcelCore(filePath, summary);
            else
                ExportarInformeStockPdfCore(filePath, summary, exportWindow.PdfEnVertical);
        }

        /// <summary>
        /// Grilla "Productos con stock fuera del informe": los productos que sí suman unidades
        /// pero no pudieron entrar en el informe, con el motivo de cada uno.
        /// </summary>

        private void VolcarPanelInformeParcial(StockReportSummary summary)
        {
            // A null list of excluded values is treated as empty, which hides the panel and clears
            // its grid.
            var excluidos = summary.ValoresExcluidos ?? new List<StockReportExcludedValue>();
            if (excluidos.Count == 0)
            {
                dgStockExcluidos.ItemsSource = null;
                panelStockInformeParcial.Visibility = Visibility.Collapsed;
                return;
            }

            // Products are counted by distinct Id because one product can contribute several
            // excluded values. For example, rows with Ids 7, 7 and 9 give 2 products.
            int afectados = excluidos.Select(valor => valor.Id).Distinct().Count();
            var partes = new List<string>
            {
                afectados == 1
                    ? "1 producto tiene valores que el informe no puede sumar: su aporte quedó afuera de los subtotales."
                    : $"{afectados} productos tienen valores que el informe no puede sumar: sus aportes quedaron afuera de los subtotales."
            };
            var metricas = summary.MetricasParciales ?? new List<string>();
            if (metricas.Count > 0)
                partes.Add("Son parciales: " + string.Join(", ", metricas.Select(DescribirMetricaParcialStock)) + ".");
            // Category and brand groups are counted together, so one product can push the count up
            // in both groupings.
            int gruposParciales = (summary.PorCategoria ?? new List<StockReportGroup>()).Concat(summary.PorMarca ?? new List<StockReportGroup>())
                .Count(grupo => grupo.MetricasParciales?.Count > 0);
            if (gruposParciales > 0)
                partes.Add($"{gruposParciales} agrupación(es) también quedaron parciales.");
            if (!summary.MargenesCalculables)
                partes.Add("La ganancia y el margen no son calculables con bases incompletas.");
            partes.Add("Revisá la lista y corregí los datos para que el informe quede completo.");

            // The sentences are joined with spaces into a single paragraph above the grid.
            txtStockInformeParcialResumen.Text = string.Join(" ", partes);
            dgStockExcluidos.ItemsSource = excluidos;
            panelStockInformeParcial.Visibility = Visibility.Visible;
        }

        /// <summary>Nombre legible de una métrica parcial del informe de stock.</summary>
        private static string DescribirMetricaParcialStock(string metrica)
        {
            // Maps the internal metric keys to readable text. Unknown keys are returned unchanged,
            // so a new metric still shows up, just under its raw name.
            switch (metrica)
            {
                case "UnidadesTotales":
                    return "unidades totales";
                case "ValorizacionCosto":
                    return "valorización a costo";
                case "ValorizacionVenta":
                    return "valorización a venta";
                case "Unidades":
                    return "unidades";
                case "ValorCosto":
                    return "valor a costo";
                case "ValorVenta":
                    return "valor a venta";
                default:
                    return metrica;
            }
        }

        /// <summary>
        /// Suma importes del informe; si la suma se desborda, marca el resultado como parcial
        /// y devuelve lo acumulado hasta ese punto.
        /// </summary>
        private static decimal SumarImportesStock(IEnumerable<decimal> valores, ref bool parcial)
        {
            // Decimal addition throws OverflowException instead of wrapping. The loop stops at the
            // first overflow, so the sum holds the values before the failing one. For example,
            // [decimal.MaxValue, 1] returns MaxValue with parcial set. The flag is only ever set,
            // never cleared, so callers must start it as false.
            decimal suma = 0m;
            foreach (var valor in valores)
            {
                try
                {
                    suma += valor;
                }
                catch (OverflowException)
                {
                    parcial = true;
                    break;
                }
            }
            return suma;
        }

        private static string FormatearSumaStock(IEnumerable<decimal> valores, string formato)
        {
            bool parcial = false;
            decimal suma = SumarImportesStock(valores, ref parcial);
            // A partial sum is shown as text instead of a misleading number. Otherwise the
            // caller's format is applied with the invariant culture.
            return parcial ? "No calculable" : suma.ToString(formato, CultureInfo.InvariantCulture);
        }

        private static bool TryPorcentajeMargenStock(decimal margen, out decimal porcentaje)
        {
            try
            {
                // The margin is a fraction, so 0.1234 becomes 12.34. A huge margin can overflow in
                // the multiplication, which is reported as false with 0 instead of an exception.
                porcentaje = Math.Round(margen * 100m, 2);
                return true;
            }
            catch (OverflowException)
            {
                porcentaje = 0m;
                return false;
            }
        }

        private void VolcarGraficosInformeStock()
        {
            // With no report generated yet, the charts keep their previous content.
            if (_ultimoInformeStock == null) return;

            // Igual que en el PDF/Excel: la agrupación se elige con cuál tiene información útil.
            var esMarca = AgrupacionStockEsMarca();
            var etiquetaAgrupacion = esMarca ? "marca" : "categoría";
            var grupos = esMarca ? _ultimoInformeStock.PorMarca : _ultimoInformeStock.PorCategoria;

            // The first eight groups keep their own slice or column, and the rest are summed into
            // "Otras". For example, 11 groups give 8 named entries plus "Otras" holding the last
            // 3.
            var visibles = grupos.Take(8).ToList();
            var ocultos = grupos.Skip(8).ToList();
            bool otrasParciales = false;
            // Value and units carry separate partial flags, so each chart title reports only its
            // own overflow.
            decimal otrasStockVenta = SumarImportesStock(ocultos.Select(g => g.ValorVenta), ref otrasParciales);
            bool otrasUnidadesParcial = false;
            decimal otrasUnidades = SumarImportesStock(ocultos.Select(g => g.Unidades), ref otrasUnidadesParcial);
            if (otrasParciales || otrasUnidadesParcial)
                AppLog.Advertencia("Informes", "StockGraficoOtrasParcial",
                    "La agrupación \"Otras\" del informe de stock quedó parcial: su suma supera el rango representable.",
                    "PARCIAL");

            StockValorChartTitle = $"Valor de stock (a precio de venta) por {etiquetaAgrupacion}"
                + (otrasParciales ? " — Otras quedó parcial (suma fuera del rango representable)" : string.Empty);
            StockUnidadesChartTitle = $"Unidades en stock por {etiquetaAgrupacion}"
                + (otrasUnidadesParcial ? " — Otras quedó parcial (suma fuera del rango representable)" : string.Empty);
            OnProp(nameof(StockValorChartTitle));
            OnProp(nameof(StockUnidadesChartTitle));

            StockValorSeries.Clear();
            // Only groups with a positive sale value become pie slices, and "Otras" is added under
            // the same condition.
            foreach (var g in visibles.Where(g => g.ValorVenta > 0))
            {
                StockValorSeries.Add(new PieSeries
                {
                    Title = g.Nombre,
                    Values = new ChartValues<decimal> { Math.Round(g.ValorVenta, 2) },
                    DataLabels = false,
                    LabelPoint = point => ReportPdfDesign.FormatMoney((decimal)point.Y)
                });
            }
            if (otrasStockVenta > 0)
            {
                StockValorSeries.Add(new PieSeries
                {
                    Title = "Otras",
                    Values = new ChartValues<decimal> { Math.Round(otrasStockVenta, 2) },
                    DataLabels = false,
                    LabelPoint = point => ReportPdfDesign.FormatMoney((decimal)point.Y)
                });
            }
            OnProp(nameof(StockValorSeries));

            // Labels and unit values come from the same visible list, so their indexes match.
            // "Otras" is appended to both together whenever groups were hidden, even if its sum is
            // zero.
            StockGruposLabels = visibles
                .Select(g => WrapLabel(g.Nombre, 18))
                .ToList();
            var unidadesValores = visibles
                .Select(g => Math.Round(g.Unidades, 3))
                .ToList();
            if (ocultos.Count > 0)
            {
                StockGruposLabels.Add("Otras");
                unidadesValores.Add(Math.Round(otrasUnidades, 3));
            }

            StockUnidadesSeries.Clear();
            // The column chart uses a single series whose values line up with StockGruposLabels.
            StockUnidadesSeries.Add(new ColumnSeries
            {
                Title = "Unid.",
                Values = new ChartValues<decimal>(unidadesValores)
            });
            OnProp(nameof(StockGruposLabels));
            OnProp(nameof(StockUnidadesSeries));

            // Colors are reapplied after the series are rebuilt, because the new series objects
            // replace the old ones.
            ActualizarColoresGraficos();
        }

        /// <summary>Texto resumen de la tabla de stock por debajo del costo.</summary>
        internal static string BuildBajoCostoResumen(IReadOnlyList<StockReportCostIssue> items, int sinPrecio)
        {
            // A null list is treated as empty. In that case only the no-price sentence, if any, is
            // produced.
            items ??= Array.Empty<StockReportCostIssue>();
            var partes = new List<string>();
            if (items.Count > 0)
            {
                // Amounts use the es-AR culture for currency formatting.
                var arCost = CultureInfo.GetCultureInfo("es-AR");
                bool impactoParcial = false;
                // The differences are summed with the overflow-safe helper. If the sum overflows,
                // the message says the total cannot be shown as an amount instead of printing a
                // partial figure.
                decimal impactoTotal = SumarImportesStock(items.Select(i => i.Diferencia), ref impactoParcial);
                if (impactoParcial)
                    partes.Add(items.Count == 1
                        ? "1 producto tiene un precio de venta menor al costo y su diferencia no puede representarse como importe."
                        : $"{items.Count} productos tienen un precio de venta menor al costo y la diferencia total no puede representarse como importe.");
                else
                    partes.Add(items.Count == 1
                        ? $"1 producto tiene un precio de venta menor al costo y resta {impactoTotal.ToCurrencyClean(arCost)}."
                        : $"{items.Count} productos tienen un precio de venta menor al costo y restan {impactoTotal.ToCurrencyClean(arCost)}.");
                partes.Add("Puede ser una cantidad o un costo cargado por bulto (bolsa, rollo, caja) contra un precio por unidad.");
                // A list that reaches MaxFilasBajoCostoInforme is treated as truncated, so the
                // note says only the highest-impact rows are listed.
                if (items.Count >= MaxFilasBajoCostoInforme)
                    partes.Add($"Se listan los {MaxFilasBajoCostoInforme} de mayor impacto.");
            }
            // Products without a price are reported even when no product is below cost, which is
            // why the panel can show with an empty grid.
            if (sinPrecio > 0)
                partes.Add(sinPrecio == 1
                    ? "Además, 1 producto con stock no tiene precio en la lista valorizada: suma costo y cero venta."
                    : $"Además, {sinPrecio} productos con stock no tienen precio en la lista valorizada: suman costo y cero venta.");
            return string.Join(" ", partes);
        }

        /// <summary>
        /// Total real de la lista de precios por debajo del costo: la consulta está
        /// limitada a los más impactantes, así que el Count devuelto es el techo —
        /// el total verdadero puede ser mayor y se muestra como ≥.
        /// </summary>
        internal static int TotalBajoCosto(StockReportSummary summary)
            => Math.Max(summary.ProductosBajoCostoTotal, summary.ProductosBajoCosto.Count);

        /// <summary>
        /// Copia del resumen con la lista completa de productos bajo costo: el export no usa
        /// el recorte de pantalla.
        /// </summary>
        private static StockReportSummary CopiarConBajoCosto(StockReportSummary pantalla, List<StockReportCostIssue> todos)
        {
            // Only the top-level object is cloned and ProductosBajoCosto is swapped. Every other
            // list stays shared with the screen summary, while the screen keeps its truncated
            // list.
            var copia = pantalla.ClonarSuperficial();
            copia.ProductosBajoCosto = todos;
            return copia;
        }

        private void VolcarPanelBajoCosto(StockReportSummary summary)
        {
            var bajoCosto = summary.ProductosBajoCosto ?? new List<StockReportCostIssue>();
            int sinPrecio = summary.ProductosSinPrecio;
            // The panel hides only when both the below-cost list and the no-price count are empty.
            if (bajoCosto.Count == 0 && sinPrecio <= 0)
            {
                dgStockBajoCosto.ItemsSource = null;
                panelStockBajoCosto.Visibility = Visibility.Collapsed;
                return;
            }

            txtStockBajoCostoResumen.Text = BuildBajoCostoResumen(bajoCosto, sinPrecio);
            dgStockBajoCosto.ItemsSource = bajoCosto;
            // With only products lacking a price, the panel stays visible for its text while the
            // empty grid is collapsed.
            dgStockBajoCosto.Visibility = bajoCosto.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            panelStockBajoCosto.Visibility = Visibility.Visible;
        }
    }
}
