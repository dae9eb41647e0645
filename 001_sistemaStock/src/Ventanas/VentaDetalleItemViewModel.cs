/*
 * Builds one sale line's display strings from a VentaItem, converting unit price and amount to the
 * main currency through VentaDetalleViewModel helpers. The thumbnail starts as the converter's
 * placeholder. CargarMiniaturaAsync must be called afterwards to resolve the real image and raise
 * PropertyChanged so bindings refresh.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using sistemaStock.Converters;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

public sealed class VentaDetalleItemViewModel : INotifyPropertyChanged
{
    private BitmapSource _thumbnailSource;

    public VentaDetalleItemViewModel(VentaItem item, string moneda, decimal cotizacion, bool esMonedaExtranjera)
    {
        // Uses the product id in invariant culture when there is no barcode.
        Codigo = string.IsNullOrWhiteSpace(item.CodigoBarra) ? item.ProductoId.ToString(CultureInfo.InvariantCulture) : item.CodigoBarra;
        Articulo = item.Descripcion;
        ImagenPath = ResolverImagenPath(item.ImagenPath);
        ImagenUrl = item.ImagenUrl;
        Cantidad = FormatearCantidad(item);

        // Uses PrecioVenta when it is positive and the quantity is nonzero. Otherwise it uses
        // Importe divided by the quantity, or Importe alone when the quantity is zero. For
        // example, Importe 300, Cantidad 3 and PrecioVenta 0 give 100.
        var precioUnitarioPrincipal = VentaDetalleViewModel.ConvertirAMonedaPrincipal(
            item.PrecioVenta > 0m && item.Cantidad != 0m ? item.PrecioVenta :
            item.Cantidad != 0m ? item.Importe / item.Cantidad : item.Importe,
            esMonedaExtranjera,
            cotizacion);
        var importePrincipal = VentaDetalleViewModel.ConvertirAMonedaPrincipal(item.Importe, esMonedaExtranjera, cotizacion);
        var cotizacionReal = !esMonedaExtranjera;

        PrecioUnitario = VentaDetalleViewModel.FormatearMoneda(precioUnitarioPrincipal, moneda, cotizacion, cotizacionReal);
        Importe = VentaDetalleViewModel.FormatearMoneda(importePrincipal, moneda, cotizacion, cotizacionReal);
        // A zero or negative rate shows a dash instead of a percentage.
        Iva = item.AlicuotaIva > 0m ? FormatearAlicuotaIva(item.AlicuotaIva) : "—";
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Codigo { get; }
    public string Articulo { get; }
    public string ImagenPath { get; }
    public string ImagenUrl { get; }
    public BitmapSource ThumbnailSource => _thumbnailSource ?? ProductThumbnailConverter.PlaceholderImage;
    public string Cantidad { get; }
    public string PrecioUnitario { get; }
    public string Importe { get; }
    public string Iva { get; }

    internal async Task CargarMiniaturaAsync()
    {
        // With neither a URL nor a path, the placeholder stays and no change event fires.
        if (string.IsNullOrWhiteSpace(ImagenUrl) && string.IsNullOrWhiteSpace(ImagenPath))
        {
            return;
        }

        // Any failure while resolving is swallowed, which leaves the placeholder shown.
        try
        {
            _thumbnailSource = await ProductThumbnailConverter.ResolveAsync(ImagenUrl, ImagenPath);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailSource)));
        }
        catch
        {
        }
    }

    private static string ResolverImagenPath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        // Passes the raw path through Producto's ImagenPath property and returns whatever that
        // property yields.
        var producto = new Producto
        {
            ImagenPath = rawPath
        };
        return producto.ImagenPath;
    }

    private static string FormatearCantidad(VentaItem item)
    {
        var cantidad = item.Cantidad;
        if (item.VentaPorPeso)
        {
            // Weighed items show up to three decimals and a unit that defaults to kg, so 1.25
            // becomes "1.25 kg".
            var unidad = string.IsNullOrWhiteSpace(item.UnidadMedida) ? "kg" : item.UnidadMedida.Trim();
            return cantidad.ToString("0.###", CultureInfo.InvariantCulture) + " " + unidad;
        }

        // Whole counts print without decimals and others with two, so 1500 gives "1,500" and 2.5
        // gives "2.50".
        return cantidad % 1m == 0m
            ? cantidad.ToString("N0", CultureInfo.InvariantCulture)
            : cantidad.ToString("N2", CultureInfo.InvariantCulture);
    }

    private static string FormatearAlicuotaIva(decimal alicuota)
    {
        var porcentaje = Math.Abs(alicuota);
        // Rates below 1 are treated as fractions and scaled to percent, so 0.21 prints "21%". A
        // rate of 10.5 stays as it is and prints "10,5%" in es-AR.
        porcentaje = porcentaje <= 0m
            ? 0m
            : porcentaje < 1m
                ? Math.Round(porcentaje * 100m, 2, MidpointRounding.AwayFromZero)
                : Math.Round(porcentaje, 2, MidpointRounding.AwayFromZero);
        var culture = CultureInfo.GetCultureInfo("es-AR");
        return porcentaje.ToString(porcentaje % 1m == 0m ? "0" : "0.##", culture) + "%";
    }
}
