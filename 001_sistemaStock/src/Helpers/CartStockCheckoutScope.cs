namespace sistemaStock.Helpers;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Autoriza únicamente la confirmación del mismo carrito durante un checkout.
/// </summary>
internal sealed class CartStockCheckoutScope : IDisposable
{
    /// <summary>
    /// Flows with the async context; a scope set inside an awaited call does not leak back to the
    /// caller.
    /// </summary>
    private static readonly AsyncLocal<CartStockCheckoutScope?> Ambient = new();

    private readonly CartStockCheckoutScope? _previous;

    internal static CartStockCheckoutScope? Current => Ambient.Value;

    internal string CartId { get; }

    /// <summary>Cantidad confirmada que se da de baja, por artículo.</summary>
    internal Dictionary<int, decimal> Targets { get; }

    /// <summary>
    /// Anula el alcance del carrito hasta que se descarte el objeto devuelto, que
    /// restaura el contexto asíncrono anterior.
    /// </summary>
    internal static IDisposable Suppress()
    {
        var previous = Ambient.Value;
        Ambient.Value = null;
        // Dispose restores the scope that was active before Suppress, not a fixed null.
        return new RestoreScope(previous);
    }

    internal CartStockCheckoutScope(string cartId, Dictionary<int, decimal> targets)
    {
        CartId = cartId;
        // Copied so later changes to the caller's dictionary do not alter the confirmed targets.
        Targets = new Dictionary<int, decimal>(targets);
        // Nested scopes stack: Dispose puts back the outer scope.
        _previous = Ambient.Value;
        Ambient.Value = this;
    }

    public void Dispose() => Ambient.Value = _previous;

    private sealed class RestoreScope : IDisposable
    {
        private readonly CartStockCheckoutScope? _saved;

        internal RestoreScope(CartStockCheckoutScope? saved) => _saved = saved;

        public void Dispose() => Ambient.Value = _saved;
    }
}
