/*
 * Exercises the report queries against a real SQLite file created in a per-class temporary
 * directory. Each test opens its own DatabaseHelper through OpenAsync, which creates the schema,
 * then seeds products and sales and checks the totals that the history, preview, analytics,
 * payment-method and stock reports return. The sales are always dated now, so the test ranges are
 * built around DateTime.Today. Dispose releases pooled connections before deleting the directory.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

/// <summary>Consultas de informes sobre DatabaseHelper con un archivo SQLite temporal.</summary>
public sealed class ReportsHistoryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("reports-db-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so they are cleared first or the
        // directory delete would fail.
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        // A leftover temporary directory is tolerated, so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private async Task<DatabaseHelper> OpenAsync()
    {
        // Every call opens the same file, so a second OpenAsync in one test would see the same
        // data.
        var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "informes.db")}", "SQLite");
        await db.EnsureDatabaseSetupAsync();
        return db;
    }

    private static Producto Producto(string articulo, decimal cantidad, decimal costo, decimal venta, string categoria) => new()
    {
        Articulo = articulo,
        Marca = "Prueba",
        Categoria = categoria,
        Cantidad = cantidad,
        PrecioUnitario = costo,
        PrecioVenta = venta,
        AlicuotaIva = 21m
    };

    /// <summary>
    /// Records a ticket sale in pesos at rate 1 with no discount, with cantidad × precio as both
    /// total and amount paid, and returns the new sale id. The single item stores the unit cost,
    /// which the analytics use for cost totals.
    /// </summary>
    private static Task<long> VenderAsync(DatabaseHelper db, string metodo, int productoId, string articulo, decimal cantidad, decimal precio, decimal costo)
        => db.InsertVentaConItemsAsync(
            metodo, 0m, cantidad * precio, null, "Ticket", null, null, null, null, null, null, null, null, null, null,
            null, null, "PES", 1m, cantidad * precio, 0m, 0m, null, null, null, null, null, null, null, null, null,
            new[] { new VentaItemInsertRequest { ProductoId = productoId, Articulo = articulo, Cantidad = cantidad, PrecioVentaUnitario = precio, CostoUnitarioAlVender = costo } });

    [Fact]
    public async Task Historial_FiltraPorFechaYPorOrigen()
    {
        var db = await OpenAsync();
        int id = await db.SaveProductoAsync(Producto("Remera", 20m, 50m, 100m, "Ropa"), false);
        await VenderAsync(db, "Efectivo", id, "Remera", 2m, 100m, 50m);
        await VenderAsync(db, "Tarjeta", id, "Remera", 3m, 100m, 50m);

        var hoy = DateTime.Today;
        // Today ± 2 days contains the sales just made. A range in 2020 contains none.
        var delPeriodo = (await db.GetHistorialVentasAsync(hoy.AddDays(-2), hoy.AddDays(2))).ToList();
        var deOtroPeriodo = (await db.GetHistorialVentasAsync(new DateTime(2020, 1, 1), new DateTime(2020, 1, 31))).ToList();

        Assert.Equal(2, delPeriodo.Count);
        // 2 × 100 + 3 × 100 = 500.
        Assert.Equal(500m, delPeriodo.Sum(v => v.TotalFinal));
        Assert.Contains(delPeriodo, v => v.MetodoPago == "Tarjeta");
        Assert.Empty(deOtroPeriodo);

        var ventasVisitadas = new List<HistorialVentaDto>();
        // With the Ventas source the visitor sees both sales. With Notas it sees nothing, because
        // no credit notes were recorded.
        await db.VisitHistorialAsync(hoy.AddDays(-2), hoy.AddDays(2), (fila, _) => ventasVisitadas.Add(fila), sources: HistorialSources.Ventas);
        var notasVisitadas = new List<HistorialVentaDto>();
        await db.VisitHistorialAsync(hoy.AddDays(-2), hoy.AddDays(2), (fila, _) => notasVisitadas.Add(fila), sources: HistorialSources.Notas);

        Assert.Equal(2, ventasVisitadas.Count);
        Assert.Empty(notasVisitadas);
    }

    [Fact]
    public async Task VistaPrevia_DeUnPeriodoConMuchasVentas_TraeSoloLasUltimas()
    {
        var db = await OpenAsync();
        int id = await db.SaveProductoAsync(Producto("Short", 20m, 50m, 100m, "Ropa"), false);
        // Cloning this sale 40,000 times with the recursive CTE gives consecutive ids, so the
        // newest is primera + 40000. Each clone gets a distinct NumeroInterno.
        long primera = await VenderAsync(db, "Efectivo", id, "Short", 1m, 100m, 50m);
        // Un año de un negocio con mucho movimiento: 40.000 ventas más en el período.
        await db.ExecuteAsync(@"WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 40000)
            INSERT INTO Ventas (FechaHora, MetodoPago, Descuento, TotalFinal, NumeroInterno, FormatoTicket, MonedaId, MonedaCotizacion, MontoPagado, Vuelto, SaldoFavor, SucursalId)
            SELECT v.FechaHora, v.MetodoPago, v.Descuento, v.TotalFinal, 'P-' || n.i, v.FormatoTicket, v.MonedaId, v.MonedaCotizacion, v.MontoPagado, v.Vuelto, v.SaldoFavor, v.SucursalId
            FROM Ventas v, n WHERE v.Id = @Id", new { Id = primera });

        var hoy = DateTime.Today;
        // Asks for 50 rows. The assertions require exactly the 50 most recent rows, including the
        // newest id.
        var vista = (await db.GetHistorialPreviewAsync(hoy.AddDays(-2), hoy.AddDays(2), 50, null)).ToList();

        Assert.Equal(50, vista.Count);
        Assert.Equal(primera + 40000, vista.Max(v => v.VentaId));
    }

    [Fact]
    public async Task RangoInvertido_IncluyeTodoElDiaDelFinAMedianoche()
    {
        var db = await OpenAsync();
        int id = await db.SaveProductoAsync(Producto("Media", 10m, 20m, 40m, "Ropa"), false);
        await VenderAsync(db, "Efectivo", id, "Media", 1m, 40m, 20m);

        // Las fechas llegan al revés: el fin, hoy a medianoche, pasa a ser el inicio del rango.
        var hoy = DateTime.Today;
        // The range arrives as (today + 2, today). The count of 1 requires that the bounds are
        // swapped and that the new start, today at midnight, still includes a sale made later
        // today.
        Assert.Equal(1, await db.GetVentasCountAsync(hoy.AddDays(2), hoy));
    }

    [Fact]
    public async Task Analitica_DelPeriodo_SumaFacturacionYCostoDeLasVentas()
    {
        var db = await OpenAsync();
        int id = await db.SaveProductoAsync(Producto("Buzo", 20m, 60m, 150m, "Ropa"), false);
        await VenderAsync(db, "Efectivo", id, "Buzo", 2m, 150m, 60m);
        await VenderAsync(db, "Efectivo", id, "Buzo", 1m, 150m, 60m);

        var hoy = DateTime.Today;
        var resumen = await db.GetVentasAnalyticsResumenAsync(hoy.AddDays(-2), hoy.AddDays(2));

        Assert.Equal(2, resumen.Cantidad);
        // Billing is 2 × 150 + 1 × 150 = 450, cost is 3 × 60 = 180, and the margin is 270.
        Assert.Equal(450m, resumen.TotalArs);
        Assert.Equal(180m, resumen.CostoArs);
        Assert.Equal(270m, resumen.TotalArs - resumen.CostoArs);
    }

    [Fact]
    public async Task ResumenPorMetodoDePago_CuentaCadaVentaDelMetodo()
    {
        var db = await OpenAsync();
        int id = await db.SaveProductoAsync(Producto("Gorra", 20m, 40m, 80m, "Ropa"), false);
        await VenderAsync(db, "Efectivo", id, "Gorra", 1m, 80m, 40m);
        await VenderAsync(db, "Efectivo", id, "Gorra", 2m, 80m, 40m);
        await VenderAsync(db, "Tarjeta", id, "Gorra", 1m, 80m, 40m);

        var hoy = DateTime.Today;
        var metodos = await db.GetMetodoPagoSummaryAsync(hoy.AddDays(-2), hoy.AddDays(2));

        // Each method appears as one row. Efectivo is 80 + 2 × 80 = 240 over 2 sales.
        var efectivo = Assert.Single(metodos, m => m.MetodoPago == "Efectivo");
        Assert.Equal(2, efectivo.Cantidad);
        Assert.Equal(240m, efectivo.Total);
        Assert.Equal(1, Assert.Single(metodos, m => m.MetodoPago == "Tarjeta").Cantidad);
    }

    [Fact]
    public async Task InformeStock_ValorizaYListaLosProductosBajoCosto()
    {
        var db = await OpenAsync();
        await db.SaveProductoAsync(Producto("Jabon", 10m, 100m, 150m, "Limpieza"), false);
        await db.SaveProductoAsync(Producto("Lavandina", 4m, 50m, 40m, "Limpieza"), false);

        var resumen = await db.GetStockReportSummaryAsync();

        Assert.Equal(2, resumen.TotalProductos);
        Assert.Equal(14m, resumen.UnidadesTotales);
        // Cost is 10 × 100 + 4 × 50 = 1200 and sale value is 10 × 150 + 4 × 40 = 1660. Only
        // Lavandina sells below cost, and its -40 matches (40 − 50) × 4 units.
        Assert.Equal(1200m, resumen.ValorizacionCosto);
        Assert.Equal(1660m, resumen.ValorizacionVenta);
        var bajoCosto = Assert.Single(resumen.ProductosBajoCosto);
        Assert.Equal("Lavandina", bajoCosto.Articulo);
        Assert.Equal(-40m, bajoCosto.Diferencia);
        Assert.False(resumen.EsParcial);
    }
}
