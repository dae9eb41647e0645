using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models;

/// <summary>
/// Línea de una factura de compra: el producto asociado, cantidad, precio de costo y subtotal.
/// MatchTipo guarda cómo se asoció el producto ("EAN", "exacto", "fuzzy(NN)" o vacío).
/// </summary>
public class FacturaCompraItem : INotifyPropertyChanged
{
    private Producto? _producto;
    private decimal _cantidad;
    private decimal _precio;
    private decimal _subtotal;
    private string? _matchTipo;

    public Producto? Producto { get => _producto; set => Set(ref _producto, value); }

    public decimal Cantidad { get => _cantidad; set => Set(ref _cantidad, value); }

    public decimal Precio { get => _precio; set => Set(ref _precio, value); }

    public decimal Subtotal { get => _subtotal; set => Set(ref _subtotal, value); }

    public bool EsDescuento { get; set; }

    public string? MatchTipo { get => _matchTipo; set => Set(ref _matchTipo, value); }

    /// <summary>El producto se asoció por parecido de nombre y conviene revisarlo.</summary>
    public bool EsFuzzy => sistemaStock.Services.InvoiceProductMatcher.Classify(MatchTipo!).Kind == sistemaStock.Services.InvoiceMatchKind.Fuzzy;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
