/*
 * Prepares product rows for display. It formats each registration date and fills in a missing unit
 * price on the input objects. It then groups products by PadreID (or by their own Id when PadreID
 * is null) and turns each group into one cloned display row. Rows with a parent get summed child
 * quantities, shared weight settings and inherited images. Unless told to keep order, the result
 * is sorted by Id descending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

internal static class StockViewBuilder
{
    /// <summary>
    /// These exact formats are tried only after general parsing fails, first with the invariant
    /// culture and then with the current culture.
    /// </summary>
    private static readonly string[] FechaRegistroFormats =
    {
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ssK",
        "yyyy-MM-dd HH:mm",
        "dd/MM/yyyy HH:mm:ss",
        "dd/MM/yyyy HH:mm",
        "MM/dd/yyyy HH:mm:ss",
        "MM/dd/yyyy HH:mm"
    };

    /// <summary>
    /// Mutates the given products in place. The cache is local to one call and keyed by the exact
    /// raw string, so a timestamp that repeats is parsed only once.
    /// </summary>
    public static void NormalizeProducts(IEnumerable<Producto> productos)
    {
        var fechaCache = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var producto in productos)
        {
            producto.FechaRegistroFormateada = FormatFechaRegistro(producto.FechaRegistro, fechaCache);
            // Unit price is derived only when it is zero and both quantity and price are positive.
            // For example, Precio 150 and Cantidad 4 give 37.5. Math.Round uses banker's rounding
            // here, and 10/3 gives 3.33.
            if (producto.PrecioUnitario == 0m && producto.Cantidad > 0m && producto.Precio > 0m)
            {
                producto.PrecioUnitario = Math.Round(producto.Precio / producto.Cantidad, 2);
            }
        }
    }

    /// <summary>
    /// The input products are normalized in place, but every returned row is a clone, so later
    /// edits to the view do not touch the source objects.
    /// </summary>
    public static List<Producto> BuildGroupedView(List<Producto> productos, CancellationToken cancellationToken = default, bool keepSourceOrder = false)
    {
        NormalizeProducts(productos);
        var childParentIds = VariantModeHelper.BuildChildParentIds(productos);
        var grouped = new Dictionary<int, List<Producto>>();
        foreach (var producto in productos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A child whose parent is not in the list still forms its own group keyed by that
            // PadreID, and that group has no parent item.
            var groupId = producto.PadreID ?? producto.Id;
            if (!grouped.TryGetValue(groupId, out var lista))
            {
                lista = new List<Producto>();
                grouped[groupId] = lista;
            }
            lista.Add(producto);
        }

        // keepSourceOrder only skips the final sort; the rows then follow the enumeration order of
        // grouped.Values.
        var resultado = new List<Producto>(grouped.Count);
        foreach (var bloque in grouped.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Producto? parent = null;
            Producto? primeroPorId = null;
            var primeroPorIdValor = int.MaxValue;
            var tienePesable = false;
            Producto? primeroPesable = null;

            foreach (var item in bloque)
            {
                // If several items in a block have a null PadreID, for example duplicate Ids, the
                // last one seen becomes the parent.
                if (item.PadreID is null)
                {
                    parent = item;
                }
                if (item.Id < primeroPorIdValor)
                {
                    primeroPorIdValor = item.Id;
                    primeroPorId = item;
                }
                // The first weighable item in block order, if any, supplies Dato, UnidadMedida,
                // VentaPorPeso and ToleranciaPeso instead of the parent.
                if (!tienePesable && item.VentaPorPeso)
                {
                    tienePesable = true;
                    primeroPesable = item;
                }
            }

            // The first non-blank image values in block order are used only where the parent's own
            // value is blank.
            var imagenFallback = bloque.Select(item => item.ImagenUrl).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url));
            var imagenPath = bloque.Select(item => item.ImagenPath).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
            var imagenKey = bloque.Select(item => item.ImagenKey).FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));

            // With no parent present, a block of one item is shown as is. A larger orphan block is
            // represented only by its lowest-Id item, and its other children do not appear in the
            // view.
            if (parent is null)
            {
                if (bloque.Count == 1)
                {
                    var unico = bloque[0].Clone();
                    unico.EsProductoPadreVisual = VariantModeHelper.IsCanonicalParent(bloque[0], childParentIds.Contains(bloque[0].Id));
                    resultado.Add(unico);
                }
                else if (primeroPorId is not null)
                {
                    var fallbackVisual = primeroPorId.Clone();
                    fallbackVisual.EsProductoPadreVisual = VariantModeHelper.IsCanonicalParent(primeroPorId, childParentIds.Contains(primeroPorId.Id));
                    resultado.Add(fallbackVisual);
                }
                continue;
            }

            var baseItem = tienePesable && primeroPesable is not null ? primeroPesable : parent;
            var agrupado = parent.Clone();
            // Only direct children of the parent are summed. The parent's own Cantidad is kept
            // when it has no children. For example, children with 2 and 3.5 pass 5.5 to
            // AjustarAPeso.
            var sumaCantidades = bloque.Where(item => item.PadreID == parent.Id).Sum(item => item.Cantidad);
            var tieneVariantes = bloque.Any(item => item.PadreID == parent.Id);
            if (tieneVariantes)
            {
                agrupado.Cantidad = PesoHelper.AjustarAPeso(sumaCantidades);
            }
            agrupado.Dato = baseItem.Dato;
            agrupado.UnidadMedida = baseItem.UnidadMedida;
            agrupado.ImagenPath = !string.IsNullOrWhiteSpace(parent.ImagenPath) ? parent.ImagenPath : imagenPath;
            agrupado.ImagenUrl = !string.IsNullOrWhiteSpace(parent.ImagenUrl) ? parent.ImagenUrl : imagenFallback;
            agrupado.ImagenKey = !string.IsNullOrWhiteSpace(parent.ImagenKey) ? parent.ImagenKey : imagenKey;
            // Talle and Color are cleared because the grouped row stands for all of its variants
            // at once.
            agrupado.Talle = null;
            agrupado.Color = null;
            agrupado.VentaPorPeso = baseItem.VentaPorPeso;
            agrupado.ToleranciaPeso = baseItem.ToleranciaPeso;
            agrupado.EsProductoPadreVisual = VariantModeHelper.IsCanonicalParent(parent, childParentIds.Contains(parent.Id));
            resultado.Add(agrupado);
        }

        if (!keepSourceOrder)
        {
            // The sort is by Id descending, so Ids 3, 10 and 7 come out as 10, 7 and 3.
            resultado.Sort(static (a, b) => b.Id.CompareTo(a.Id));
        }
        return resultado;
    }

    /// <summary>
    /// Returns an empty string for blank input. Text that cannot be parsed is returned trimmed, and
    /// it is cached just like parsed values.
    /// </summary>
    private static string FormatFechaRegistro(string? raw, IDictionary<string, string> cache)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        if (cache.TryGetValue(raw, out var cached))
        {
            return cached;
        }

        string normalized;
        if (TryParseFechaRegistro(raw, out var fecha))
        {
            // UTC values and values parsed as Local, which RoundtripKind produces for offsets, are
            // converted to Argentina time. Values with no zone are formatted unchanged. In the
            // custom format, "/" takes the current culture's date separator.
            if (HasExplicitUtcMarker(raw.Trim()) || fecha.Kind == DateTimeKind.Utc)
            {
                normalized = ArgentinaTimeHelper.ToArgentinaTime(fecha).ToString("dd/MM/yyyy HH:mm");
            }
            else if (fecha.Kind == DateTimeKind.Local)
            {
                normalized = ArgentinaTimeHelper.ToArgentinaTime(fecha).ToString("dd/MM/yyyy HH:mm");
            }
            else
            {
                normalized = fecha.ToString("dd/MM/yyyy HH:mm");
            }
        }
        else
        {
            normalized = raw.Trim();
        }

        cache[raw] = normalized;
        return normalized;
    }

    private static bool TryParseFechaRegistro(string raw, out DateTime fecha)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            fecha = default;
            return false;
        }

        // With RoundtripKind, a trailing Z yields a Utc kind, an offset yields a Local kind, and
        // no zone yields Unspecified. FormatFechaRegistro relies on that Kind.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out fecha))
        {
            return true;
        }

        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out fecha))
        {
            return true;
        }

        if (DateTime.TryParseExact(raw, FechaRegistroFormats, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out fecha))
        {
            return true;
        }

        return DateTime.TryParseExact(raw, FechaRegistroFormats, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out fecha);
    }

    /// <summary>
    /// Detects a zone marker by text. It returns true for a trailing Z, or for a '+' or '-' after
    /// the 'T' separator, as in "T10:00:00-03:00". Strings without a 'T' return false.
    /// </summary>
    private static bool HasExplicitUtcMarker(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        if (raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) return true;

        var timeSeparatorIndex = raw.IndexOf('T');
        if (timeSeparatorIndex < 0) return false;
        if (raw.IndexOf('+', timeSeparatorIndex) >= 0) return true;
        // The search starts after the 'T' so that a date's own hyphens are not counted; by this
        // point the hyphens after it can only belong to the time part.
        return raw.IndexOf('-', timeSeparatorIndex + 1) >= 0;
    }
}
