/*
 * Tests the stock grid helpers and product rules. Pure helpers are checked with literal values:
 * sort cycling, inline code validation, barcode zero padding, price-from-margin and price
 * adjustment, and label scale fitting. The database tests seed a temporary SQLite file with raw
 * SQL. One test switches Settings.Default to cloud mode for one branch and restores it afterwards.
 * Because of that shared Settings state, the class runs in a collection with parallelization
 * disabled.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using Xunit;

namespace sistemaStock.Tests;

/// <summary>El modo Nube y la sucursal salen de Settings: estas pruebas no corren junto a otras.</summary>
[CollectionDefinition("StockSucursalNube", DisableParallelization = true)]
public sealed class StockSucursalNubeCollection { }

[Collection("StockSucursalNube")]
public class StockListadoYProductoTests
{
    [Fact]
    public void OrdenDelListado_AlternaAscendenteDescendenteYVuelveAlOrdenPorDefecto()
    {
        // An unknown column name maps to Default, so new columns fall back to the default order.
        var campo = StockGridSort.FieldFor("PrecioVenta");
        Assert.Equal(StockSortField.PrecioVenta, campo);
        Assert.Equal(StockSortField.Default, StockGridSort.FieldFor("ColumnaNueva"));

        // Clicking the same column cycles through ascending, then descending, then the default
        // order.
        var paso1 = StockGridSort.Next(StockSortField.Default, false, campo);
        var paso2 = StockGridSort.Next(paso1.Field, paso1.Descending, campo);
        var paso3 = StockGridSort.Next(paso2.Field, paso2.Descending, campo);
        Assert.Equal((StockSortField.PrecioVenta, false), paso1);
        Assert.Equal((StockSortField.PrecioVenta, true), paso2);
        Assert.Equal(StockSortField.Default, paso3.Field);
        // Otra columna arranca ascendente.
        Assert.Equal((StockSortField.Marca, false), StockGridSort.Next(StockSortField.PrecioVenta, true, StockSortField.Marca));
    }

    [Fact]
    public void EdicionEnLaGrilla_CodigoCortoSoloSiYaEraElGuardado()
    {
        // Null means accepted. An empty code, a product with no saved code, and a code that equals
        // the saved one after trimming all pass. A short code that differs from the saved one is
        // rejected.
        Assert.Null(StockInlineEditRules.ValidateCodigo("", "7790001"));
        Assert.Null(StockInlineEditRules.ValidateCodigo("7790001", null));
        Assert.Null(StockInlineEditRules.ValidateCodigo(" 123 ", "123"));
        Assert.NotNull(StockInlineEditRules.ValidateCodigo("123", "7790001"));
    }

    [Fact]
    public async Task EdicionEnLaGrilla_CodigoDeUnaVarianteAjena_EsDuplicadoAunqueElProductoNoTengaPadre()
    {
        var dir = Directory.CreateTempSubdirectory("stock-db-").FullName;
        try
        {
            var db = new DatabaseHelper($"Data Source={Path.Combine(dir, "stock.db")}", "SQLite");
            await db.EnsureDatabaseSetupAsync();
            await db.ExecuteAsync("INSERT INTO Productos (Id, Articulo, CodigoBarra, PadreID, Cantidad) VALUES (1, 'Remera', NULL, NULL, 0), (2, 'Remera talle M', '7790000000024', 1, 5), (3, 'Gorra', '7790000000031', NULL, 4)");

            // La gorra no tiene padre: el código de la variante de la remera ya está usado.
            var gorra = new Producto { Id = 3, Articulo = "Gorra", CodigoBarra = "7790000000031" };
            // The duplicate is reported by the other product's article name, even though the
            // edited product has no parent.
            Assert.Equal("Remera talle M", await StockInlineEditRules.FindDuplicateArticuloAsync(db, gorra, "7790000000024", CancellationToken.None));
        }
        finally
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task BorrarConVariantes_EnCatalogoSeparado_NoLoFrenaUnaVarianteDeOtraSucursal()
    {
        var dir = Directory.CreateTempSubdirectory("stock-db-").FullName;
        var s = Properties.Settings.Default;
        // Settings.Default is process-wide state, so the three values are saved here and restored
        // in finally.
        var anterior = (s.AppMode, s.CloudBranchId, s.CloudCatalogMode);
        try
        {
            var db = new DatabaseHelper($"Data Source={Path.Combine(dir, "stock.db")}", "SQLite");
            await db.EnsureDatabaseSetupAsync();
            // La talla L es de la sucursal 1 y un carrito abierto la reserva.
            await db.ExecuteAsync("INSERT INTO Productos (Id, Articulo, PadreID, SucursalId, Cantidad) VALUES (1, 'Remera', NULL, 2, 0), (2, 'Remera talle M', 1, 2, 3), (3, 'Remera talle L', 1, 1, 4)");
            // The reservation entry targets product id 3, the size L from branch 1.
            await db.ExecuteAsync("INSERT INTO CloudOfflineSyncState (StateKey, StateValue) VALUES ('cart_stock_reserved:c1', '{\"Revision\":1,\"Targets\":{\"3\":1}}')");

            // En la sucursal 2 se borran la remera y su talla M; la talla L de la sucursal 1 queda.
            (s.AppMode, s.CloudBranchId, s.CloudCatalogMode) = ("Nube", 2, "separate");
            await db.DeleteProductoConVariantesAsync(1);

            // Only the branch-2 parent and its size M are removed. The reservation held on branch
            // 1's size L does not block the delete.
            Assert.Equal(new long[] { 3 }, await db.QueryAsync<long>("SELECT Id FROM Productos ORDER BY Id"));
        }
        finally
        {
            (s.AppMode, s.CloudBranchId, s.CloudCatalogMode) = anterior;
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void CodigoEscaneado_CoincideConElGuardadoConOtrosCerosALaIzquierda()
    {
        // The match ignores leading zeros only when the rest is digits, so "A13" does not match
        // "13".
        Assert.True(BarcodeLookupHelper.CoincideConCeros("00013", "13"));
        Assert.False(BarcodeLookupHelper.CoincideConCeros("A13", "13"));
        // Candidates are the raw code plus left-padded forms of length 5, 8, 12, 13 and 14.
        Assert.Equal(new[] { "123", "00123", "00000123", "000000000123", "0000000000123", "00000000000123" },
            BarcodeLookupHelper.GenerarCandidatos("123"));
        Assert.Equal("00013", BarcodeLookupHelper.CompletarConCeros("13"));
    }

    [Fact]
    public void PrecioDesdeLaGanancia_RedondeaSiempreHaciaArriba()
    {
        Assert.Equal(100m, GananciaPrecio.PrecioDesdePorcentaje(80m, 25m, RedondeoPrecio.Ninguno));
        // 80 × 1.25 = 100. 100 × 1.234 = 123.4, which A10 rounds up to 130. The margin on cost is
        // (100 − 80) / 80 = 25%.
        Assert.Equal(130m, GananciaPrecio.PrecioDesdePorcentaje(100m, 23.4m, RedondeoPrecio.A10));
        Assert.Equal(25m, GananciaPrecio.PorcentajeSobreCosto(100m, 80m));
        Assert.True(GananciaPrecio.TryCostoDesdePaquete(1000m, 12m, out var costo));
        // 1000 / 12 = 83.333…, kept to two decimals. A pack of zero units is rejected.
        Assert.Equal(83.33m, costo);
        Assert.False(GananciaPrecio.TryCostoDesdePaquete(1000m, 0m, out _));
        Assert.True(GananciaPrecio.VendeABajoCosto(70m, 80m));
    }

    [Fact]
    public void AjusteDePrecios_PorPorcentajeOMonto_NuncaDejaUnPrecioEnCero()
    {
        // 200 + 10% = 220 and 200 − 50 = 150. Lowering 100 by 150 fails and leaves the out value
        // at 0.
        Assert.True(PrecioRedondeo.TryAjustar(200m, 10m, porMonto: false, incrementar: true, out var nuevo));
        Assert.Equal(220m, nuevo);
        Assert.True(PrecioRedondeo.TryAjustar(200m, 50m, porMonto: true, incrementar: false, out nuevo));
        Assert.Equal(150m, nuevo);
        // Bajar más que el precio no se acepta.
        Assert.False(PrecioRedondeo.TryAjustar(100m, 150m, porMonto: true, incrementar: false, out nuevo));
        Assert.Equal(0m, nuevo);

        // "-25%" of 80 gives 60. "-100%" would give 0, so it is rejected.
        Assert.True(PrecioRedondeo.TryParseNuevoPrecio("-25%", 80m, out nuevo));
        Assert.Equal(60m, nuevo);
        Assert.False(PrecioRedondeo.TryParseNuevoPrecio("-100%", 80m, out _));
    }

    [Fact]
    public void AjusteDeEtiqueta_BuscaLaMayorEscalaQueEntra()
    {
        // La etiqueta entra hasta 1,5x: la búsqueda queda a menos de una centésima por debajo.
        var escala = BarcodeAutoFit.FindScale(s => s <= 1.5);
        Assert.InRange(escala!.Value, 1.49, 1.5);
        Assert.Equal(BarcodeAutoFit.MaxScale, BarcodeAutoFit.FindScale(_ => true));
        Assert.Null(BarcodeAutoFit.FindScale(_ => false));
        // 12 × 0.5 = 6. 12 × 0.01 = 0.12, which is raised to a minimum of 1.
        Assert.Equal(6d, BarcodeAutoFit.ScaledSize(12, 0.5));
        Assert.Equal(1d, BarcodeAutoFit.ScaledSize(12, 0.01));
    }
}
