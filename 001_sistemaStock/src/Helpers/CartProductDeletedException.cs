namespace sistemaStock.Helpers;

/// <summary>
/// Uno o más productos de la reserva ya no existen. Deliberadamente no es
/// una SqliteException genérica.
/// </summary>
public sealed class CartProductDeletedException : InvalidOperationException
{
    internal const string DefaultMessage =
        "Un producto de la reserva ya no está disponible. " +
        "No se aplicó un movimiento parcial.";

    /// <summary>
    /// The set of distinct product ids, sorted ascending.
    /// </summary>
    public IReadOnlyList<int> ProductIds { get; }

    public CartProductDeletedException(IEnumerable<int> productIds, string? message = null)
        : base(message ?? DefaultMessage)
    {
        // Duplicates are removed and ids sorted, so [7, 3, 7] becomes [3, 7].
        ProductIds = productIds.Distinct().OrderBy(id => id).ToArray();
    }
}
