/*
 * Checks three helpers. ListaPrecioSeguimiento recomputes derived price lists after the base price
 * changes. RubrosHelper maps business categories to the market sources that get searched.
 * StockLevelRefreshPolicy decides which field changes and modules make the stock level reload.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests;

public class StockPreciosYRubrosTests
{
    /// <summary>
    /// This builds a chain of lists: list 1 is its own base at 0%, list 2 is list 1 minus 10%, and
    /// list 3 is list 2 plus 20%.
    /// </summary>
    private static List<ListaPrecio> Listas() => new()
    {
        new ListaPrecio { Id = 1, Nombre = "Lista 1", Activa = true, BaseListId = 1, Porcentaje = 0m },
        new ListaPrecio { Id = 2, Nombre = "Mayorista", Activa = true, BaseListId = 1, Porcentaje = -10m },
        new ListaPrecio { Id = 3, Nombre = "Tarjeta", Activa = true, BaseListId = 2, Porcentaje = 20m }
    };

    [Fact]
    public void EdicionDePrecios_LasListasQueSeguianASuBaseSeRecalculan_YLasPuestasAManoSeOfrecen()
    {
        // Al abrir: la lista 2 seguía a la 1 (100 - 10% = 90); la 3 estaba puesta a mano (100, no 108).
        var originales = new Dictionary<int, decimal> { [1] = 100m, [2] = 90m, [3] = 100m };
        // Only list 1 changed, from 100 to 200.
        var actuales = new Dictionary<int, decimal> { [1] = 200m, [2] = 90m, [3] = 100m };

        // The fourth set holds lists edited by hand in this session, and the fifth holds lists the
        // user asked to recalculate.
        var r = ListaPrecioSeguimiento.Aplicar(Listas(), originales, actuales, new HashSet<int>(), new HashSet<int>());

        // On open, list 2 matched its formula (90), so it follows: 200 − 10% = 180. List 3 was 100
        // rather than 108, so it keeps 100 and is only offered.
        Assert.Equal(180m, r.Precios[2]);
        Assert.Equal(100m, r.Precios[3]);
        Assert.Equal(new[] { 3 }, r.OfrecenRecalcular);

        // Pedir recalcular la lista 3 la deriva de la 2 ya recalculada (180 + 20% = 216).
        r = ListaPrecioSeguimiento.Aplicar(Listas(), originales, actuales, new HashSet<int>(), new HashSet<int> { 3 });
        Assert.Equal(216m, r.Precios[3]);
        Assert.Empty(r.OfrecenRecalcular);

        // Una lista editada a mano en esta sesión no se pisa aunque siguiera a su base.
        r = ListaPrecioSeguimiento.Aplicar(Listas(), originales, actuales, new HashSet<int> { 2 }, new HashSet<int>());
        Assert.Equal(90m, r.Precios[2]);
        Assert.Contains(2, r.OfrecenRecalcular);
    }

    [Fact]
    public void MercadosPorRubro_SinRubrosOConOtroSonTodos_YUnRubroFiltra()
    {
        // Null, blank and "Otro" all give the full market list.
        var todos = RubrosHelper.GetMercadosParaRubros(null);
        Assert.Equal(todos, RubrosHelper.GetMercadosParaRubros(new[] { " ", "Otro" }));
        Assert.Contains("Easy", todos);

        var almacen = RubrosHelper.GetMercadosParaRubros(new[] { "Almacen" });
        Assert.Contains("Coto", almacen);
        Assert.Contains("MercadoLibre", almacen);
        Assert.DoesNotContain("Easy", almacen);

        // "Otro" has no markets of its own.
        Assert.Empty(RubrosHelper.GetMercadosDeRubro("Otro"));
        Assert.True(RubrosHelper.EsMercadoIndumentaria("Sportline"));
        // Whether a market is searched by EAN is decided per market.
        Assert.False(RubrosHelper.BuscaPorEan("Norauto"));
        Assert.True(RubrosHelper.BuscaPorEan("Coto"));
    }

    [Fact]
    public void CambioDeCampo_SoloLosDeStockDeLasTablasDeStockAfectanElNivel()
    {
        // The table name is matched ignoring case ("productos" works too).
        Assert.Equal(StockLevelChangeEffect.Cantidad, StockLevelRefreshPolicy.Affects("Productos", "Cantidad"));
        Assert.Equal(StockLevelChangeEffect.Minimo, StockLevelRefreshPolicy.Affects("productos", "StockMinimo"));
        Assert.Equal(StockLevelChangeEffect.NoAffects, StockLevelRefreshPolicy.Affects("Productos", "PrecioVenta"));
        // Cantidad in Ventas doesn't affect the stock level.
        Assert.Equal(StockLevelChangeEffect.NoAffects, StockLevelRefreshPolicy.Affects("Ventas", "Cantidad"));

        // The same module on both sides reloads; Productos against StockPorSucursal with true does
        // not. For Ventas, the table reload follows only the flag.
        Assert.True(StockLevelRefreshPolicy.Decide(TiposModuloStock.Productos, TiposModuloStock.Productos, false).RecargarModuloActivo);
        Assert.False(StockLevelRefreshPolicy.Decide(TiposModuloStock.Productos, TiposModuloStock.StockPorSucursal, true).RecargarModuloActivo);
        Assert.False(StockLevelRefreshPolicy.DebeRecargarTabla("Ventas", false));
        Assert.True(StockLevelRefreshPolicy.DebeRecargarTabla("Ventas", true));
    }
}
