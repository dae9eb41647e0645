/*
 * Tests ReposicionCalculator. Calcular takes stock, minimum, sales in the period, whether the
 * product is sold by weight, the period's days and the horizon's days. From these it derives daily
 * sales, days of cover, the reason to list the product and the suggested order. Ordenar then sorts
 * items by urgency. ReposicionExportPlan groups items by supplier and fixes the order of the
 * exported columns.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

public class StockReposicionTests
{
    [Fact]
    public void Calcular_VentasDelPeriodo_SugiereLoQueFaltaParaElHorizonte()
    {
        // 45 vendidas en 30 días, pedir para 20 días, stock 10: 45 × 20 / 30 − 10 = 20.
        var calculo = ReposicionCalculator.Calcular(10m, null, 45m, false, 30, 20);

        // 45 / 30 = 1.5 a day. 10 / 1.5 = 6.67, which becomes 6 days of cover, under the 20-day
        // horizon.
        Assert.Equal(1.5m, calculo.VentaDiaria);
        Assert.Equal(ReposicionCobertura.Dias, calculo.Cobertura);
        Assert.Equal(6, calculo.DiasCobertura);
        Assert.Equal(ReposicionMotivo.SeAgotaPronto, calculo.Motivo);
        Assert.Equal(20m, calculo.Sugerido);
        Assert.True(calculo.Listado);
    }

    [Fact]
    public void Calcular_EnElMinimoSinVentas_ListaBajoElMinimoConAlMenosUno()
    {
        // Stock equal to the minimum of 5 with no sales still counts as under the minimum, and the
        // suggestion is at least 1.
        var calculo = ReposicionCalculator.Calcular(5m, 5m, null, false, 30, 30);

        Assert.Equal(ReposicionCobertura.SinVentas, calculo.Cobertura);
        Assert.Null(calculo.DiasCobertura);
        Assert.Equal(ReposicionMotivo.BajoElMinimo, calculo.Motivo);
        Assert.Equal(1m, calculo.Sugerido);
    }

    [Fact]
    public void Calcular_PorPeso_RedondeaAlGramoDeArriba()
    {
        // 1.2341 / 30 × 30 − 0.5 = 0.7341, rounded up to the next gram, gives 0.735.
        var calculo = ReposicionCalculator.Calcular(0.5m, null, 1.2341m, true, 30, 30);

        Assert.Equal(ReposicionMotivo.SeAgotaPronto, calculo.Motivo);
        Assert.Equal(0.735m, calculo.Sugerido);
    }

    [Fact]
    public void Ordenar_Urgencia_AgotadosPrimeroYSinVentasAlFinal()
    {
        // "sin-ventas" has no sales and a threshold of 10 with a stock of 8.
        var items = new[]
        {
            Item("sin-ventas", 8m, null),
            Item("dias", 10m, 45m),
            Item("agotado", 0m, 3m),
        };

        var ordenados = ReposicionCalculator.Ordenar(items, ReposicionOrden.Urgencia, null);

        // The sold-out item comes first and the one without sales comes last.
        Assert.Equal(new[] { "agotado", "dias", "sin-ventas" }, ordenados.Select(i => i.Articulo));
        Assert.Equal("Agotado", ordenados[0].AlcanzaParaDisplay);
        // The six days of cover appear in the display text.
        Assert.Equal("Se agota en 6 días", ordenados[1].MotivoDisplay);
    }

    /// <summary>
    /// The threshold of 10 is set only for items without sales, so their listing depends on the
    /// minimum.
    /// </summary>
    private static ReposicionItem Item(string articulo, decimal stock, decimal? ventas) => new()
    {
        StableKey = articulo,
        Articulo = articulo,
        CantidadTotal = stock,
        UmbralAplicado = ventas is null ? 10m : null,
        VentasNetas = ventas,
        Calculo = ReposicionCalculator.Calcular(stock, ventas is null ? 10m : null, ventas, false, 30, 20)
    };
}

/// <summary>
/// Every item has stock 0, minimum 2 and no sales, so all are listed and only the supplier and
/// column rules vary.
/// </summary>
public class StockReposicionExportPlanTests
{
    [Fact]
    public void Crear_AgrupaPorProveedorConSinProveedorAlFinalYColumnasEnOrdenFijo()
    {
        // "acme" and "ACME" fall into one group. A null supplier goes to "Sin proveedor", which
        // comes last.
        var items = new[]
        {
            Item("Yerba", "Zeta SA"),
            Item("Azúcar", null),
            Item("Café", "acme"),
            Item("Té", "ACME"),
        };

        // The columns requested are Sugerido, Codigo and CostoEstimado, in that order.
        var plan = ReposicionExportPlan.Crear(
            items,
            new[] { ReposicionColumna.Sugerido, ReposicionColumna.Codigo, ReposicionColumna.CostoEstimado },
            ReposicionAgrupacion.Proveedor,
            variantes: false,
            diasVentas: 30,
            etiquetaAtributo1: null,
            etiquetaAtributo2: null);

        // The title keeps the spelling "acme", and the groups are sorted ignoring case: acme
        // before Zeta SA.
        Assert.Equal(new[] { "Proveedor: acme", "Proveedor: Zeta SA", "Sin proveedor" }, plan.Grupos.Select(g => g.Titulo));
        Assert.Equal(2, plan.Grupos[0].Items.Count);
        // Sin "Ver costos" el costo se descarta y el resto sigue el orden del reporte.
        Assert.Equal(new[] { ReposicionColumna.Codigo, ReposicionColumna.Sugerido }, plan.Columnas);
        // IndiceSugerido is Sugerido's position in the final columns: 1, after Codigo.
        Assert.Equal(1, plan.IndiceSugerido);
    }

    /// <summary>
    /// CodigoBarra reuses the product name, so each code is distinct.
    /// </summary>
    private static ReposicionItem Item(string articulo, string proveedor) => new()
    {
        StableKey = articulo,
        Articulo = articulo,
        CodigoBarra = articulo,
        Proveedor = proveedor,
        Calculo = ReposicionCalculator.Calcular(0m, 2m, null, false, 30, 30)
    };
}
