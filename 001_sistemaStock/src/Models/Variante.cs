/*
 * Variante is a bindable model of one product variant. It holds its attributes and barcode, stock
 * quantity and minimum, image references and previews, a cost, five sale prices, and flags for a
 * custom cost and a custom sale price. Most setters compare with the stored value and raise
 * PropertyChanged only on a real change. Id and CantidadOriginal are plain properties that never
 * notify. Cantidad and StockMinimo normalise the incoming value before that comparison.
 * TieneImagenPropia is derived, so the setters it depends on raise a change for it too.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using sistemaStock.Helpers;

namespace sistemaStock.Models
{
    public class Variante : INotifyPropertyChanged
    {
        public int Id { get; set; }

        private string _talle;
public string Talle
        {
            get => _talle;
            set { if (_talle != value) { _talle = value; OnPropertyChanged(); } }
        }

        private string _color;
public string Color
        {
            get => _color;
            set { if (_color != value) { _color = value; OnPropertyChanged(); } }
        }

        private string? _atributo1Nombre;
        public string? Atributo1Nombre
        {
            get => _atributo1Nombre;
            set { if (_atributo1Nombre != value) { _atributo1Nombre = value; OnPropertyChanged(); } }
        }

        private string? _atributo2Nombre;
        public string? Atributo2Nombre
        {
            get => _atributo2Nombre;
            set { if (_atributo2Nombre != value) { _atributo2Nombre = value; OnPropertyChanged(); } }
        }

        private string? _codigoBarra;
public string? CodigoBarra
        {
            get => _codigoBarra;
            set { if (_codigoBarra != value) { _codigoBarra = value; OnPropertyChanged(); } }
        }


        private decimal _cantidad;
        public decimal Cantidad
        {
            get => _cantidad;
            set
            {
                // Rounding happens before the comparison, so assigning 2.0004 over a stored 2.000
                // changes nothing and raises no event. Math.Round on decimal rounds half to even:
                // 1.0005 becomes 1.000 and 1.0015 becomes 1.002.
                var normalizado = Math.Round(value, 3);
                if (_cantidad != normalizado)
                {
                    _cantidad = normalizado;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A plain nullable value, never rounded and never notified, unlike Cantidad.
        /// </summary>
        public decimal? CantidadOriginal { get; set; }

        private decimal? _stockMinimo;
        public decimal? StockMinimo
        {
            get => _stockMinimo;
            set
            {
                // The value is compared after StockMinimoHelper.Normalize, so a repeated
                // assignment that normalises to the stored value raises nothing.
                var normalized = StockMinimoHelper.Normalize(value);
                if (_stockMinimo != normalized)
                {
                    _stockMinimo = normalized;
                    OnPropertyChanged();
                }
            }
        }
        
        private string? _imagenPath;
public string? ImagenPath
        {
            get => _imagenPath;
            set
            {
                if (_imagenPath != value)
                {
                    _imagenPath = value;
                    OnPropertyChanged();
                    // TieneImagenPropia reads ImagenPath, so its bindings must be told to re-read
                    // it.
                    OnPropertyChanged(nameof(TieneImagenPropia));
                }
            }
        }

        private string? _imagenUrl;
        public string? ImagenUrl
        {
            get => _imagenUrl;
            set
            {
                if (_imagenUrl != value)
                {
                    _imagenUrl = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TieneImagenPropia));
                }
            }
        }

        /// <summary>
        /// Unlike path and URL, the key plays no part in TieneImagenPropia, so only its own change
        /// is raised.
        /// </summary>
        private string? _imagenKey;
public string? ImagenKey
        {
            get => _imagenKey;
            set
            {
                if (_imagenKey != value)
                {
                    _imagenKey = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A manual deletion overrides everything: the result is false even when a path or URL
        /// remains. Otherwise one non-blank path or URL is enough. A path of "" with a URL of "  "
        /// gives false.
        /// </summary>
        public bool TieneImagenPropia =>
            !ImagenEliminadaManual &&
            (!string.IsNullOrWhiteSpace(ImagenPath) || !string.IsNullOrWhiteSpace(ImagenUrl));

        /// <summary>
        /// The preview path, URL and source do not feed TieneImagenPropia.
        /// </summary>
        private string? _imagenPreviewPath;
public string? ImagenPreviewPath
        {
            get => _imagenPreviewPath;
            set
            {
                if (_imagenPreviewPath != value)
                {
                    _imagenPreviewPath = value;
                    OnPropertyChanged();
                }
            }
        }

        private string? _imagenPreviewUrl;
        public string? ImagenPreviewUrl
        {
            get => _imagenPreviewUrl;
            set
            {
                if (_imagenPreviewUrl != value)
                {
                    _imagenPreviewUrl = value;
                    OnPropertyChanged();
                }
            }
        }

        private BitmapSource? _imagenPreviewSource;
public BitmapSource? ImagenPreviewSource
        {
            get => _imagenPreviewSource;
            set
            {
                // Images are compared by reference. A new BitmapSource instance always raises the
                // event, even with identical pixels, while reassigning the same instance does not.
                if (!ReferenceEquals(_imagenPreviewSource, value))
                {
                    _imagenPreviewSource = value;
                    OnPropertyChanged();
                }
            }
        }

        
        // Bandera para controlar que el admin borró explícitamente la imagen
        private bool _imagenEliminadaManual;
public bool ImagenEliminadaManual
        {
            get => _imagenEliminadaManual;
            set
            {
                if (_imagenEliminadaManual != value)
                {
                    _imagenEliminadaManual = value;
                    OnPropertyChanged();
                    // This flag feeds TieneImagenPropia, so its change is raised as well.
                    OnPropertyChanged(nameof(TieneImagenPropia));
                }
            }
        }
        /// Guarda el costo base (compra) de la variante
        private decimal _precio;
public decimal Precio
        {
            get => _precio;
            set { if (_precio != value) { _precio = value; OnPropertyChanged(); } }
        }

        /// Precio base unitario (antes kg→unidad, iva u otras conversiones)
        private decimal _precioUnitario;
public decimal PrecioUnitario
        {
            get => _precioUnitario;
            set { if (_precioUnitario != value) { _precioUnitario = value; OnPropertyChanged(); } }
        }
        /// <summary>
        /// The sale prices are stored exactly as given, with no rounding as in Cantidad. Nothing in
        /// this class ties them to Precio or to the custom-price flags.
        /// </summary>
        private decimal _precioVenta;
public decimal PrecioVenta
        {
            get => _precioVenta;
            set { if (_precioVenta != value) { _precioVenta = value; OnPropertyChanged(); } }
        }
        private decimal _precioVenta2;
public decimal PrecioVenta2
        {
            get => _precioVenta2;
            set { if (_precioVenta2 != value) { _precioVenta2 = value; OnPropertyChanged(); } }
        }
        private decimal _precioVenta3;
public decimal PrecioVenta3
        {
            get => _precioVenta3;
            set { if (_precioVenta3 != value) { _precioVenta3 = value; OnPropertyChanged(); } }
        }
        private decimal _precioVenta4;
public decimal PrecioVenta4
        {
            get => _precioVenta4;
            set { if (_precioVenta4 != value) { _precioVenta4 = value; OnPropertyChanged(); } }
        }
        
        private decimal _precioVenta5;
public decimal PrecioVenta5
        {
            get => _precioVenta5;
            set { if (_precioVenta5 != value) { _precioVenta5 = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Setting either flag only stores it and notifies; no price in this class changes as a
        /// result.
        /// </summary>
        private bool _tieneCostoPersonalizado;
public bool TieneCostoPersonalizado
        {
            get => _tieneCostoPersonalizado;
            set
            {
                if (_tieneCostoPersonalizado != value)
                {
                    _tieneCostoPersonalizado = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _tienePrecioVentaPersonalizado;
public bool TienePrecioVentaPersonalizado
        {
            get => _tienePrecioVentaPersonalizado;
            set
            {
                if (_tienePrecioVentaPersonalizado != value)
                {
                    _tienePrecioVentaPersonalizado = value;
                    OnPropertyChanged();
                }
            }
        }

        
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name. Derived values such as
        /// TieneImagenPropia are raised with an explicit nameof instead.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
