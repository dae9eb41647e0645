/*
 * Checks VentasAnalyticsAccumulator. Rows are added one at a time, and Complete returns the
 * totals, a trend by month or by day, and breakdowns by seller, customer and hour. Times come in
 * as UTC and are grouped by local business time, so a row near midnight can fall into the previous
 * day or month.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

public class ReportsProfitTests
{
    /// <summary>
    /// Marks the time as UTC so the accumulator's conversion starts from a known kind.
    /// </summary>
    private static VentaAnalyticsRow Fila(DateTime utc, decimal total, decimal costo, string vendedor = null, int? clienteId = null, string cliente = null) => new()
    {
        FechaHora = DateTime.SpecifyKind(utc, DateTimeKind.Utc),
        TotalArs = total,
        CostoArs = costo,
        VendedorNombre = vendedor,
        ClienteId = clienteId,
        ClienteNombre = cliente
    };

    [Fact]
    public void Acumulador_PorMes_SumaFacturacionYCostoYLaGananciaCierra()
    {
        var acumulador = new VentasAnalyticsAccumulator(byMonth: true);
        // 02:00 UTC del 1/3 es 23:00 del 28/2 en hora argentina: cae en febrero.
        acumulador.Add(Fila(new DateTime(2026, 3, 1, 2, 0, 0), 400m, 250m, "Ana"));
        // The last two rows share customer 7 and both fall in the same month.
        acumulador.Add(Fila(new DateTime(2026, 3, 10, 15, 0, 0), 1000m, 600m, "Ana", 7, "Lopez"));
        acumulador.Add(Fila(new DateTime(2026, 3, 11, 15, 0, 0), 500m, 300m, "  Beto ", 7, "Lopez"));

        var resumen = acumulador.Complete();

        Assert.Equal(3, resumen.Cantidad);
        // Totals are 400+1000+500 = 1900 sold and 250+600+300 = 1150 cost, so the profit is 750.
        Assert.Equal(1900m, resumen.TotalArs);
        Assert.Equal(1150m, resumen.CostoArs);
        Assert.Equal(750m, resumen.TotalArs - resumen.CostoArs);

        // There are two buckets: the earlier month with 400−250 = 150, and the later one with
        // (1000+500)−(600+300) = 600 over two sales.
        Assert.Equal(2, resumen.Tendencia.Count);
        Assert.Equal(new DateTime(2026, 2, 1), resumen.Tendencia[0].Fecha);
        Assert.Equal(150m, resumen.Tendencia[0].TotalArs - resumen.Tendencia[0].CostoArs);
        Assert.Equal(new DateTime(2026, 3, 1), resumen.Tendencia[1].Fecha);
        Assert.Equal(600m, resumen.Tendencia[1].TotalArs - resumen.Tendencia[1].CostoArs);
        Assert.Equal(2, resumen.Tendencia[1].Cantidad);
    }

    [Fact]
    public void Acumulador_VendedoresYClientes_AgrupaSinNombreYOrdenaPorFacturacion()
    {
        var acumulador = new VentasAnalyticsAccumulator(byMonth: false);
        // The sellers are null, " Ana " and blank; null and blank share one "Sin vendedor" group,
        // and " Ana " is shown as "Ana".
        acumulador.Add(Fila(new DateTime(2026, 5, 4, 13, 0, 0), 100m, 80m, null));
        acumulador.Add(Fila(new DateTime(2026, 5, 4, 14, 0, 0), 300m, 100m, " Ana "));
        acumulador.Add(Fila(new DateTime(2026, 5, 5, 14, 0, 0), 50m, 10m, "   "));

        var resumen = acumulador.Complete();

        // Sellers are ordered by amount sold, so Ana with 300 comes before Sin vendedor with
        // 100+50 = 150 over two sales.
        Assert.Equal(new[] { "Ana", "Sin vendedor" }, resumen.Vendedores.Select(v => v.Vendedor).ToArray());
        Assert.Equal(150m, resumen.Vendedores[1].TotalArs);
        Assert.Equal(2, resumen.Vendedores[1].Cantidad);
        // Ventas sin cliente ni nombre: un único «Consumidor final».
        Assert.Single(resumen.Clientes);
        Assert.Equal("Consumidor final", resumen.Clientes[0].Cliente);
        // Por día: 13:00 y 14:00 UTC son 10:00 y 11:00 en Argentina.
        Assert.Equal(new[] { 10, 11 }, resumen.Horas.Select(h => h.Hora).ToArray());
        // Day buckets use the local date.
        Assert.Equal(new DateTime(2026, 5, 4), resumen.Tendencia[0].Fecha);
    }

    [Fact]
    public void Acumulador_SinFilas_DevuelveCerosYListasVacias()
    {
        // With no rows added, Complete still returns a summary with a zero count and empty lists.
        var resumen = new VentasAnalyticsAccumulator(byMonth: true).Complete();

        Assert.Equal(0, resumen.Cantidad);
        Assert.Equal(0m, resumen.TotalArs - resumen.CostoArs);
        Assert.Empty(resumen.Tendencia);
        Assert.Empty(resumen.Vendedores);
    }
}
