using System.Text.RegularExpressions;

namespace sistemaStock.Services;

/// <summary>
/// Qué hacer con los archivos elegidos al cargar facturas: varias imágenes pueden ser las páginas
/// de una misma factura; cualquier otra selección carga cada archivo como una factura aparte.
/// </summary>
internal static class InvoiceFileSelection
{
    internal enum Plan
    {
        EachSeparately,
        AskSamePages
    }

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".webp", ".png", ".jpg", ".jpeg", ".bmp"
    };

    public static Plan Classify(IReadOnlyCollection<string> archivos)
        => archivos != null && archivos.Count > 1 && archivos.All(a => ImageExtensions.Contains(Path.GetExtension(a ?? string.Empty)))
            ? Plan.AskSamePages
            : Plan.EachSeparately;

    /// <summary>
    /// Orden natural por nombre de archivo: los números se comparan por su valor, así "pagina2"
    /// va antes que "pagina10".
    /// </summary>
    public static string[] NaturalOrder(IEnumerable<string> archivos)
        => archivos
            .OrderBy(a => Regex.Replace(Path.GetFileName(a) ?? string.Empty, @"\d+", m => m.Value.TrimStart('0').PadLeft(20, '0')), StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
