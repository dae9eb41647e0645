using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Datos de una venta confirmada que usan el ticket, la factura y el QR del comprobante.
/// </summary>
public interface IConfirmarVentaData
{
    string TipoCbte { get; }
    string RazonSocialReceptor { get; }
    string CondicionIvaReceptorSeleccionada { get; }
    string TipoDocReceptorSeleccionado { get; }
    string NroDocReceptor { get; }
    string MetodoPago { get; }
    IEnumerable<PagoDetalle> PagosDetalle { get; }
    string MontoPagadoText { get; }
    string MontoPagadoFormateado { get; }
    decimal Vuelto { get; }
    string VueltoFormateado { get; }
    string DomicilioReceptor { get; }
    bool ImprimirAhora { get; }
    int CantCopias { get; }
    string VendedorNombre { get; }
    bool MostrarVendedorEnComprobante { get; }
    int TipoDocReceptorAfipCodigo { get; }
    long NumeroDocumentoReceptorLong { get; }
    int CondIvaRecCodigo { get; }
    string NumeroInterno { get; }
    string EmisorRazonSocial { get; }
    string EmisorDomicilio { get; }
    string EmisorCondicionIva { get; }
    string EmisorBusinessName { get; }
    string EmisorBusinessAddress { get; }
    string EmisorIngresosBrutos { get; }
    string EmisorProvincia { get; }
    string EmisorCuit { get; }
    DateTime? EmisorFechaInicioActividades { get; }
    int PuntoVentaAfip { get; }
    decimal SaldoFavor { get; }
    bool EsPresupuesto { get; }

    /// <summary>Moneda del comprobante ("PES" o "USD").</summary>
    string MonedaReferencia => "PES";
    /// <summary>Ítems de la venta cuando el origen los conserva; vacío si no.</summary>
    List<VentaItem> Items => new();
    /// <summary>Datos de nota de crédito/débito; null en una venta.</summary>
    NotaPdfMetadata? NotaMetadata => null;
    string ClienteRazonSocial => RazonSocialReceptor;
    string SelectedClienteNombre => RazonSocialReceptor;
    string ClienteDomicilioFiscal => DomicilioReceptor;
    string ClienteCondicionIva => CondicionIvaReceptorSeleccionada;
    string ReceptorDocNroAfip => NroDocReceptor;
    string ClienteCuit => string.Equals(TipoDocReceptorSeleccionado, "CUIT", StringComparison.OrdinalIgnoreCase)
        ? NroDocReceptor
        : string.Empty;
    string Vendedor => VendedorNombre;

    /// <summary>
    /// Imagen PNG que se imprime al pie del ticket. Los orígenes de una venta no traen ninguna,
    /// así que el ticket sale sin gráfico salvo que el origen la exponga.
    /// </summary>
    byte[]? GraficoTicket => null;

    /// <summary>
    /// Pagos tal como se registraron: el vuelto sólo existe con un único pago en efectivo, y se
    /// descuenta de lo recibido para obtener el importe aplicado a la venta.
    /// </summary>
    IReadOnlyList<PagoRegistrado> PagosRegistrados
    {
        get
        {
            var pagos = (PagosDetalle ?? Enumerable.Empty<PagoDetalle>()).Where(p => p != null).ToList();
            var vuelto = pagos.Count == 1 ? Math.Max(0m, Vuelto) : 0m;
            return pagos
                .Select(p => new PagoRegistrado(p.Metodo, p.Monto - vuelto, MonedaReferencia, p.Monto, vuelto))
                .ToList();
        }
    }
}
