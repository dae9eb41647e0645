namespace sistemaStock.Services;

/// <summary>
/// Decide qué se refresca cuando cambia un campo de un producto: la tarjeta de bajo stock, el
/// módulo de stock abierto y la tabla de stock.
/// </summary>
public sealed record StockLevelRefreshPolicy(
    TiposModuloStock Origen,
    bool RecargarModuloActivo,
    bool RefrescarMarca)
{
    /// <summary>
    /// Qué efecto tiene sobre el nivel de stock el cambio de un campo de una tabla. Solo las
    /// tablas de stock cuentan; los nombres se comparan sin distinguir mayúsculas.
    /// </summary>
    public static StockLevelChangeEffect Affects(string? tabla, string? campo)
    {
        if (!EsTablaStock(tabla) || string.IsNullOrWhiteSpace(campo))
            return StockLevelChangeEffect.NoAffects;

        return campo.Trim().ToLowerInvariant() switch
        {
            "cantidad" or "stock" => StockLevelChangeEffect.Cantidad,
            "stockminimo" or "stock_minimo" => StockLevelChangeEffect.Minimo,
            // El código, el talle, el color y el padre arman la identidad con que se agrupa el
            // bajo stock.
            "codigobarra" or "codigo_barra" or "talle" or "color" or "padreid" => StockLevelChangeEffect.Identidad,
            _ => StockLevelChangeEffect.NoAffects
        };
    }

    /// <summary>
    /// El módulo de stock abierto se recarga solo cuando el cambio vino de ese mismo módulo.
    /// </summary>
    public static StockLevelRefreshPolicy Decide(TiposModuloStock origen, TiposModuloStock moduloActivo, bool refrescarMarca)
        => new(origen, origen == moduloActivo, refrescarMarca);

    /// <summary>
    /// Un cambio que pide recordar la fila recarga siempre (la posición se restaura); el resto
    /// recarga solo las tablas de stock.
    /// </summary>
    public static bool DebeRecargarTabla(string? tabla, bool recordarRow)
        => recordarRow || EsTablaStock(tabla);

    private static bool EsTablaStock(string? tabla)
        => string.Equals(tabla?.Trim(), "productos", StringComparison.OrdinalIgnoreCase)
           || string.Equals(tabla?.Trim(), "stockporsucursal", StringComparison.OrdinalIgnoreCase);
}
