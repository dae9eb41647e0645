using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models;

/// <summary>
/// Modelo para listas de precios configurables (ej: Mayorista, Minorista, Distribuidor).
/// Cada vendedor puede configurar sus propias listas con diferentes porcentajes.
/// </summary>
public class ListaPrecio : INotifyPropertyChanged
{
    private int _id;
    private string _nombre = string.Empty;
    private int? _baseListId;
    private decimal _porcentaje;
    private bool _activa;
    private int _orden;
    private DateTime? _fechaMod;
    /// <summary>
    /// Starts as increment so a fresh list with zero percent shows as a markup.
    /// </summary>
    private bool _esIncremento = true;

    /// <summary>ID único de la lista de precio</summary>
    public int Id
    {
        get => _id;
        set { _id = value; OnPropertyChanged(); }
    }

    /// <summary>Nombre de la lista (ej: "Mayorista", "Minorista", "Distribuidor")</summary>
    public string Nombre
    {
        get => _nombre;
        set { _nombre = value; OnPropertyChanged(); }
    }

    /// <summary>Id de la lista de origen; null significa "calcula desde precio base"</summary>
    public int? BaseListId
    {
        get => _baseListId;
        set { _baseListId = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Porcentaje firmado. Positivo: incremento sobre el precio de origen (ej: +40%).
    /// Negativo: descuento (ej: -10%). Cero: igual al origen.
    /// </summary>
    public decimal Porcentaje
    {
        get => _porcentaje;
        set
        {
            // Skipping equal values avoids redundant change notifications.
            if (_porcentaje == value) return;
            _porcentaje = value;
            // Sincroniza _esIncremento para que la UI refleje el signo guardado.
            if (_porcentaje != 0) _esIncremento = _porcentaje >= 0;
            OnPropertyChanged();
            // PorcentajeValor and EsIncremento are derived from this value, so bindings to them
            // must be notified too.
            OnPropertyChanged(nameof(PorcentajeValor));
            OnPropertyChanged(nameof(EsIncremento));
        }
    }

    /// <summary>Magnitud del porcentaje (siempre no-negativa, lo que muestra el campo de texto).</summary>
    public decimal PorcentajeValor
    {
        get => Math.Abs(_porcentaje);
        set
        {
            var magnitude = Math.Abs(value);
            // The typed magnitude takes its sign from the current direction, e.g. 10 with a
            // discount stores -10.
            Porcentaje = _esIncremento ? magnitude : -magnitude;
        }
    }

    /// <summary>true: el porcentaje sube el precio. false: lo baja (descuento).</summary>
    public bool EsIncremento
    {
        get => _esIncremento;
        set
        {
            if (_esIncremento == value) return;
            _esIncremento = value;
            // With zero only the flag changes, remembered for the next typed value; otherwise the
            // stored sign flips, e.g. 15 becomes -15.
            if (_porcentaje != 0)
                Porcentaje = _esIncremento ? Math.Abs(_porcentaje) : -Math.Abs(_porcentaje);
            OnPropertyChanged();
        }
    }

    /// <summary>Si la lista está activa y aparece en ventas/cotizaciones</summary>
    public bool Activa
    {
        get => _activa;
        set { _activa = value; OnPropertyChanged(); }
    }

    /// <summary>Orden de visualización (menor = primero)</summary>
    public int Orden
    {
        get => _orden;
        set { _orden = value; OnPropertyChanged(); }
    }

    /// <summary>Última modificación para sync/merge</summary>
    public DateTime? FechaMod
    {
        get => _fechaMod;
        set { _fechaMod = value; OnPropertyChanged(); }
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    #endregion
}
