/*
 * Holds one editable line being added to a nota, with an optional ProductoId. The constructor and
 * each setter normalize their input the same way (trim, clamp and round). Only a real change
 * raises PropertyChanged for the value and its dependent texts and validity, and then calls the
 * owner's onChanged. Quantity changes also send the old and new values to onCantidadChanged first.
 * When permitirPrecioNegativo is set, negative prices are allowed, and EsValido then only requires
 * a nonzero price.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

internal sealed class NotaNuevoItemViewModel : INotifyPropertyChanged
{
    private readonly Action _onChanged;
    private readonly Action<decimal, decimal> _onCantidadChanged;
    private readonly bool _ventaPorPeso;
    private readonly string _monedaId;
    private readonly decimal? _costoUnitario;
    private readonly string? _unidadMedida;

    private readonly bool _permitirPrecioNegativo;
    private readonly bool _esAjuste;
    private string _descripcion;
    private decimal _cantidad;
    private decimal _precioUnitario;
    private decimal _alicuotaIva;

    public NotaNuevoItemViewModel(
        int? productoId,
        string descripcion,
        decimal cantidad,
        decimal precioUnitario,
        decimal alicuotaIva,
        bool ventaPorPeso,
        string monedaId,
        decimal? costoUnitario,
        string? unidadMedida,
        Action onChanged,
        Action<decimal, decimal> onCantidadChanged,
        bool permitirPrecioNegativo = false,
        bool esAjuste = false)
    {
        ProductoId = productoId;
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        // Optional, unlike onChanged, so it is invoked with a null check.
        _onCantidadChanged = onCantidadChanged;

        _ventaPorPeso = ventaPorPeso;
        _monedaId = CurrencyFormatter.GetDisplayCode(monedaId);
        // A non-positive or missing cost becomes null, and any other cost is rounded to 2
        // decimals.
        _costoUnitario = costoUnitario.HasValue && costoUnitario.Value > 0m
            ? Math.Round(costoUnitario.Value, 2, MidpointRounding.AwayFromZero)
            : null;
        _unidadMedida = string.IsNullOrWhiteSpace(unidadMedida) ? null : unidadMedida.Trim();
        _permitirPrecioNegativo = permitirPrecioNegativo;
        _esAjuste = esAjuste;

        _descripcion = string.IsNullOrWhiteSpace(descripcion) ? string.Empty : descripcion.Trim();
        // Weight quantities go through PesoHelper.AjustarAPeso. Other quantities are floored at 0
        // and rounded to 3 decimals, so -2 gives 0 and 1.23456 gives 1.235.
        _cantidad = ventaPorPeso
            ? PesoHelper.AjustarAPeso(cantidad)
            : Math.Round(Math.Max(0m, cantidad), 3, MidpointRounding.AwayFromZero);
        _precioUnitario = NormalizarPrecio(precioUnitario);
        _alicuotaIva = alicuotaIva < 0m
            ? 0m
            : Math.Round(alicuotaIva, 2, MidpointRounding.AwayFromZero);
    }

    public int? ProductoId { get; }

    public bool EsAjuste => _esAjuste;

    public string Descripcion
    {
        get => _descripcion;
        set
        {
            // Description edits only notify bindings and never call the owner, because they do not
            // change any totals.
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (!string.Equals(_descripcion, normalized, StringComparison.Ordinal))
            {
                _descripcion = normalized;
                OnPropertyChanged();
            }
        }
    }

    public decimal Cantidad
    {
        get => _cantidad;
        set
        {
            // Captures the prior value before normalizing so onCantidadChanged receives the pair
            // (old, new).
            var anterior = _cantidad;
            var normalized = _ventaPorPeso
                ? PesoHelper.AjustarAPeso(value)
                : Math.Round(Math.Max(0m, value), 3, MidpointRounding.AwayFromZero);
            if (_cantidad != normalized)
            {
                _cantidad = normalized;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalLinea));
                OnPropertyChanged(nameof(TotalLineaTexto));
                OnPropertyChanged(nameof(EsValido));
                // Runs before _onChanged, so the owner sees the quantity change first and then the
                // general refresh.
                _onCantidadChanged?.Invoke(anterior, _cantidad);
                _onChanged();
            }
        }
    }

    public decimal PrecioUnitario
    {
        get => _precioUnitario;
        set
        {
            var normalized = NormalizarPrecio(value);
            if (_precioUnitario != normalized)
            {
                _precioUnitario = normalized;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PrecioUnitarioTexto));
                OnPropertyChanged(nameof(TotalLinea));
                OnPropertyChanged(nameof(TotalLineaTexto));
                OnPropertyChanged(nameof(EsValido));
                _onChanged();
            }
        }
    }

    public decimal AlicuotaIva
    {
        get => _alicuotaIva;
        set
        {
            // A negative rate becomes 0, and 21.005 rounds to 21.01.
            var normalized = value < 0m
                ? 0m
                : Math.Round(value, 2, MidpointRounding.AwayFromZero);
            if (_alicuotaIva != normalized)
            {
                _alicuotaIva = normalized;
                OnPropertyChanged();
                _onChanged();
            }
        }
    }

    public bool VentaPorPeso => _ventaPorPeso;

    public decimal? CostoUnitario => _costoUnitario;

    public string? UnidadMedida => _unidadMedida;

    /// <summary>
    /// With negative prices allowed, any nonzero price is valid. Otherwise the price must be
    /// positive, and a positive quantity is always required.
    /// </summary>
    public bool EsValido => Cantidad > 0m && (_permitirPrecioNegativo ? Math.Abs(PrecioUnitario) > 0m : PrecioUnitario > 0m);

    /// <summary>
    /// Rounds midpoints away from zero, so 1.5 × 3.33 = 4.995 gives 5.00.
    /// </summary>
    public decimal TotalLinea => Math.Round(Cantidad * PrecioUnitario, 2, MidpointRounding.AwayFromZero);

    public string PrecioUnitarioTexto => CurrencyFormatter.Format(PrecioUnitario, _monedaId);

    public string TotalLineaTexto => CurrencyFormatter.Format(TotalLinea, _monedaId);

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Rounds to 2 decimals away from zero. With negatives allowed, -5.555 gives -5.56. Without
    /// them, any negative input becomes 0.
    /// </summary>
    private decimal NormalizarPrecio(decimal valor)
    {
        var normalized = Math.Round(_permitirPrecioNegativo ? valor : Math.Max(0m, valor), 2, MidpointRounding.AwayFromZero);
        if (!_permitirPrecioNegativo && normalized < 0m)
        {
            normalized = 0m;
        }

        return normalized;
    }
}
