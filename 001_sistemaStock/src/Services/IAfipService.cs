using System;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Services {
    /// <summary>
    /// Resultado de consultar en AFIP el último comprobante autorizado para un punto de venta y tipo.
    /// </summary>
    /// <param name="Success"> Indica si AFIP informó el último comprobante del tipo solicitado.</param>
    /// <param name="Numero"> Último número emitido por AFIP para el punto/tipo solicitado; 0 si no hay comprobantes.</param>
    /// <param name="Fecha"> Fecha del último comprobante autorizado, si AFIP la informó.</param>
    /// <param name="Mensaje"> Detalle del resultado o motivo de fallo.</param>
    public sealed record AfipUltimoComprobante(
        bool Success,
        long Numero,
        DateTime? Fecha,
        string Mensaje
    ) {
        /// <summary>
        /// Resultado de fallo para cuando la consulta no está disponible.
        /// </summary>
        public static AfipUltimoComprobante NoDisponible(string mensaje) => new(false, 0, null, mensaje);
    }

    /// <summary>
    /// Operations for issuing and querying electronic vouchers with AFIP, used to issue vouchers
    /// and to check them later.
    /// </summary>
    public interface IAfipService {
        /// <summary>
        /// Emite una factura en AFIP WSFE y devuelve CAE, vencimiento del CAE y número de
        /// comprobante, o los errores informados.
        /// </summary>
        Task<AfipFacturaResponse> EmitirFacturaAsync(
            AfipFacturaRequest req,
            CancellationToken ct = default
        );

        /// <summary>
        /// Issues a credit note; it takes the same request and response types as an invoice.
        /// </summary>
        Task<AfipFacturaResponse> EmitirNotaCreditoAsync(
            AfipFacturaRequest req,
            CancellationToken ct = default
        );

        /// <summary>
        /// Issues a debit note; it takes the same request and response types as an invoice.
        /// </summary>
        Task<AfipFacturaResponse> EmitirNotaDebitoAsync(
            AfipFacturaRequest req,
            CancellationToken ct = default
        );

        /// <summary>
        /// Consulta en AFIP los datos del comprobante ya autorizado.
        /// </summary>
        Task<AfipComprobanteDetalle> ConsultarComprobanteAsync(
            int puntoVenta,
            int tipoComprobanteAfip,
            long numeroComprobante,
            CancellationToken ct = default
        );

        /// <summary>
        /// The default implementation always reports the lookup as unavailable, so implementers
        /// that don't override it return Success false and Numero 0.
        /// </summary>
        public Task<AfipUltimoComprobante> ConsultarUltimoComprobanteAsync(
            int puntoVenta,
            int tipoComprobanteAfip,
            CancellationToken ct = default
        ) => Task.FromResult(
            AfipUltimoComprobante.NoDisponible("La consulta del último comprobante autorizado no está disponible.")
        );

        /// <summary>
        /// Pide a AFIP por adelantado el próximo número de comprobante para el tipo dado.
        /// </summary>
        Task PrefetchProximoComprobanteAsync(int tipoCbte, CancellationToken ct = default);

        /// <summary>
        /// Consulta el estado de los servicios de AFIP.
        /// </summary>
        Task<AfipHealthStatus> ConsultarEstadoServiciosAsync(CancellationToken ct = default);
    }
}
