/*
 * Venta is a bindable sale header. It covers payment, discount, totals, paid amount, change and
 * credit balance, plus the seller, cash session and price list, AFIP receptor and issuer data, and
 * a quote flag. Properties backed by private fields raise PropertyChanged only when the value
 * actually changes. The rest are auto-properties, so views bound to them are not notified. No
 * property is computed from another except IdentificadorSucursal: setting Descuento, for example,
 * does not recompute TotalFinal.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models
{
    public class Venta : INotifyPropertyChanged
    {
        /// <summary>
        /// _metodoPago and _numeroInterno have no initializer and stay null until set.
        /// IdentificadorSucursal tolerates a null NumeroInterno through IsNullOrWhiteSpace.
        /// </summary>
        private string _metodoPago;
        private decimal _descuento;
        private decimal _totalFinal;
        private decimal _montoPagado;
        private decimal _vuelto;
        private decimal _saldoFavor;
        private string _numeroInterno;
        /// <summary>
        /// The sale date defaults to the local clock at construction, not UTC.
        /// </summary>
        private DateTime _fechaHora = DateTime.Now;
        private int? _vendedorId;
        private long? _cajaSesionId;
        /// <summary>
        /// A new sale starts on price list 1, the same default as User.SucursalId.
        /// </summary>
        private int _listaPrecioId = 1;
        private string? _vendedorNombre;
        private string? _vendedorRol;
        private bool _tieneNotasAsociadas;
        private long? _ultimaNotaAfipId;
        private string? _emisorRazonSocial;
        private string? _emisorDomicilio;
        private string? _emisorCondicionIva;
        private string? _emisorBusinessName;
        private string? _emisorBusinessAddress;
        private string? _emisorIngresosBrutos;
        private string? _emisorProvincia;
        private string? _emisorCuit;
        private string? _emisorInicioActividades;
        private bool _esPresupuesto;

        public long Id { get; set; }
        public long? NumeroSucursal { get; set; }
        public string? SucursalCodigo { get; set; }
        public int SucursalId { get; set; } = 1;
        
        public DateTime FechaHora
        {
            get => _fechaHora;
            set { if (_fechaHora != value) { _fechaHora = value; OnPropertyChanged(); } }
        }

        public string MetodoPago
        {
            get => _metodoPago;
            set { if (_metodoPago != value) { _metodoPago = value; OnPropertyChanged(); } }
        }
        
        public decimal Descuento
        {
            get => _descuento;
            set { if (_descuento != value) { _descuento = value; OnPropertyChanged(); } }
        }

        public decimal TotalFinal
        {
            get => _totalFinal;
            set { if (_totalFinal != value) { _totalFinal = value; OnPropertyChanged(); } }
        }

        public decimal MontoPagado
        {
            get => _montoPagado; 
            set { if (_montoPagado != value) { _montoPagado = value; OnPropertyChanged(); } }
        }

        public decimal Vuelto 
        { 
            get => _vuelto;
            set { if (_vuelto != value) { _vuelto = value; OnPropertyChanged(); } }
        }

        public decimal SaldoFavor
        {
            get => _saldoFavor;
            set { if (_saldoFavor != value) { _saldoFavor = value; OnPropertyChanged(); } }
        }

        // --- NUEVOS CAMPOS PARA AFIP ---
        public int? TipoCbte { get; set; }
        /// <summary>
        /// These receptor fields are plain auto-properties and raise no change notification, unlike
        /// NumeroInterno and the issuer fields.
        /// </summary>
        public string? RazonSocialReceptor { get; set; }
        public string? TipoDocReceptorDesc { get; set; }
        public long? NroDocReceptor { get; set; }
        public int? TipoDocReceptor { get; set; }
        public string NumeroInterno { get => _numeroInterno; set { if(_numeroInterno != value) { _numeroInterno = value; OnPropertyChanged(); } } }
        public int? ClienteId { get; set; }
        public long? RemitoOrigenId { get; set; }
        public int? VendedorId { get => _vendedorId; set { if(_vendedorId != value) { _vendedorId = value; OnPropertyChanged(); } } }
        public long? CajaSesionId { get => _cajaSesionId; set { if(_cajaSesionId != value) { _cajaSesionId = value; OnPropertyChanged(); } } }
        public int ListaPrecioId { get => _listaPrecioId; set { if(_listaPrecioId != value) { _listaPrecioId = value; OnPropertyChanged(); } } }
        public string? VendedorNombre { get => _vendedorNombre; set { if(_vendedorNombre != value) { _vendedorNombre = value; OnPropertyChanged(); } } }
        public string? VendedorRol { get => _vendedorRol; set { if(_vendedorRol != value) { _vendedorRol = value; OnPropertyChanged(); } } }
        /// <summary>
        /// Currency defaults to "ARS" with an exchange rate of 1, so an unset sale reads as being
        /// in pesos at par.
        /// </summary>
        public string MonedaId { get; set; } = "ARS";
        public decimal MonedaCotizacion { get; set; } = 1m;
        public string? CondicionIvaReceptorSeleccionada { get; set; }
        public string? CondicionIvaReceptor { get; set; }
        public string? TipoDocReceptorSeleccionado { get; set; }
        public string? DomicilioReceptor { get; set; }
        public string? Observaciones { get; set; }
        public int? PuntoVentaAfip { get; set; }
        public bool TieneNotasAsociadas { get => _tieneNotasAsociadas; set { if(_tieneNotasAsociadas != value) { _tieneNotasAsociadas = value; OnPropertyChanged(); } } }
        public long? UltimaNotaAfipId { get => _ultimaNotaAfipId; set { if(_ultimaNotaAfipId != value) { _ultimaNotaAfipId = value; OnPropertyChanged(); } } }

        public string? EmisorRazonSocial { get => _emisorRazonSocial; set { if (_emisorRazonSocial != value) { _emisorRazonSocial = value; OnPropertyChanged(); } } }
        public string? EmisorDomicilio { get => _emisorDomicilio; set { if (_emisorDomicilio != value) { _emisorDomicilio = value; OnPropertyChanged(); } } }
        public string? EmisorCondicionIva { get => _emisorCondicionIva; set { if (_emisorCondicionIva != value) { _emisorCondicionIva = value; OnPropertyChanged(); } } }
        public string? EmisorBusinessName { get => _emisorBusinessName; set { if (_emisorBusinessName != value) { _emisorBusinessName = value; OnPropertyChanged(); } } }
        public string? EmisorBusinessAddress { get => _emisorBusinessAddress; set { if (_emisorBusinessAddress != value) { _emisorBusinessAddress = value; OnPropertyChanged(); } } }
        public string? EmisorIngresosBrutos { get => _emisorIngresosBrutos; set { if (_emisorIngresosBrutos != value) { _emisorIngresosBrutos = value; OnPropertyChanged(); } } }
        public string? EmisorProvincia { get => _emisorProvincia; set { if (_emisorProvincia != value) { _emisorProvincia = value; OnPropertyChanged(); } } }
        public string? EmisorCuit { get => _emisorCuit; set { if (_emisorCuit != value) { _emisorCuit = value; OnPropertyChanged(); } } }
        public string? EmisorInicioActividades { get => _emisorInicioActividades; set { if (_emisorInicioActividades != value) { _emisorInicioActividades = value; OnPropertyChanged(); } } }

        public bool EsPresupuesto { get => _esPresupuesto; set { if (_esPresupuesto != value) { _esPresupuesto = value; OnPropertyChanged(); } } }

        public string IdentificadorSucursal
        {
            get
            {
                // A missing, zero or negative branch number falls back to NumeroInterno, or to Id
                // when NumeroInterno is blank. For example, Id 55 with no internal number gives
                // "55".
                if (!NumeroSucursal.HasValue || NumeroSucursal.Value <= 0)
                {
                    return string.IsNullOrWhiteSpace(NumeroInterno) ? Id.ToString() : NumeroInterno;
                }

                // The branch number is zero-padded to six digits: 42 becomes "000042". Larger
                // numbers keep all their digits, so 1234567 stays "1234567".
                var numeroFormateado = NumeroSucursal.Value.ToString("000000");
                // A non-blank code is trimmed, upper-cased invariantly and prefixed, so " ab "
                // with 42 gives "AB-000042".
                return string.IsNullOrWhiteSpace(SucursalCodigo)
                    ? numeroFormateado
                    : $"{SucursalCodigo.Trim().ToUpperInvariant()}-{numeroFormateado}";
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Being protected virtual, this lets derived classes raise or intercept notifications.
        /// CallerMemberName supplies the property name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
