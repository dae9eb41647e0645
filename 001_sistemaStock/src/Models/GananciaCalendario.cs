using System;
using System.Collections.Generic;
using System.Globalization;

namespace sistemaStock.Models;

/// <summary>
/// Reglas PURAS de calendario y comparación usadas por el panel de ganancia real: buckets
/// del eje, período anterior, mismo período del año anterior y la proyección de fin de mes.
/// Acá <c>hasta</c> es inclusivo.
/// </summary>
public static class GananciaCalendario
{
    /// <summary>Mínimo de días transcurridos del mes para que la proyección tenga sentido.</summary>
    public const int DiasMinimosProyeccion = 7;

    private static readonly string[] MesesCortos =
        { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };

    /// <summary>
    /// Buckets del rango: uno por día, por semana Lun-Dom (el primero y el
    /// último se acortan a los bordes del rango) o por mes calendario. Rango vacío -> lista vacía.
    /// </summary>
    public static List<Rango> BuildBuckets(DateTime desde, DateTime hasta, GananciaAgrupacion agrupacion)
    {
        // Time of day is dropped so the loop steps whole days and every bucket boundary falls on
        // midnight.
        desde = desde.Date;
        hasta = hasta.Date;
        var buckets = new List<Rango>();
        if (hasta < desde) return buckets;

        var actual = desde;
        while (actual <= hasta)
        {
            // A bucket ends on its Sunday, at month end or on the same day; it always starts at
            // the current day, so a range starting mid-week gets a short first week.
            var fin = agrupacion switch
            {
                GananciaAgrupacion.Semana => actual.AddDays(7 - DiasDesdeLunes(actual) - 1),
                GananciaAgrupacion.Mes => UltimoDiaDelMes(actual),
                _ => actual
            };
            // Clipping to the range end shortens the last bucket; with it the loop exits after
            // that bucket.
            if (fin > hasta) fin = hasta;
            buckets.Add(new Rango(actual, fin, Etiqueta(actual, fin, agrupacion)));
            // The next bucket starts the day after the previous end, so buckets never overlap and
            // leave no gaps.
            actual = fin.AddDays(1);
        }

        return buckets;
    }

    /// <summary>Inicio del bucket que contiene <paramref name="dia"/> (recortado a la izquierda por el rango).</summary>
    public static DateTime InicioDeBucket(DateTime dia, DateTime desde, GananciaAgrupacion agrupacion)
    {
        dia = dia.Date;
        var inicio = agrupacion switch
        {
            GananciaAgrupacion.Semana => dia.AddDays(-DiasDesdeLunes(dia)),
            GananciaAgrupacion.Mes => new DateTime(dia.Year, dia.Month, 1),
            _ => dia
        };
        // The range start clips the result, so a day in a week that began before the range maps to
        // the first bucket's start, matching BuildBuckets.
        return inicio < desde.Date ? desde.Date : inicio;
    }

    /// <summary>Etiqueta de un bucket: día "dd/MM", semana "dd/MM - dd/MM", mes "ene 2026".</summary>
    public static string Etiqueta(DateTime desde, DateTime hasta, GananciaAgrupacion agrupacion)
    {
        var inv = CultureInfo.InvariantCulture;
        return agrupacion switch
        {
            GananciaAgrupacion.Semana => $"{desde.ToString("dd/MM", inv)} - {hasta.ToString("dd/MM", inv)}",
            GananciaAgrupacion.Mes => $"{MesesCortos[desde.Month - 1]} {desde.Year.ToString(inv)}",
            _ => desde.ToString("dd/MM", inv)
        };
    }

    /// <summary>
    /// Período de comparación contiguo inmediatamente anterior al consultado: mismos días de Lun a
    /// Dom si el consultado abarca una semana calendario; mes anterior completo si el consultado
    /// abarca un mes calendario entero; si no, una ventana de igual duración que termina un día
    /// antes del consultado.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) PeriodoAnterior(DateTime desde, DateTime hasta)
    {
        desde = desde.Date;
        hasta = hasta.Date;
        // Inclusive count: 1 to 7 June gives 7 days.
        var dias = (int)(hasta - desde).TotalDays + 1;

        if (desde.Day == 1)
        {
            // Mes calendario entero vs su mes anterior ENTERO: comparar "junio hasta el día 12"
            // contra "mayo 1-31" mezclaría un parcial con un completo.
            if (hasta.Year == desde.Year && hasta.Month == desde.Month)
            {
                var anterior = desde.AddMonths(-1);
                var ultimoDiaAnterior = UltimoDiaDelMes(anterior);
                if (hasta == UltimoDiaDelMes(hasta))
                    return (anterior, ultimoDiaAnterior);

                // Mes parcial: mismos días del período, recortados al último día del mes anterior.
                var desdeEquivalente = anterior.AddDays(dias - 1);
                return (anterior, desdeEquivalente > ultimoDiaAnterior ? ultimoDiaAnterior : desdeEquivalente);
            }

            // Varios meses calendario completos: se comparan contra los mismos que quedaron atrás.
            if (hasta > desde && hasta == UltimoDiaDelMes(hasta))
            {
                // Whole months counted inclusively: January to March gives 3, so the comparison is
                // October to December.
                var meses = hasta.Year * 12 + hasta.Month - (desde.Year * 12 + desde.Month) + 1;
                return (desde.AddMonths(-meses), desde.AddDays(-1));
            }
        }

        // Semana calendario Lun-Dom: mismos 7 días de la semana anterior.
        if (desde.DayOfWeek == DayOfWeek.Monday && dias <= 7)
            return (desde.AddDays(-7), hasta.AddDays(-7));

        // Ventana móvil de igual duración.
        return (desde.AddDays(-dias), desde.AddDays(-1));
    }

    /// <summary>El mismo período caminado exactamente un año atrás (29 de febrero -> 28/2).</summary>
    public static (DateTime Desde, DateTime Hasta) MismoPeriodoAnioAnterior(DateTime desde, DateTime hasta)
        => (desde.Date.AddYears(-1), hasta.Date.AddYears(-1));

    /// <summary>
    /// Proyección de fin de mes: <c>ganancia / días transcurridos x días del mes</c>. Null si el
    /// rango no empieza el día 1 del mes de <paramref name="hoy"/> y termina entre hoy y el último
    /// día de ese mes, o si el mes todavía tiene menos de 7 días transcurridos. Con meta mensual
    /// devuelve además el avance frente a la misma.
    /// </summary>
    public static GananciaProyeccion? Proyectar(DateTime desde, DateTime hasta, DateTime hoy, decimal ganancia, decimal? meta)
    {
        desde = desde.Date;
        hasta = hasta.Date;
        hoy = hoy.Date;

        if (desde != new DateTime(hoy.Year, hoy.Month, 1) || hasta < hoy || hasta > UltimoDiaDelMes(hoy))
            return null;

        // The day number counts today as elapsed, so on the 10th it divides by 10.
        var transcurridos = hoy.Day;
        if (transcurridos < DiasMinimosProyeccion)
            return null;

        var diasDelMes = DateTime.DaysInMonth(hoy.Year, hoy.Month);
        // Example: 7,000 after 10 days of a 30-day month gives 21,000.
        var proyeccion = decimal.Round(ganancia / transcurridos * diasDelMes, 2, MidpointRounding.AwayFromZero);
        // A goal of 0 or below gives no progress, which also avoids dividing by zero.
        var avance = meta is > 0 ? decimal.Round(ganancia / meta.Value, 4, MidpointRounding.AwayFromZero) : (decimal?)null;
        return new GananciaProyeccion
        {
            Proyeccion = proyeccion,
            DiasTranscurridos = transcurridos,
            DiasDelMes = diasDelMes,
            Meta = meta,
            AvanceMeta = avance
        };
    }

    /// <summary>
    /// Maps Monday to 0 and Sunday to 6; DayOfWeek numbers Sunday as 0.
    /// </summary>
    private static int DiasDesdeLunes(DateTime dia) => ((int)dia.DayOfWeek + 6) % 7;

    private static DateTime UltimoDiaDelMes(DateTime dia) => new(dia.Year, dia.Month, DateTime.DaysInMonth(dia.Year, dia.Month));

    /// <summary>Rango inclusivo de fechas de un bucket, con su etiqueta.</summary>
    public readonly record struct Rango(DateTime Desde, DateTime Hasta, string Etiqueta);
}
