/*
 * Turns one VentaItem into an editable line of a nota, where the user picks how much of the
 * original quantity to include. The unit price, cost and editing step are fixed once in the
 * constructor. The selected quantity can change through the +/- and restore commands, the
 * selection checkbox or direct binding, and is always clamped to [0, CantidadOriginal]. Every
 * effective change raises PropertyChanged for the value and its dependent totals and flags, then
 * calls the owner's onChanged callback so the owner can recompute aggregates. The thumbnail is
 * loaded separately by CargarMiniaturaAsync and published on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

internal sealed class NotaLineaViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Owner callback run after each effective change to selection, quantity or restock flag; the
    /// constructor rejects null, so it is invoked without a check.
    /// </summary>
    private readonly Action _onChanged;
    private readonly bool _ventaPorPeso;
    private readonly decimal _pasoEdicion;
    private readonly string _monedaId;
    private BitmapSource _thumbnailSource;
    /// <summary>
    /// Lines start selected, so the full original quantity counts until the user unticks them.
    /// </summary>
    private bool _estaSeleccionado = true;
    private decimal _cantidadSeleccionada;
    /// <summary>
    /// Quantity remembered when the line is unticked, so ticking it again brings back the user's
    /// last choice instead of the full quantity.
    /// </summary>
    private decimal _cantidadSeleccionadaRespaldo;
    private bool _reingresarAlStock;

    public NotaLineaViewModel(VentaItem item, string monedaId, Action onChanged, bool productoDisponible, decimal conversionFactor = 1m)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        _monedaId = CurrencyFormatter.GetDisplayCode(monedaId);
        _ventaPorPeso = item.VentaPorPeso;
        ProductoId = item.ProductoId;
        ListaPrecioId = item.ListaPrecioId;
        ProductoDisponible = productoDisponible;
        // Falls back to Articulo when Descripcion is blank, and to an empty string so bindings
        // never get null.
        Descripcion = !string.IsNullOrWhiteSpace(item.Descripcion) ? item.Descripcion : item.Articulo ?? string.Empty;
        ImagenPath = ResolverImagenPath(item.ImagenPath);
        ImagenUrl = item.ImagenUrl;
        // Non-positive sold quantities become 0, which leaves nothing to select and disables every
        // quantity command.
        CantidadOriginal = item.Cantidad > 0m ? item.Cantidad : 0m;
        // A cost of zero or less becomes null rather than 0, so callers can tell an unknown cost
        // apart from a free item.
        CostoUnitario = item.CostoUnitarioAlVender > 0m
            ? Math.Round(item.CostoUnitarioAlVender, 2, MidpointRounding.AwayFromZero)
            : null;
        UnidadMedida = string.IsNullOrWhiteSpace(item.UnidadMedida) ? null : item.UnidadMedida.Trim();

        _cantidadSeleccionada = CantidadOriginal;
        _cantidadSeleccionadaRespaldo = _cantidadSeleccionada;

        // A non-positive factor is treated as 1. For example, a base price of 100 with factor 3
        // gives 33.33, while factor 1 keeps the base price with its full precision.
        var factor = conversionFactor > 0m ? conversionFactor : 1m;
        var precioBase = CalcularPrecioUnitarioBase(item);
        PrecioUnitario = factor != 1m
            ? Math.Round(precioBase / factor, 2, MidpointRounding.AwayFromZero)
            : precioBase;
        if (PrecioUnitario < 0m)
        {
            PrecioUnitario = 0m;
        }
        AlicuotaIva = item.AlicuotaIva;

        // Restock starts on exactly when PuedeReingresarAlStock would allow it.
        _reingresarAlStock = ProductoDisponible && ProductoId > 0;

        if (_ventaPorPeso)
        {
            // The step is a tenth of the original weight, with a floor of 0.05. For example, 2.5
            // gives 0.25, 0.3 gives 0.03 and is raised to 0.05, and an original of 0 falls back to
            // 0.10.
            var paso = CantidadOriginal > 0m ? Math.Round(CantidadOriginal / 10m, 2, MidpointRounding.AwayFromZero) : 0m;
            if (paso <= 0m)
            {
                paso = 0.10m;
            }

            _pasoEdicion = Math.Max(0.05m, paso);
        }
        else
        {
            _pasoEdicion = 1m;
        }

        // The commands capture the fixed step, so later quantity changes do not alter the
        // increment size.
        IncrementarCantidadCommand = new RelayCommand<object?>(_ => AjustarCantidad(_pasoEdicion));
        DisminuirCantidadCommand = new RelayCommand<object?>(_ => AjustarCantidad(-_pasoEdicion));
        RestaurarCantidadCommand = new RelayCommand<object?>(_ => RestaurarCantidad());

        // Publishes the initial PuedeX flags. No listener is attached yet, so this has no effect
        // unless a handler was subscribed some other way.
        ActualizarEstadosCantidad();
    }

    /// <summary>
    /// Picks the unit price in this order: the explicit sale price, then Importe divided by
    /// Cantidad, then PrecioVenta. Each result is floored at 0. Returns 0 for a null item.
    /// </summary>
    internal static decimal CalcularPrecioUnitarioBase(VentaItem item)
    {
        if (item is null)
        {
            return 0m;
        }

        if (item.PrecioUnitarioVenta.HasValue)
        {
            return Math.Max(0m, item.PrecioUnitarioVenta.Value);
        }

        // The derived price keeps 6 decimals so that multiplying it back by the quantity stays
        // close to Importe. For example, Importe 100 over 3 units gives 33.333333.
        if (item.Cantidad > 0m && item.Importe != 0m)
        {
            return Math.Max(0m, Math.Round(item.Importe / item.Cantidad, 6, MidpointRounding.AwayFromZero));
        }

        return Math.Max(0m, item.PrecioVenta);
    }

    public int ProductoId { get; }

    public int ListaPrecioId { get; }

    public bool ProductoDisponible { get; }

    public string Descripcion { get; }

    public string ImagenPath { get; }

    public string ImagenUrl { get; }

    /// <summary>
    /// Shows the shared placeholder until CargarMiniaturaAsync stores a real image.
    /// </summary>
    public BitmapSource ThumbnailSource => _thumbnailSource ?? ProductThumbnailConverter.PlaceholderImage;

    public decimal CantidadOriginal { get; }

    public decimal? CostoUnitario { get; }

    public string UnidadMedida { get; }

    public bool VentaPorPeso => _ventaPorPeso;

    public RelayCommand<object?> IncrementarCantidadCommand { get; }

    public RelayCommand<object?> DisminuirCantidadCommand { get; }

    public RelayCommand<object?> RestaurarCantidadCommand { get; }

    public bool EstaSeleccionado
    {
        get => _estaSeleccionado;
        set
        {
            if (_estaSeleccionado != value)
            {
                _estaSeleccionado = value;
                OnPropertyChanged();

                // Unticking turns off restock before zeroing the quantity. Ticking the line again
                // does not turn restock back on.
                if (!_estaSeleccionado)
                {
                    if (_reingresarAlStock)
                    {
                        ReingresarAlStock = false;
                    }

                    // If the quantity was already 0, the original quantity is stored instead, so
                    // ticking again restores the full amount.
                    _cantidadSeleccionadaRespaldo = _cantidadSeleccionada > 0m ? _cantidadSeleccionada : CantidadOriginal;
                    CantidadSeleccionada = 0m;
                }
                else
                {
                    // Clamps the remembered quantity to the original in case it exceeds it.
                    var restaurado = _cantidadSeleccionadaRespaldo > 0m
                        ? Math.Min(_cantidadSeleccionadaRespaldo, CantidadOriginal)
                        : CantidadOriginal;
                    if (restaurado < 0m)
                    {
                        restaurado = 0m;
                    }

                    CantidadSeleccionada = restaurado;
                }

                // Runs after the CantidadSeleccionada setter, which may already have called the
                // owner, so the owner can be notified twice for one toggle.
                _onChanged();
            }
        }
    }

    public decimal CantidadSeleccionada
    {
        get => _cantidadSeleccionada;
        set
        {
            // Clamping happens before PesoHelper.AjustarAPeso, and that adjustment applies to
            // every line, not only to lines sold by weight.
            var normalizado = value;
            if (normalizado < 0m)
            {
                normalizado = 0m;
            }
            else if (normalizado > CantidadOriginal)
            {
                normalizado = CantidadOriginal;
            }

            var ajustado = PesoHelper.AjustarAPeso(normalizado);

            // Compares the adjusted value, so writes that land on the current quantity raise no
            // events and skip the owner callback.
            if (_cantidadSeleccionada != ajustado)
            {
                _cantidadSeleccionada = ajustado;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalLinea));
                OnPropertyChanged(nameof(TotalLineaTexto));
                ActualizarEstadosCantidad();
                _onChanged();
            }
        }
    }

    /// <summary>
    /// The 0.0005 tolerance keeps tiny decimal leftovers from enabling a button. For example, with
    /// 3.000 of 3.0004 selected, PuedeIncrementar is false.
    /// </summary>
    public bool PuedeIncrementar => (CantidadOriginal - _cantidadSeleccionada) > 0.0005m;

    public bool PuedeDisminuir => _cantidadSeleccionada > 0.0005m;

    public bool PuedeRestaurar => Math.Abs(_cantidadSeleccionada - CantidadOriginal) > 0.0005m;

    public string PasoEdicionTooltip => "Ajustar " + PesoHelper.Format(_pasoEdicion, _ventaPorPeso, incluirSufijo: true) + " por clic";

    public decimal PrecioUnitario { get; }

    public string PrecioUnitarioTexto => CurrencyFormatter.Format(PrecioUnitario, _monedaId);

    public decimal AlicuotaIva { get; }

    /// <summary>
    /// Math.Round without a mode uses the to-even midpoint rule, so 0.125 gives 0.12.
    /// </summary>
    public decimal TotalLinea => Math.Round(CantidadSeleccionada * PrecioUnitario, 2);

    public string TotalLineaTexto => CurrencyFormatter.Format(TotalLinea, _monedaId);

    public bool ReingresarAlStock
    {
        get => _reingresarAlStock;
        set
        {
            var soportado = PuedeReingresarAlStock;
            // Restock can only be turned on while the line is selected and the product still
            // exists. Other requests quietly become false.
            var objetivo = value && _estaSeleccionado && soportado;
            if (_reingresarAlStock != objetivo)
            {
                _reingresarAlStock = objetivo;
                OnPropertyChanged();
                _onChanged();
            }
        }
    }

    public bool PuedeReingresarAlStock => ProductoDisponible && ProductoId > 0;

    public string ReingresoTooltip => PuedeReingresarAlStock
        ? null
        : "El producto ya no existe en inventario; no es posible reingresar su stock automáticamente.";

    internal async Task CargarMiniaturaAsync()
    {
        if (string.IsNullOrWhiteSpace(ImagenUrl) && string.IsNullOrWhiteSpace(ImagenPath))
        {
            return;
        }

        try
        {
            // With ConfigureAwait(false) the code after the await may run off the UI thread, which
            // is why the dispatcher check follows.
            var thumbnail = await ProductThumbnailConverter.ResolveAsync(ImagenUrl, ImagenPath).ConfigureAwait(false);

            // With no application or dispatcher available, the image is assigned directly on the
            // current thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                await dispatcher.InvokeAsync(() =>
                {
                    _thumbnailSource = thumbnail;
                    OnPropertyChanged(nameof(ThumbnailSource));
                });
            }
            else
            {
                _thumbnailSource = thumbnail;
                OnPropertyChanged(nameof(ThumbnailSource));
            }
        }
        catch (Exception)
        {
            // Ignoramos errores de carga de miniatura; se mantiene el placeholder.
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void AjustarCantidad(decimal delta)
    {
        var objetivo = _cantidadSeleccionada + delta;
        // Rounds the stepped value to 3 decimals for weight and 2 otherwise. The setter then
        // clamps it, so for example 0.1 minus a step of 0.25 ends at 0.
        var decimales = _ventaPorPeso ? 3 : 2;
        objetivo = Math.Round(objetivo, decimales, MidpointRounding.AwayFromZero);
        CantidadSeleccionada = objetivo;
    }

    private void RestaurarCantidad()
    {
        CantidadSeleccionada = CantidadOriginal;
    }

    private void ActualizarEstadosCantidad()
    {
        OnPropertyChanged(nameof(PuedeIncrementar));
        OnPropertyChanged(nameof(PuedeDisminuir));
        OnPropertyChanged(nameof(PuedeRestaurar));
    }

    /// <summary>
    /// Returns the path as read back from a Producto's ImagenPath property, so it gets the same
    /// handling that property applies. Blank input gives null.
    /// </summary>
    private static string ResolverImagenPath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        var producto = new sistemaStock.Models.Producto
        {
            ImagenPath = rawPath
        };

        return producto.ImagenPath;
    }
}
