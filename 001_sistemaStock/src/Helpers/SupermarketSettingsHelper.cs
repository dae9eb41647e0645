namespace sistemaStock.Helpers;

/// <summary>
/// Lista de supermercados guardada en los ajustes: claves separadas por coma en el orden de
/// consulta; un "!" delante marca un supermercado desactivado ("Coto,!Norauto").
/// </summary>
public static class SupermarketSettingsHelper
{
    public static string ReadStoredConfiguration(bool esIndumentaria)
        => (esIndumentaria ? Settings.Default.SupermarketsOrderIndumentaria : Settings.Default.SupermarketsOrder) ?? string.Empty;

    public static void StoreConfiguration(bool esIndumentaria, string configuration)
    {
        if (esIndumentaria)
            Settings.Default.SupermarketsOrderIndumentaria = configuration ?? string.Empty;
        else
            Settings.Default.SupermarketsOrder = configuration ?? string.Empty;
    }

    /// <summary>
    /// Lee la lista guardada. Vacía, da la lista por defecto del modo. En Uruguay se agregan al
    /// final los comercios del catálogo que la lista todavía no tiene, con su estado por defecto.
    /// </summary>
    public static List<(string Key, bool Enabled)> Parse(string? stored, bool esIndumentaria)
    {
        var result = new List<(string Key, bool Enabled)>();
        if (string.IsNullOrWhiteSpace(stored))
        {
            if (BusinessRegion.IsArgentina)
            {
                foreach (var mercado in RubrosHelper.GetMercadosParaRubros(null)
                    .Where(m => RubrosHelper.EsMercadoIndumentaria(m) == esIndumentaria || m == "MercadoLibre"))
                {
                    result.Add((mercado, RubrosHelper.BuscaPorEan(mercado)));
                }
            }
        }
        else
        {
            foreach (var raw in stored.Split(','))
            {
                var item = raw.Trim();
                var enabled = !item.StartsWith('!');
                var key = item.TrimStart('!').Trim();
                // Una clave repetida conserva su primera aparición.
                if (key.Length > 0 && !result.Any(r => r.Key == key))
                    result.Add((key, enabled));
            }
        }

        if (BusinessRegion.IsUruguay)
        {
            foreach (var mercado in UruguayMarketCatalog.All)
            {
                if (!result.Any(r => r.Key == mercado.Key))
                    result.Add((mercado.Key, mercado.EnabledByDefault));
            }
        }

        return result;
    }

    public static string Serialize(IEnumerable<(string Key, bool Enabled)> mercados)
        => string.Join(",", (mercados ?? Enumerable.Empty<(string Key, bool Enabled)>())
            .Where(m => !string.IsNullOrWhiteSpace(m.Key))
            .Select(m => m.Enabled ? m.Key.Trim() : "!" + m.Key.Trim()));

    public static bool IsUyMarket(string? key) => key != null && UruguayMarketCatalog.IsUyKey(key);

    public static string GetDisplayName(string key)
        => UruguayMarketCatalog.GetDisplayName(key) ?? MarketDisplayNames.GetDisplayName(key);

    /// <summary>Comercios de Uruguay todavía no integrados, para mostrarlos como pendientes.</summary>
    public static IReadOnlyList<string> GetPendingUyMarkets() => UruguayMarketCatalog.GetPendingDisplayNames();
}
