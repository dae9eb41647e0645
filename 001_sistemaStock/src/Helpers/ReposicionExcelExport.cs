/*
 * Writes the replenishment list to an Excel workbook with ClosedXML, driven entirely by a
 * ReposicionExportPlan. Row 1 holds the column titles; then each group adds an optional title row,
 * one row per item and, if it has a title, a subtotal row, and a final total row closes the sheet.
 * A running row counter links these steps, so each writer puts its row at the next free position.
 * Column widths are set last and the file is saved to the given path.
 */
namespace sistemaStock.Helpers;

using sistemaStock.Models;

using System.Globalization;

using ClosedXML.Excel;

internal static class ReposicionExcelExport
{
    /// <summary>
    /// Cost format: a dollar sign, thousands separators and two decimals, shared by item cost cells
    /// and summary cost cells.
    /// </summary>
    private const string FormatoImporte = "\"$\" #,##0.00";

    internal static void Generar(string path, ReposicionExportPlan plan)
    {
        using var workbook = new XLWorkbook();
        workbook.Properties.Title = "Reposición";
        var hoja = workbook.Worksheets.Add("Reposición");
        var columnas = plan.Columnas;
        // Kept at least 1 so the header, title and summary ranges still span one column when the
        // plan has no columns.
        var columnasHoja = Math.Max(1, columnas.Count);

        for (var c = 0; c < columnas.Count; c++)
        {
            hoja.Cell(1, c + 1).Value = ExcelTitulo(plan, columnas[c]);
        }

        var encabezado = hoja.Range(1, 1, 1, columnasHoja);
        encabezado.Style.Font.Bold = true;
        encabezado.Style.Fill.BackgroundColor = XLColor.LightGray;

        // Row 1 is the header, so data starts on row 2; from here on fila always points to the
        // next empty row.
        var fila = 2;
        foreach (var grupo in plan.Grupos)
        {
            // Only titled groups get a title row and a subtotal row. A titled group with 3 items
            // takes 5 rows (title, 3 items, subtotal), while an untitled one takes just its 3 item
            // rows.
            if (grupo.Titulo is not null)
            {
                var titulo = hoja.Range(fila, 1, fila, columnasHoja);
                // The text goes only in column A, while the bold style and fill cover the whole
                // row range.
                hoja.Cell(fila, 1).Value = $"{grupo.Titulo}  ({grupo.Items.Count} " +
                                           $"{(grupo.Items.Count == 1 ? "producto" : "productos")})";
                titulo.Style.Font.Bold = true;
                titulo.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEFF0");
                fila++;
            }

            foreach (var item in grupo.Items)
            {
                for (var c = 0; c < columnas.Count; c++)
                {
                    EscribirCelda(hoja.Cell(fila, c + 1), item, columnas[c]);
                }

                fila++;
            }

            if (grupo.Titulo is not null)
            {
                EscribirResumen(
                    hoja,
                    fila,
                    plan,
                    plan.Resumen(grupo.Subtotal, grupo.Titulo),
                    XLColor.FromHtml("#F3F7F9"));
                fila++;
            }
        }

        EscribirResumen(hoja, fila, plan, plan.Resumen(plan.Total, null), XLColor.LightGray);
        AjustarAnchos(hoja, plan, fila);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// The sheet uses longer titles for the barcode and current quantity columns; every other
    /// column uses the plan's own title.
    /// </summary>
    private static string ExcelTitulo(ReposicionExportPlan plan, ReposicionColumna columna) => columna switch
    {
        ReposicionColumna.Codigo => "Código de Barras",
        ReposicionColumna.CantidadActual => "Cantidad Actual",
        _ => plan.Titulo(columna)
    };

    /// <summary>
    /// A missing value shows as a dash. Weight-sold products are written as text in es-AR format
    /// with up to three decimals plus " kg", so 1234.5 becomes "1.234,5 kg" and is not numeric in
    /// the sheet. Unit quantities stay as numbers.
    /// </summary>
    private static void Cantidad(IXLCell cell, decimal? valor, bool porPeso)
    {
        if (valor is null)
        {
            cell.Value = "—";
            return;
        }

        if (porPeso)
        {
            cell.Value = valor.Value.ToString("#,##0.###", CultureInfo.GetCultureInfo("es-AR")) + " kg";
            return;
        }

        cell.SetValue(valor.Value);
    }

    /// <summary>
    /// The four quantity columns go through Cantidad with the item's weight flag, the two cost
    /// columns through Importe, and any other column takes the plan's text for that item.
    /// </summary>
    private static void EscribirCelda(IXLCell cell, ReposicionItem item, ReposicionColumna columna)
    {
        switch (columna)
        {
            case ReposicionColumna.CantidadActual:
                Cantidad(cell, item.CantidadTotal, item.VentaPorPeso);
                break;
            case ReposicionColumna.Minimo:
                Cantidad(cell, item.UmbralAplicado, item.VentaPorPeso);
                break;
            case ReposicionColumna.Vendidas:
                Cantidad(cell, item.VentasNetas, item.VentaPorPeso);
                break;
            case ReposicionColumna.Sugerido:
                Cantidad(cell, item.Sugerido, item.VentaPorPeso);
                break;
            case ReposicionColumna.CostoUnitario:
                Importe(cell, item.CostoUnitario);
                break;
            case ReposicionColumna.CostoEstimado:
                Importe(cell, item.CostoEstimado);
                break;
            default:
                cell.Value = ReposicionExportPlan.Texto(item, columna);
                break;
        }
    }

    /// <summary>
    /// A missing cost shows as a dash with no number format; otherwise the numeric value gets the
    /// currency format.
    /// </summary>
    private static void Importe(IXLCell cell, decimal? valor)
    {
        if (valor is null)
        {
            cell.Value = "—";
        }
        else
        {
            cell.SetValue(valor.Value);
            cell.Style.NumberFormat.Format = FormatoImporte;
        }
    }

    private static void EscribirResumen(
        IXLWorksheet worksheet,
        int fila,
        ReposicionExportPlan plan,
        ReposicionFilaResumen resumen,
        XLColor fondo)
    {
        var fila0 = worksheet.Range(fila, 1, fila, Math.Max(1, plan.Columnas.Count));
        fila0.Style.Font.Bold = true;
        fila0.Style.Fill.BackgroundColor = fondo;
        fila0.Style.Border.TopBorder = XLBorderStyleValues.Thin;
        worksheet.Cell(fila, 1).Value = resumen.Etiqueta;
        // A negative index means the plan has no such column, so that summary value is skipped.
        if (resumen.Sugerido is not null && plan.IndiceSugerido >= 0)
        {
            worksheet.Cell(fila, plan.IndiceSugerido + 1).Value = resumen.Sugerido;
        }

        if (resumen.Costo is not null && plan.IndiceCostoEstimado >= 0)
        {
            var costo = worksheet.Cell(fila, plan.IndiceCostoEstimado + 1);
            costo.SetValue(resumen.Costo.Value);
            costo.Style.NumberFormat.Format = FormatoImporte;
        }
    }

    /// <summary>
    /// Each width is the longest of the sheet title and every item's text, plus 2, clamped to
    /// 10–50: a longest text of 30 gives 32, of 3 gives 10, of 60 gives 50. Group titles and
    /// summary rows are not measured.
    /// </summary>
    private static void AjustarAnchos(IXLWorksheet worksheet, ReposicionExportPlan plan, int ultimaFila)
    {
        for (var c = 0; c < plan.Columnas.Count; c++)
        {
            var columna = plan.Columnas[c];
            var maximo = ExcelTitulo(plan, columna).Length;
            foreach (var item in plan.Items)
            {
                maximo = Math.Max(maximo, ReposicionExportPlan.Texto(item, columna).Length);
            }

            worksheet.Column(c + 1).Width = Math.Min(50, Math.Max(10, maximo + 2));
        }
    }
}
