/*
 * Holds one line of a sale: product identity, variant attributes, quantity, prices and currency.
 * It raises PropertyChanged so a bound view can refresh. The setters for the variant fields also
 * announce Descripcion, and the setters for PrecioVenta and Cantidad also announce Total, because
 * those getters are computed from them. Cantidad is passed through PesoHelper.AjustarAPeso before
 * it is stored, and ListaPrecioId never reads below 1. The display strings pick a format from
 * MonedaId, and many plain auto-properties such as Importe raise no event when they change.
 */
using System;
using sistemaStock.Helpers;

namespace sistemaStock.Models
{
    public class VentaItem : System.ComponentModel.INotifyPropertyChanged
    {
        private decimal _precioVenta;
        private decimal? _precioUnitarioVenta;
        public string AjusteDisplay { get; set; } = "-";

        public string UnidadMedida { get; set; } = string.Empty;

        private string _talle = string.Empty;
        private string _color = string.Empty;
        private string _atributo1Nombre = string.Empty;
        private string _atributo2Nombre = string.Empty;
        private string _marca = string.Empty;
        private string _categoria = string.Empty;
        /// <summary>
        /// Starts at 1, the same floor that the ListaPrecioId property enforces.
        /// </summary>
        private int _listaPrecioId = 1;
        /// <summary>
        /// Assigned directly, so this starting quantity of one unit skips AjustarAPeso, which only
        /// runs in the setter.
        /// </summary>
        private decimal _cantidad = 1m;

        /// <summary>
        /// Assigns through the setters, but the backing fields already hold empty strings, so those
        /// setters see no change and raise no events; Articulo has no initializer and is set here
        /// so it starts non-null.
        /// </summary>
        public VentaItem()
        {
            Articulo = string.Empty;
            Marca = string.Empty;
            Categoria = string.Empty;
            Talle = string.Empty;
            Color = string.Empty;
            Atributo1Nombre = string.Empty;
            Atributo2Nombre = string.Empty;
        }

        /// <summary>
        /// Runs this() first and then overwrites the values. Null text arguments become empty
        /// strings, except articulo, which is stored as passed. A cantidadInicial of zero or less
        /// becomes 1 (for example -2 gives 1), and the result still goes through the Cantidad
        /// setter's weight adjustment.
        /// </summary>
        public VentaItem(
            int productoId,
            string articulo,
            string marca,
            string categoria,
            decimal precioVentaUnitario,
            decimal cantidadInicial = 1m,
            string? talle = null,
            string? color = null,
            bool ventaPorPeso = false,
            string? unidadMedida = null,
            string? atributo1Nombre = null,
            string? atributo2Nombre = null)
            : this()
        {
            ProductoId = productoId;
            Articulo = articulo;
            Marca = marca ?? string.Empty;
            Categoria = categoria ?? string.Empty;
            Talle = talle ?? string.Empty;
            Color = color ?? string.Empty;
            Atributo1Nombre = atributo1Nombre ?? string.Empty;
            Atributo2Nombre = atributo2Nombre ?? string.Empty;
            PrecioVenta = precioVentaUnitario;
            Cantidad = cantidadInicial > 0 ? cantidadInicial : 1m;
            VentaPorPeso = ventaPorPeso;
            UnidadMedida = unidadMedida ?? string.Empty;
        }

        public long Id { get; set; }

        public long VentaId { get; set; }

        public int ProductoId { get; set; }

        public int ProductoSucursalId { get; set; }

        public long? ProductoNumeroSucursal { get; set; }

        public string Articulo { get; set; }

        public decimal VentaTotalFinal { get; set; }
        public decimal VentaDescuento { get; set; }
        public decimal VentaTotalOriginal { get; set; }
        public string? CodigoBarra { get; set; }
        public string? ImagenPath { get; set; }
        public string? ImagenUrl { get; set; }
        public string MonedaId { get; set; }
        public decimal MonedaCotizacion { get; set; }

        public string Descripcion
        {
            get
            {
                // Articulo has no change notification and is null-coalesced here, so a null from
                // the constructor still yields text.
                var variant = Articulo ?? string.Empty;
                // With variants turned off, the attributes are ignored and only the trimmed
                // article name is returned.
                if (!sistemaStock.Helpers.VariantModeHelper.AreVariantsEnabled())
                {
                    return variant.Trim();
                }

                var summary = sistemaStock.Helpers.VariantModeHelper.GetVariantSummary(
                    Atributo1Nombre,
                    Talle,
                    Atributo2Nombre,
                    Color);
                // Depends on the helper returning exactly this text, compared case-insensitively,
                // when there is nothing to show; any other summary is appended as "Articulo -
                // summary" and only the outer ends are trimmed.
                if (string.Equals(summary, "Sin variantes", StringComparison.OrdinalIgnoreCase))
                {
                    return variant.Trim();
                }

                return (variant + " - " + summary).Trim();
            }
        }

        public decimal Importe { get; set; }

        public decimal CostoUnitarioAlVender { get; set; }

        public bool VentaPorPeso { get; set; }

        public string Talle
        {
            get => _talle;
            set
            {
                // Ordinal string comparison, so assigning the current value raises nothing; unlike
                // the constructor, the setter does not turn null into an empty string.
                if (_talle != value)
                {
                    _talle = value;
                    OnPropertyChanged(nameof(Talle));
                    OnPropertyChanged(nameof(Descripcion));
                }
            }
        }

        public string Color
        {
            get => _color;
            set
            {
                if (_color != value)
                {
                    _color = value;
                    OnPropertyChanged(nameof(Color));
                    OnPropertyChanged(nameof(Descripcion));
                }
            }
        }

        public string Atributo1Nombre
        {
            get => _atributo1Nombre;
            set
            {
                if (_atributo1Nombre != value)
                {
                    _atributo1Nombre = value;
                    OnPropertyChanged(nameof(Atributo1Nombre));
                    OnPropertyChanged(nameof(Descripcion));
                }
            }
        }

        public string Atributo2Nombre
        {
            get => _atributo2Nombre;
            set
            {
                if (_atributo2Nombre != value)
                {
                    _atributo2Nombre = value;
                    OnPropertyChanged(nameof(Atributo2Nombre));
                    OnPropertyChanged(nameof(Descripcion));
                }
            }
        }

        public string Marca
        {
            get => _marca;
            set
            {
                if (_marca != value)
                {
                    _marca = value;
                    OnPropertyChanged(nameof(Marca));
                }
            }
        }

        public string Categoria
        {
            get => _categoria;
            set
            {
                if (_categoria != value)
                {
                    _categoria = value;
                    OnPropertyChanged(nameof(Categoria));
                }
            }
        }

        public decimal PrecioVenta
        {
            get => _precioVenta;
            set
            {
                if (_precioVenta != value)
                {
                    _precioVenta = value;
                    OnPropertyChanged(nameof(PrecioVenta));
                    // Total multiplies PrecioVenta, so listeners bound to it must be told as well.
                    OnPropertyChanged(nameof(Total));
                }
            }
        }

        public int ListaPrecioId
        {
            // The getter repeats the floor, and the setter maps zero or negative input to 1, so
            // callers always read a usable price-list id.
            get => _listaPrecioId > 0 ? _listaPrecioId : 1;
            set
            {
                if (_listaPrecioId != value)
                {
                    _listaPrecioId = value <= 0 ? 1 : value;
                    OnPropertyChanged(nameof(ListaPrecioId));
                }
            }
        }

        public decimal? PrecioUnitarioVenta
        {
            get => _precioUnitarioVenta;
            set
            {
                if (_precioUnitarioVenta != value)
                {
                    _precioUnitarioVenta = value;
                    OnPropertyChanged(nameof(PrecioUnitarioVenta));
                }
            }
        }

        public decimal Cantidad
        {
            get => _cantidad;
            set
            {
                // The incoming value is adjusted before the comparison, so an input that adjusts
                // to the stored quantity raises no event.
                var newValue = sistemaStock.Helpers.PesoHelper.AjustarAPeso(value);

                if (_cantidad != newValue)
                {
                    _cantidad = newValue;
                    OnPropertyChanged(nameof(Cantidad));
                    OnPropertyChanged(nameof(Total));
                }
            }
        }

        /// <summary>
        /// A positive price gives price times quantity, for example 1500 × 2 = 3000. A price of
        /// zero or less falls back to Importe, and a change to Importe raises no event.
        /// </summary>
        public decimal Total => PrecioVenta > 0 ? PrecioVenta * Cantidad : Importe;
        public decimal AlicuotaIva { get; set; }
        /// <summary>
        /// Line discount in percent applied on top of PrecioVenta when the ticket prints the unit
        /// price; 0 when PrecioVenta is already the final price.
        /// </summary>
        public decimal PorcentajeDescuento { get; set; }
        public decimal? IvaGestionPorcentaje { get; set; }
        public DateTime FechaVenta { get; set; }
        public string? NumeroInterno { get; set; }
        public string? ClienteNombre { get; set; }
        /// <summary>
        /// Within this class, PrecioOriginal and ImporteOriginal are read only by the USD branches
        /// of the display properties.
        /// </summary>
        public decimal PrecioOriginal { get; set; }
        public decimal ImporteOriginal { get; set; }
        public bool EsItemSaldoAFavor { get; set; } = false;
        public bool EsNotaCredito { get; set; } = false;

        public string PrecioDisplay
        {
            get
            {
                // For USD lines, PrecioOriginal is shown as the dollar amount and PrecioVenta as
                // the local equivalent in parentheses on a second line. Local currency uses the
                // clean local format, and any other MonedaId goes to CurrencyFormatter.Format.
                if (sistemaStock.Helpers.CurrencyFormatter.IsUsdCurrency(MonedaId))
                {
                    string precioUsd = sistemaStock.Helpers.CurrencyFormatter.FormatNumber(PrecioOriginal, sistemaStock.Helpers.CurrencyFormatter.LocalCulture);
                    string precioLocal = PrecioVenta.ToCurrencyClean(sistemaStock.Helpers.CurrencyFormatter.LocalCulture);
                    return $"USD {precioUsd}\n({precioLocal})";
                }

                if (sistemaStock.Helpers.CurrencyFormatter.IsLocalCurrency(MonedaId))
                {
                    return PrecioVenta.ToCurrencyClean(sistemaStock.Helpers.CurrencyFormatter.LocalCulture);
                }

                return sistemaStock.Helpers.CurrencyFormatter.Format(PrecioVenta, MonedaId);
            }
        }

        /// <summary>
        /// Uses the same three branches as PrecioDisplay, but reads ImporteOriginal and Importe
        /// rather than Total, and neither display property raises PropertyChanged.
        /// </summary>
        public string TotalDisplay
        {
            get
            {
                if (sistemaStock.Helpers.CurrencyFormatter.IsUsdCurrency(MonedaId))
                {
                    string totalUsd = sistemaStock.Helpers.CurrencyFormatter.FormatNumber(ImporteOriginal, sistemaStock.Helpers.CurrencyFormatter.LocalCulture);
                    string totalLocal = Importe.ToCurrencyClean(sistemaStock.Helpers.CurrencyFormatter.LocalCulture);
                    return $"USD {totalUsd}\n({totalLocal})";
                }

                if (sistemaStock.Helpers.CurrencyFormatter.IsLocalCurrency(MonedaId))
                {
                    return Importe.ToCurrencyClean(sistemaStock.Helpers.CurrencyFormatter.LocalCulture);
                }

                return sistemaStock.Helpers.CurrencyFormatter.Format(Importe, MonedaId);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every caller passes nameof explicitly, because the Descripcion and Total events are
        /// raised from other properties' setters; the null-conditional call makes it a no-op when
        /// nothing is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
