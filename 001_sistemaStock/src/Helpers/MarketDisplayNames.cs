/*
 * Maps internal marketplace keys to the names shown to users. The static dictionary holds the
 * known keys, and GetDisplayName returns the key itself for any key not in it. This lets new
 * marketplaces appear under their structured key without any change here.
 */
namespace sistemaStock.Helpers;

public static class MarketDisplayNames
{
    // Correcciones ortográficas visibles para los marketplaces soportados en el
    // mercado oficial; los desconocidos conservan su nombre estructurado.
    private static readonly Dictionary<string, string> DisplayNames = new(StringComparer.Ordinal)
    {
        ["Coto"] = "Coto",
        ["Carrefour"] = "Carrefour",
        ["Masonline"] = "Changomás",
        ["Jumbo"] = "Jumbo",
        ["Vea"] = "Vea",
        ["Disco"] = "Disco",
        ["Easy"] = "Easy",
        ["Blaisten"] = "Blaisten",
        ["Farmacity"] = "Farmacity",
        ["Norauto"] = "Norauto",
        ["Fravega"] = "Frávega",
        ["Dia"] = "Día",
        ["LaAnonima"] = "La Anónima",
        ["MercadoLibre"] = "Mercado Libre",
        ["Sportline"] = "Sportline",
        ["Coppel"] = "Coppel",
        ["SoloDeportes"] = "Solo Deportes",
        ["Todo"] = "Supermercados Todo",
        ["Pigmento"] = "Perfumerías Pigmento",
        ["GetTheLook"] = "Get The Look",
        ["Juleriaque"] = "Juleriaque",
        ["Rouge"] = "Perfumerías Rouge",
        ["Puppis"] = "Puppis",
        ["Maximus"] = "Maximus Gaming",
        ["Cetrogar"] = "Cetrogar",
        ["OnCity"] = "On City",
        ["Naldo"] = "Naldo",
        ["Cebra"] = "Cebra",
        ["ElMundoDelJuguete"] = "El Mundo del Juguete",
        ["Colorshop"] = "Colorshop",
        ["Prestigio"] = "Prestigio",
        ["Buscalibre"] = "Buscalibre",
        ["Cuspide"] = "Cúspide",
        ["ElNuevoPalacio"] = "El Nuevo Palacio",
        ["SBS"] = "SBS Librerías",
        ["Venex"] = "Venex",
        ["Bulonfer"] = "Bulonfer",
        ["Vital"] = "Vital",
    };

    /// <summary>
    /// The ordinal comparer makes the lookup case-sensitive, so "coto" is not found and comes back
    /// unchanged as "coto". Only exact keys such as "Fravega" gain their accented form, "Frávega".
    /// </summary>
    public static string GetDisplayName(string key)
    {
        return DisplayNames.TryGetValue(key, out var display) ? display : key;
    }
}
