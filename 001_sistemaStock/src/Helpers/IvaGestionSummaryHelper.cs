namespace sistemaStock.Helpers;

/// <summary>
/// Resumen de IVA informado sobre totales finales ya confirmables.
/// <para>
/// Todos los montos de venta ya cuentan el IVA: la base gravada se obtiene
/// dividiendo, venta por venta, su importe con IVA por (1 + porcentaje / 100).
/// No se crea recálculo fiscal ni se altera ninguna matemática de cabecera.
/// </para>
/// <para>
/// Helper puro: no consulta base de datos, no toca UI ni servicios de
/// aplicación, y no lee el estado de ninguna ventana. Cada pantalla que lo use
/// le pasa SOLO totales ya confirmados (bruto con IVA, descuento y recargo
/// finales) y los ítems que muestra.
/// </para>
/// </summary>
/// <remarks>
/// No fija reglas globales de impuestos: la política vigente sigue en
/// <see cref="IvaGestionUyPolicy"/>.
/// </remarks>
public static class IvaGestionSummaryHelper
{
    /// <summary>Texto informativo cuando una línea tiene clasificación incompatible.</summary>
    public const string MensajeClasificacionIncompatible =
        "No calculable: hay artículos con una clasificación de IVA incompatible; revisá su configuración.";

    /// <summary>Entrada mínima: bruto final con IVA y su clasificación (null = sin asignar).</summary>
    public sealed record LineaInput(decimal BrutoConIva, decimal? IvaGestionPorcentaje);

    /// <summary>Desglose informativo de un grupo por porcentaje IVA.</summary>
    public sealed record GrupoPorcentaje(
        decimal Porcentaje,
        decimal Bruto,
        decimal Base,
        decimal Iva);

    /// <summary>Resumen puro, listo para renderizar sin leer estado de UI.</summary>
    public sealed record Resumen(
        IReadOnlyList<GrupoPorcentaje> Grupos,
        decimal BrutoClasificado,
        decimal BaseClasificada,
        decimal IvaIncluido,
        decimal BrutoSinClasificar,
        int LineasClasificadas,
        int LineasSinClasificar)
    {
        /// <summary>True cuando hay al menos una línea clasificada para desglosar.</summary>
        public bool TieneDatos => LineasClasificadas > 0;

        /// <summary>True cuando una clasificación ausente quedó fuera del grupo principal.</summary>
        public bool CoberturaParcial => LineasSinClasificar > 0;

        /// <summary>Bruto total de las líneas indicadas (incluye las sin clasificar).</summary>
        public decimal BrutoTotal => BrutoClasificado + BrutoSinClasificar;
    }

    /// <summary>Línea de presentación: etiqueta + detalle, con formato compartido.</summary>
    public sealed record FilaInformativa(string Etiqueta, string Detalle)
    {
        /// <summary>Texto plano equivalente ("Etiqueta — Detalle").</summary>
        public string Texto => Etiqueta + " — " + Detalle;
    }

    /// <summary>Resumen vacío para pantallas sin líneas o totales inválidos.</summary>
    public static readonly Resumen SinDatos = new(
        Array.Empty<GrupoPorcentaje>(),
        decimal.Zero,
        decimal.Zero,
        decimal.Zero,
        decimal.Zero,
        0,
        0);

    /// <summary>
    /// Calcula el resumen de IVA para líneas ya finales (IVA incluido,
    /// base gravada = bruto / (1 + porcentaje / 100)).
    /// </summary>
    /// <param name="lineas">Líneas con bruto final y clasificación.</param>
    /// <param name="descuento">Descuento final ya confirmado.</param>
    /// <param name="recargo">Recargo final ya confirmado.</param>
    public static Resumen Calcular(
        IEnumerable<LineaInput> lineas,
        decimal descuento = decimal.Zero,
        decimal recargo = decimal.Zero)
    {
        if (lineas == null)
            throw new ArgumentNullException(nameof(lineas));

        var items = new List<LineaInput>();
        foreach (var linea in lineas)
        {
            // Null entries are skipped rather than rejected, so they count neither as classified
            // nor as unclassified lines.
            if (linea is null) continue;
            // The rate is checked against the policy before any amount is used, so an invalid rate
            // fails the whole call instead of being grouped.
            IvaGestionUyPolicy.Validate(linea.IvaGestionPorcentaje);
            if (linea.BrutoConIva < decimal.Zero)
                throw new ArgumentException(
                    "El desglose informativo de IVA sólo admite importes finales de venta no negativos.",
                    nameof(lineas));
            items.Add(linea);
        }

        // With no usable lines there is nothing to spread or group; the shared empty summary is
        // returned.
        if (items.Count == 0) return SinDatos;

        var totalBruto = Round2(items.Sum(l => l.BrutoConIva));
        // Negative discount or surcharge values are treated as zero, so a sign mistake can never
        // turn a discount into a surcharge.
        var totalObjetivo = Round2(totalBruto
                              - Math.Max(decimal.Zero, descuento)
                              + Math.Max(decimal.Zero, recargo));
        // A zero or negative gross or target has no proportional split and would divide by zero in
        // the factor, so the empty summary is returned instead.
        if (totalBruto <= decimal.Zero || totalObjetivo <= decimal.Zero) return SinDatos;

        // Distribuye descuento/recargo final entre líneas SIN tocar importes
        // individuales confirmados en el documento local: cada línea obtiene
        // su cuota y la última absorbe cualquier resto de redondeo.
        var finales = DistribuirFinales(items, totalBruto, totalObjetivo);

        var grupos = new Dictionary<decimal, (decimal Bruto, decimal Base, decimal Iva)>();
        var brutoClasificado = decimal.Zero;
        var baseClasificada = decimal.Zero;
        var ivaIncluido = decimal.Zero;
        var brutoSinClasificar = decimal.Zero;
        var lineasClasificadas = 0;
        var lineasSinClasificar = 0;

        for (var i = 0; i < items.Count; i++)
        {
            var final = finales[i];
            var pct = items[i].IvaGestionPorcentaje;
            // Lines without a rate still get their share of the discount or surcharge, but they
            // stay out of every group and only show up as partial coverage.
            if (!pct.HasValue)
            {
                lineasSinClasificar++;
                brutoSinClasificar += final;
                continue;
            }

            // La base gravada nunca supera la venta de la línea; el IVA
            // nunca es negativo.
            var basePorLinea = pct.Value > decimal.Zero
                ? Round2(final / (decimal.One + (pct.Value / 100m)))
                : final;
            // Rounding the division can land a cent above the line's amount on tiny values;
            // capping keeps the VAT at zero or above.
            if (basePorLinea > final) basePorLinea = final;
            var ivaPorLinea = final - basePorLinea;
            lineasClasificadas++;
            brutoClasificado += final;
            baseClasificada += basePorLinea;
            ivaIncluido += ivaPorLinea;

            // Groups are keyed by the exact rate value, so lines with the same rate add into one
            // group while other rates stay separate.
            grupos[pct.Value] = grupos.TryGetValue(pct.Value, out var acumulado)
                ? (acumulado.Bruto + final, acumulado.Base + basePorLinea, acumulado.Iva + ivaPorLinea)
                : (final, basePorLinea, ivaPorLinea);
        }

        // The groups are summed unrounded and rounded once here, so per-group totals may differ by
        // a cent from the sum of rounded rows elsewhere.
        var presentacion = grupos
            .OrderBy(g => g.Key)
            .Select(g => new GrupoPorcentaje(
                g.Key,
                Round2(g.Value.Bruto),
                Round2(g.Value.Base),
                Round2(g.Value.Iva)))
            .ToList();

        return new Resumen(
            presentacion,
            Round2(brutoClasificado),
            Round2(baseClasificada),
            Round2(ivaIncluido),
            Round2(brutoSinClasificar),
            lineasClasificadas,
            lineasSinClasificar);
    }

    /// <summary>Descripción informativa de cada grupo, ordenada por porcentaje.</summary>
    public static IReadOnlyList<FilaInformativa> DescribirGrupos(Resumen resumen)
    {
        if (resumen == null) throw new ArgumentNullException(nameof(resumen));
        return resumen.Grupos
            .Where(g => g.Bruto > decimal.Zero)
            .Select(g => new FilaInformativa(
                IvaGestionUyPolicy.Format(g.Porcentaje),
                $"IVA {Formatear(g.Iva)} · Base {Formatear(g.Base)}"))
            .ToList();
    }

    /// <summary>
    /// Línea opcional de cobertura parcial: si algún artículo quedó sin
    /// clasificación, el texto lo hace explícito y no lo considera exonerado.
    /// Null cuando la clasificación quedó completa.
    /// </summary>
    public static string? DescribirCobertura(Resumen resumen)
    {
        if (resumen == null) throw new ArgumentNullException(nameof(resumen));
        if (!resumen.CoberturaParcial) return null;

        // When every line is unclassified there is no breakdown to show, so the text says it
        // cannot be calculated instead of giving an uncovered amount.
        return resumen.TieneDatos
            ? $"Cobertura parcial: {Formatear(resumen.BrutoSinClasificar)} quedó sin clasificación de IVA (no se considera exonerado)."
            : "No calculable: los artículos no tienen clasificación de IVA.";
    }

    /// <summary>Formatea montos con `ToCurrencyClean` como mínimo compartido.</summary>
    private static string Formatear(decimal monto)
        => DecimalFormatExtensions.ToCurrencyClean(monto, CurrencyFormatter.LocalCulture);

    /// <summary>
    /// Reparte un objetivo final entre importes originales preservando su
    /// suma exacta y sin modificar ningún bruto confirmado.
    /// </summary>
    private static decimal[] DistribuirFinales(
        IReadOnlyList<LineaInput> lineas,
        decimal totalBruto,
        decimal totalObjetivo)
    {
        var finales = new decimal[lineas.Count];
        var factor = totalObjetivo / totalBruto;
        var restanteCentavos = totalObjetivo;

        for (var i = 0; i < lineas.Count; i++)
        {
            // The last line takes whatever is left of the target instead of its own share, so the
            // finals always add up exactly to totalObjetivo even after per-line rounding.
            if (i == lineas.Count - 1)
            {
                finales[i] = Round2(Math.Max(decimal.Zero, restanteCentavos));
                break;
            }
            // Each line's share is the factor times its own gross, rounded to cents. Example:
            // gross 60 and 40 with a 10 discount gives factor 0.9, so the first line gets 54.00
            // and the last gets 90 - 54 = 36.00.
            var cuota = Round2(lineas[i].BrutoConIva * factor);
            if (cuota < decimal.Zero) cuota = decimal.Zero;
            // Clamping to the remainder keeps later lines from going negative when earlier rounded
            // shares overshoot the target.
            if (cuota > restanteCentavos) cuota = Round2(restanteCentavos);
            finales[i] = cuota;
            restanteCentavos -= cuota;
        }

        return finales;
    }

    /// <summary>Redondeo consistente con el resto de los montos de negocio.</summary>
    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
