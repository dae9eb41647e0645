namespace sistemaStock.Services;

/// <summary>
/// Reporte que acompaña una respuesta del asistente.
/// </summary>
public enum ReportType
{
    None,
    LowStockPdf,
    SalesListExcel,
    TopSoldChart
}
