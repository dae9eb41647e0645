namespace sistemaStock.Helpers;

/// <summary>Definiciones financieras compartidas por informes y vistas de resumen.</summary>
public static class FinancialMetricsHelper
{
    /// <summary>Ventas ajustadas por notas de crédito.</summary>
    public static decimal NetSales(decimal sales, decimal noteAdjustment)
        => sales - noteAdjustment;

    /// <summary>Margen comercial de ventas, no ganancia después de gastos.</summary>
    public static decimal CommercialMargin(
        decimal sales,
        decimal cost,
        decimal noteAdjustment,
        decimal recoveredCost)
        => NetSales(sales, noteAdjustment) - (cost - recoveredCost);
}
