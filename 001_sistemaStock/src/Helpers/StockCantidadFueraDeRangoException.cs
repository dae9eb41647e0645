/*
 * Exception for out-of-range stock quantities; it derives from InvalidOperationException, so catch
 * blocks for that base type also catch it.
 */
using System;

namespace sistemaStock.Helpers;

public sealed class StockCantidadFueraDeRangoException : InvalidOperationException
{
    public StockCantidadFueraDeRangoException(string message)
        : base(message)
    {
    }

    public StockCantidadFueraDeRangoException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
