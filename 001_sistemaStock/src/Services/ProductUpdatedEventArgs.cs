using System;
using System.Collections.Generic;

namespace sistemaStock.Services;

/// <summary>
/// Datos de un producto cambiado. Campos nombra las columnas tocadas (vacío: no se sabe cuáles).
/// </summary>
public sealed class ProductUpdatedEventArgs : EventArgs
{
    public ProductUpdatedEventArgs(int productId, bool refreshStockView = true, bool isNewProduct = false)
    {
        ProductId = productId;
        RefreshStockView = refreshStockView;
        IsNewProduct = isNewProduct;
    }

    public int ProductId { get; }

    /// <summary>La vista de Stock tiene que recargar el producto.</summary>
    public bool RefreshStockView { get; }

    public bool IsNewProduct { get; }

    public string? CodigoBarra { get; init; }

    public string? Descripcion { get; init; }

    public IReadOnlyList<string> Campos { get; init; } = Array.Empty<string>();

    public bool TodasLasSucursales { get; init; }

    public string? OrigenModulo { get; init; }

    public bool RecordarRow { get; init; }
}
