using System;
using System.Collections.Generic;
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
}
