namespace sistemaStock.Helpers;

using sistemaStock.Models;

/// <summary>
/// Motor puro para la lista de reposición sugerida por la velocidad de venta real.
/// Sin acceso a BD: recibe el stock, el mínimo, las ventas y devuelve la cobertura, el faltante y
/// el sugerido. Vive aparte para probarlo sin UI.
/// </summary>
public static class ReposicionCalculator
{
    /// <summary>Período de ventas por defecto, en días.</summary>
    public const int DiasVentasPorDefecto = 30;

    /// <summary>Horizonte por defecto del "Pedir para": el sugerido es venta diaria × este valor.</summary>
    public const int PedirParaPorDefecto = 30;

    /// <summary>Rango válido de "Pedir para", en días.</summary>
    public const int PedirParaMinimo = 1;
    public const int PedirParaMaximo = 365;

    /// <summary>
    /// Inclusive: a stock exactly equal to the minimum already counts as below it.
    /// </summary>
    public static bool EsBajoElMinimo(decimal stock, decimal minimoEfectivo) => stock <= minimoEfectivo;

    public static bool EsPedirParaValido(int dias) => dias >= PedirParaMinimo && dias <= PedirParaMaximo;

    /// <summary>
    /// Proveedor <b>vacío</b> = todos. <see cref="ProveedorSin"/> lleva un separador de control:
    /// ningún proveedor real puede llamarse así, y selecciona los productos sin proveedor.
    /// </summary>
    public const string ProveedorTodos = "";
    public const string ProveedorSin = "\x01sin-proveedor";

    /// <summary>Período de ventas de la lista (30/60/90 días).</summary>
    public static readonly IReadOnlyList<int> PeriodosVentas = new[] { 30, 60, 90 };

    /// <summary>Bajo el mínimo se sugiere al menos esta cantidad.</summary>
    public const decimal SugeridoMinimoBajoElMinimo = 1m;

    /// <summary>Período de ventas que termina en <paramref name="ahora"/> y abarca <paramref name="dias"/> días completos.</summary>
    public static (DateTime Desde, DateTime Hasta) GetPeriodo(DateTime ahora, int dias)
        => (ahora.Date.AddDays(-(Math.Max(1, dias) - 1)), ahora);

    /// <summary>
    /// Venta diaria, cobertura, motivo y sugerido de un producto. El faltante cubre lo necesario para
    /// "Pedir para" y, si hay mínimo, al menos hasta el mínimo.
    /// </summary>
    public static ReposicionCalculo Calcular(
        decimal stock,
        decimal? minimoEfectivo,
        decimal? ventasNetas,
        bool ventaPorPeso,
        int diasPeriodo,
        int pedirParaDias)
    {
        // Zero or negative periods would divide by zero in the daily rate and coverage; both are
        // forced to at least one day.
        diasPeriodo = Math.Max(1, diasPeriodo);
        pedirParaDias = Math.Max(1, pedirParaDias);

        var ventas = ventasNetas ?? 0m;
        var hayVentas = ventas > 0m;
        // Returns or corrections can make net sales negative; any non-positive total is treated as
        // no sales, so the daily rate is never negative.
        var ventaDiaria = hayVentas ? ventas / diasPeriodo : 0m;

        ReposicionCobertura cobertura;
        int? diasCobertura;
        // Stock at or below zero wins over sales: an item with no stock is "Agotado" with zero
        // days even if it never sold.
        if (stock <= 0)
        {
            cobertura = ReposicionCobertura.Agotado;
            diasCobertura = 0;
        }
        else if (!hayVentas)
        {
            cobertura = ReposicionCobertura.SinVentas;
            diasCobertura = null;
        }
        else
        {
            // Se acota a int.MaxValue para no desbordar la conversión con stocks enormes.
            var diasStock = Math.Floor(stock * (decimal)diasPeriodo / ventas);
            cobertura = ReposicionCobertura.Dias;
            diasCobertura = diasStock >= int.MaxValue ? int.MaxValue : (int)diasStock;
        }

        var bajoMinimo = minimoEfectivo is not null && EsBajoElMinimo(stock, minimoEfectivo.Value);
        // Only items with sales can run out soon; a sold-out item with sales has zero days, so any
        // horizon of one day or more flags it.
        var seAgotaPronto = hayVentas && diasCobertura is not null && diasCobertura.Value < pedirParaDias;
        ReposicionMotivo? motivo = null;
        // Below the minimum takes priority over running out, so an item has at most one reason.
        if (bajoMinimo)
        {
            motivo = ReposicionMotivo.BajoElMinimo;
        }
        else if (seAgotaPronto)
        {
            motivo = stock <= 0 ? ReposicionMotivo.Agotado : ReposicionMotivo.SeAgotaPronto;
        }

        // Need for the horizon is sales scaled from the period to the horizon, minus stock.
        // Example: 45 sold in 30 days, horizon 20, stock 10 gives 45 × 20 / 30 − 10 = 20.
        var faltante = Math.Max((hayVentas ? ventas * pedirParaDias / diasPeriodo : 0m) - stock, 0m);
        if (minimoEfectivo is not null)
        {
            // With a minimum set, the order also refills at least up to it, whichever is larger.
            faltante = Math.Max(faltante, minimoEfectivo.Value - stock);
        }

        var sugerido = RedondearHaciaArriba(faltante, ventaPorPeso);
        // An item at exactly its minimum has a shortfall of zero, yet it is flagged; forcing at
        // least one keeps a flagged item from suggesting nothing.
        if (bajoMinimo)
        {
            sugerido = Math.Max(sugerido, SugeridoMinimoBajoElMinimo);
        }

        return new ReposicionCalculo
        {
            VentaDiaria = ventaDiaria,
            Cobertura = cobertura,
            DiasCobertura = diasCobertura,
            BajoElMinimo = bajoMinimo,
            SeAgotaPronto = seAgotaPronto,
            Motivo = motivo,
            Sugerido = sugerido
        };
    }

    /// <summary>Por unidad redondea al entero de arriba; por peso, al gramo de arriba.</summary>
    private static decimal RedondearHaciaArriba(decimal valor, bool porPeso)
    {
        // A zero or negative shortfall never produces an order.
        if (valor <= 0m)
        {
            return 0m;
        }

        if (!porPeso)
        {
            return Math.Ceiling(valor);
        }

        // Rounds up to three decimals, taken as grams of a kilogram: 1.2341 becomes 1.235.
        return Math.Ceiling(valor * 1000m) / 1000m;
    }

    /// <summary>Texto de cobertura: "Agotado", "Sin ventas" o los días de stock.</summary>
    public static string FormatearCobertura(ReposicionCobertura cobertura, int? dias) => cobertura switch
    {
        ReposicionCobertura.Agotado => "Agotado",
        ReposicionCobertura.SinVentas => "Sin ventas",
        _ => FormatearDias(dias ?? 0)
    };

    /// <summary>
    /// Detalle de por qué está en la lista. <paramref name="dias"/> solo se usa en
    /// <see cref="ReposicionMotivo.SeAgotaPronto"/>.
    /// </summary>
    public static string FormatearMotivo(ReposicionMotivo motivo, int dias) => motivo switch
    {
        ReposicionMotivo.BajoElMinimo => "Bajo el mínimo",
        ReposicionMotivo.Agotado => "Agotado",
        _ => $"Se agota en {FormatearDias(dias)}"
    };

    private static string FormatearDias(int dias) => dias == 1 ? "1 día" : $"{dias} días";

    /// <summary>Aplica la vista elegida. Orden estable.</summary>
    public static IEnumerable<ReposicionItem> Filtrar(IEnumerable<ReposicionItem> items, ReposicionFiltro filtro)
    {
        var lista = items ?? [];
        return filtro switch
        {
            ReposicionFiltro.BajoElMinimo => lista.Where(i => i.Motivo == ReposicionMotivo.BajoElMinimo),
            ReposicionFiltro.SeAgotaPronto => lista.Where(i => i.Motivo is not null && i.Motivo != ReposicionMotivo.BajoElMinimo),
            _ => lista
        };
    }

    /// <summary>
    /// Proveedores que hay en la lista, ordenados y sin repetir (ignora mayúsculas).
    /// Sin entradas nulas ni vacías: el producto que no tiene proveedor asignado no es un proveedor.
    /// </summary>
    public static IReadOnlyList<string> ProveedoresDisponibles(IEnumerable<ReposicionItem> items)
    {
        return (items ?? [])
            .Select(i => i.Proveedor?.Trim() ?? string.Empty)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Se queda con los productos del proveedor pedido. <c>null</c> o vacío devuelve la lista sin tocar.
    /// Comparación sin distinguir mayúsculas.
    /// </summary>
    public static IEnumerable<ReposicionItem> FiltrarPorProveedor(IEnumerable<ReposicionItem> items, string? seleccion)
    {
        var lista = items ?? [];
        if (string.IsNullOrEmpty(seleccion)) return lista;   // todos
        if (seleccion == ProveedorSin)
        {
            // Blank or whitespace-only supplier names count as no supplier.
            return lista.Where(i => string.IsNullOrWhiteSpace(i.Proveedor));
        }

        // Both sides are trimmed, so padded names still match the entries from
        // ProveedoresDisponibles.
        return lista.Where(i => string.Equals(i.Proveedor?.Trim(), seleccion.Trim(), StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Productos bajo el mínimo vs. el resto que tiene algún motivo.</summary>
    public static (int BajoElMinimo, int SeAgotaPronto) Resumir(IEnumerable<ReposicionItem> items)
    {
        var bajo = 0;
        var pronto = 0;
        // Same split as the filter views: everything with a reason that is not below the minimum
        // counts as running out.
        foreach (var item in items ?? [])
        {
            if (item.Motivo == ReposicionMotivo.BajoElMinimo) bajo++;
            else if (item.Motivo is not null) pronto++;
        }

        return (bajo, pronto);
    }

    /// <summary>Copia ordenada. Desempata por artículo, marca y código sin distinguir mayúsculas.</summary>
    /// <param name="alertRecencyOrder">Posición de cada producto en las alertas recientes; sin entrada cuenta como 0.</param>
    public static IReadOnlyList<ReposicionItem> Ordenar(
        IEnumerable<ReposicionItem> items,
        ReposicionOrden orden,
        IReadOnlyDictionary<string, long>? alertRecencyOrder)
    {
        var lista = items ?? [];
        // Primero los agotados, luego por días de cobertura; "Sin ventas" (stock > 0) queda al fondo.
        var ordenado = orden switch
        {
            ReposicionOrden.Urgencia => lista.OrderBy(GrupoUrgencia)
                                             .ThenBy(i => i.Calculo.Cobertura == ReposicionCobertura.Dias
                                                 ? i.Calculo.DiasCobertura ?? int.MaxValue
                                                 : 0)
                                             .ThenBy(i => i.Calculo.Cobertura == ReposicionCobertura.SinVentas
                                                 ? i.CantidadTotal
                                                 : 0m)
                                             .ThenByDescending(i => i.Calculo.VentaDiaria),
            ReposicionOrden.MayorCantidad => lista.OrderByDescending(i => i.CantidadTotal),
            ReposicionOrden.AltaMasReciente => lista.OrderByDescending(i => i.FechaRegistro ?? DateTime.MinValue),
            ReposicionOrden.AltaMasAntigua => lista.OrderBy(i => i.FechaRegistro ?? DateTime.MaxValue),
            ReposicionOrden.AlertasRecientes => lista.OrderByDescending(i => alertRecencyOrder is not null &&
                                                                            alertRecencyOrder.TryGetValue(i.StableKey, out var position)
                                                                            ? position : 0L),
            _ => lista.OrderBy(i => i.CantidadTotal)
        };

        // The final tie-breaks make the order deterministic when the main key ties.
        return ordenado.ThenBy(i => i.Articulo, StringComparer.CurrentCultureIgnoreCase)
                       .ThenBy(i => i.Marca, StringComparer.CurrentCultureIgnoreCase)
                       .ThenBy(i => i.CodigoBarra, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
    }

    private static int GrupoUrgencia(ReposicionItem item) => item.Calculo.Cobertura switch
    {
        ReposicionCobertura.Agotado => 0,
        ReposicionCobertura.Dias => 1,
        _ => 2
    };
}
