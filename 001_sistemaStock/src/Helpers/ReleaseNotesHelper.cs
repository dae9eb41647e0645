using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace sistemaStock.Helpers;

/// <summary>
/// Qué hay de nuevo en cada versión publicada. Cada app trae su release-notes.json en la raíz.
/// </summary>
public sealed class ReleaseNotes
{
    public ReleaseNotes(IReadOnlyList<string> news, IReadOnlyList<string> fixes)
    {
        News = news;
        Fixes = fixes;
    }

    public IReadOnlyList<string> News { get; }
    public IReadOnlyList<string> Fixes { get; }

    public bool IsEmpty => News.Count == 0 && Fixes.Count == 0;
}

public static class ReleaseNotesHelper
{
    private const string FileName = "release-notes.json";

    /// <summary>Página pública del historial de novedades.</summary>
    internal const string HistoryPageUrl = "https://novedades.example/prirato/novedades";

    /// <summary>
    /// Enlace profundo a la versión instalada — el formato #v (uno por clic, sin acordeón).
    /// Sin versión válida aterriza en arriba, que es siempre una respuesta correcta.
    /// </summary>
    public static string GetHistoryUrl(string? version)
    {
        // Surrounding spaces and leading v/V are removed first. "v1.2.3" gives "#v1-2-3" and "1.2"
        // gives "#v1-2". Null or unparseable input gives the bare page.
        if (!System.Version.TryParse(version?.Trim().TrimStart('v', 'V'), out var v))
            return HistoryPageUrl;
        return HistoryPageUrl + "#v" + v.ToString().Replace('.', '-');
    }

    /// <summary>
    /// Lee las novedades de una versión del release-notes.json embebido (o, si existe, el del
    /// directorio de la aplicación). Devuelve vacío si no hay nada que mostrar.
    /// </summary>
    public static ReleaseNotes GetReleaseNotes(string? version)
    {
        try
        {
            // El archivo que quede junto al exe tiene prioridad sobre el embebido si trae novedades.
            var onDisk = Path.Combine(AppContext.BaseDirectory, FileName);
            // The file on disk is used only if it has notes for this version. Otherwise the
            // embedded copy is read.
            if (File.Exists(onDisk))
            {
                var disco = Parse(File.ReadAllText(onDisk, System.Text.Encoding.UTF8), version);
                if (!disco.IsEmpty) return disco;
            }

            var assembly = Assembly.GetExecutingAssembly();
            // Takes the first resource whose name ends in the file name, compared
            // case-insensitively.
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(FileName, StringComparison.OrdinalIgnoreCase));
            if (name is null) return Empty;

            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) return Empty;
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return Parse(reader.ReadToEnd(), version);
        }
        catch
        {
            return Empty;
        }
    }

    private static ReleaseNotes Empty => new(Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Acepta dos formas: array plano (solo novedades) o { "news": [...], "fixes": [...] }.</summary>
    internal static ReleaseNotes Parse(string rawJson, string? version)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return Empty;

        // A BOM, zero-width space or NUL before the root is not valid JSON, so these are trimmed
        // first.
        using var doc = JsonDocument.Parse(rawJson.TrimStart('\uFEFF', '\u200B', '\0'));
        // The root must be an object keyed by version. A root array gives no notes.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return Empty;

        // System.Version normaliza el formato libre del versionado del paquete.
        JsonElement? entry = null;
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            // An exact key, compared case-insensitively, wins at once. Otherwise the first key
            // that parses to an equal Version is used, e.g. "01.2.3" for "1.2.3", though "1.2"
            // does not match "1.2.0". A null version matches nothing.
            if (string.Equals(property.Name, version, StringComparison.OrdinalIgnoreCase))
            {
                entry = property.Value;
                break;
            }
            if (entry is null && VersionsMatch(property.Name, version))
                entry = property.Value;
        }

        if (entry is null) return Empty;

        if (entry.Value.ValueKind == JsonValueKind.Array)
            return new ReleaseNotes(ReadLines(entry.Value), Array.Empty<string>());

        if (entry.Value.ValueKind != JsonValueKind.Object) return Empty;

        return new ReleaseNotes(ReadLines(entry.Value, "news"), ReadLines(entry.Value, "fixes"));
    }

    private static IReadOnlyList<string> ReadLines(JsonElement parent, string propertyName)
        => parent.TryGetProperty(propertyName, out var lines) ? ReadLines(lines) : Array.Empty<string>();

    private static IReadOnlyList<string> ReadLines(JsonElement lines)
    {
        if (lines.ValueKind != JsonValueKind.Array) return Array.Empty<string>();

        // Non-string items are skipped, and lines are trimmed, with blank ones dropped.
        return lines.EnumerateArray()
            .Where(line => line.ValueKind == JsonValueKind.String)
            .Select(line => line.GetString()!.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
    }

    private static bool VersionsMatch(string left, string? right)
        => System.Version.TryParse(left, out var a)
           && System.Version.TryParse(right, out var b)
           && a == b;
}
