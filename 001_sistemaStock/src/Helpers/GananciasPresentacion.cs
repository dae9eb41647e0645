/*
 * Turns a profit report (GananciaReporte) and its detail (GananciaDetalle) into text and row
 * objects that the screen can show as they are. It computes date ranges for the period presets,
 * comparison chips and phrases, summary and warning lines, and sorted rankings. It also provides a
 * small state machine for the VAT questions: PrimerPasoPendiente or PrimerPasoEdicion picks the
 * first step, Pregunta supplies its wording, and Responder records the answer and returns the next
 * step. Every member is a static function with no shared state, so results depend only on the
 * arguments. Ties in the rankings are broken by name using the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using sistemaStock.Models;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers;

/// <summary>
/// Presentación de Ganancias y Margen: rangos de fechas, chips, frases y
/// vistas ya formateadas a partir del reporte.
/// </summary>
internal static class GananciasPresentacion
{
    /// <summary>
    /// Returns an inclusive date range ending today, with times dropped. EstaSemana starts on
    /// Monday: on a Wednesday (DayOfWeek 3), (3+6)%7 = 2 days back, and on a Sunday (0) it goes 6
    /// days back. MesPasado runs from the first to the last day of the previous month. On 15 March
    /// that is 1 February to 28 or 29 February. Any other preset gives today only.
    /// </summary>
    internal static (System.DateTime Desde, System.DateTime Hasta) RangoDe(GananciasPeriodoPreset preset, System.DateTime hoy)
    {
        hoy = hoy.Date;
        return preset switch
        {
            GananciasPeriodoPreset.EstaSemana => (hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)), hoy),
            GananciasPeriodoPreset.EsteMes => (new System.DateTime(hoy.Year, hoy.Month, 1), hoy),
            GananciasPeriodoPreset.MesPasado =>
                (new System.DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1), new System.DateTime(hoy.Year, hoy.Month, 1).AddDays(-1)),
            GananciasPeriodoPreset.EsteAnio => (new System.DateTime(hoy.Year, 1, 1), hoy),
            _ => (hoy, hoy),
        };
    }

    /// <summary>
    /// A whole year is grouped by month and every other preset by day, which keeps the number of
    /// periods small.
    /// </summary>
    internal static GananciaAgrupacion AgrupacionSugerida(GananciasPeriodoPreset preset)
        => preset == GananciasPeriodoPreset.EsteAnio ? GananciaAgrupacion.Mes : GananciaAgrupacion.Dia;

    /// <summary>Chips vs. el período anterior / el año pasado (§3.6).</summary>
    internal static GananciasMetricaChips Chips(GananciaReporte reporte, GananciasMetrica metrica, CultureInfo cultura)
    {
        // Both chips compare the same metric. Each becomes null on its own when its reference
        // period is missing.
        System.ArgumentNullException.ThrowIfNull(reporte);
        return new GananciasMetricaChips(
            Chip(reporte.Totales, reporte.Anterior?.Totales, metrica, "vs. período anterior", cultura),
            Chip(reporte.Totales, reporte.AnioAnterior?.Totales, metrica, "vs. el año pasado", cultura));
    }

    /// <summary>
    /// Returns null when there is nothing comparable. The margin metric is shown as a difference in
    /// percentage points, because a percentage of a percentage would mislead. Every other metric is
    /// shown as a relative change.
    /// </summary>
    private static GananciasChip? Chip(GananciaMontos actual, GananciaMontos? previo, GananciasMetrica metrica, string sufijo, CultureInfo cultura)
    {
        if (previo is null)
            return null;
        if (metrica == GananciasMetrica.Margen)
        {
            // Both margins must be known, since a period without sales may have no margin.
            if (actual.Margen is not decimal a || previo.Margen is not decimal p)
                return null;
            // Margins are fractions, so the difference is scaled to points. For example, 0.25
            // against 0.22 gives 3.0, shown as "+3 pts".
            var puntos = System.Math.Round((a - p) * 100m, 1, System.MidpointRounding.AwayFromZero);
            return new GananciasChip($"{Signo(puntos)}{Numero(puntos, cultura)} pts {sufijo}", Direccion(puntos));
        }

        // Values are taken from the current totals and the previous totals with the same metric
        // selector, so the two figures always match.
        var valor = Valor(actual, metrica);
        var previa = Valor(previo, metrica);
        // A zero previous value gives no chip rather than an infinite percentage.
        if (Variacion(valor, previa) is not decimal delta)
            return null;
        // Rounding happens before choosing the sign and the direction. That way a change of 0.04%
        // shows as "0" with Igual, not as a rising "+0".
        var redondeado = System.Math.Round(delta, 1, System.MidpointRounding.AwayFromZero);
        return new GananciasChip($"{Signo(redondeado)}{Numero(redondeado, cultura)}% {sufijo}", Direccion(redondeado));
    }

    /// <summary>
    /// Ventas is the fallback for any metric not listed, which includes Ventas itself. Margen is
    /// handled earlier in Chip.
    /// </summary>
    private static decimal Valor(GananciaMontos montos, GananciasMetrica metrica) => metrica switch
    {
        GananciasMetrica.Costo => montos.Costo,
        GananciasMetrica.Ganancia => montos.Ganancia,
        GananciasMetrica.Unidades => montos.Unidades,
        GananciasMetrica.CantidadVentas => montos.CantidadVentas,
        _ => montos.Ventas,
    };

    // Si el previo es cero, no hay variación: no se inventa un porcentaje.
    private static decimal? Variacion(decimal actual, decimal previo) =>
        previo == 0m ? null : (actual - previo) / System.Math.Abs(previo) * 100m;

    /// <summary>
    /// Only the rounded value is used, so the arrow always agrees with the number that is
    /// displayed.
    /// </summary>
    private static GananciasTendencia Direccion(decimal valorRedondeado) =>
        valorRedondeado > 0m ? GananciasTendencia.Sube : valorRedondeado < 0m ? GananciasTendencia.Baja : GananciasTendencia.Igual;

    /// <summary>
    /// Only positive values get an explicit "+". Negative values already carry the culture's minus
    /// sign from formatting.
    /// </summary>
    private static string Signo(decimal valorRedondeado) => valorRedondeado > 0m ? "+" : string.Empty;

    /// <summary>
    /// Rounds to one decimal and drops a trailing zero. In Spanish cultures 3.0 becomes "3" and
    /// 12.35 becomes "12,4".
    /// </summary>
    private static string Numero(decimal valor, CultureInfo cultura)
        => System.Math.Round(valor, 1, System.MidpointRounding.AwayFromZero).ToString("0.#", cultura);

    /// <summary>
    /// Frase "vendiste más y ganaste menos" solo con cifras comparables y
    /// variaciones con sentido opuesto de al menos un punto (§3.6).
    /// </summary>
    internal static string? FraseComparacion(GananciaReporte reporte)
    {
        // Only the previous period is used here, not the same period last year.
        System.ArgumentNullException.ThrowIfNull(reporte);
        // There is no phrase without a previous period.
        if (reporte.Anterior?.Totales is not GananciaMontos previo)
            return null;
        // If either previous figure was zero, Variacion gives null and the phrase is skipped.
        if (Variacion(reporte.Totales.Ventas, previo.Ventas) is not decimal variacionVentas
            || Variacion(reporte.Totales.Unidades, previo.Unidades) is not decimal variacionUnidades)
        {
            return null;
        }

        // Small changes under 1% in either figure, or changes in the same direction, make no
        // contrast worth telling. Opposite signs also rule out zero, because zero already fails
        // the 1% threshold.
        if (System.Math.Abs(variacionVentas) < 1m
            || System.Math.Abs(variacionUnidades) < 1m
            || System.Math.Sign(variacionVentas) == System.Math.Sign(variacionUnidades))
        {
            return null;
        }

        // The thresholds above use the unrounded values. Only the displayed figures are rounded to
        // whole percentages.
        var ventas = System.Math.Round(variacionVentas, 0, System.MidpointRounding.AwayFromZero);
        var unidades = System.Math.Round(variacionUnidades, 0, System.MidpointRounding.AwayFromZero);
        // Whole numbers need no culture-specific separators, so invariant formatting is used.
        var absVentas = System.Math.Abs(ventas).ToString("0", CultureInfo.InvariantCulture);
        var absUnidades = System.Math.Abs(unidades).ToString("0", CultureInfo.InvariantCulture);
        // The sign of the sales change picks the sentence. For example, sales +12.4% with units
        // -5.6% gives "Facturaste 12% más, pero vendiste 6% menos unidades".
        return ventas > 0m
            ? $"Facturaste {absVentas}% más, pero vendiste {absUnidades}% menos unidades"
            : $"Facturaste {absVentas}% menos, pero vendiste {absUnidades}% más unidades";
    }

    /// <summary>Moneda compacta con separador de miles (la convención de §3.1).</summary>
    private static string Dinero(decimal valor, CultureInfo cultura)
        => DecimalFormatExtensions.ToCurrencyClean(valor, cultura);

    /// <summary>
    /// Takes a fraction and shows it as a percentage with at most one decimal. For example, 0.256
    /// gives "25,6%" in Spanish cultures. A null value shows a dash, so rows without a margin still
    /// have text.
    /// </summary>
    internal static string Porcentaje(decimal? fraccion, CultureInfo cultura)
        => fraccion is { } v ? (Numero(v * 100m, cultura) + "%") : "—";

    /// <summary>Cantidad con separador de miles y decimales sobrantes fuera.</summary>
    internal static string Cantidad(decimal valor, CultureInfo cultura)
        => valor.ToString("#,##0.###", cultura);

    /// <summary>Resumen en una sola frase: ventas, costo, ganancia y margen.</summary>
    internal static string Resumen(GananciaReporte reporte, CultureInfo cultura)
    {
        // The three money figures always appear. Only the margin depends on having data.
        System.ArgumentNullException.ThrowIfNull(reporte);
        var t = reporte.Totales;
        var frase = $"Vendiste {Dinero(t.Ventas, cultura)} · Te costó {Dinero(t.Costo, cultura)} · Ganaste {Dinero(t.Ganancia, cultura)}";
        // Margen can be null, for example when nothing was sold, and then the bracket is left out.
        if (t.Margen is not decimal margen)
            return frase;
        return frase + $" (margen {Porcentaje(margen, cultura)})";
    }

    /// <summary>
    /// Etiqueta permanente del cálculo sin IVA, ausente cuando no aplica (§3.1).
    /// </summary>
    internal static string? EtiquetaBase(GananciaReporte reporte)
    {
        // Returns null when the report was computed with VAT included.
        System.ArgumentNullException.ThrowIfNull(reporte);
        if (!reporte.CalculoSinIva)
            return null;
        // The country code is compared ignoring case, so "uy" and "UY" both get the management-VAT
        // wording.
        return string.Equals(reporte.Pais, "UY", System.StringComparison.OrdinalIgnoreCase)
            ? "Importes sin IVA de gestión"
            : "Importes sin IVA";
    }

    /// <summary>Línea del desglose con la venta sin costo, ausente si no hubo (§3.6).</summary>
    internal static string? LineaSinCosto(GananciaReporte reporte, CultureInfo cultura)
    {
        // Zero or negative amounts both hide the line.
        System.ArgumentNullException.ThrowIfNull(reporte);
        return reporte.Totales.VentasSinCosto <= 0m
            ? null
            : $"Ventas sin costo: {Dinero(reporte.Totales.VentasSinCosto, cultura)}";
    }

    /// <summary>Línea del desglose con las ventas sin IVA de gestión, Uruguay (§3.1).</summary>
    internal static string? LineaSinIvaGestion(GananciaReporte reporte, CultureInfo cultura)
    {
        // This line exists only for Uruguayan reports. For any other country it is null even if
        // the amount is positive.
        System.ArgumentNullException.ThrowIfNull(reporte);
        if (!string.Equals(reporte.Pais, "UY", System.StringComparison.OrdinalIgnoreCase))
            return null;
        return reporte.Totales.VentasSinIvaConfigurado <= 0m
            ? null
            : $"Ventas sin IVA de gestión configurado: {Dinero(reporte.Totales.VentasSinIvaConfigurado, cultura)}";
    }

    /// <summary>
    /// Aviso del margen y la banda de ganancia: lo vendido sin costo no
    /// cuenta como ganancia (§3.5).
    /// </summary>
    internal static string? AvisoSinCosto(GananciaReporte reporte, CultureInfo cultura)
    {
        // This notice and LineaSinCosto use the same amount and the same threshold, so the two
        // appear together.
        System.ArgumentNullException.ThrowIfNull(reporte);
        var monto = reporte.Totales.VentasSinCosto;
        if (monto <= 0m)
            return null;
        // The product count from the report is used when it is positive. Otherwise the rows are
        // counted again with ProductosSinCosto.
        var cantidad = reporte.ProductosSinCosto > 0 ? reporte.ProductosSinCosto : ProductosSinCosto(reporte).Count;
        // When no product can be counted, the wording stays generic. One product takes the
        // singular form, and larger counts use invariant digits.
        var quienes = cantidad <= 0 ? "productos" : cantidad == 1 ? "1 producto" : $"{cantidad.ToString(CultureInfo.InvariantCulture)} productos";
        return $"Vendiste {Dinero(monto, cultura)} en {quienes} sin costo cargado; esa parte no cuenta como ganancia.";
    }

    /// <summary>
    /// Ranking del período: solo productos con venta sin costo,
    /// mayor monto primero, desempates fijos por nombre.
    /// </summary>
    internal static IReadOnlyList<GananciaSinCostoFila> ProductosSinCosto(GananciaReporte reporte)
    {
        // Products with no sales without a cost are left out. Ties in the amount are ordered by
        // name under the current culture, ignoring case.
        System.ArgumentNullException.ThrowIfNull(reporte);
        return reporte.PorProducto
            .Where(static p => p.VentasSinCosto > 0m)
            .OrderByDescending(static p => p.VentasSinCosto)
            .ThenBy(static p => p.Nombre, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(static p => new GananciaSinCostoFila(p.Nombre, p.ProductoId, p.VentasSinCosto, p.Unidades))
            .ToList();
    }

    /// <summary>Filas del desglose por período, texto ya presentado (§3.7).</summary>
    internal static IReadOnlyList<GananciaPeriodoFila> Filas(GananciaReporte reporte, CultureInfo cultura)
    {
        // Each period keeps its raw figures for sorting and charting, plus already-formatted
        // margin and no-cost texts.
        System.ArgumentNullException.ThrowIfNull(reporte);
        // The no-cost cell is an empty string, not zero money, for periods without such sales,
        // which keeps the column quiet.
        return reporte.Periodos
            .Select(p => new GananciaPeriodoFila(
                p.Etiqueta, p.Desde, p.Hasta,
                p.Ventas, p.Costo, p.Ganancia,
                Porcentaje(p.Margen, cultura),
                p.VentasSinCosto,
                p.VentasSinCosto > 0m ? Dinero(p.VentasSinCosto, cultura) : string.Empty))
            .ToList();
    }

    /// <summary>
    /// Ranking por ganancia, mayor primero, desempate por nombre (§3.6).
    /// </summary>
    internal static IReadOnlyList<GananciaRankingFila> Ranking(IEnumerable<GananciaGrupo> grupos, CultureInfo cultura)
    {
        // Groups are ordered by profit, highest first. MapaProductos also uses this ordering for
        // each of its quadrants.
        System.ArgumentNullException.ThrowIfNull(grupos);
        return grupos
            .OrderByDescending(static g => g.Ganancia)
            .ThenBy(static g => g.Nombre, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new GananciaRankingFila(g.Clave, g.Nombre, g.ProductoId, g.Ventas, g.Ganancia, Porcentaje(g.Margen, cultura)))
            .ToList();
    }

    /// <summary>
    /// Sucursales seleccionables para «Enviar a Imprimir»: vacío en alcance
    /// operativo por sucursal o con menos de dos sucursales de datos (§10).
    /// </summary>
    internal static IReadOnlyList<GananciaGrupo> SucursalesSeleccionables(IReadOnlyList<GananciaGrupo> porSucursal, bool alcanceOperativoPorSucursal)
    {
        // Returns an empty list instead of null in both excluded cases, so callers can bind the
        // result directly.
        System.ArgumentNullException.ThrowIfNull(porSucursal);
        // A single branch leaves nothing to choose from, and an operational scope limited to one
        // branch already fixes the choice.
        if (alcanceOperativoPorSucursal || porSucursal.Count < 2)
            return System.Array.Empty<GananciaGrupo>();
        // Branches are listed alphabetically, ignoring case, in the current culture.
        return porSucursal.OrderBy(static s => s.Nombre, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>True si el rango arranca el primero del mes de hoy y llega al menos hasta hoy, sin pasar del fin de mes.</summary>
    internal static bool EsMesEnCurso(System.DateTime desde, System.DateTime hasta, System.DateTime hoy)
    {
        // Times are dropped so that a range ending today at any hour still counts.
        desde = desde.Date;
        hasta = hasta.Date;
        hoy = hoy.Date;
        var inicioMes = new System.DateTime(hoy.Year, hoy.Month, 1);
        var finMes = inicioMes.AddMonths(1).AddDays(-1);
        // With today as 10 March, a range from 1 to 10 March, or from 1 to 31 March, is the
        // current month. A range ending on 9 March, or starting on 2 March, is not.
        return desde == inicioMes && hasta >= hoy && hasta <= finMes;
    }

    /// <summary>
    /// Shows the profit so far next to the projected month-end profit. The line is null when the
    /// report has no projection.
    /// </summary>
    internal static string? LineaProyeccion(GananciaReporte reporte, CultureInfo cultura)
    {
        // The report must not be null. The profit shown comes from the totals, not from the
        // projection.
        System.ArgumentNullException.ThrowIfNull(reporte);
        return reporte.Proyeccion is { } pr
            ? $"Llevás {Dinero(reporte.Totales.Ganancia, cultura)} de ganancia; a este ritmo cerrás el mes en {Dinero(pr.Proyeccion, cultura)}."
            : null;
    }
    /// <summary>
    /// Returns progress toward the monthly goal as a fraction, for LineaMeta. A goal set in the
    /// projection takes priority over the one in the settings.
    /// </summary>
    internal static decimal? AvanceMeta(GananciaReporte reporte, System.DateTime hoy)
    {
        // The report must not be null.
        System.ArgumentNullException.ThrowIfNull(reporte);
        // The goal comes from the projection first and from the saved settings otherwise.
        decimal? meta = reporte.Proyeccion?.Meta ?? reporte.Ajustes?.MetaMensual;
        // A missing, zero or negative goal gives no progress, which also rules out dividing by
        // zero below.
        if (meta is null or <= 0m)
            return null;

        // El avance se calcula el mes en curso, donde «lo vendido hasta hoy» vs
        // «la meta del mes» es una comparación con sentido (§9).
        if (reporte.Proyeccion?.AvanceMeta is decimal avance)
            return avance;
        // For example, a profit of 45,000 against a goal of 60,000 gives 0.75. Any range other
        // than the current month gives null.
        return EsMesEnCurso(reporte.Desde, reporte.Hasta, hoy)
            ? reporte.Totales.Ganancia / meta.Value
            : null;
    }

    /// <summary>
    /// Takes the progress as a fraction and shows it as a whole percentage. For example, 0.746
    /// becomes "75% cumplido", and values above 1 show as more than 100%.
    /// </summary>
    internal static string LineaMeta(decimal meta, decimal avance, CultureInfo cultura)
        => $"Meta del mes: {Dinero(meta, cultura)} · {(System.Math.Round(avance * 100m, 0, System.MidpointRounding.AwayFromZero)).ToString("0", CultureInfo.InvariantCulture)}% cumplido";

    /// <summary>Aviso claro de copia local, sin logs ni mensajes técnicos.</summary>
    internal static string? AvisoCopiaLocal(CloudOfflineMode? modo)
        => modo is null or CloudOfflineMode.Online
            ? null
            : "Trabajando con copia local. Las cifras pueden no incluir lo vendido en otras PC ni las ventas más antiguas hasta que vuelva la conexión.";

    /// <summary>
    /// Compares the country code ignoring case. The VAT question steps use it.
    /// </summary>
    private static bool EsUruguay(GananciaReporte reporte)
        => string.Equals(reporte.Pais, "UY", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first VAT question that is still unanswered, or Ninguno when the report needs no
    /// question or all needed answers are stored.
    /// </summary>
    internal static GananciasPasoIva PrimerPasoPendiente(GananciaReporte reporte)
    {
        System.ArgumentNullException.ThrowIfNull(reporte);
        // If the report does not ask for the question, no step is shown, even when the answers are
        // empty.
        if (!reporte.RequierePreguntaIva)
            return GananciasPasoIva.Ninguno;
        // Missing settings count as having no answers, so every step is still pending.
        var ajustes = reporte.Ajustes ?? new GananciaAjustes();
        if (EsUruguay(reporte))
        {
            // Uruguay asks first whether to exclude management VAT.
            if (ajustes.UySinIvaGestion is null)
                return GananciasPasoIva.UySinIva;
            // The question about costs follows only when the first answer was yes. With no, the
            // work is done.
            if (ajustes.UySinIvaGestion == true && ajustes.CostosIncluyenIva is null)
                return GananciasPasoIva.UyCostos;
            return GananciasPasoIva.Ninguno;
        }

        // Outside Uruguay, the cost question applies only to a Responsable Inscripto whose answer
        // is still unknown.
        return reporte.EsResponsableInscripto && ajustes.CostosIncluyenIva is null
            ? GananciasPasoIva.ArCostos
            : GananciasPasoIva.Ninguno;
    }

    /// <summary>
    /// Primer paso de edición: siempre el de país del reporte (§3.1), aun con
    /// respuestas guardadas — el botón de editar reabre la pregunta.
    /// </summary>
    internal static GananciasPasoIva PrimerPasoEdicion(GananciaReporte reporte)
    {
        // Stored answers are ignored here, unlike in PrimerPasoPendiente.
        System.ArgumentNullException.ThrowIfNull(reporte);
        if (EsUruguay(reporte))
            return GananciasPasoIva.UySinIva;
        // Other taxpayers outside Uruguay have no step to edit.
        return reporte.EsResponsableInscripto ? GananciasPasoIva.ArCostos : GananciasPasoIva.Ninguno;
    }

    /// <summary>
    /// Records a yes or no answer for one step and returns the next step. Callers loop through
    /// Pregunta and Responder until the next step is Ninguno.
    /// </summary>
    internal static (GananciaAjustes Ajustes, GananciasPasoIva Siguiente) Responder(GananciaAjustes actual, GananciasPasoIva paso, bool si)
    {
        System.ArgumentNullException.ThrowIfNull(actual);
        // Builds a new settings object, so the settings passed in are never changed.
        // CostosIncluyenIva, UySinIvaGestion and MetaMensual are carried over.
        var siguiente = new GananciaAjustes { CostosIncluyenIva = actual.CostosIncluyenIva, UySinIvaGestion = actual.UySinIvaGestion, MetaMensual = actual.MetaMensual };
        switch (paso)
        {
            // Both cost steps are the last step of their country's flow.
            case GananciasPasoIva.ArCostos:
            case GananciasPasoIva.UyCostos:
                siguiente.CostosIncluyenIva = si;
                return (siguiente, GananciasPasoIva.Ninguno);

            // A yes leads to the Uruguayan cost question. A no ends the flow without touching
            // CostosIncluyenIva.
            case GananciasPasoIva.UySinIva:
                siguiente.UySinIvaGestion = si;
                return (siguiente, si ? GananciasPasoIva.UyCostos : GananciasPasoIva.Ninguno);

            // Ninguno, or any other value, returns an unchanged copy.
            default:
                return (siguiente, GananciasPasoIva.Ninguno);
        }
    }

    /// <summary>
    /// Gives the question text followed by the labels for yes and no, in that order. Ninguno gets
    /// empty strings, so callers should check the step first.
    /// </summary>
    internal static GananciasPreguntaIva Pregunta(GananciasPasoIva paso) => paso switch
    {
        GananciasPasoIva.ArCostos => new GananciasPreguntaIva("Como sos Responsable Inscripto, calculamos la ganancia sin IVA. ¿Los costos que cargaste incluyen IVA?", "Sí, incluyen IVA", "No, son sin IVA"),
        GananciasPasoIva.UyCostos => new GananciasPreguntaIva("¿Los costos que cargaste incluyen IVA?", "Sí, incluyen IVA", "No, son sin IVA"),
        GananciasPasoIva.UySinIva => new GananciasPreguntaIva("¿Calculamos la ganancia sin el IVA de gestión?", "Sí, sin IVA", "No, con lo cobrado"),
        _ => new GananciasPreguntaIva(string.Empty, string.Empty, string.Empty),
    };

    /// <summary>
    /// Datos de la ficha de detalle de un producto del ranking; los datos del
    /// catálogo se completan solo si el producto existe.
    /// </summary>
    internal static ProductoDetalleInformeData DetalleProducto(GananciaGrupo fila, Producto? producto, System.DateTime desde, System.DateTime hasta, string ranking, string? etiquetaBase = null)
    {
        // The sales figures always come from the ranking row. The catalog fields are added only
        // when a product is given.
        System.ArgumentNullException.ThrowIfNull(fila);
        var datos = new ProductoDetalleInformeData
        {
            Titulo = fila.Nombre,
            Ranking = ranking,
            Desde = desde,
            Hasta = hasta,
            UnidadesVendidas = fila.Unidades,
            TotalFacturado = fila.Ventas,
            GananciaPesos = fila.Ganancia,
            GananciaPct = fila.Margen * 100m,
            MostrarCostoYGanancia = true,
            EtiquetaBaseImportes = etiquetaBase,
        };
        // A product that is missing from the catalog, for example one that was deleted, still gets
        // a detail card from its sales figures, with TieneProducto left false.
        if (producto is not null)
        {
            datos.TieneProducto = true;
            datos.CodigoBarra = producto.CodigoBarra;
            datos.Categoria = producto.Categoria;
            datos.ImagenPath = producto.ImagenPath;
            datos.StockActual = producto.Cantidad;
            datos.PrecioCosto = producto.Precio;
            datos.CostoUnitario = producto.PrecioUnitario;
            datos.PrecioVenta = producto.PrecioVenta;
            datos.PrecioVenta2 = producto.PrecioVenta2;
            datos.PrecioVenta3 = producto.PrecioVenta3;
            datos.PrecioVenta4 = producto.PrecioVenta4;
            datos.PrecioVenta5 = producto.PrecioVenta5;
            datos.UnidadMedida = producto.UnidadMedida;
            datos.VentaPorPeso = producto.VentaPorPeso;
        }

        return datos;
    }

    /// <summary>
    /// Maps alert codes to the screen section that explains them. Matching is exact and
    /// case-sensitive. Unknown or null codes give null, so the alert is shown without a link.
    /// </summary>
    internal static GananciasAlertaDestino? DestinoDeAlerta(string? codigo) => codigo switch
    {
        "margen_bajo" or "precios_atrasados" => GananciasAlertaDestino.PreciosAtrasados,
        "bajo_costo" or "descuentos_suben" => GananciasAlertaDestino.Fugas,
        "sin_costo" => GananciasAlertaDestino.ProductosSinCosto,
        "retiros_mayores" => GananciasAlertaDestino.MovimientosCaja,
        _ => null,
    };

    /// <summary>Hasta tres alertas con mensaje, cada una con su destino.</summary>
    internal static IReadOnlyList<GananciasAlertaFila> Alertas(GananciaDetalle? detalle)
    {
        // Without a detail there are no alerts, and an empty list is returned.
        if (detalle is null)
            return Array.Empty<GananciasAlertaFila>();
        // Blank messages are removed before taking three, so up to three alerts with text are
        // kept, in their original order.
        return detalle.Alertas
            .Where(static a => !string.IsNullOrWhiteSpace(a.Mensaje))
            .Take(3)
            .Select(static a => new GananciasAlertaFila(a.Codigo, a.Mensaje, DestinoDeAlerta(a.Codigo)))
            .ToList();
    }

    internal static string? LineaDespuesDeGastos(GananciaDetalle? detalle, CultureInfo cultura)
    {
        // The line needs a cash bridge and at least one positive outflow. Otherwise "after
        // expenses" would only repeat the profit.
        var puente = detalle?.PuenteCaja;
        if (puente is null || (puente.Gastos <= 0m && puente.Pagos <= 0m && puente.Desperdicios <= 0m))
            return null;
        return "Después de gastos: " + Dinero(puente.DespuesDeGastos, cultura);
    }

    /// <summary>
    /// Maps a cause code to a short phrase. Unknown codes give an empty string, so the row shows no
    /// cause.
    /// </summary>
    internal static string CausaBajoCostoTexto(string? causa) => causa switch
    {
        "descuento" => "por descuento",
        "precio" => "por precio desactualizado",
        _ => string.Empty,
    };

    /// <summary>
    /// Las fugas del negocio, ya en pesos y texto de UI, mientras sean del
    /// período; la capa de UI solo pinta y decide visibilidad.
    /// </summary>
    internal static GananciasFugasVista? Fugas(GananciaDetalle? detalle, CultureInfo cultura)
    {
        // The view is null only when there is no detail. Missing parts inside the detail are
        // replaced below with empty defaults.
        if (detalle is null)
            return null;

        var fugas = detalle.Fugas ?? new GananciaFugas();

        // The discount line appears only when discounts are positive. The share of profit is added
        // only when that value is known.
        string? descuentos = null;
        if (fugas.Descuentos > 0m)
        {
            descuentos = $"Diste {Dinero(fugas.Descuentos, cultura)} en descuentos";
            if (fugas.DescuentosSobreGanancia is decimal part)
                descuentos += $", el {Porcentaje(part, cultura)} de tu ganancia";
        }

        // The per-seller list is built even when the total discount is zero. Sellers without a
        // discount are dropped, and the rest are ordered by amount, highest first.
        var vendedores = fugas.DescuentosPorVendedor
            .Where(static v => v.Descuentos > 0m)
            .OrderByDescending(static v => v.Descuentos)
            .ThenBy(static v => v.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Select(v => new GananciasDescuentoVendedorFila(v.Nombre, v.Descuentos, Porcentaje(v.SobreGanancia, cultura)))
            .ToList();

        var devoluciones = fugas.Devoluciones ?? new GananciaDevoluciones();
        // The title and the rows both depend on a positive returned amount, so rows never appear
        // without their title.
        var devueltosTitulo = devoluciones.Monto > 0m ? $"Devoluciones: {Dinero(devoluciones.Monto, cultura)}" : null;
        var devueltos = devueltosTitulo is null
            ? new List<GananciasDevueltoFila>()
            : devoluciones.ProductosMasDevueltos
                .OrderByDescending(static p => p.Monto)
                .ThenBy(static p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new GananciasDevueltoFila(p.Nombre, p.ProductoId, p.Monto, p.Unidades))
                .ToList();

        var bajoCosto = fugas.VentasBajoCosto ?? new VentasBajoCosto();
        string? bajoCostoTitulo = null;
        string? desglose = null;
        var bajoCostoFilas = new List<GananciasBajoCostoFila>();
        // With no sales below cost, the title and breakdown stay null and the list stays empty.
        if (bajoCosto.Cantidad > 0)
        {
            bajoCostoTitulo = $"Ventas por debajo del costo: {bajoCosto.Cantidad.ToString(CultureInfo.InvariantCulture)} ({Dinero(bajoCosto.Perdida, cultura)})";
            var partes = new List<string>();
            if (bajoCosto.PorDescuento.Cantidad > 0)
                partes.Add($"{bajoCosto.PorDescuento.Cantidad.ToString(CultureInfo.InvariantCulture)} por descuento ({Dinero(bajoCosto.PorDescuento.Perdida, cultura)})");
            if (bajoCosto.PorPrecio.Cantidad > 0)
                partes.Add($"{bajoCosto.PorPrecio.Cantidad.ToString(CultureInfo.InvariantCulture)} por precio desactualizado ({Dinero(bajoCosto.PorPrecio.Perdida, cultura)})");
            // The breakdown is null when neither cause has a count, rather than an empty string.
            desglose = partes.Count == 0 ? null : string.Join(" · ", partes);
            bajoCostoFilas = bajoCosto.Principales
                .OrderByDescending(static v => v.Perdida)
                .ThenBy(static v => v.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .Select(v => new GananciasBajoCostoFila(v.Nombre, v.ProductoId, v.Perdida, CausaBajoCostoTexto(v.Causa)))
                .ToList();
        }

        // The seller list is not part of this check. Only the three titles decide whether the
        // empty-period message is shown.
        var hayFugas = descuentos is not null || devueltosTitulo is not null || bajoCostoTitulo is not null;
        return new GananciasFugasVista(
            descuentos,
            vendedores,
            devueltosTitulo,
            devueltos,
            bajoCostoTitulo,
            desglose,
            bajoCostoFilas,
            hayFugas ? null : "No hay descuentos, devoluciones ni ventas por debajo del costo en este período.");
    }

    /// <summary>
    /// Only the code "precio_bajo_costo" gets the below-cost wording. Any other value, including
    /// null, counts as a lower margin than before.
    /// </summary>
    private static string? MotivoPrecioAtrasado(string? motivo)
        => motivo == "precio_bajo_costo"
            ? "Precio por debajo del costo"
            : "Margen más bajo que antes";

    internal static GananciasPreciosAtrasadosVista? PreciosAtrasados(GananciaDetalle? detalle, CultureInfo cultura)
    {
        // An empty list hides the section in the same way a missing detail does.
        if (detalle is null || detalle.PreciosAtrasados.Count == 0)
            return null;
        // Products are ordered by estimated loss, highest first, with ties by name. Both margins
        // are formatted with Porcentaje, so unknown margins show a dash.
        var ordenados = detalle.PreciosAtrasados
            .OrderByDescending(static p => p.PerdidaEstimada)
            .ThenBy(static p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new GananciasPrecioAtrasadoFila(p.ProductoId, p.Nombre, p.PrecioVenta, p.Costo, Porcentaje(p.MargenActual, cultura), Porcentaje(p.MargenPeriodo, cultura), MotivoPrecioAtrasado(p.Motivo)))
            .ToList();
        // The title uses the singular for one product and includes the count otherwise.
        return new GananciasPreciosAtrasadosVista(
            ordenados.Count == 1
                ? "Este producto te deja menos que antes: el costo subió y el precio no."
                : string.Format(CultureInfo.InvariantCulture, "Estos {0} productos te dejan menos que antes: el costo subió y el precio no.", ordenados.Count),
            "Esto funciona si cargás el costo nuevo cuando reponés.",
            ordenados);
    }

    /// <summary>
    /// Returns the product map as four labeled groups, or an empty list when there is nothing to
    /// show.
    /// </summary>
    internal static IReadOnlyList<GananciasMapaGrupoVista> MapaProductos(GananciaDetalle? detalle, CultureInfo cultura)
    {
        var mapa = detalle?.MapaProductos;
        if (mapa is null)
            return Array.Empty<GananciasMapaGrupoVista>();
        // The whole map is hidden when all four groups are empty. Otherwise all four groups are
        // returned, including any that are empty.
        if (mapa.Estrellas.Count + mapa.Caballitos.Count + mapa.Joyas.Count + mapa.ARevisar.Count == 0)
            return Array.Empty<GananciasMapaGrupoVista>();
        // Each group carries a fixed key, its label, a tip and its products ranked by profit.
        return new[]
        {
            new GananciasMapaGrupoVista("Estrellas", "Estrellas", "Dejan mucho y se venden mucho: que nunca les falte stock.", Ranking(mapa.Estrellas, cultura)),
            new GananciasMapaGrupoVista("Caballitos", "Caballitos", "Margen chico y mucho volumen: cuidado al subirles el precio.", Ranking(mapa.Caballitos, cultura)),
            new GananciasMapaGrupoVista("Joyas", "Joyas", "Margen alto, se venden poco: mostralas más.", Ranking(mapa.Joyas, cultura)),
            new GananciasMapaGrupoVista("ARevisar", "A revisar", "Dejan poco y se venden poco: liquidar o dejar de comprar.", Ranking(mapa.ARevisar, cultura)),
        };
    }

    /// <summary>
    /// Rendimiento is profit per unit of money held in the category. Categories without a value are
    /// skipped, and the rest are ordered best first.
    /// </summary>
    internal static IReadOnlyList<string> RendimientoPorCategoria(GananciaDetalle? detalle, CultureInfo cultura)
    {
        if (detalle is null)
            return Array.Empty<string>();
        // Each line scales Rendimiento to 100 and rounds it to a whole amount. For example, 0.237
        // becomes "te dejaron $24".
        return detalle.RendimientoCategorias
            .Where(static c => c.Rendimiento is not null)
            .OrderByDescending(static c => c.Rendimiento!.Value)
            .ThenBy(static c => c.Categoria, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => $"Cada $100 que tenés en {c.Categoria} te dejaron {Dinero(System.Math.Round(c.Rendimiento!.Value * 100m, 0, System.MidpointRounding.AwayFromZero), cultura)} en el período.")
            .ToList();
    }

    /// <summary>
    /// There are three outcomes: the bridge with the flag true, an explanation with the flag false,
    /// or null when neither applies.
    /// </summary>
    internal static GananciasPuenteVista? Puente(GananciaDetalle? detalle, CultureInfo cultura)
    {
        if (detalle is null)
            return null;
        if (detalle.PuenteCaja is { } puente)
            return new GananciasPuenteVista($"Ganaste {Dinero(puente.Ganancia, cultura)} · Te deben {Dinero(puente.TeDeben, cultura)} en cuenta corriente · Retiraste {Dinero(puente.Retiros, cultura)} (retiros cargados en Caja)", true);
        // Only this exact reason code gets an explanation. Any other reason, or none, hides the
        // bridge.
        return string.Equals(detalle.PuenteCajaMotivo, "movimientos_sin_cotizacion", StringComparison.Ordinal)
            ? new GananciasPuenteVista("No se puede armar el puente con Caja: hay movimientos en moneda extranjera sin cotización.", false)
            : null;
    }

    /// <summary>
    /// El grupo del producto en el ranking por producto; si no figura, uno
    /// mínimo con su id y nombre.
    /// </summary>
    internal static GananciaGrupo GrupoParaProducto(GananciaReporte reporte, int productoId, string nombre)
    {
        // The product's own row is used when it appears in the ranking. Otherwise a minimal group
        // is built whose key is the product id as invariant text, with no sales figures set.
        ArgumentNullException.ThrowIfNull(reporte);
        return reporte.PorProducto.FirstOrDefault(g => g.ProductoId == productoId)
            ?? new GananciaGrupo { Clave = productoId.ToString(CultureInfo.InvariantCulture), Nombre = nombre, ProductoId = productoId };
    }
}
