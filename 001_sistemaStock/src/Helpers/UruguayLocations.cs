using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// Catálogo de departamentos y localidades de Uruguay con sus coordenadas.
///
/// Los datos se cargan del recurso incrustado y quedan en memoria: es un catálogo estático liviano.
///
/// La búsqueda no distingue mayúsculas ni tildes.
/// </summary>
public static class UruguayLocations
{
    private const string ResourceName = "sistemaStock.Assets.Regional.uy-locations.json";

    /// <summary>
    /// Lazy runs Load once, on first access. If the JSON is malformed, the exception is cached and
    /// rethrown on every later access rather than retried.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<UyDepartment>> Catalog = new(Load);

    public static IReadOnlyList<UyDepartment> Departments => Catalog.Value;

    /// <summary>
    /// Matching goes through NormalizeKey, so "PAYSANDÚ " finds "Paysandú". A null, empty or
    /// all-space name never counts as found.
    /// </summary>
    public static bool TryFindDepartment(string name, out UyDepartment department)
    {
        var key = NormalizeKey(name);
        department = Departments.FirstOrDefault(d => NormalizeKey(d.Name) == key);
        // The key length is checked because an empty key could otherwise match a department whose
        // normalized name is also empty.
        return key.Length > 0 && department != null;
    }

    /// <summary>
    /// Resuelve departamento + localidad a una ubicación con lat/lng. Devuelve false si el
    /// departamento o la localidad no se reconocen, o si la localidad está vacía.
    /// </summary>
    public static bool TryResolve(string departmentName, string localityName, out UyStoreLocation location)
    {
        location = null;
        if (!TryFindDepartment(departmentName, out var department))
            return false;

        // An empty or blank locality is refused here, before the lookup, so it never matches a
        // locality with an empty name.
        var localityKey = NormalizeKey(localityName);
        var locality = localityKey.Length == 0
            ? null
            : department.Localities.FirstOrDefault(l => NormalizeKey(l.Name) == localityKey);

        if (locality == null)
            return false;

        // The stored department and locality names are used, not the user's input, so the result
        // always carries the catalog spelling.
        location = new UyStoreLocation(department.Name, locality.Name, locality.Latitude, locality.Longitude);
        return true;
    }

    /// <summary>
    /// Autocompletado de departamentos: primero los que empiezan con el texto, después los que
    /// lo contienen. Vacío trae el catálogo completo.
    /// </summary>
    public static IReadOnlyList<string> SearchDepartments(string query) =>
        FilterAndRank(Departments.Select(d => d.Name), query);

    /// <summary>Autocompletado de localidades acotado al departamento elegido.</summary>
    public static IReadOnlyList<string> SearchLocalities(string departmentName, string query)
    {
        if (!TryFindDepartment(departmentName, out var department))
            return Array.Empty<string>();

        // Localities are searched only inside the resolved department. An unknown department gives
        // an empty list, not every locality.
        return FilterAndRank(department.Localities.Select(l => l.Name), query);
    }

    // ── Búsqueda ───────────────────────────────────────────────────────────

    /// <summary>
    /// Filtra y ordena por calidad del match: los que EMPIEZAN con lo escrito primero, después
    /// los que lo tienen al inicio de una palabra del medio y al final los que lo contienen
    /// dentro de una palabra. Los empates conservan el orden del catálogo.
    /// </summary>
    internal static IReadOnlyList<string> FilterAndRank(IEnumerable<string> names, string query)
    {
        var needle = NormalizeKey(query);
        // An empty or blank query returns every name in its original order, so autocomplete shows
        // the full list before typing.
        if (needle.Length == 0)
            return names.ToList();

        // With "costa", "Costa Azul" ranks 0, "Ciudad de la Costa" ranks 1 and "Acosta" ranks 2.
        // Names ranked -1 are dropped.
        return names
            .Select((name, order) => (
                name,
                order,
                rank: MatchRank(NormalizeKey(name), needle)))
            .Where(m => m.rank >= 0)
            .OrderBy(m => m.rank)
            .ThenBy(m => m.order) // empate → orden del catálogo (alfabético, estable)
            .Select(m => m.name)
            .ToList();
    }

    private static int MatchRank(string normalizedName, string normalizedQuery)
    {
        var at = normalizedName.IndexOf(normalizedQuery, StringComparison.Ordinal);
        if (at < 0) return -1;                                             // no matchea
        // This early return keeps the loop below safe: every later match position is at least 1,
        // so at - 1 never goes negative.
        if (at == 0) return 0;                                             // empieza → tope
        while (at >= 0)
        {
            if (normalizedName[at - 1] == ' ') return 1;                   // arranca una palabra del medio
            // The search restarts one past the previous hit so a later occurrence that starts a
            // word can still earn rank 1.
            at = normalizedName.IndexOf(normalizedQuery, at + 1, StringComparison.Ordinal);
        }
        return 2;                                                          // contiene, en el medio de una palabra
    }

    /// <summary>minúsculas + sin tildes + espacios colapsados (el marco del matching entero).</summary>
    internal static string NormalizeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // FormD splits "é" into "e" plus a combining mark, which the loop drops. "  San  José "
        // ends as "san jose".
        var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        // Only plain spaces are collapsed. Tabs and other whitespace inside the value stay as they
        // are.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // ── Carga ──────────────────────────────────────────────────────────────

    internal static IReadOnlyList<UyDepartment> Parse(string json)
    {
        // A missing property makes GetProperty throw, and a JSON null name makes Trim throw.
        // Either one fails the whole load.
        using var doc = JsonDocument.Parse(json);
        var departments = new List<UyDepartment>();

        foreach (var node in doc.RootElement.GetProperty("departments").EnumerateArray())
        {
            var localities = node.GetProperty("cities").EnumerateArray()
                .Select(c => new UyLocality(
                    c.GetProperty("name").GetString().Trim(),
                    c.GetProperty("lat").GetDouble(),
                    c.GetProperty("lng").GetDouble()))
                .OrderBy(l => NormalizeKey(l.Name), StringComparer.Ordinal)
                .ToList();

            departments.Add(new UyDepartment(
                node.GetProperty("id").GetString(),
                node.GetProperty("name").GetString().Trim(),
                node.GetProperty("lat").GetDouble(),
                node.GetProperty("lng").GetDouble(),
                localities));
        }

        return departments.OrderBy(d => NormalizeKey(d.Name), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A missing embedded resource gives an empty catalog, not an error, so every lookup then
    /// returns false.
    /// </summary>
    private static IReadOnlyList<UyDepartment> Load()
    {
        using var stream = typeof(UruguayLocations).Assembly.GetManifestResourceStream(ResourceName);
        if (stream == null)
            return Array.Empty<UyDepartment>();

        // This read decodes the resource as UTF-8 so accented place names survive.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }
}
