using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

/// <summary>
/// Estado de la ventana de detalle de una venta: items en la moneda de la venta, filtros para
/// las notas y remitos asociados y qué acciones se ofrecen.
/// </summary>
public sealed class VentaDetalleViewModel
{
    private static readonly CultureInfo CulturaMoneda = CultureInfo.GetCultureInfo("es-AR");

    private VentaDetalleViewModel()
    {
    }

    public long VentaId { get; private init; }
    public string TituloVentana { get; private init; } = "Detalle de venta";
    public Informes.VentaHistorialItem HistorialItem { get; private init; }
    public IReadOnlyList<VentaDetalleItemViewModel> Items { get; private init; } = Array.Empty<VentaDetalleItemViewModel>();
    public IReadOnlyList<PointCheckoutDbRow> PagosPoint { get; private init; } = Array.Empty<PointCheckoutDbRow>();
    public string PagosPointError { get; private init; }
    public VentaNotasFiltro NotasFiltro { get; private init; }
    public VentaRemitosFiltro RemitosFiltro { get; private init; }
    public bool MostrarNotasAsociadasLink { get; private init; }
    public bool MostrarRealizarNota { get; private init; }
    public bool MostrarGenerarRemito { get; private init; }
    public bool MostrarAgregarAPresupuesto { get; private init; }

    public static VentaDetalleViewModel Create(
        Venta venta,
        IReadOnlyList<VentaItem> items,
        FacturaAfip factura,
        Informes.VentaHistorialItem historialItem,
        Cliente cliente,
        IReadOnlyList<Remito> remitos = null,
        bool puedeVerRemitos = false,
        bool puedeVerRemito = false,
        IReadOnlyList<PointCheckoutDbRow> pagosPoint = null,
        string pagosPointError = null,
        bool traducirComprobanteAnticipo = true,
        bool showZeroPrice = false)
    {
        ArgumentNullException.ThrowIfNull(venta);

        var moneda = string.IsNullOrWhiteSpace(historialItem?.MonedaVenta) ? (venta.MonedaId ?? "ARS") : historialItem.MonedaVenta;
        var esMonedaExtranjera = SaleAmountsHelper.IsUsd(moneda);
        var cotizacion = historialItem?.Cotizacion > 0m ? historialItem.Cotizacion : (venta.MonedaCotizacion > 0m ? venta.MonedaCotizacion : 1m);
        // Los items en cero (ajustes, regalos) se ocultan salvo que se pidan.
        var itemsVisibles = (items ?? Array.Empty<VentaItem>())
            .Where(item => item != null && (showZeroPrice || item.Importe != 0m))
            .Select(item => new VentaDetalleItemViewModel(item, moneda, cotizacion, esMonedaExtranjera))
            .ToList();

        var clienteNombre = cliente?.RazonSocial is { Length: > 0 } razon ? razon : (cliente?.Nombre ?? venta.RazonSocialReceptor);
        var esNota = historialItem?.EsNota == true;
        var esPresupuesto = historialItem?.EsPresupuesto == true;
        var numero = string.IsNullOrWhiteSpace(venta.NumeroInterno) ? venta.Id.ToString(CultureInfo.InvariantCulture) : venta.NumeroInterno;
        // Desde el historial el título nombra el comprobante (presupuesto, nota); desde otras
        // pantallas la operación siempre se presenta como venta.
        var tipo = !traducirComprobanteAnticipo ? "Venta" : esPresupuesto ? "Presupuesto" : esNota ? "Nota" : "Venta";
        var fiscal = factura != null;

        return new VentaDetalleViewModel
        {
            VentaId = venta.Id,
            TituloVentana = $"{tipo} {numero} · {venta.FechaHora:dd/MM/yyyy HH:mm}",
            HistorialItem = historialItem,
            Items = itemsVisibles,
            PagosPoint = pagosPoint ?? Array.Empty<PointCheckoutDbRow>(),
            PagosPointError = pagosPointError,
            NotasFiltro = fiscal ? new VentaNotasFiltro(venta.Id, historialItem?.NumeroFiscal, venta.NumeroInterno, clienteNombre) : null,
            RemitosFiltro = puedeVerRemitos || puedeVerRemito
                ? new VentaRemitosFiltro(venta.Id, venta.NumeroInterno, clienteNombre, venta.FechaHora, remitos?.Count == 1 ? remitos[0].Id : null)
                : null,
            MostrarNotasAsociadasLink = fiscal && !esNota,
            MostrarRealizarNota = fiscal && !esNota && !esPresupuesto,
            MostrarGenerarRemito = puedeVerRemitos && historialItem?.PuedeGenerarRemitoDesdeVenta == true,
            MostrarAgregarAPresupuesto = esPresupuesto
        };
    }

    /// <summary>Pagos con terminal Point de la venta; un fallo de lectura vuelve como texto, no como excepción.</summary>
    public static async Task<(IReadOnlyList<PointCheckoutDbRow>, string)> ConsultarPagosPointAsync(
        IDatabaseHelper db,
        Venta venta,
        CancellationToken cancellationToken = default)
    {
        if (db == null || venta == null || venta.Id <= 0)
            return (Array.Empty<PointCheckoutDbRow>(), null);
        try
        {
            var filas = await db.GetPointCheckoutsPorVentaAsync(venta.Id, cancellationToken);
            return (filas ?? new List<PointCheckoutDbRow>(), null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Informes", "VentaDetallePagosPoint", "No se pudieron leer los pagos Point de la venta.", "FALLA",
                entidad: "Venta", entidadId: venta.Id.ToString(CultureInfo.InvariantCulture));
            return (Array.Empty<PointCheckoutDbRow>(), "No se pudieron consultar los pagos con terminal: " + ex.Message);
        }
    }

    public async Task CargarMiniaturasAsync()
    {
        foreach (var item in Items)
            await item.CargarMiniaturaAsync();
    }

    /// <summary>Los items se guardan en moneda local; en una venta en moneda extranjera se dividen por la tasa.</summary>
    internal static decimal ConvertirAMonedaPrincipal(decimal montoLocal, bool esMonedaExtranjera, decimal cotizacion)
    {
        if (!esMonedaExtranjera || cotizacion <= 0m)
            return montoLocal;
        return Math.Round(montoLocal / cotizacion, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Importe con el símbolo de su moneda. En moneda extranjera se agrega el equivalente en
    /// pesos a la cotización de la venta (cuando no es la real, la cuenta es aproximada).
    /// </summary>
    internal static string FormatearMoneda(decimal monto, string moneda, decimal cotizacion, bool cotizacionReal)
    {
        var texto = monto.ToString("N2", CulturaMoneda);
        if (!SaleAmountsHelper.IsUsd(moneda))
            return "$ " + texto;
        var resultado = "US$ " + texto;
        if (!cotizacionReal && cotizacion > 0m)
            resultado += " (≈ $ " + Math.Round(monto * cotizacion, 2, MidpointRounding.AwayFromZero).ToString("N2", CulturaMoneda) + ")";
        return resultado;
    }
}
