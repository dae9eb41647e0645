/*
 * Keeps one alias in a JSON file under local application data. Saving overwrites the file with the
 * trimmed alias, or null, plus the UTC time. Reading returns null when the file is missing, the
 * alias is blank or reading fails. Clearing ignores errors.
 */
using System;
using System.IO;
using System.Text.Json;
namespace sistemaStock.Helpers;

public static class CloudImageTenantContextHelper
{
    private static string ContextPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalraFen", "PRIRATO", "cloud_image_origin.json");

    public static void SaveOriginAlias(string? alias)
    {
        // The folder may not exist yet; errors from creating it or writing the file reach the
        // caller.
        Directory.CreateDirectory(Path.GetDirectoryName(ContextPath)!);
        var payload = new Payload { Alias = string.IsNullOrWhiteSpace(alias) ? null : alias.Trim(), SavedAtUtc = DateTime.UtcNow };
        File.WriteAllText(ContextPath, JsonSerializer.Serialize(payload));
    }

    public static string? GetOriginAlias()
    {
        try
        {
            if (!File.Exists(ContextPath)) return null;
            var payload = JsonSerializer.Deserialize<Payload>(File.ReadAllText(ContextPath));
            return string.IsNullOrWhiteSpace(payload?.Alias) ? null : payload!.Alias!.Trim();
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { if (File.Exists(ContextPath)) File.Delete(ContextPath); } catch { }
    }

    private sealed class Payload { public string? Alias { get; set; } public DateTime SavedAtUtc { get; set; } }
}
