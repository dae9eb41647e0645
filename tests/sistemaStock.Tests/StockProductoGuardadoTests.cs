using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

/// <summary>
/// El guardado de un producto como lo hace la pantalla de producto, sobre un SQLite temporal.
/// </summary>
public sealed class StockProductoGuardadoTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("stock-db-").FullName;

    public void Dispose()
    {
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private async Task<DatabaseHelper> OpenAsync()
    {
        var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "stock.db")}", "SQLite");
        await db.EnsureDatabaseSetupAsync();
        return db;
    }

    // Con código de barras el guardado avisa el precio a App (WPF): corre en Windows.
    [WindowsFact]
    public async Task ProductoEditado_GuardaElCambioDeStock_YSumarAlExistenteActualizaElPrecio()
    {
        var db = await OpenAsync();
        var producto = new Producto
        {
            Articulo = "Yerba 1kg",
            Marca = "Prueba",
            CodigoBarra = "7790000000017",
            Cantidad = 10m,
            PrecioUnitario = 50m,
            PrecioVenta = 100m,
            AlicuotaIva = 21m
        };
        int id = await db.SaveProductoAsync(producto, false);

        // Edición: la pantalla manda solo la diferencia contra la cantidad cargada.
        producto.Id = id;
        producto.PrecioVenta = 120m;
        producto.Cantidad = 14m;
        await db.SaveProductoConStockAsync(producto, 4m, true);
        var guardado = await db.GetProductoPorIdAsync(id);
        Assert.Equal(14m, await db.GetStockAsync(id));
        Assert.Equal(120m, guardado.PrecioVenta);

        // Alta con un código que ya existe: se suma al producto y se toma el costo nuevo.
        var suma = await db.SumarStockAProductoExistenteAsync(id, 6m, new SumarStockPrecios { PrecioUnitario = 55m });
        Assert.Equal(20m, suma.StockNuevo);
        Assert.Equal(20m, await db.GetStockAsync(id));
        Assert.Equal(55m, (await db.GetProductoPorIdAsync(id)).PrecioUnitario);
    }

    // Sin código de barras no hay precio compartido que avisar: el ajuste de stock de la grilla corre aquí.
    [Fact]
    public async Task AjusteDeStock_SinCodigo_GuardaLaDiferencia_YUnProductoBorradoSeRechaza()
    {
        var db = await OpenAsync();
        var producto = new Producto { Articulo = "Pan casero", Cantidad = 3m, PrecioUnitario = 10m, PrecioVenta = 25m };
        int id = await db.SaveProductoAsync(producto, false);

        producto.Id = id;
        producto.Cantidad = 8m;
        producto.PrecioVenta = 30m;
        await db.SaveProductoConStockAsync(producto, 5m, true);

        Assert.Equal(8m, await db.GetStockAsync(id));
        Assert.Equal(30m, (await db.GetProductoPorIdAsync(id)).PrecioVenta);

        Assert.Equal(6m, await db.UpdateStockAsync(id, -2m));
        await Assert.ThrowsAsync<CartProductDeletedException>(() => db.UpdateStockAsync(id + 99, 1m));
    }
}
