using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using sistemaStock.Helpers;

namespace sistemaStock.Models;

/// <summary>
/// Reglas PURAS del panel de ganancia real: el mapa de productos, las alertas curadas,
/// el IVA por producto y el margen actual. Sin DB ni estado.
/// </summary>
public static class GananciaInsights
{
    /// <summary>Tope de alertas del panel.</summary>
    public const int MaxAlertas = 3;

    /// <summary>Umbral de margen (fracción) para marcar un precio atrasado.</summary>
    public const decimal UmbralMargenPrecioAtrasado = 0.05m;

    /// <summary>Diferencia de margen (fracción: 0,02 = 2 puntos) que dispara la alerta "margen bajo".</summary>
    public const decimal UmbralMargenBajo = 0.02m;

    /// <summary>Los descuentos deben crecer al menos un 20 % para disparar la alerta.</summary>
    public const decimal UmbralDescuentosSuben = 0.20m;

    /// <summary>
    /// Tie-break order for alerts of equal amount; the position in this array sets the order.
    /// </summary>
    private static readonly string[] OrdenAlertas =
    {
        "margen_bajo", "precios_atrasados", "bajo_costo", "descuentos_suben", "sin_costo", "retiros_mayores"
    };

    /// <summary>
    /// Dot groups thousands and comma marks decimals; pattern 1 puts a minus sign before the
    /// number.
    /// </summary>
    private static readonly NumberFormatInfo MilesArgentinos = new()
    {
        NumberGroupSeparator = ".",
        NumberDecimalSeparator = ",",
        NumberNegativePattern = 1,
        NumberDecimalDigits = 0
    };

    /// <summary>
    /// Mediana de los valores: con cantidad par, el promedio de los dos del medio. 0 si no hay valores.
    /// </summary>
    public static decimal Mediana(IEnumerable<decimal> valores)
    {
        var ordenados = valores.OrderBy(v => v).ToArray();
        if (ordenados.Length == 0) return 0m;

        var mitad = ordenados.Length / 2;
        return ordenados.Length % 2 == 1
            ? ordenados[mitad]
            : (ordenados[mitad - 1] + ordenados[mitad]) / 2m;
    }

    /// <summary>
    /// Clasifica las filas con margen calculable en cuatro cuadrantes según las medianas de margen
    /// y ganancia del propio conjunto: margen>=med + ganancia>=med ESTRELLA, margen<med +
    /// ganancia>=med CABALLITO, margen>=med + ganancia<med JOYA, ambos por debajo A REVISAR.
    /// Cada cuadrante queda ordenado por ganancia desc y después por nombre.
    /// </summary>
    public static MapaProductos ClasificarMapaProductos(IEnumerable<GananciaGrupo> filas)
    {
        // Rows without a margin are excluded both from the medians and from the map.
        var conMargen = (filas ?? Enumerable.Empty<GananciaGrupo>()).Where(f => f.Margen.HasValue).ToList();
        var medianaMargen = Mediana(conMargen.Select(f => f.Margen!.Value));
        var medianaGanancia = Mediana(conMargen.Select(f => f.Ganancia));

        var mapa = new MapaProductos
        {
            MedianaMargen = decimal.Round(medianaMargen, 4, MidpointRounding.AwayFromZero),
            MedianaGanancia = decimal.Round(medianaGanancia, 2, MidpointRounding.AwayFromZero)
        };

        foreach (var fila in conMargen)
        {
            // Values equal to the median count as high, so with an odd count the middle row always
            // lands on a high side.
            var margenAlto = fila.Margen!.Value >= medianaMargen;
            var gananciaAlta = fila.Ganancia >= medianaGanancia;
            if (margenAlto && gananciaAlta) mapa.Estrellas.Add(fila);
            else if (!margenAlto && gananciaAlta) mapa.Caballitos.Add(fila);
            else if (margenAlto) mapa.Joyas.Add(fila);
            else mapa.ARevisar.Add(fila);
        }

        foreach (var cuadrante in new[] { mapa.Estrellas, mapa.Caballitos, mapa.Joyas, mapa.ARevisar })
        {
            cuadrante.Sort((a, b) =>
            {
                var porGanancia = b.Ganancia.CompareTo(a.Ganancia);
                // Equal profit is ordered by name using the current culture, so the order can
                // differ between cultures.
                return porGanancia != 0 ? porGanancia : StringComparer.CurrentCultureIgnoreCase.Compare(a.Nombre, b.Nombre);
            });
        }

        return mapa;
    }

    /// <summary>
    /// Arma las alertas curadas del período: hasta <see cref="MaxAlertas"/>, ordenadas por monto del
    /// impacto desc; a igual monto, según el orden fijo de códigos. Lista vacía si no hay nada que avisar.
    /// </summary>
    public static List<GananciaAlerta> ConstruirAlertas(GananciaAlertaEntrada entrada)
    {
        ArgumentNullException.ThrowIfNull(entrada);
        var candidatas = new List<GananciaAlerta>();

        var totales = entrada.Totales;
        // Fires only when there is a comparison and the margin fell by at least 2 points; the
        // impact is the lost fraction times sales with cost, e.g. 0.03 x 100,000 = 3,000.
        if (totales.Margen is { } margen && entrada.Anterior?.Margen is { } margenAnt
            && margenAnt - margen >= UmbralMargenBajo)
        {
            candidatas.Add(new GananciaAlerta
            {
                Codigo = "margen_bajo",
                Monto = Redondear((margenAnt - margen) * totales.VentasConCosto),
                Mensaje = $"Tu margen bajó de {FormatoPorcentaje(margenAnt)} a {FormatoPorcentaje(margen)}"
                          + (entrada.PreciosAtrasadosCantidad > 0 ? $": {entrada.PreciosAtrasadosCantidad} productos con precio atrasado" : string.Empty)
            });
        }

        if (entrada.PreciosAtrasadosCantidad > 0)
        {
            candidatas.Add(new GananciaAlerta
            {
                Codigo = "precios_atrasados",
                Monto = Redondear(entrada.PreciosAtrasadosMonto),
                Cantidad = entrada.PreciosAtrasadosCantidad,
                Mensaje = $"{entrada.PreciosAtrasadosCantidad} productos te dejan menos que antes: el costo subió y el precio no"
            });
        }

        if (entrada.BajoCostoCantidad > 0)
        {
            candidatas.Add(new GananciaAlerta
            {
                Codigo = "bajo_costo",
                Monto = Redondear(entrada.BajoCostoPerdida),
                Cantidad = entrada.BajoCostoCantidad,
                Mensaje = $"Vendiste {entrada.BajoCostoCantidad} veces por debajo del costo y perdiste {FormatoMonto(entrada.BajoCostoPerdida)}"
            });
        }

        // Example: 1,000 before requires at least 1,200 now; the impact is 200.
        if (entrada.DescuentosAnterior is { } descAnt && descAnt > 0m
            && entrada.Descuentos >= descAnt * (1m + UmbralDescuentosSuben))
        {
            candidatas.Add(new GananciaAlerta
            {
                Codigo = "descuentos_suben",
                Monto = Redondear(entrada.Descuentos - descAnt),
                Mensaje = $"Los descuentos crecieron {FormatoPorcentaje(entrada.Descuentos / descAnt - 1m)}: diste {FormatoMonto(entrada.Descuentos)}"
            });
        }

        if (totales.VentasSinCosto > 0m)
        {
            candidatas.Add(new GananciaAlerta
            {
                Codigo = "sin_costo",
                Monto = Redondear(totales.VentasSinCosto),
                Mensaje = $"Vendiste {FormatoMonto(totales.VentasSinCosto)} en productos sin costo cargado"
            });
        }

        // Withdrawals above profit count, including when profit is negative; the impact is the
        // gap.
        if (entrada.Retiros > 0m && entrada.Retiros > totales.Ganancia)
        {
            candidatas.Add(new GananciaAlerta
            {
                Codigo = "retiros_mayores",
                Monto = Redondear(entrada.Retiros - totales.Ganancia),
                Mensaje = $"Retiraste {FormatoMonto(entrada.Retiros)} y ganaste {FormatoMonto(totales.Ganancia)}: el negocio se está descapitalizando"
            });
        }

        // The sort runs before the cutoff, so the 3 largest alerts are kept.
        return candidatas
            .OrderByDescending(a => a.Monto)
            .ThenBy(a => Array.IndexOf(OrdenAlertas, a.Codigo))
            .Take(MaxAlertas)
            .ToList();
    }

    /// <summary>Monto redondeado a unidades, con formato de moneda.</summary>
    public static string FormatoMonto(decimal valor) => RedondearUnidades(valor).ToCurrencyClean();

    /// <summary>Porcentaje para texto corrido: fracción a unidades enteras con punto de miles ("53%").</summary>
    public static string FormatoPorcentaje(decimal fraccion)
        => RedondearUnidades(fraccion * 100m).ToString("N0", MilesArgentinos) + "%";

    /// <summary>
    /// Qué % de IVA carga el producto al VENDER: fuera de Uruguay, la alícuota para el
    /// responsable inscripto y 0 para el resto; en Uruguay, <paramref name="ivaGestionPorcentaje"/>
    /// si <paramref name="uySinIvaGestion"/> y 0 si no.
    /// </summary>
    public static decimal? IvaPorcentajeProducto(
        bool esUruguay, bool esResponsableInscripto, bool uySinIvaGestion, decimal? alicuotaIva, decimal? ivaGestionPorcentaje)
    {
        if (!esUruguay)
            return esResponsableInscripto ? alicuotaIva ?? 0m : 0m;

        // In Uruguay this can return null when the management rate is null; outside Uruguay the
        // result is never null.
        return uySinIvaGestion ? ivaGestionPorcentaje : 0m;
    }

    /// <summary>
    /// Margen de UN producto con los precios y costos ACTUALES: precio llevado a neto con
    /// <paramref name="ivaPorcentaje"/>, y el costo también si los costos incluyen IVA.
    /// Null si el precio o el costo no son mayores a cero.
    /// </summary>
    public static MargenProducto? MargenActualProducto(decimal precioVenta, decimal costo, decimal ivaPorcentaje, bool costosIncluyenIva)
    {
        if (precioVenta <= 0m || costo <= 0m) return null;

        // Example: 21% gives a divisor of 1.21, so a price of 121 becomes a net of 100.
        var divisor = 1m + ivaPorcentaje / 100m;
        var neto = precioVenta / divisor;
        var costoNeto = costosIncluyenIva ? costo / divisor : costo;
        // Guards negative VAT rates below -100% that would make the net zero or negative.
        if (neto <= 0m) return null;

        return new MargenProducto(neto, costoNeto, (neto - costoNeto) / neto);
    }

    private static decimal Redondear(decimal valor) => decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
    private static decimal RedondearUnidades(decimal valor)
    {
        var entero = decimal.Round(valor, 0, MidpointRounding.AwayFromZero);
        // Normalizes negative zero such as -0.4 rounded so "-0" is never shown.
        return entero == 0m ? 0m : entero;
    }
}

/// <summary>Foto de un producto para el margen neto de IVA (ver <see cref="GananciaInsights.MargenActualProducto"/>).</summary>
public readonly record struct MargenProducto(decimal Neto, decimal CostoNeto, decimal Margen)
{
    /// <summary>El neto de venta queda por debajo del costo neto.</summary>
    public bool BajoCosto => Neto < CostoNeto;
}

/// <summary>
/// Ajustes opcionales de <see cref="GananciaConsulta.Ajustes"/>: <c>null</c> es el comportamiento
/// por defecto.
/// </summary>
public class GananciaAjustes
{
    /// <summary>Los costos cargados incluyen IVA.</summary>
    public bool? CostosIncluyenIva { get; set; }

    /// <summary>Uruguay sin IVA de gestión a la venta.</summary>
    public bool? UySinIvaGestion { get; set; }

    /// <summary>Meta de ganancia en pesos para el mes calendario corriente. <c>null</c>/0 = sin meta.</summary>
    public decimal? MetaMensual { get; set; }
}
