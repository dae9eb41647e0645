using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Localiza páginas de un manual a partir de los títulos de sus bookmarks.
/// </summary>
public static class ManualBookmarks
{
    /// <summary>
    /// Requires whitespace after the numbering, so "1.2 Ventas" and "3. Stock" are stripped but a
    /// bare "1.2" is left as is.
    /// </summary>
    private static readonly Regex NumberingPrefix = new(
        @"^\s*\d+(\.\d+)*\.?\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Busca el primer bookmark cuyo título coincide con el pedido (también sin la numeración inicial).
    /// Devuelve el índice de página (0-based).
    /// </summary>
    internal static int? FindPageIndex(
        IEnumerable<(string Title, int PageIndex)> bookmarks,
        string wanted)
    {
        if (string.IsNullOrWhiteSpace(wanted))
            return null;

        // Bookmarks with a negative page or a blank title can never match.
        var items = bookmarks
            .Where(b => b.PageIndex >= 0 && !string.IsNullOrWhiteSpace(b.Title))
            .ToList();

        var needle = wanted.Trim();

        foreach (var b in items)
        {
            if (string.Equals(b.Title.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                return b.PageIndex;
        }

        // Second pass compares both sides without numbering, so "Ventas" finds "2.1 Ventas" and "4
        // Ventas" finds "2.1 Ventas". It runs only after the exact pass fails, so an exact title
        // always wins.
        var candidate = Strip(needle);
        // A request that is only numbering must not match every unnumbered title.
        if (candidate.Length == 0)
            return null;

        foreach (var b in items)
        {
            if (string.Equals(Strip(b.Title), candidate, StringComparison.OrdinalIgnoreCase))
                return b.PageIndex;
        }

        return null;
    }

    private static string Strip(string title)
        => NumberingPrefix.Replace(title.Trim(), string.Empty).Trim();
}
