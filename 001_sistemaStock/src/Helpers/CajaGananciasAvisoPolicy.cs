/*
 * Decides whether a notice is shown for the current version and records which versions have seen
 * it, allowing at most MaxVersiones distinct versions. Versions are trimmed and compared
 * ordinally, and a blank current version is never shown or recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers;

internal static class CajaGananciasAvisoPolicy
{
    internal const int MaxVersiones = 2;

    internal static bool DebeMostrar(
        IEnumerable<string> versionesVistas,
        string versionActual)
    {
        var version = Normalizar(versionActual);
        if (version is null)
            return false;
        var vistas = Vistas(versionesVistas);
        // Example with seen ["1.0","1.1"]: " 1.1 " trims to a match and is shown, while "1.2"
        // neither matches nor fits under the cap of 2, so it is not shown.
        return vistas.Contains(version, StringComparer.Ordinal)
               || vistas.Count < MaxVersiones;
    }

    internal static IReadOnlyList<string> Registrar(
        IEnumerable<string> versionesVistas,
        string versionActual)
    {
        var vistas = Vistas(versionesVistas);
        if (!DebeMostrar(vistas, versionActual)
            || vistas.Contains(Normalizar(versionActual)!, StringComparer.Ordinal))
        {
            return vistas;
        }
        return vistas.Append(Normalizar(versionActual)!).ToList();
    }

    private static string? Normalizar(string? version) =>
        string.IsNullOrWhiteSpace(version) ? null : version.Trim();

    private static List<string> Vistas(IEnumerable<string> versiones) =>
        (versiones ?? Enumerable.Empty<string>())
        .Select(Normalizar)
        .Where(v => v is not null)
        .Select(v => v!)
        .Distinct(StringComparer.Ordinal)
        .Take(MaxVersiones)
        .ToList();
}
