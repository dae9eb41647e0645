/*
 * Freezes the data of a sale confirmation into an immutable, serializable record. Capture reads
 * each member of an IConfirmarVentaData source once, turns null strings into empty strings, and
 * rebuilds each payment line as a new PagoDetalle, so the snapshot shares no payment objects with
 * the source. The record itself implements IConfirmarVentaData, so code that consumes the
 * interface can take either the live source or the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Init-only properties make the record immutable after construction; a with-expression yields
    /// a modified copy instead of changing this one.
    /// </summary>
    internal sealed record PointReceiptSnapshot
        : IConfirmarVentaData
    {
        /// <summary>
        /// Every string property starts as an empty string, so a snapshot built by an object
        /// initializer, or deserialized from JSON that omits a field, still never exposes null
        /// text.
        /// </summary>
        public string TipoCbte { get; init; } = string.Empty;
        public string RazonSocialReceptor { get; init; } = string.Empty;
        public string CondicionIvaReceptorSeleccionada { get; init; } = string.Empty;
        public string TipoDocReceptorSeleccionado { get; init; } = string.Empty;
        public string NroDocReceptor { get; init; } = string.Empty;
        public string MetodoPago { get; init; } = string.Empty;
        public string MontoPagadoText { get; init; } = string.Empty;
        public string MontoPagadoFormateado { get; init; } = string.Empty;
        public decimal Vuelto { get; init; }
        public string VueltoFormateado { get; init; } = string.Empty;
        public string DomicilioReceptor { get; init; } = string.Empty;
        public bool ImprimirAhora { get; init; }
        public int CantCopias { get; init; }
        public string VendedorNombre { get; init; } = string.Empty;
        public bool MostrarVendedorEnComprobante { get; init; }
        public int TipoDocReceptorAfipCodigo { get; init; }
        public long NumeroDocumentoReceptorLong { get; init; }
        public int CondIvaRecCodigo { get; init; }
        public string NumeroInterno { get; init; } = string.Empty;
        public string EmisorRazonSocial { get; init; } = string.Empty;
        public string EmisorDomicilio { get; init; } = string.Empty;
        public string EmisorCondicionIva { get; init; } = string.Empty;
        public string EmisorBusinessName { get; init; } = string.Empty;
        public string EmisorBusinessAddress { get; init; } = string.Empty;
        public string EmisorIngresosBrutos { get; init; } = string.Empty;
        public string EmisorProvincia { get; init; } = string.Empty;
        public string EmisorCuit { get; init; } = string.Empty;
        public DateTime? EmisorFechaInicioActividades { get; init; }
        public int PuntoVentaAfip { get; init; }
        public decimal SaldoFavor { get; init; }
        public bool EsPresupuesto { get; init; }
        /// <summary>
        /// Concrete, init-settable list so the payment lines can round-trip through JSON; it
        /// defaults to an empty list rather than null.
        /// </summary>
        public List<PagoDetalle> PaymentLines { get; init; } = new();

        /// <summary>
        /// Left out of JSON so the lines are written once, under PaymentLines. This interface view
        /// returns that same list, so after deserialization it yields the restored lines.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<PagoDetalle> PagosDetalle => PaymentLines;

        /// <summary>
        /// Both source and its PagosDetalle must be non-null: a null source fails on the first
        /// member access, and a null payment sequence makes Select throw.
        /// </summary>
        internal static PointReceiptSnapshot Capture(IConfirmarVentaData source)
        {
            // Value members are copied as they are and strings fall back to empty: a null
            // RazonSocialReceptor becomes an empty string, while a Vuelto of 150.50 stays 150.50.
            // ToList builds the payment list at once, so later changes to the source's payment
            // collection do not reach the snapshot.
            return new PointReceiptSnapshot
            {
                TipoCbte = source.TipoCbte ?? string.Empty,
                RazonSocialReceptor = source.RazonSocialReceptor ?? string.Empty,
                CondicionIvaReceptorSeleccionada = source.CondicionIvaReceptorSeleccionada ?? string.Empty,
                TipoDocReceptorSeleccionado = source.TipoDocReceptorSeleccionado ?? string.Empty,
                NroDocReceptor = source.NroDocReceptor ?? string.Empty,
                MetodoPago = source.MetodoPago ?? string.Empty,
                MontoPagadoText = source.MontoPagadoText ?? string.Empty,
                MontoPagadoFormateado = source.MontoPagadoFormateado ?? string.Empty,
                Vuelto = source.Vuelto,
                VueltoFormateado = source.VueltoFormateado ?? string.Empty,
                DomicilioReceptor = source.DomicilioReceptor ?? string.Empty,
                ImprimirAhora = source.ImprimirAhora,
                CantCopias = source.CantCopias,
                VendedorNombre = source.VendedorNombre ?? string.Empty,
                MostrarVendedorEnComprobante = source.MostrarVendedorEnComprobante,
                TipoDocReceptorAfipCodigo = source.TipoDocReceptorAfipCodigo,
                NumeroDocumentoReceptorLong = source.NumeroDocumentoReceptorLong,
                CondIvaRecCodigo = source.CondIvaRecCodigo,
                NumeroInterno = source.NumeroInterno ?? string.Empty,
                EmisorRazonSocial = source.EmisorRazonSocial ?? string.Empty,
                EmisorDomicilio = source.EmisorDomicilio ?? string.Empty,
                EmisorCondicionIva = source.EmisorCondicionIva ?? string.Empty,
                EmisorBusinessName = source.EmisorBusinessName ?? string.Empty,
                EmisorBusinessAddress = source.EmisorBusinessAddress ?? string.Empty,
                EmisorIngresosBrutos = source.EmisorIngresosBrutos ?? string.Empty,
                EmisorProvincia = source.EmisorProvincia ?? string.Empty,
                EmisorCuit = source.EmisorCuit ?? string.Empty,
                EmisorFechaInicioActividades = source.EmisorFechaInicioActividades,
                PuntoVentaAfip = source.PuntoVentaAfip,
                SaldoFavor = source.SaldoFavor,
                EsPresupuesto = source.EsPresupuesto,
                PaymentLines = source.PagosDetalle
                    .Select(p => new PagoDetalle
                    {
                        Metodo = p.Metodo,
                        Monto = p.Monto
                    })
                    .ToList()
            };
        }
    }
}
