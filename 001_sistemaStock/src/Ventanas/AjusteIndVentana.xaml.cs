/*
 * View models for the stock adjustment window. ListaPrecioSeleccion wraps a price list with a
 * checkbox-style selection flag. AjusteProductoViewModel wraps one representative product together
 * with its group of variants. It sums stock across the whole group and takes the thumbnail from
 * the representative or, failing that, from a group member that has an image. Both classes raise
 * PropertyChanged only when a settable value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public class ListaPrecioSeleccion : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ListaPrecioSeleccion(ListaPrecio lista)
        {
            Lista = lista ?? throw new ArgumentNullException(nameof(lista));
        }

        public ListaPrecio Lista { get; }

        public int Id => Lista.Id;

        /// <summary>
        /// When the list has no name, a label is built from its id, e.g. Id 7 shows "Lista 7".
        /// </summary>
        public string Nombre => Lista.Nombre ?? $"Lista {Lista.Id}";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public class AjusteProductoViewModel : INotifyPropertyChanged
    {
        private readonly List<Producto> _grupoProductos;
        private Producto _producto;
        private bool _isSelected;

        public Producto Producto => _producto;
        public int Id => Producto.Id;
        public IReadOnlyList<Producto> GrupoProductos => _grupoProductos;
        /// <summary>
        /// Adds Cantidad over every product in the group. For example, variants with 3 and -1 give
        /// 2. A single-product view model reports just that product's quantity.
        /// </summary>
        public decimal StockTotal => _grupoProductos.Sum(p => p.Cantidad);
        public string Articulo => Producto.Articulo;
        public string Marca => Producto.Marca ?? string.Empty;
        public string Categoria => Producto.Categoria ?? string.Empty;
        public decimal PrecioUnitario => Producto.PrecioUnitario;
        public string? ImagenUrl => ObtenerProductoParaMiniatura()?.ImagenUrl;
        public string? ImagenPath => ObtenerProductoParaMiniatura()?.ImagenPath;

        public decimal PrecioVenta
        {
            get => Producto.PrecioVenta;
            set
            {
                // Differences of 0.001 or less are ignored and raise no notification: setting
                // 10.0005 over 10 leaves the price at 10.
                if (Math.Abs(Producto.PrecioVenta - value) > 0.001m)
                {
                    Producto.PrecioVenta = value;
                    OnPropertyChanged(nameof(PrecioVenta));
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// A lone product becomes a group containing only itself.
        /// </summary>
        public AjusteProductoViewModel(Producto producto)
            : this(producto, new[] { producto })
        {
        }

        public AjusteProductoViewModel(Producto producto, IEnumerable<Producto> grupo)
        {
            if (producto == null)
            {
                throw new ArgumentNullException(nameof(producto));
            }

            if (grupo == null)
            {
                throw new ArgumentNullException(nameof(grupo));
            }

            _grupoProductos = new List<Producto>();
            // Null entries and items already present according to List.Contains are skipped, so
            // the order of first appearance is kept.
            foreach (var item in grupo)
            {
                if (item != null && !_grupoProductos.Contains(item))
                {
                    _grupoProductos.Add(item);
                }
            }

            // The representative is added if the caller's group left it out, so StockTotal and the
            // thumbnail lookup always include it.
            if (!_grupoProductos.Contains(producto))
            {
                _grupoProductos.Add(producto);
            }

            _producto = producto;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ImagenUrl and ImagenPath are both read from the product returned here, so they never mix
        /// two different products. Returns null when no product in the group has either value.
        /// </summary>
        private Producto? ObtenerProductoParaMiniatura()
        {
            if (!string.IsNullOrWhiteSpace(Producto.ImagenUrl) || !string.IsNullOrWhiteSpace(Producto.ImagenPath))
            {
                return Producto;
            }

            return _grupoProductos.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.ImagenUrl) || !string.IsNullOrWhiteSpace(p.ImagenPath));
        }
    }
}
