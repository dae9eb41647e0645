using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models;

/// <summary>
/// Factura de compra leída de un archivo (imagen, PDF o XML) con sus ítems.
/// Una factura nueva queda "Pendiente" hasta verificarla o rechazarla.
/// </summary>
public class FacturaCompra : INotifyPropertyChanged
{
    private string? _proveedor;
    private string? _numero;
    private DateTime? _fecha;
    private decimal? _total;
    private string _estado = "Pendiente";
    private bool _isSelected;

    public string? Proveedor { get => _proveedor; set => Set(ref _proveedor, value); }

    public string? Numero { get => _numero; set => Set(ref _numero, value); }

    public DateTime? Fecha { get => _fecha; set => Set(ref _fecha, value); }

    public decimal? Total { get => _total; set => Set(ref _total, value); }

    public string Estado { get => _estado; set => Set(ref _estado, value); }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public string? Archivo { get; set; }

    public DateTime? FechaCarga { get; set; }

    public ObservableCollection<FacturaCompraItem> Items { get; set; } = new();

    /// <summary>True cuando el total impreso no coincide con la suma de los ítems (con o sin IVA).</summary>
    public bool TotalNoConcilia { get; private set; }

    /// <summary>Explicación breve de la diferencia, vacía si el total concilia.</summary>
    public string TotalAviso { get; private set; } = string.Empty;

    /// <summary>
    /// Vuelve a conciliar el total impreso contra los ítems actuales: los productos suman su
    /// subtotal y los renglones de descuento lo restan.
    /// </summary>
    public void ActualizarConciliacion(decimal tolerancia)
    {
        var lineas = Items
            .Where(i => i != null)
            .Select(i => new sistemaStock.Services.InvoiceTotalLine(i.EsDescuento ? -Math.Abs(i.Subtotal) : i.Subtotal, null))
            .ToList();
        var conciliacion = sistemaStock.Services.InvoiceTotalReconciler.Reconcile(Total, lineas, tolerancia);
        TotalNoConcilia = !conciliacion.Reconciles;
        TotalAviso = TotalNoConcilia
            ? $"La suma de los ítems da {conciliacion.ItemsNet:N2}."
            : string.Empty;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalNoConcilia)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalAviso)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
