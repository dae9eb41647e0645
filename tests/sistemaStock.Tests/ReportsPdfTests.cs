/*
 * Generates a stock report PDF with InformesExportPdfService, reads it back with PdfSharp and
 * checks its text. The checks cover the filter value, the group names, the totals row and, for a
 * partial report, the excluded and below-cost items. Text comes only from Tj operators, and
 * non-breaking spaces become plain spaces in both the read text and the expected amounts, so the
 * two compare alike.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

public class ReportsPdfTests
{
    /// <summary>Texto de cada página, en el orden en que se escribió, con espacios normales.</summary>
    private static List<string> LeerPaginas(string path)
    {
        // Import mode opens the file for reading its pages and their content.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var paginas = new List<string>();
        foreach (var page in doc.Pages)
        {
            var texto = new StringBuilder();
            // Collects only Tj operators, taking the first operand of each as a string and adding
            // a space after each piece.
            foreach (var op in ContentReader.ReadContent(page).OfType<COperator>().Where(o => o.OpCode.Name == "Tj"))
                texto.Append(((CString)op.Operands[0]).Value).Append(' ');
            paginas.Add(texto.ToString().Replace('\u00A0', ' '));
        }
        return paginas;
    }

    /// <summary>
    /// Expected amounts use the report's own money format, with the same space replacement applied
    /// to the read text.
    /// </summary>
    private static string Moneda(decimal valor) => ReportPdfDesign.FormatMoney(valor).Replace('\u00A0', ' ');

    private static string GenerarStock(StockReportSummary summary)
    {
        // Turns off the documents brand setting before generating.
        sistemaStock.Properties.Settings.Default.MostrarMarcaPriratoEnDocumentos = false;
        // A unique temp name keeps runs from overwriting each other, and the callers delete the
        // file in finally.
        var path = Path.Combine(Path.GetTempPath(), $"informe-stock-{Guid.NewGuid():N}.pdf");
        // A fixed filter, one KPI and a fixed generation time keep the output predictable.
        InformesExportPdfService.GenerarInformeStockPdf(
            path,
            summary,
            new[] { new InformePdfFiltro("Sucursal", "Central") },
            new[] { new InformePdfKpi("Valor a venta", Moneda(summary.ValorizacionVenta)) },
            new DateTime(2026, 5, 1, 10, 0, 0));
        return path;
    }

    [Fact]
    public void InformeStock_Pdf_LeidoDeVuelta_TraeGruposYTotalesSumados()
    {
        var summary = new StockReportSummary
        {
            TotalProductos = 3,
            UnidadesTotales = 15m,
            ValorizacionCosto = 1500m,
            ValorizacionVenta = 2400m,
            PorCategoria = new()
            {
                new StockReportGroup { Nombre = "Bebidas", Productos = 2, Unidades = 10m, ValorCosto = 1000m, ValorVenta = 1600m },
                new StockReportGroup { Nombre = "Limpieza", Productos = 1, Unidades = 5m, ValorCosto = 500m, ValorVenta = 800m }
            },
            PorMarca = new()
            {
                new StockReportGroup { Nombre = "Acme", Productos = 3, Unidades = 15m, ValorCosto = 1500m, ValorVenta = 2400m }
            }
        };

        var path = GenerarStock(summary);
        try
        {
            var paginas = LeerPaginas(path);
            var texto = string.Join(" ", paginas);

            Assert.NotEmpty(paginas);
            Assert.Contains("Stock valorizado", texto);
            Assert.Contains("Central", texto);
            Assert.Contains("Bebidas", texto);
            Assert.Contains("Limpieza", texto);
            // La fila TOTAL suma los grupos listados: 1.000 + 500 a costo y 1.600 + 800 a venta.
            var total = texto[texto.IndexOf("TOTAL", StringComparison.Ordinal)..];
            Assert.Contains(Moneda(1500m), total);
            Assert.Contains(Moneda(2400m), total);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void InformeStock_Parcial_ListaLosValoresExcluidosYElBajoCosto()
    {
        // Only the issue lists and the partial flags are filled; the other totals stay at their
        // defaults.
        var summary = new StockReportSummary
        {
            TotalProductos = 2,
            ProductosBajoCosto = new()
            {
                new StockReportCostIssue { Id = 7, Articulo = "Lavandina", Cantidad = 10m, PrecioUnitario = 50m, PrecioVenta = 40m, Diferencia = -100m }
            },
            ProductosBajoCostoTotal = 1,
            ValoresExcluidos = new()
            {
                new StockReportExcludedValue { Id = 9, Articulo = "Tornillos", Detalle = "Cantidad = 1E+30 (no representable como Decimal)" }
            },
            MetricasParciales = new() { nameof(StockReportSummary.ValorizacionCosto) },
            MargenesCalculables = false
        };

        // With a partial metric listed, the summary must report itself as partial.
        Assert.True(summary.EsParcial);
        var path = GenerarStock(summary);
        try
        {
            var texto = string.Join(" ", LeerPaginas(path));

            // Both the below-cost item and the excluded item must appear by name in the PDF.
            Assert.Contains("Lavandina", texto);
            Assert.Contains("Tornillos", texto);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
