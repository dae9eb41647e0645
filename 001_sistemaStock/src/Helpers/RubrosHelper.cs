namespace sistemaStock.Helpers;

/// <summary>
/// Rubros del negocio y qué mercados del comparador de precios corresponden a cada uno.
/// </summary>
public static class RubrosHelper
{
    public sealed record Rubro(string Key, string Nombre);

    public const string RubroOtro = "Otro";
    private const string MercadoTransversal = "MercadoLibre";

    private static readonly IReadOnlyList<Rubro> Rubros = new[]
    {
        new Rubro("Almacen", "Almacén y supermercado"),
        new Rubro("Ferreteria", "Ferretería, construcción y pinturería"),
        new Rubro("Perfumeria", "Farmacia y perfumería"),
        new Rubro("Tecnologia", "Electrodomésticos y tecnología"),
        new Rubro("Libreria", "Librería"),
        new Rubro("Jugueteria", "Juguetería"),
        new Rubro("Mascotas", "Mascotas"),
        new Rubro("Automotor", "Automotor"),
        new Rubro("Indumentaria", "Indumentaria y deportes"),
        new Rubro(RubroOtro, "Otro")
    };

    private static readonly Dictionary<string, string[]> MercadosPorRubro = new(StringComparer.Ordinal)
    {
        ["Almacen"] = new[] { "Coto", "Carrefour", "Masonline", "Jumbo", "Vea", "Disco", "Dia", "LaAnonima", "Todo", "Vital" },
        ["Ferreteria"] = new[] { "Easy", "Blaisten", "Bulonfer", "Colorshop", "Prestigio" },
        ["Perfumeria"] = new[] { "Farmacity", "Pigmento", "GetTheLook", "Juleriaque", "Rouge" },
        ["Tecnologia"] = new[] { "Fravega", "Cetrogar", "OnCity", "Naldo", "Venex", "Maximus", "ElNuevoPalacio" },
        ["Libreria"] = new[] { "SBS", "Buscalibre", "Cuspide" },
        ["Jugueteria"] = new[] { "Cebra", "ElMundoDelJuguete" },
        ["Mascotas"] = new[] { "Puppis" },
        ["Automotor"] = new[] { "Norauto" },
        ["Indumentaria"] = new[] { "Sportline", "Coppel", "SoloDeportes" }
    };

    // Estos mercados buscan por su propio código o SKU, no por el EAN.
    private static readonly HashSet<string> MercadosSinEan = new(StringComparer.Ordinal) { "Norauto", MercadoTransversal };

    public static IReadOnlyList<Rubro> GetRubros() => Rubros;

    public static bool EsRubroOtro(string? key) => string.Equals(key?.Trim(), RubroOtro, StringComparison.Ordinal);

    /// <summary>
    /// Los mercados propios del rubro, más Mercado Libre, que vale para todos. Un rubro
    /// desconocido u "Otro" no tiene mercados propios.
    /// </summary>
    public static IReadOnlyList<string> GetMercadosDeRubro(string? key)
        => key != null && MercadosPorRubro.TryGetValue(key.Trim(), out var mercados)
            ? mercados.Append(MercadoTransversal).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// Los mercados visibles para los rubros elegidos. Sin rubros, o con "Otro" entre ellos, no se
    /// filtra por rubro: son todos los mercados.
    /// </summary>
    public static IReadOnlySet<string> GetMercadosParaRubros(IEnumerable<string>? rubros)
    {
        var elegidos = (rubros ?? Enumerable.Empty<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim())
            .ToList();

        IEnumerable<string> claves = elegidos.Count == 0 || elegidos.Any(EsRubroOtro)
            ? MercadosPorRubro.Keys
            : elegidos;

        var resultado = new HashSet<string>(StringComparer.Ordinal) { MercadoTransversal };
        foreach (var clave in claves)
            resultado.UnionWith(GetMercadosDeRubro(clave));
        return resultado;
    }

    public static bool EsMercadoIndumentaria(string? mercado)
        => mercado != null && MercadosPorRubro["Indumentaria"].Contains(mercado, StringComparer.Ordinal);

    public static bool BuscaPorEan(string? mercado)
        => !string.IsNullOrWhiteSpace(mercado) && !MercadosSinEan.Contains(mercado);
}
