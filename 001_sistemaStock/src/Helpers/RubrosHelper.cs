namespace sistemaStock.Helpers;

/// <summary>
/// Rubros del negocio y los supermercados del comparador de precios que corresponden a cada uno.
/// Mercado Libre es transversal: se muestra con cualquier rubro.
/// </summary>
public static class RubrosHelper
{
    private const string RubroOtro = "Otro";
    private const string MercadoLibre = "MercadoLibre";

    // Rubros en el orden en que se muestran, con los supermercados de Argentina de cada uno. Las
    // claves son las mismas que usa el catálogo de comercios de Uruguay.
    private static readonly (string Key, string Nombre, string[] Mercados)[] Rubros =
    {
        ("Alimentacion", "Almacén / Supermercado", new[] { "Coto", "Carrefour", "Masonline", "Jumbo", "Vea", "Disco", "Dia", "LaAnonima", "Todo", "Vital" }),
        ("Kiosco", "Kiosco", new[] { "Coto", "Carrefour", "Masonline", "Dia", "Todo", "Vital" }),
        ("Limpieza", "Limpieza", new[] { "Coto", "Carrefour", "Masonline", "Jumbo", "Vea", "Disco", "Dia" }),
        ("Perfumeria", "Perfumería / Farmacia", new[] { "Farmacity", "Pigmento", "GetTheLook", "Juleriaque", "Rouge", "Colorshop", "Prestigio" }),
        ("Bebes", "Bebés", new[] { "Farmacity", "Carrefour", "Jumbo" }),
        ("Hogar", "Hogar", new[] { "Easy", "Blaisten" }),
        ("Ferreteria", "Ferretería / Construcción", new[] { "Easy", "Blaisten", "Bulonfer" }),
        ("Electro", "Electrodomésticos", new[] { "Fravega", "Cetrogar", "OnCity", "Naldo", "Coppel" }),
        ("Computacion", "Computación", new[] { "Maximus", "Venex" }),
        ("Automotor", "Repuestos y accesorios del automotor", new[] { "Norauto" }),
        ("Indumentaria", "Indumentaria y calzado", new[] { "Sportline", "Coppel", "SoloDeportes" }),
        ("Pets", "Mascotas", new[] { "Puppis" }),
        ("Jugueteria", "Juguetería", new[] { "Cebra", "ElMundoDelJuguete" }),
        ("Libreria", "Librería", new[] { "Buscalibre", "Cuspide", "ElNuevoPalacio", "SBS" }),
        (RubroOtro, "Otro", Array.Empty<string>()),
    };

    // Mercados que no buscan por código de barras sino por el código interno del sitio.
    private static readonly HashSet<string> SinBusquedaPorEan = new(StringComparer.Ordinal)
    {
        MercadoLibre,
        "Norauto",
    };

    public static IReadOnlyList<(string Key, string Nombre)> GetRubros()
        => Rubros.Select(r => (r.Key, r.Nombre)).ToList();

    public static bool EsRubroOtro(string? rubro)
        => string.Equals(rubro?.Trim(), RubroOtro, StringComparison.OrdinalIgnoreCase);

    /// <summary>Supermercados del rubro; el rubro "Otro" y uno desconocido no tienen.</summary>
    public static IReadOnlyList<string> GetMercadosDeRubro(string? rubro)
    {
        var clave = rubro?.Trim();
        foreach (var r in Rubros)
        {
            if (string.Equals(r.Key, clave, StringComparison.OrdinalIgnoreCase))
                return r.Mercados;
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Supermercados visibles para los rubros activos, más Mercado Libre. Sin rubros elegidos, o
    /// con el rubro "Otro" entre ellos, no se filtra por rubro y entran todos.
    /// </summary>
    public static IReadOnlyList<string> GetMercadosParaRubros(IEnumerable<string>? rubros)
    {
        var activos = rubros?.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).ToList() ?? new List<string>();
        var sinFiltro = activos.Count == 0 || activos.Any(EsRubroOtro);
        var mercados = new List<string>();
        foreach (var r in Rubros)
        {
            if (!sinFiltro && !activos.Contains(r.Key, StringComparer.OrdinalIgnoreCase))
                continue;
            foreach (var mercado in r.Mercados)
            {
                if (!mercados.Contains(mercado))
                    mercados.Add(mercado);
            }
        }
        // Los comercios de Uruguay declaran sus rubros en su catálogo.
        foreach (var mercado in UruguayMarketCatalog.All)
        {
            if (sinFiltro || mercado.Rubros.Any(r => activos.Contains(r, StringComparer.OrdinalIgnoreCase)))
                mercados.Add(mercado.Key);
        }
        mercados.Add(MercadoLibre);
        return mercados;
    }

    public static bool EsMercadoIndumentaria(string? mercado)
        => mercado != null && GetMercadosDeRubro("Indumentaria").Contains(mercado);

    public static bool BuscaPorEan(string? mercado)
        => !string.IsNullOrWhiteSpace(mercado) && !SinBusquedaPorEan.Contains(mercado);
}
