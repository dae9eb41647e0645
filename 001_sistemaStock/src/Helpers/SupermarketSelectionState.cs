namespace sistemaStock.Helpers;

/// <summary>
/// Selección en curso de la ventana de supermercados: rubros activos y supermercados activados,
/// leídos de los ajustes y vueltos a serializar al guardar.
/// </summary>
public sealed class SupermarketSelectionState
{
    private readonly List<string> _rubrosActivos = new();
    private readonly Dictionary<string, bool> _mercados = new(StringComparer.Ordinal);

    private SupermarketSelectionState()
    {
    }

    public static SupermarketSelectionState Load(string? rubrosNegocio, string? supermarketsOrder, string? supermarketsOrderIndumentaria)
    {
        var estado = new SupermarketSelectionState();
        foreach (var rubro in (rubrosNegocio ?? string.Empty).Split(',').Select(r => r.Trim()).Where(r => r.Length > 0))
        {
            if (!estado._rubrosActivos.Contains(rubro, StringComparer.OrdinalIgnoreCase))
                estado._rubrosActivos.Add(rubro);
        }

        // La lista general manda sobre la de indumentaria cuando ambas nombran el mismo mercado.
        foreach (var (key, enabled) in SupermarketSettingsHelper.Parse(supermarketsOrder, false)
            .Concat(SupermarketSettingsHelper.Parse(supermarketsOrderIndumentaria, true)))
        {
            estado._mercados.TryAdd(key, enabled);
        }

        return estado;
    }

    public bool IsRubroActive(string rubro) => _rubrosActivos.Contains(rubro, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// "Otro" quita el filtro por rubro, así que excluye a los demás: activarlo desactiva el resto,
    /// y activar un rubro concreto desactiva "Otro".
    /// </summary>
    public void SetRubroActive(string rubro, bool activo)
    {
        _rubrosActivos.RemoveAll(r => string.Equals(r, rubro, StringComparison.OrdinalIgnoreCase));
        if (!activo)
            return;

        if (RubrosHelper.EsRubroOtro(rubro))
            _rubrosActivos.Clear();
        else
            _rubrosActivos.RemoveAll(RubrosHelper.EsRubroOtro);
        _rubrosActivos.Add(rubro);
    }

    public bool IsMarketEnabled(string mercado) => _mercados.TryGetValue(mercado, out var enabled) && enabled;

    public void SetMarketEnabled(string mercado, bool enabled) => _mercados[mercado] = enabled;

    public void SetRubroMarkets(string rubro, bool habilitar)
    {
        foreach (var mercado in RubrosHelper.GetMercadosDeRubro(rubro).Where(m => m != "MercadoLibre"))
            _mercados[mercado] = habilitar;
    }

    /// <summary>Algún supermercado (sin contar Mercado Libre) activado dentro de los rubros activos.</summary>
    public bool HasSearchableMarket => RubrosHelper.GetMercadosParaRubros(_rubrosActivos)
        .Any(m => m != "MercadoLibre" && IsMarketEnabled(m));

    /// <summary>
    /// Devuelve los rubros activos (en el orden de la lista de rubros), la lista general y la de
    /// indumentaria en el orden dado; Mercado Libre va con la general.
    /// </summary>
    public (string RubrosNegocio, string SupermarketsOrder, string SupermarketsOrderIndumentaria) Save(IEnumerable<string> orden)
    {
        var rubros = string.Join(",", RubrosHelper.GetRubros().Select(r => r.Key).Where(IsRubroActive));
        var mercados = orden.Distinct(StringComparer.Ordinal).ToList();
        var generales = SupermarketSettingsHelper.Serialize(mercados
            .Where(m => !RubrosHelper.EsMercadoIndumentaria(m))
            .Select(m => (m, IsMarketEnabled(m))));
        var indumentaria = SupermarketSettingsHelper.Serialize(mercados
            .Where(RubrosHelper.EsMercadoIndumentaria)
            .Select(m => (m, IsMarketEnabled(m))));
        return (rubros, generales, indumentaria);
    }
}
