/*
 * Signals an invalid catalog; the inner exception keeps the detail.
 */
using System;

namespace sistemaStock.Services.Catalogo;

public sealed class CatalogoRubroException : Exception
{
    public CatalogoRubroException(string message, Exception? inner = null)
        : base(message, inner) { }
}
