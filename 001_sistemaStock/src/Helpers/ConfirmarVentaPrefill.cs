/*
 * Holds the data used to refill the sale-confirmation form when a pending sale is restored, plus
 * pure rules applied during that restore. Payments are carried as method name and raw amount text,
 * and Mercado Pago payments (Point, or QR as decided by MpQrCheckoutRules) are dropped from the
 * restored list. A separate predicate decides whether the form should reopen.
 */
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// One restored payment: the method name and the amount as entered text, not parsed.
    /// </summary>
    public sealed record ConfirmarVentaPagoPrefill(string Metodo, string MontoText);

    /// <summary>
    /// Snapshot of receiver, invoice, printing, email and payment choices; copy count stays text,
    /// the A4 copies preset is an int, and ticket width may be null.
    /// </summary>
    public sealed record ConfirmarVentaPrefill(
        Cliente Cliente,
        bool EmitirFactura,
        bool IdentificarClienteNoFiscal,
        string TipoCbte,
        string TipoDocReceptor,
        string NroDocReceptor,
        string RazonSocialReceptor,
        string DomicilioReceptor,
        string ObservacionesReceptor,
        string NombreReceptor,
        string ApellidoReceptor,
        string CondicionIvaReceptor,
        string Impresora,
        int? FormatoAnchoMm,
        string CantCopiasText,
        int CopiasA4Preset,
        bool ImprimirTicketCambio,
        bool EnviarFacturaPorEmail,
        string EmailDestinatario,
        bool GuardarEmailEnCliente,
        bool GuardarCliente,
        IReadOnlyList<ConfirmarVentaPagoPrefill> Pagos);

    /// <summary>
    /// Reglas puras que se usan al restaurar una venta pendiente.
    /// </summary>
    public static class ConfirmarVentaPrefillRules
    {
        /// <summary>
        /// Mercado Pago Point y el cobro por QR de Mercado Pago se descartan al
        /// restaurar una venta.
        /// </summary>
        public static bool EsMetodoMercadoPago(string? metodo)
            => string.Equals(metodo, "Mercado Pago Point", System.StringComparison.OrdinalIgnoreCase)
               || MpQrCheckoutRules.EsMetodoPagoQr(metodo);

        /// <summary>
        /// Builds a new list in input order without Mercado Pago entries; for example [Efectivo,
        /// mercado pago point] yields [Efectivo], and empty input yields an empty list.
        /// </summary>
        public static IReadOnlyList<ConfirmarVentaPagoPrefill> SinMercadoPago(
            IEnumerable<ConfirmarVentaPagoPrefill> pagos)
            => pagos.Where(p => !EsMetodoMercadoPago(p.Metodo)).ToList();

        /// <summary>
        /// True only when all four flags are false; any single true flag, such as an approved
        /// payment or one still waiting in the background, prevents reopening.
        /// </summary>
        public static bool DebeReabrir(bool continuar, bool incierto, bool aprobado, bool esperandoEnSegundoPlano)
            => !continuar && !incierto && !aprobado && !esperandoEnSegundoPlano;
    }
}
