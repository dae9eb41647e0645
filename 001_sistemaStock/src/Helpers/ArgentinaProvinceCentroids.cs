namespace sistemaStock.Helpers;

/// <summary>Posición administrativa de emergencia cuando Georef no resuelve la ubicación.</summary>
public sealed record ProvinceInfo(string Name, string GeorefName, string MpStateName, double Latitude, double Longitude);

public static class ArgentinaProvinceCentroids
{
    private const string TierraDelFuegoGeoref = "Tierra del Fuego, Antártida e Islas del Atlántico Sur";

    // Fallback provincial para Georef, no el palacio de gobierno.
    public static bool TryFind(string? name, out ProvinceInfo province)
    {
        province = null!;
        var key = Normalize(name);
        if (key.Length == 0) return false;
        return Index.TryGetValue(key, out province!);
    }

    private static Dictionary<string, ProvinceInfo> BuildIndex()
    {
        var result = new Dictionary<string, ProvinceInfo>(StringComparer.Ordinal);
        foreach (var province in All)
        {
            result[Normalize(province.Name)] = province;
            result[Normalize(province.GeorefName)] = province;
            result[Normalize(province.MpStateName)] = province;
        }

        var caba = All.Single(p => p.Name == "CABA");
        result["ciudad de buenos aires"] = caba;
        result["capital federal"] = caba;
        result[Normalize(TierraDelFuegoGeoref)] = All.Single(p => p.Name == "Tierra del Fuego");
        return result;
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var decomposed = value.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(c == ',' ? ' ' : c);
        }
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // Posiciones provinciales de emergencia con CABA como provincia autónoma.
    // Se utilizan únicamente cuando Georef no devuelve una posición utilizable.
    public static IReadOnlyList<ProvinceInfo> All { get; } = new[]
    {
        new ProvinceInfo("Buenos Aires", "Buenos Aires", "Buenos Aires", -34.9205, -57.9536),
        new ProvinceInfo("CABA", "Ciudad Autónoma de Buenos Aires", "Capital Federal", -34.6037, -58.3816),
        new ProvinceInfo("Catamarca", "Catamarca", "Catamarca", -28.4696, -65.7852),
        new ProvinceInfo("Córdoba", "Córdoba", "Córdoba", -31.4201, -64.1888),
        new ProvinceInfo("Corrientes", "Corrientes", "Corrientes", -27.4692, -58.8306),
        new ProvinceInfo("Chaco", "Chaco", "Chaco", -27.4606, -58.9839),
        new ProvinceInfo("Chubut", "Chubut", "Chubut", -43.3002, -65.1023),
        new ProvinceInfo("Entre Ríos", "Entre Ríos", "Entre Ríos", -31.7333, -60.5333),
        new ProvinceInfo("Formosa", "Formosa", "Formosa", -26.1775, -58.1781),
        new ProvinceInfo("Jujuy", "Jujuy", "Jujuy", -24.1858, -65.2995),
        new ProvinceInfo("La Pampa", "La Pampa", "La Pampa", -36.6203, -64.2906),
        new ProvinceInfo("La Rioja", "La Rioja", "La Rioja", -29.4131, -66.8558),
        new ProvinceInfo("Mendoza", "Mendoza", "Mendoza", -32.8895, -68.8458),
        new ProvinceInfo("Misiones", "Misiones", "Misiones", -27.3671, -55.8961),
        new ProvinceInfo("Neuquén", "Neuquén", "Neuquén", -38.9516, -68.0591),
        new ProvinceInfo("Río Negro", "Río Negro", "Río Negro", -40.8135, -62.9967),
        new ProvinceInfo("Salta", "Salta", "Salta", -24.7821, -65.4232),
        new ProvinceInfo("San Juan", "San Juan", "San Juan", -31.5375, -68.5364),
        new ProvinceInfo("San Luis", "San Luis", "San Luis", -33.295, -66.3356),
        new ProvinceInfo("Santa Cruz", "Santa Cruz", "Santa Cruz", -51.623, -69.2168),
        new ProvinceInfo("Santa Fe", "Santa Fe", "Santa Fe", -31.6333, -60.7000),
        new ProvinceInfo("Santiago del Estero", "Santiago del Estero", "Santiago del Estero", -27.7951, -64.2615),
        new ProvinceInfo("Tierra del Fuego", TierraDelFuegoGeoref, "Tierra del Fuego", -54.8019, -68.3030),
        new ProvinceInfo("Tucumán", "Tucumán", "Tucumán", -26.8083, -65.2176)
    };

    private static readonly Dictionary<string, ProvinceInfo> Index = BuildIndex();
}
