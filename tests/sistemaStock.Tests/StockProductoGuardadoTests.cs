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
}
