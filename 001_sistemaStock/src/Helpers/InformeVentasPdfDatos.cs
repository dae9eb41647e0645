using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Proyección <b>inmutable</b> del informe de ventas para el PDF.
    /// </summary>
    internal sealed record InformeVentasPdfDatos(
        DateTime Desde,
        DateTime Hasta,
        bool TieneAnalitica,
        IReadOnlyList<InformePdfFiltro> Filtros,
        IReadOnlyList<InformePdfKpi> Kpis,
        IReadOnlyList<InformeVentasPdfFilaNombre> Vendedores,
        IReadOnlyList<InformeVentasPdfFilaNombre> Clientes,
        IReadOnlyList<InformeVentasPdfFilaProducto> MasVendidos,
        IReadOnlyList<InformeVentasPdfFilaGanancia> Ganancias,
        IReadOnlyList<InformeVentasPdfFilaMetodoPago> MetodosPago,
        IReadOnlyList<InformeVentasPdfFilaSinVenta> SinVentas,
        IReadOnlyList<InformeVentasPdfFilaNota> Notas,
        DateTime Generado);
}
