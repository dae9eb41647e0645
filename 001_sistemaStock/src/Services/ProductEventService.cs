using System;

namespace sistemaStock.Services;

/// <summary>
/// Avisa a las ventanas abiertas (ventas, stock, etiquetas) que un producto cambió, para que
/// recarguen lo que muestran de él. Se registra una sola instancia para toda la aplicación.
/// </summary>
public sealed class ProductEventService
{
    public event EventHandler<ProductUpdatedEventArgs>? ProductUpdated;

    /// <summary>
    /// productId 0 avisa un cambio que afecta a varios productos (por ejemplo un catálogo
    /// importado). refreshStockView false: la vista de Stock ya se muestra actualizada y no hace
    /// falta recargarla.
    /// </summary>
    public void NotifyProductUpdated(int productId, bool refreshStockView = true, bool isNewProduct = false)
    {
        ProductUpdated?.Invoke(this, new ProductUpdatedEventArgs(productId, refreshStockView, isNewProduct));
    }
}
