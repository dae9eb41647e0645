using sistemaStock.Helpers;
using sistemaStock.Services.Catalogo;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Ventanas;

/// <summary>
/// Fila del diálogo de catálogo. Expone los datos del producto y, si el artículo
/// ya existe en stock, marca la fila como “ya cargado” para desactivar su checkbox
/// (no permite duplicar el producto).
/// </summary>
public sealed class CatalogoItem : INotifyPropertyChanged
{
    private bool _seleccionado;
    private bool _porPeso;
    private string _precioTexto = string.Empty;
    private System.Windows.Media.Imaging.BitmapSource? _imagen;
    private bool _yaCargado;

    public CatalogoItem(CatalogoProducto producto, bool yaCargado)
    {
        Producto = producto;
        _porPeso = producto.PorPeso;
        _yaCargado = yaCargado;
    }

    public CatalogoProducto Producto { get; }

    public string Nombre => Producto.Nombre;
    public string Categoria => Producto.Categoria;

    /// <summary>True si el producto ya está en stock y no se puede volver a cargar.</summary>
    public bool YaCargado => _yaCargado;

    public bool Disponible => !_yaCargado;

    public string PrecioHint => PorPeso ? "Precio por kilo (opcional)" : "Precio por unidad (opcional)";

    public string PrecioNombreAccesible => "Precio de " + Nombre;

    public bool Seleccionado
    {
        get => _seleccionado;
        set
        {
            // Selection is forced to false while the row is already stocked, so a locked row can
            // never end up checked, even when another setter such as PrecioTexto tries to select
            // it.
            bool v = value && Disponible;
            if (_seleccionado == v) return;
            _seleccionado = v;
            OnPropertyChanged();
        }
    }

    public bool PorPeso
    {
        get => _porPeso;
        set
        {
            if (_porPeso == value) return;
            _porPeso = value;
            OnPropertyChanged();
            // PrecioHint is derived from PorPeso, so it must be raised again or the bound hint
            // keeps the old per-unit or per-kilo text.
            OnPropertyChanged(nameof(PrecioHint));
        }
    }

    public string PrecioTexto
    {
        get => _precioTexto;
        set
        {
            if (_precioTexto == value) return;
            _precioTexto = value ?? string.Empty;
            OnPropertyChanged();
            // Any non-blank price selects the row, but clearing the price never deselects it. For
            // a stocked row the Seleccionado setter keeps it false.
            if (_precioTexto.Trim().Length > 0)
                Seleccionado = true;
        }
    }

    public System.Windows.Media.Imaging.BitmapSource? Imagen
    {
        get => _imagen;
        set { _imagen = value; OnPropertyChanged(); }
    }

    /// <summary>Parsea el precio escrito. Vacío → null. Inválido → false.</summary>
    public bool TryGetPrecio(out decimal? precio)
    {
        precio = null;
        // Strips spaces and a leading "$" before parsing, e.g. " $ 12,5 " becomes "12,5".
        string t = PrecioTexto.Trim().TrimStart('$').Trim();
        // Blank means no price was given. This returns true with null, unlike unparsable or
        // negative text, which returns false.
        if (t.Length == 0) return true;
        if (!NumberParsingHelper.TryParseDecimalFlexible(t, out decimal v) || v < 0)
            return false;
        precio = v;
        return true;
    }

    /// <summary>
    /// Marca el artículo como ya cargado y lo deja sin seleccionar.
    /// </summary>
    internal void MarcarCargado()
    {
        if (_yaCargado) return;
        _yaCargado = true;
        // _yaCargado is already true here, so Disponible is false and the setter clears the
        // selection and raises its change.
        Seleccionado = false;
        OnPropertyChanged(nameof(YaCargado));
        OnPropertyChanged(nameof(Disponible));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
