/*
 * Selects products for export by the numeric value of NumeroVisibleStock, either within an
 * inclusive range or from an explicit set of numbers, keeping the input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class StockExportFilter
{
    public static List<Producto> ByRange(IEnumerable<Producto> products, long min, long max)
        => products.Where(p => { var n = Number(p); return n >= min && n <= max; }).ToList();

    public static List<Producto> ByNumbers(IEnumerable<Producto> products, IEnumerable<int> numbers)
    {
        var selected = numbers.Select(n => (long)n).ToHashSet();
        return products.Where(p => selected.Contains(Number(p))).ToList();
    }

    /// <summary>
    /// Uses invariant parsing, so a blank, null or non-numeric NumeroVisibleStock throws instead of
    /// being skipped, and that aborts the whole selection.
    /// </summary>
    private static long Number(Producto product) => long.Parse(product.NumeroVisibleStock, CultureInfo.InvariantCulture);
}
