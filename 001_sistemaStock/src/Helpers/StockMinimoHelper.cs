/*
 * Normalizes an optional minimum stock value to three decimals, passing null through.
 */
using System;

namespace sistemaStock.Helpers;

public static class StockMinimoHelper
{
    public static decimal? Normalize(decimal? value)
        => value is null ? null : Math.Round(value.Value, 3, MidpointRounding.AwayFromZero);
}
